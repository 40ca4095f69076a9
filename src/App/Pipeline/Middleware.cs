/*
 * Synchronous middleware signature: receives the request context and the pipeline invoker.
 */
namespace App.Pipeline
{
    internal delegate void Middleware(System.Net.HttpListenerContext context, MiddlewareInvoker pipeline);
}
