using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace App.Core
{
    /// <summary>
    /// A long-polling session: the server fills Outbox and the client drains it one message per
    /// poll request.
    /// </summary>
    internal class StreamSession : ChannelBase
    {
        internal readonly string Id;
        internal volatile bool IsClosed;
        internal volatile bool IsStreaming;
        internal volatile bool IsAborted;
        private int counter;

        /// <summary>
        /// Serializes incoming messages so HandleIncomingMessageAsync never runs twice at once for
        /// this session.
        /// </summary>
        internal readonly SemaphoreSlim ReadLock = new SemaphoreSlim(1);
        internal readonly ConcurrentQueue<SessionHandler.QueuedMessage> Outbox = new ConcurrentQueue<SessionHandler.QueuedMessage>();
        /// <summary>
        /// Counts messages in Outbox; starts at zero so a poll blocks until something is queued.
        /// </summary>
        internal readonly SemaphoreSlim QueuedItems = new SemaphoreSlim(0);
        /// <summary>
        /// Held from enqueue until the message is sent out by a poll, limiting the outbox to one
        /// pending message.
        /// </summary>
        internal readonly SemaphoreSlim WriteLock = new SemaphoreSlim(1);

        internal StreamSession(string id, bool queueMessages, bool runKeepAlive) :
            base(queueMessages, runKeepAlive)
        {
            this.Id = id;
        }

        internal async Task OpenAsync(string remoteHostAddress)
        {
            await OpenConnectionAsync(remoteHostAddress);
        }

        internal async Task ConsumeMessageAsync(string message)
        {
            // Checked before and after taking the lock, since the session may close while waiting
            // for it.
            if (this.IsClosed)
            {
                return;
            }

            try
            {
                await this.ReadLock.WaitAsync();
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            if (this.IsClosed)
            {
                return;
            }

            try
            {
                await HandleIncomingMessageAsync(message);
            }
            finally
            {
                try
                {
                    this.ReadLock.Release();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        internal async Task EnqueueMessageAsync(byte[] message, bool isText)
        {
            // Checked again after the wait because the session may abort while the writer is
            // blocked.
            if (this.IsAborted)
            {
                return;
            }

            try
            {
                await this.WriteLock.WaitAsync();
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            if (this.IsAborted)
            {
                return;
            }

            Outbox.Enqueue(new SessionHandler.QueuedMessage
            {
                Payload = message,
                IsText = isText,
            });

            // Signals a waiting poll; if the semaphore is already disposed the message stays
            // unsent.
            try { this.QueuedItems.Release(); } catch (ObjectDisposedException) { return; } // server is down
        }

        /// <summary>
        /// Marks the session aborted and closed and disposes its semaphores, so writers and polls
        /// that come later return at once.
        /// </summary>
        internal void MakeInvalidAndDispose()
        {
            this.IsAborted = true;
            this.IsClosed = true;
            this.QueuedItems.Dispose();
            this.WriteLock.Dispose();
        }

        protected override Task SendBytesAsync(byte[] data, bool binary)
        {
            return EnqueueMessageAsync(data, !binary);
        }

        public override void KeepAlive()
        {
            PingWhenIdle();
        }

        internal async Task DisposeAsync()
        {
            this.MakeInvalidAndDispose();
        }

        public override async Task DisconnectAsync()
        {
            // Taking the read lock first makes the close wait for any message still being
            // processed.
            await this.ReadLock.WaitAsync();
            try
            {
                await Close();
            }
            finally
            {
                // IsClosed is set before releasing so writers that wake up see the session as
                // closed and return.
                this.IsClosed = true;
                this.ReadLock.Release(EmbeddedResources.GetFlag(20266));
                // Disposing the lock makes later ConsumeMessageAsync calls fail fast with
                // ObjectDisposedException, which they catch.
                this.ReadLock.Dispose();
            }
        }
    }
}
