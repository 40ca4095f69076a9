using System;
using System.Globalization;
using System.Net;
using System.Threading.Tasks;
using App.Core;
using TelneRex.Code.ServiceHostInterface;

namespace App.Pipeline
{
    /// <summary>
    /// Runs the core on one data directory and language: the web host on a port with its route
    /// into the core, and the OPC UA servers' licence loop.
    /// </summary>
    internal class ThemeSession
    {
        internal const int MaxWebSocketMessageBytes = 1024 * 1024;

        private readonly string dataDirectory;

        private readonly int languageId;

        private readonly CultureInfo culture;

        private HttpServer server;

        private ConnectionMonitor monitor;

        public ThemeSession(string dataDirectory, int languageId, CultureInfo culture)
        {
            this.dataDirectory = dataDirectory;
            this.languageId = languageId;
            this.culture = culture;
        }

        internal void Start(int port)
        {
            AppEnvironment.LanguageId = languageId;
            AppEnvironment.Culture = culture;
            HostInterface.Initialize(dataDirectory);

            var registry = new RouteRegistry();
            server = new HttpServer(new[] { "http://+:" + port.ToString(CultureInfo.InvariantCulture) + "/" }, registry);
            registry.AddAsyncHandler(RouteToCore);
            server.Start();

            monitor = new ConnectionMonitor();
        }

        /// <summary>
        /// Stops the web host, the licence loop and the core's background work, and waits for
        /// them. A failure of the licence loop's stop is handled, so the rest still stops.
        /// </summary>
        internal void Stop()
        {
            server.Stop();
            try
            {
                monitor.Dispose();
            }
            catch (Exception ex)
            {
                if (TaskRunner.IsFatal(ex))
                    throw;
                TaskRunner.HandleException(ex);
            }
            AppEnvironment.Shutdown();
        }

        /// <summary>
        /// WebSocket requests become a channel of a datapoint session; all others go to the long
        /// polling sessions. The response is ended afterwards.
        /// </summary>
        private static async Task RouteToCore(HttpListenerContext hlc, MiddlewareInvoker invoker)
        {
            var context = new ListenerContext(hlc);
            try
            {
                if (context.Request.IsWebSocketRequest)
                    await context.Request.AcceptWebSocketRequestAsync(webSocket =>
                    {
                        var channel = new WebSocketChannel(true, true);
                        new DatapointSession(channel);
                        return channel.ProcessWebSocketRequestAsync(webSocket, hlc.Request.Url.AbsolutePath, MaxWebSocketMessageBytes);
                    });
                else
                    await SessionHandler.ProcessHttpRequest(context);
            }
            finally
            {
                ((ListenerResponse)context.Response).LazyOutput?.Dispose();
                hlc.Response.Close();
            }
        }
    }
}
