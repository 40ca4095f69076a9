using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace App.Pipeline
{
    /// <summary>
    /// An output stream that creates the real one on first use.
    /// </summary>
    internal class DeferredWriteStream : Stream
    {
        /// <summary>
        /// Called on the first Flush or Write, not at construction.
        /// </summary>
        private readonly Func<Stream> factory;

        private Stream inner;

        internal DeferredWriteStream(Func<Stream> factory)
        {
            this.factory = factory;
        }

        private Stream Inner
        {
            // Once created, the inner stream is reused for every later call.
            get { return inner ?? (inner = factory()); }
        }

        public override bool CanRead
        {
            get { return false; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        /// <summary>
        /// The stream cannot seek, so neither length nor position is available.
        /// </summary>
        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override void Flush()
        {
            Inner.Flush();
        }

        public override Task FlushAsync(CancellationToken cancellationToken)
        {
            return Inner.FlushAsync(cancellationToken);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            Inner.Write(buffer, offset, count);
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            return Inner.WriteAsync(buffer, offset, count, cancellationToken);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            // If nothing was ever written or flushed, the factory never runs and nothing is
            // disposed.
            if (disposing)
                inner?.Dispose();
            base.Dispose(disposing);
        }
    }
}
