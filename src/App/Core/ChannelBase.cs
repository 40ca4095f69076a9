using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Pipeline;

namespace App.Core {
    internal abstract partial class ChannelBase {
        private const long MaxMessageSize = 1024 * 1024 * 500;
        private readonly bool queueMessages;
        private readonly bool runKeepAlive;
        private readonly ConcurrentQueue<QueuedMessage> messagesToSend = new ConcurrentQueue<QueuedMessage>();

        private readonly SemaphoreSlim queueSignal = new SemaphoreSlim(0);
        private readonly SemaphoreSlim keepAliveSignal = new SemaphoreSlim(0);
        private readonly SemaphoreSlim sendLoopEnded = new SemaphoreSlim(0);
        private int currentBufferSize;
        private volatile bool keepAliveStopping;
        private Task sendQueueTask;
        private Task keepAliveTask;
        private DateTime lastQueued = DateTime.UtcNow;

        /// <summary>
        ///     Creates a new channel
        /// </summary>
        /// <param name="queueMessages">Indicates whether a background task should be started that sends the queued messages</param>
        /// <param name="runKeepAlive">Indicates whether a background task should be started that keeps the connection alive</param>
        public ChannelBase(bool queueMessages, bool runKeepAlive) {
            this.queueMessages = queueMessages;
            this.runKeepAlive = runKeepAlive;
            if (queueMessages) {
                sendQueueTask = Task.Run(SendQueuedMessages);
            }

            if (runKeepAlive) {
                keepAliveTask = Task.Run(KeepAliveLoop);
            }
        }

        public static readonly Encoding Utf8 = Encoding.UTF8;

        /// <summary>
        ///     Handler that is called when a new connection is opened by the client
        /// </summary>
        public Func<string, Task> HandleConnectionOpenAsync { get; set; }

        /// <summary>
        ///     Handler that is called when the client sends a message to the server
        /// </summary>
        public Func<string, Task> HandleMessageAsync { get; set; }

        /// <summary>
        ///     Handler that is called when the connection is closed
        /// </summary>
        public Func<Task> HandleClose { get; set; }

        private async Task SendQueuedMessages() {
            try {
                while (true) {
                    // Each release of queueSignal stands for exactly one queued item. An empty
                    // queue after a successful wait means the two counts disagree, so the loop
                    // stops with an exception.
                    await queueSignal.WaitAsync();
                    if (messagesToSend.TryDequeue(out var message) == false) {
                        throw new InvalidOperationException();
                    }

                    // The terminator is queued only by Close and ends the loop without sending
                    // anything.
                    if (message.isTerminator) {
                        break;
                    }

                    // The buffered byte count drops as soon as a message leaves the queue, before
                    // its send finishes or fails.
                    Interlocked.Add(ref currentBufferSize, -message.Data.Length);
                    try {
                        await SendBytesAsync(message.Data, message.EndOfMessage);
                    }
                    catch (Exception exception) {
                        if (TaskRunner.IsFatal(exception)) {
                            throw;
                        }
                    }
                }
            }
            finally {
                // Close waits on sendLoopEnded, so it must be released on every exit path,
                // including a fatal exception. queueSignal is disposed only after the loop can no
                // longer wait on it.
                sendLoopEnded.Release();
                queueSignal.Dispose();
            }
        }

        protected abstract Task SendBytesAsync(byte[] data, bool binary);

        public abstract Task DisconnectAsync();

        private async Task KeepAliveLoop() {
            while (true) {
                // A release wakes the loop at once. KeepAlive runs only after 100 ms pass with no
                // release.
                var acquiredLock = await keepAliveSignal.WaitAsync(100);

                // The flag is checked before acquiredLock, so the release made by Close ends the
                // loop instead of being skipped by the continue.
                if (this.keepAliveStopping) {
                    keepAliveSignal.Dispose();
                    break;
                }

                if (acquiredLock) {
                    continue;
                }

                KeepAlive();
            }
        }

        public abstract void KeepAlive();

        /// <summary>
        ///     Sends bytes to the client
        /// </summary>
        /// <param name="payload">Bytes to send</param>
        /// <param name="endOfMessage">Flag passed on to the sender</param>
        public async Task Send(byte[] payload, bool endOfMessage) {
            // Direct sends are refused while the background queue task is in use.
            if (this.queueMessages) {
                throw new InvalidOperationException(EmbeddedResources2.GetString2(94315));
            }

            await SendBytesAsync(payload, endOfMessage);
        }

        protected async Task OpenConnectionAsync(string message) {
            if (HandleConnectionOpenAsync != null) {
                await HandleConnectionOpenAsync(message);
            }
        }

        protected async Task HandleIncomingMessageAsync(string message) {
            if (HandleMessageAsync != null) {
                await HandleMessageAsync(message);
            }
        }

        /// <summary>
        ///     Queues a message for the send loop, or sends it at once when the channel runs no
        ///     queue task
        /// </summary>
        internal void QueueMessage(byte[] data, bool endOfMessage) {
            this.lastQueued = DateTime.UtcNow;
            if (!this.queueMessages) {
                TaskRunner.RunAsync(() => SendBytesAsync(data, endOfMessage));
                return;
            }

            Interlocked.Add(ref currentBufferSize, data.Length);
            this.messagesToSend.Enqueue(new QueuedMessage { Data = data, EndOfMessage = endOfMessage });
            this.queueSignal.Release();
        }

        /// <summary>
        ///     Discards the messages still waiting in the queue. Each taken release stands for one
        ///     queued item, so the counts stay in step; the terminator is put back.
        /// </summary>
        internal void DiscardQueuedMessages() {
            while (this.queueMessages && this.queueSignal.Wait(0)) {
                this.messagesToSend.TryDequeue(out var message);
                if (message.isTerminator) {
                    this.messagesToSend.Enqueue(message);
                    this.queueSignal.Release();
                    break;
                }

                Interlocked.Add(ref currentBufferSize, -message.Data.Length);
            }
        }

        /// <summary>
        ///     Sends the ping message when nothing was queued for the session timeout
        /// </summary>
        protected void PingWhenIdle() {
            if (DateTime.UtcNow - this.lastQueued > TimeSpan.FromSeconds(SessionHandler.TimeoutSeconds)) {
                QueueMessage(Utf8.GetBytes(DatapointSession.PingMessage), false);
            }
        }

        private Task InitializeCore() {
            return OpenConnectionAsync(string.Empty);
        }

        private Task ShutdownCore() {
            return Close();
        }

        public async Task InitializeAsync() {
            await TaskRunner.RunAsync(this.InitializeCore);
        }

        public async Task ShutdownAsync() {
            await TaskRunner.RunAsync(this.ShutdownCore);
        }

        /// <summary>
        ///     Closes the connection
        /// </summary>
        public async Task Close() {
            // HandleClose runs before either background task is stopped.
            if (HandleClose != null) {
                await HandleClose();
            }

            if (this.queueMessages) {
                // The terminator and its matching release must go in together. A release without
                // an item makes the queue task throw.
                this.messagesToSend.Enqueue(new QueuedMessage { isTerminator = true });
                this.queueSignal.Release();
                // This wait returns once the queue task has finished and released sendLoopEnded, so
                // disposing sendLoopEnded afterwards races with nothing.
                await this.sendLoopEnded.WaitAsync();
                this.sendLoopEnded.Dispose();
                this.sendQueueTask.Wait();
            }

            // ReSharper disable once InvertIf
            if (this.runKeepAlive) {
                // The flag must be set before the release, because the loop reads it right after
                // waking. A wait that times out in between sees the flag and disposes the lock, so
                // the release may hit a disposed lock.
                this.keepAliveStopping = true;
                try {
                    this.keepAliveSignal.Release();
                }
                catch (ObjectDisposedException) {
                }
                this.keepAliveTask.Wait();
            }
        }

        /// <summary>
        /// A value type. The terminator entry leaves Data null, and the loop never reads it.
        /// </summary>
        private struct QueuedMessage {
            /// <summary>
            ///     Data to send to the client
            /// </summary>
            public byte[] Data;

            /// <summary>
            ///     Flag passed on to the sender
            /// </summary>
            public bool EndOfMessage;

            /// <summary>
            ///     Marks the end of the queue
            /// </summary>
            public bool isTerminator;
        }
    }
}
