using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Threading.Tasks;
using TelneRex.Code.ServiceHostInterface;

namespace App.Pipeline
{
    // The request of an HttpListenerContext, as the core sees it.
    internal class ListenerRequest : IHttpRequest
    {
        private readonly HttpListenerContext context;

        internal ListenerRequest(HttpListenerContext context)
        {
            this.context = context;
        }

        public string HttpMethod
        {
            get { return context.Request.HttpMethod; }
        }

        public NameValueCollection Headers
        {
            get { return context.Request.Headers; }
        }

        public string ContentType
        {
            get { return context.Request.ContentType; }
        }

        public bool IsWebSocketRequest
        {
            get { return context.Request.IsWebSocketRequest; }
        }

        public bool IsSecureConnection
        {
            get { return context.Request.IsSecureConnection; }
        }

        public NameValueCollection QueryString
        {
            get { return context.Request.QueryString; }
        }

        public string RemoteHostAddress
        {
            // Only the remote IP address, without the port.
            get { return context.Request.RemoteEndPoint.Address.ToString(); }
        }

        // A buffered body is read whole first; it may not pass maxRequestSizeIfBuffered bytes
        // unless that is -1.
        public Stream GetInputStream(bool buffered, long maxRequestSizeIfBuffered = -1L)
        {
            // Unbuffered, the caller reads the live request stream and no size limit applies.
            if (!buffered)
                return context.Request.InputStream;
            var body = new MemoryStream();
            context.Request.InputStream.CopyTo(body);
            // The limit is checked after the whole body is copied. With a limit of 1024, a
            // 1025-byte body throws and a 1024-byte one passes.
            if (maxRequestSizeIfBuffered >= 0 && body.Length > maxRequestSizeIfBuffered)
                throw new InvalidDataException("The request body is larger than " + maxRequestSizeIfBuffered + " bytes.");
            // Rewound so the caller reads from the first byte.
            body.Position = 0;
            return body;
        }

        public async Task AcceptWebSocketRequestAsync(Func<WebSocketContext, Task> userFunc)
        {
            // Null accepts the connection with no subprotocol.
            await userFunc(await context.AcceptWebSocketAsync(null));
        }
    }

    // The request and response of an HttpListenerContext, as the core sees them.
    internal class ListenerContext : IHttpRequestContext
    {
        internal ListenerContext(HttpListenerContext context)
        {
            // Request and response wrap the same listener context.
            Request = new ListenerRequest(context);
            Response = new ListenerResponse(context);
        }

        public IHttpRequest Request { get; }

        public IHttpResponse Response { get; }

        public IHttpRenderer Renderer { get; set; }
    }
}
