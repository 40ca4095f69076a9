/*
 * Abstracts an HTTP server behind interfaces: a handler receives a request context that bundles
 * the request, the response and a renderer, and the renderer renders from that same context.
 * Requests can also be accepted as WebSocket connections through a callback.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net.WebSockets;
using System.Threading.Tasks;

namespace TelneRex.Code.ServiceHostInterface
{
    public interface IHttpRenderer
    {
        Task RenderAsync(IHttpRequestContext context);
    }

    public interface IHttpRequest
    {
        string HttpMethod { get; }
        NameValueCollection Headers { get; }
        string ContentType { get; }
        Stream GetInputStream(bool buffered, long maxRequestSizeIfBuffered = -1L);
        bool IsWebSocketRequest { get; }
        /// <summary>
        /// The callback is handed the WebSocketContext and returns a Task of its own.
        /// </summary>
        Task AcceptWebSocketRequestAsync(Func<WebSocketContext, Task> userFunc);
        bool IsSecureConnection { get; }
        NameValueCollection QueryString { get; }
        string RemoteHostAddress { get; }
    }

    public interface IHttpRequestContext
    {
        IHttpRequest Request { get; }
        IHttpResponse Response { get; }
        /// <summary>
        /// Unlike Request and Response, Renderer has a setter, so the context's renderer can be
        /// replaced after creation.
        /// </summary>
        IHttpRenderer Renderer { get; set; }
    }

    public interface IHttpRequestHandler
    {
        Task HandleRequestAsync(IHttpRequestContext context);
    }

    public interface IHttpResponse
    {
        int StatusCode { get; set; }
        string ContentType { get; set; }
        void AppendHeader(string name, string value);
        Stream OutputStream { get; }
        Task FlushAsync();
        void Redirect(string url);
    }
}
