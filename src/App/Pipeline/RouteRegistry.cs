using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace App.Pipeline
{
    /// <summary>
    /// The request handlers of an HttpServer. The async handlers run in the order they were added,
    /// each passing the request on with Next(); after the last of them Next() runs the sync
    /// handlers, which end the request.
    /// </summary>
    internal class RouteRegistry
    {
        internal readonly List<AsyncMiddleware> AsyncHandlers = new List<AsyncMiddleware>();

        internal readonly List<Middleware> Handlers = new List<Middleware>();

        internal void AddHandler(Middleware handler)
        {
            Handlers.Add(handler);
        }

        internal void AddAsyncHandler(AsyncMiddleware handler)
        {
            AsyncHandlers.Add(handler);
        }

        internal Task InvokeAsync(HttpListenerContext context)
        {
            return new MiddlewareInvoker(this, context).Next();
        }
    }

    /// <summary>
    /// Walks one request through the handlers of a RouteRegistry.
    /// </summary>
    internal class MiddlewareInvoker
    {
        private readonly RouteRegistry registry;

        private readonly HttpListenerContext context;

        private int position;

        internal MiddlewareInvoker(RouteRegistry registry, HttpListenerContext context)
        {
            this.registry = registry;
            this.context = context;
        }

        internal Task Next()
        {
            if (position < registry.AsyncHandlers.Count)
                return registry.AsyncHandlers[position++](context, this);
            foreach (Middleware handler in registry.Handlers)
                handler(context, this);
            return Task.CompletedTask;
        }
    }
}
