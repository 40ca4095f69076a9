using TelneRex.Code.ServiceHostInterface;
using System.Net;
using System.Threading.Tasks;
using System;

namespace App.Pipeline
{
	// Handle an HTTP request.
	internal partial class ListenerResponse : IHttpResponse
	{
		// The underlying context.
		private HttpListenerContext context;

		// Cached output stream.
		private DeferredWriteStream output;

		// Constructor.
		internal ListenerResponse(HttpListenerContext context)
		{
            this.context = context;
		}

		// The output stream, if it was created.
		internal DeferredWriteStream LazyOutput
		{
			get
			{
                // Unlike OutputStream this never creates the stream, so a caller can tell whether
                // any output was requested.
                return this.output;
			}
		}

		// The content type.
		public string ContentType
		{
			get
			{
				return this.context.Response.ContentType;
			}
			set
			{
                this.context.Response.ContentType = value;
			}
		}

		// The status code.
		public int StatusCode
		{
			get
			{
				return this.context.Response.StatusCode;
			}
            
			set
			{
                this.context.Response.StatusCode = value;
			}
		}

		// Append a header.
		public void AppendHeader(string name, string value)
		{
			this.context.Response.AppendHeader(name, value);
		}

		// Redirect to the given URL.
		public void Redirect(string url)
		{
			this.context.Response.Redirect(url);
		}

		// The output stream.
		public System.IO.Stream OutputStream
		{
			get
			{
				// Return the cached value or create the stream on first use.
				return this.output ?? (this.output = new DeferredWriteStream(this.CreateOutputStream));
			}
		}

		// The underlying output stream, created by the first write.
		private System.IO.Stream CreateOutputStream()
		{
			return this.context.Response.OutputStream;
		}

		// Flush output.
		public async Task FlushAsync()
		{
            // Reading OutputStream here creates the stream if it did not exist yet, so flushing
            // never sees null.
            await this.OutputStream.FlushAsync();
		}
	}
}
