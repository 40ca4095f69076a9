/*
 * Receives text messages over a WebSocket, joining fragments into whole messages and handing each
 * to the base class's message handler, and sends outgoing bytes as single complete frames. The
 * receive loop runs until the socket leaves the connecting or open state or an exception ends it,
 * then calls the base Close, which stops the send queue and keep-alive tasks, and clears the
 * socket.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Pipeline;

namespace App.Core
{
    internal partial class WebSocketChannel : ChannelBase
    {
        private WebSocket webSocket;
        public WebSocketChannel(bool queueMessages, bool runKeepAlive) : base(queueMessages, runKeepAlive) {

        }

        /// <summary>
        /// The path goes to the connection-open handler; maxBytes caps the assembled size of one
        /// message, not of one frame.
        /// </summary>
        public async Task ProcessWebSocketRequestAsync(WebSocketContext context, string path, int maxBytes) {
            this.webSocket = context.WebSocket;
            try {
                await this.OpenConnectionAsync(path);
                var buffer = new byte[1024];
                var arraySegment = new ArraySegment<byte>(buffer);
                var memoryStream = new MemoryStream(1024);

                while (true) {
                    if ((this.webSocket.State != WebSocketState.Connecting) &&
                        (this.webSocket.State != WebSocketState.Open)) {
                        break;
                    }

                    var receiveResult =
                            await this.webSocket.ReceiveAsync(arraySegment, CancellationToken.None);

                    // The check runs before the write, so a message of exactly maxBytes passes:
                    // with maxBytes 2048, 1024 buffered plus a 1024-byte read gives 2048 and is
                    // accepted, while one more byte throws.
                    if (memoryStream.Length + receiveResult.Count > maxBytes) {
                        throw new InvalidOperationException("Data size: " + maxBytes.ToString(CultureInfo.InvariantCulture) +
                                                            "Bytes | Too big message received");
                    }

                    memoryStream.Write(buffer, 0, receiveResult.Count);

                    // Partial frames keep piling up in memoryStream until the final frame of the
                    // message arrives.
                    if (receiveResult.EndOfMessage == false) {
                        continue;
                    }
                    switch (receiveResult.MessageType) {
                        case WebSocketMessageType.Binary:
                            throw new InvalidOperationException("Invalid Message Type. Binary not supported.");

                        case WebSocketMessageType.Text:
                            var receivedData = Encoding.UTF8.GetString(memoryStream.ToArray());
                            await this.HandleIncomingMessageAsync(receivedData);
                            break;
                        // Nothing is delivered; after a close frame the socket state is no longer
                        // Open, so the next state check leaves the loop.
                        case WebSocketMessageType.Close:
                            break;
                    }

                    // A fresh stream per message keeps the size limit and decoding scoped to that
                    // message alone.
                    memoryStream.Close();
                    memoryStream = new MemoryStream(1024);
                }
            }
            catch (Exception exception) {
                // Non-fatal errors, including oversize and binary messages, end the loop quietly
                // and fall through to Close.
                if (TaskRunner.IsFatal(exception)) {
                    throw;
                }
            }

            await this.Close();
            // Clearing the socket makes DisconnectAsync a no-op once processing has ended.
            this.webSocket = null;
        }

        protected override async Task SendBytesAsync(byte[] data, bool binary) {
            // The flag only picks the frame type; each call sends one complete frame.
            await this.webSocket.SendAsync(new ArraySegment<byte>(data),
                    binary ? WebSocketMessageType.Binary : WebSocketMessageType.Text, true, CancellationToken.None);
        }

        public override void KeepAlive() {
            PingWhenIdle();
        }

        public override async Task DisconnectAsync() {
            if (this.webSocket == null) {
                return;
            }

            try {
                await this.webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
            catch (Exception exception) {
                if (TaskRunner.IsFatal(exception)) {
                    throw;
                }
            }
        }
    }
}
