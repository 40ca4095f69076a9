/*
 * Defines asynchronous middleware: a handler receiving the listener context and the pipeline
 * invoker.
 */
namespace App.Pipeline
{
    using System.Net;
    using System.Threading.Tasks;

    internal delegate Task AsyncMiddleware(HttpListenerContext context, MiddlewareInvoker pipeline);

    internal static class PipelineHost
    {
    }

}
