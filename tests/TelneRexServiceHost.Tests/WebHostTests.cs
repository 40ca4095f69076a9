using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using App.Pipeline;
using Xunit;

namespace TelneRexServiceHost.Tests
{
    public class WebHostTests
    {
        private static int FreePort()
        {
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

                await Assert.ThrowsAsync<HttpRequestException>(() => Answer(HttpMethod.Get, url));
            }
        }
    }
}
