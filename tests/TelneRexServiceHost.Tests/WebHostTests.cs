using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using App.Core;
using App.Pipeline;
using TelneRex.Code.ServiceHostInterface;
using Xunit;

namespace TelneRexServiceHost.Tests
{
    public class WebHostTests
    {
        private static int FreePort()
        {
            // Port 0 lets the OS pick an unused port; the listener is stopped so the session can
            // bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static async Task<string> Answer(HttpMethod method, string url)
        {
            using (var client = new HttpClient())
            using (HttpResponseMessage response = await client.SendAsync(new HttpRequestMessage(method, url)))
                return (int)response.StatusCode + " " + await response.Content.ReadAsStringAsync();
        }

        [Fact]
        public async Task CoreRouteAnswersRequestsAndTheMethodFilterRefusesOthersUntilStopped()
        {
            string dataDirectory = TestData.NewDataDirectory();
            int port = FreePort();
            string url = "http://127.0.0.1:" + port + "/";

            // The second run shows Stop releases the port and a new session can start on it.
            for (int run = 0; run < 2; run++)
            {
                var session = new ThemeSession(dataDirectory, 2, CultureInfo.GetCultureInfo("en-US"));
                session.Start(port);
                try
                {
                    // The core route answers with the session protocol's error response, which has no body.
                    Assert.Equal("400 ", await Answer(HttpMethod.Get, url + "anything"));
                    Assert.Equal("400 Unsupported method PATCH. Cannot respond to request.", await Answer(new HttpMethod("PATCH"), url));
                }
                finally
                {
                    session.Stop();
                }

                // After Stop nothing listens, so the request fails to connect.
                await Assert.ThrowsAsync<HttpRequestException>(() => Answer(HttpMethod.Get, url));
            }
        }

        // One request of the session protocol and its response.
        private class Exchange : IHttpRequestContext, IHttpRequest, IHttpResponse
        {
            internal string Body = "";
            public Stream OutputStream { get; set; } = new MemoryStream();
            public NameValueCollection QueryString { get; } = new NameValueCollection();
            public string HttpMethod => EmbeddedResources2.GetString2(94529);
            public NameValueCollection Headers { get; } = new NameValueCollection();
            public string ContentType { get; set; }
            /// <summary>
            /// The body is rebuilt from Body on every call, whatever buffered says.
            /// </summary>
            public Stream GetInputStream(bool buffered, long maxRequestSizeIfBuffered = -1) => new MemoryStream(Encoding.UTF8.GetBytes(Body));
            public bool IsWebSocketRequest => false;
            public Task AcceptWebSocketRequestAsync(Func<WebSocketContext, Task> userFunc) => throw new NotSupportedException();
            public bool IsSecureConnection => false;
            public string RemoteHostAddress => "127.0.0.1";
            public int StatusCode { get; set; } = 200;
            public void AppendHeader(string name, string value) { }
            public Task FlushAsync() => Task.CompletedTask;
            public void Redirect(string url) { }
            public IHttpRequest Request => this;
            public IHttpResponse Response => this;
            public IHttpRenderer Renderer { get; set; }

            /// <summary>
            /// Returns the response text only when it wrote to its own MemoryStream; with a
            /// caller's stream it returns null.
            /// </summary>
            internal static async Task<string> Run(int procedure, string body = "", Stream output = null)
            {
                var exchange = new Exchange { Body = body, OutputStream = output ?? new MemoryStream() };
                exchange.QueryString.Add(EmbeddedResources2.GetString2(42414), EmbeddedResources2.GetString2(procedure));
                await SessionHandler.ProcessHttpRequest(exchange);
                return output == null ? Encoding.UTF8.GetString(((MemoryStream)exchange.OutputStream).ToArray()) : null;
            }
        }

        [Fact]
        public async Task APollWhoseResponseFailsLeavesItsMessageForTheNextPoll()
        {
            TestData.NewDataDirectory();
            // The first response is the session id, which later polls send as their body.
            string id = await Exchange.Run(94538);
            StreamSession session = SessionHandler.Sessions[id];
            await session.EnqueueMessageAsync(Encoding.UTF8.GetBytes("first"), true);
            var closed = new MemoryStream();
            // A disposed stream makes writing the poll response fail.
            closed.Dispose();

            await Exchange.Run(94588, id, closed);

            // The message from the failed poll is still queued and arrives on the next one.
            Assert.EndsWith("first", await Exchange.Run(94588, id));
            // Enqueueing completes within a second, so the failed poll did not leave the queue
            // blocked.
            Assert.True(session.EnqueueMessageAsync(Encoding.UTF8.GetBytes("second"), true).Wait(1000));
        }

        [Fact]
        public void AFileLoggerStartsItsWriterInItsFolderAndStops()
        {
            string folder = Path.Combine(Path.GetTempPath(), "telnerex-" + Guid.NewGuid().ToString("N"));

            // Only construction and Dispose happen; nothing is logged, yet the folder must exist
            // afterwards.
            new AsyncFileLogger(Path.Combine(folder, "core.log"), true, true).Dispose();

            Assert.True(Directory.Exists(folder));
        }
    }
}
