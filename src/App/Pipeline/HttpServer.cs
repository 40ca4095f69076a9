/*
 * Serves HTTP through an HttpListener bound to the given prefixes and hands each request to a
 * RouteRegistry. The constructor adds two handlers to the registry: a fallback that answers 400
 * naming the raw URL, and a filter on the HTTP method. Start starts the listener and runs Listen
 * through TaskRunner, which takes contexts in a loop and runs each one on the thread pool. Stop
 * stops the listener, blocks until Listen has drained the requests still in flight, and only then
 * closes the listener.
 */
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
        /// <summary>
        /// Maps each context still being handled to its task. Listen adds entries and continuations
        /// on other threads remove them, so every access locks the dictionary itself.
        /// </summary>
        Dictionary<HttpListenerContext, Task> requests =
            new Dictionary<HttpListenerContext, Task>();
        public HttpServer(string[] prefixes, RouteRegistry routeRegistry)
            {
            registry = routeRegistry;
            // The async handlers run in registration order and the sync ones after them, so this
            // last resort answers with a 400 naming the raw URL only what no route took.
            routeRegistry.AddHandler( (hlc, invoker) => RespondRawUrl( hlc ) );
            // GET, DELETE, PUT and POST go on to the next handler through invoker.Next(). Any
            // other method is answered here, so HEAD gets a 400 reading "Unsupported method HEAD.
            // Cannot respond to request."
            routeRegistry.AddAsyncHandler(
                async (hlc, invoker) =>
                    {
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
            // The listener is only configured here; it does not accept requests until Start calls
            // listener.Start().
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
        /// ContentLength64 is the UTF-8 byte count, not the character count, so "é" counts as 2. It
        /// is set before any bytes are written, and closing the output stream ends the response.
        /// </summary>
        static async Task RespondWithStatus(
            HttpListenerContext hlc,
            int statusCode,
            string message)
            {
            var response = hlc.Response;
            response.StatusCode = statusCode;
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(message);
            response.ContentLength64 = buffer.Length;
            var output = response.OutputStream;
            await output.WriteAsync(buffer, 0, buffer.Length);
            output.Close();
            }
        /// <summary>
        /// TaskRunner.RunAsync catches and traces anything Listen throws, so serverTask finishes
        /// without a fault and Stop's Wait does not rethrow it.
        /// </summary>
        async Task RunServer()
            {
            await TaskRunner.RunAsync(Listen);
            }
        internal void Start()
            {
            // The listener must be started before Listen runs, because Listen loops only while
            // IsListening; on a stopped listener the loop would end at once.
            listener.Start();
            serverTask = RunServer();
            }
        /// <summary>
        /// Stops taking requests and waits until the ones already taken are answered.
        /// </summary>
        internal void Stop()
            {
            // Stopping ends the loop in Listen, either because IsListening turns false or because
            // the pending GetContextAsync fails with one of the exceptions Listen catches.
            listener.Stop();
            // Blocks the caller until Listen has awaited every tracked request. Close therefore
            // runs only after those requests have finished.
            serverTask.Wait();
            listener.Close();
            }
        /// <summary>
        /// Takes requests until the listener stops; each runs through the registry and is tracked
        /// in requests until it is answered.
        /// </summary>
        async Task Listen()
            {
            while (listener.IsListening)
                {
                HttpListenerContext hlc;
                try
                    {
                    hlc = await listener.GetContextAsync();
                    }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException)
                    {
                    break;
                    }
                // Task.Run takes the request off the accept loop, so the next GetContextAsync
                // starts at once. The returned task completes when InvokeAsync's task completes.
                Task request = Task.Run(() => registry.InvokeAsync(hlc));
                // The entry is added before the continuation is attached. If a request finished
                // quickly and its removal ran before the Add, a stale entry would stay behind.
                lock (requests)
                    requests.Add(hlc, request);
                // The continuation runs whether the request completed or faulted, so failed
                // requests also leave the dictionary.
                request.ContinueWith(t => { lock (requests) requests.Remove(hlc); });
                }
            Task[] pending;
            lock (requests)
                pending = new List<Task>(requests.Values).ToArray();
            // If any request faulted, WhenAll rethrows, and RunAsync traces that exception.
            await Task.WhenAll(pending);
            }
        }
    }
