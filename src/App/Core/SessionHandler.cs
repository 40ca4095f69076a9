using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using TelneRex.Code.ServiceHostInterface;
using App.Pipeline;

namespace App.Core
{
    internal partial class SessionHandler
    {
        public const int TimeoutSeconds = 30;

        private SessionHandler()
        {
        }

        private static readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();
        internal static Dictionary<string, StreamSession> Sessions = new Dictionary<string, StreamSession>();

        public struct QueuedMessage
        {
            public byte[] Payload;
            public bool IsText;
        }

        /// <summary>
        /// Answers a request the session protocol refuses with 400 Bad Request and no body.
        /// </summary>
        private static void SendErrorResponse(IHttpRequestContext ctx)
        {
            ctx.Response.StatusCode = 400;
        }

        /// <summary>
        /// A new random session id of exactly the length a poll request must send.
        /// </summary>
        private static string CreateSessionId()
        {
            var data = new byte[EmbeddedResources.GetFlag(19910)];
            rng.GetBytes(data);
            return BitConverter.ToString(data).Replace("-", "").Substring(0, data.Length);
        }

        /// <summary>
        /// Every request is answered inside this method; any non-fatal exception is swallowed at
        /// the end, so a failed step just ends the response without an error body.
        /// </summary>
        internal static async Task ProcessHttpRequest(IHttpRequestContext ctx)
        {
            IHttpRequest httpRequest = ctx.Request;

            // Requests with any other HTTP method are rejected before the query string is read.
            if (ctx.Request.HttpMethod.ToUpperInvariant() != EmbeddedResources2.GetString2(94529))
            {
                SendErrorResponse(ctx); return;
            }

            string hostProcedure = httpRequest.QueryString[EmbeddedResources2.GetString2(42414)];

            try
            {
                if (hostProcedure == EmbeddedResources2.GetString2(94538))
                {
                    StreamSession clientNew = null;
                    // The id is created and registered under the same lock that lookups use, so a
                    // poll never sees a half-added session.
                    lock (Sessions)
                    {
                        clientNew = new StreamSession(CreateSessionId(), EmbeddedResources.GetFlag(19858) != 0, EmbeddedResources.GetFlag(19862) != 0);
                        new DatapointSession(clientNew);
                        Sessions.Add(clientNew.Id, clientNew);
                    }
                    // The session is opened only after it is in Sessions, so its id is reachable
                    // while opening runs.
                    await clientNew.OpenAsync(httpRequest.RemoteHostAddress);
                    ctx.Response.ContentType = EmbeddedResources2.GetString2(94547) + Encoding.UTF8.WebName;
                    using (var writer = new StreamWriter(ctx.Response.OutputStream))
                    {
                        await writer.WriteAsync(clientNew.Id);
                    }
                }
                else if (hostProcedure == EmbeddedResources2.GetString2(94588)
                    || hostProcedure == EmbeddedResources2.GetString2(94603)
                    || hostProcedure == EmbeddedResources2.GetString2(94612))
                {
                    Stream stream = httpRequest.GetInputStream(EmbeddedResources.GetFlag(19894) != 0, EmbeddedResources.GetFlag(19898));
                    using (var streamReader = new StreamReader(stream, Encoding.UTF8, EmbeddedResources.GetFlag(19902) != 0))
                    {
                        char[] buff = new char[EmbeddedResources.GetFlag(19910)];
                        int recv = 0;
                        int read;
                        // Reads until the buffer is full or the body ends; the session id must
                        // fill the buffer exactly, so a shorter body is rejected.
                        while ((read = await streamReader.ReadAsync(buff, recv, buff.Length - recv)) > 0)
                        {
                            recv += read;
                        }

                        if (recv < buff.Length) { SendErrorResponse(ctx); return; }

                        String client_proposal_id = new string(buff);
                        buff = null;

                        // Sessions is a plain Dictionary, so every read also takes the lock
                        // against concurrent Add calls.
                        StreamSession client = null; lock (Sessions) { Sessions.TryGetValue(client_proposal_id, out client); }

                        if (client == null) { SendErrorResponse(ctx); return; }

                        if (hostProcedure == EmbeddedResources2.GetString2(94588))
                        {
                            bool signaled = false;
                            bool aborted = false;
                            // A session that is already streaming cannot be polled; checking again
                            // after the wait catches a switch that happened while waiting.
                            if (client.IsStreaming)
                            {
                                aborted = true;
                            }

                            try
                            {
                                if (!aborted)
                                {
                                    // blocking until client sends messages or server wants to invalidate the session
                                    signaled = await client.QueuedItems.WaitAsync(EmbeddedResources.GetFlag(19954));
                                }
                            }
                            catch (ObjectDisposedException)
                            {
                                // The semaphore is disposed when the session is torn down, which
                                // ends any pending poll as aborted.
                                aborted = true;
                            }

                            if (client.IsStreaming)
                            {
                                aborted = true;
                            }

                            if (aborted)
                            {
                                SendErrorResponse(ctx); return;
                            }

                            if (signaled)
                            {
                                // Each successful wait consumes exactly one Release from the
                                // enqueue side, and that Release follows its Enqueue, so the queue
                                // is not empty here.
                                client.Outbox.TryDequeue(out QueuedMessage actual_message); // the Semaphore will ensure that we have a valid message instance
                                ctx.Response.ContentType = EmbeddedResources2.GetString2(94623);

                                try
                                {
                                    using (Stream remoteStream = ctx.Response.OutputStream)
                                    {
                                        {
                                            byte[] marker = new byte[1];
                                            // The first byte tells the client whether the rest is
                                            // raw text or Base64 binary.
                                            marker[0] = (byte)(actual_message.IsText ? EmbeddedResources.GetFlag(19990) : EmbeddedResources.GetFlag(19986));
                                            await remoteStream.WriteAsync(marker, 0, marker.Length);
                                        }
                                        if (actual_message.IsText)
                                        {
                                            await remoteStream.WriteAsync(actual_message.Payload, 0, actual_message.Payload.Length);
                                        }
                                        else
                                        {  // send over a base64

                                            string base64 = Convert.ToBase64String(actual_message.Payload);
                                            byte[] base64_raw = new byte[base64.Length];
                                            // Base64 output is ASCII only, so casting each char to
                                            // a byte gives its exact encoding; for example 3
                                            // payload bytes become 4 characters and 4 bytes.
                                            for (int i = 0; i < base64.Length; i += 1) { base64_raw[i] = (byte)base64[i]; }
                                            await remoteStream.WriteAsync(base64_raw, 0, base64_raw.Length);
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    // A message that was not delivered goes back for the next
                                    // poll, and the write lock stays held until that poll sends it.
                                    client.Outbox.Enqueue(actual_message);
                                    client.QueuedItems.Release();
                                    throw;
                                }

                                try
                                {
                                    // Releasing the write lock after delivery lets the next
                                    // EnqueueMessageAsync proceed, so at most one message waits in
                                    // the outbox at a time.
                                    client.WriteLock.Release();
                                }
                                catch (ObjectDisposedException)
                                {
                                }
                            }
                            else
                            {
                                ctx.Response.ContentType = EmbeddedResources2.GetString2(94547) + Encoding.UTF8.WebName;
                                using (var writer = new StreamWriter(ctx.Response.OutputStream, Encoding.UTF8))
                                {
                                    await writer.WriteAsync(EmbeddedResources2.GetString2(45716));
                                }
                            }
                        }
                        else if (hostProcedure == EmbeddedResources2.GetString2(94603))
                        {
                            var strBuff = new StringBuilder();
                            buff = new char[EmbeddedResources.GetFlag(20058)];
                            // The first read takes a selector ahead of the message text; too short
                            // a read is rejected.
                            var res = await streamReader.ReadAsync(buff, 0, EmbeddedResources.GetFlag(20066));
                            if (res <= EmbeddedResources.GetFlag(20078)) { SendErrorResponse(ctx); return; }
                            var sel = buff[EmbeddedResources.GetFlag(20082)];

                            while ((res = await streamReader.ReadAsync(buff, 0, buff.Length)) > 0)
                            {
                                // A message that would pass the size limit invalidates and removes
                                // the whole session instead of being cut short.
                                if ((strBuff.Length + res) > EmbeddedResources.GetFlag(20086))
                                {
                                    client.MakeInvalidAndDispose();
                                    await AppEnvironment.RemoveInvalidatedSessions(httpRequest, EmbeddedResources.GetFlag(20090) != 0);
                                    return;
                                }

                                strBuff.Append(buff, 0, res);
                            }

                            // The selector is checked only after the body has been drained, so the
                            // stream is fully read either way.
                            if (sel != EmbeddedResources.GetFlag(20122))
                            {
                                SendErrorResponse(ctx); return;
                            }

                            await client.ConsumeMessageAsync(strBuff.ToString());
                            ctx.Response.ContentType = EmbeddedResources2.GetString2(94623);
                        }
                        else if (hostProcedure == EmbeddedResources2.GetString2(94612))
                        {
                            await client.DisconnectAsync();
                            ctx.Response.ContentType = EmbeddedResources2.GetString2(94623);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (TaskRunner.IsFatal(e))
                {
                    throw;
                }
            }
        }
    }
}
