using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace App.Pipeline {
    partial class HttpServer
        {
        HttpListener listener;
        Task serverTask;
        RouteRegistry registry;
        HttpRouteKind routeKind;
        Dictionary<HttpListenerContext, Task> requests =
            new Dictionary<HttpListenerContext, Task>();
        public HttpServer(string[] prefixes, RouteRegistry routeRegistry)
            {
            registry = routeRegistry;
            // Handlers appear to run in registration order; this one answers every request with a
            // 400 naming the raw URL.
            routeRegistry.AddHandler( (hlc, invoker) => RespondRawUrl( hlc ) );
            routeRegistry.AddAsyncHandler(
                async (hlc, invoker) =>
                    {
                    // Only GET, DELETE, PUT and POST are passed on to the next handler; any other
                    // method ends here with a 400 naming the method.
                    switch( hlc.Request.HttpMethod )
                        {
                        case "GET" : case "DELETE" : case "PUT" : case "POST" :
                            await invoker.Next();
                            break;
                        default :
                            await RespondMethod( hlc );
                            break;
                        }
                    }
                );
            listener = new HttpListener();
            foreach(var str in prefixes)
                listener.Prefixes.Add(str);
            }
        enum HttpRouteKind
            { First, Second, Third, Fourth
            }
        static async Task RespondNotFound(
            HttpListenerContext hlc)
            {
            await RespondWithStatus( hlc, 400, "Unsupported method POST" + hlc.Request.RawUrl + "C. POST denied." );
            }
        static async Task RespondRawUrl(
            HttpListenerContext hlc)
            {
            await RespondWithStatus( hlc, 400, "Unsupported method " + hlc.Request.RawUrl + "C. Cannot respond to request." );
            }
        static async Task RespondMethod(
            HttpListenerContext hlc)
            {
            await RespondWithStatus(
                hlc,
                400,
                "Unsupported method "
                    + hlc.Request.HttpMethod
                    + "."
                    + " Cannot respond to request."
                );
            }
        /// <summary>
        /// The length is set from the UTF-8 byte count, not the character count, before writing;
        /// for example "é" is two bytes.
        /// </summary>
        static async Task RespondWithStatus(
            HttpListenerContext hlc,
            int hsc,
            string rm)
            {
            var response = hlc.Response;
            response.StatusCode = hsc;
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(rm);
            response.ContentLength64 = buffer.Length;
            var output = response.OutputStream;
            await output.WriteAsync(buffer, 0, buffer.Length);
            // Closing the output stream completes the response to the client.
            output.Close();
            }
        async Task RunServer()
            {
            await TaskRunner.RunAsync(Listen);
            }
        }
    }
