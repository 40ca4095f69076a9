using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Opc.UaFx.Server;
using App.Pipeline;

namespace App.Core
{
    internal partial class ListCertificateValidator
    {
        /// <summary>
        /// The same certificate: equal thumbprints.
        /// </summary>
        private static bool CertificatesMatch(X509Certificate2 trusted, X509Certificate2 presented)
        {
            return trusted.Thumbprint == presented.Thumbprint;
        }

        private void OnCertificateRejected(X509Certificate2 certificate)
        {
            this.certificateChecked?.Invoke(certificate);
        }
    }

    internal partial class ConnectionMonitor
    {
        /// <summary>
        /// Starts the OPC UA server of the configuration (a default one for null) on a thread of
        /// its own, unless it already runs; restart stops a running one first. With wait the call
        /// returns when the start is over. A failed start is kept as lastError and handed to
        /// onError.
        /// </summary>
        private void StartServers(ServerConfiguration configuration, bool restart, bool wait, Action<Exception> onError)
        {
            ConnectionState state;
            lock (servers)
            {
                if (isShuttingDown)
                {
                    return;
                }

                if (servers.TryGetValue(0, out state) && !state.isStopping)
                {
                    if (!restart)
                    {
                        return;
                    }

                    StopServer(state, true, onError);
                }

                state = new ConnectionState { config = configuration ?? new ServerConfiguration(), isStarting = true };
                state.server = new OpcUaServerHost(state.config);
                state.thread = new Thread(() =>
                {
                    try
                    {
                        state.server.Start();
                    }
                    catch (Exception ex)
                    {
                        if (TaskRunner.IsFatal(ex))
                        {
                            throw;
                        }

                        state.lastError = ex;
                        onError?.Invoke(ex);
                    }

                    state.isStarting = false;
                });
                servers[state.serverId] = state;
                state.thread.Start();
            }

            if (wait)
            {
                state.thread.Join();
            }
        }

        /// <summary>
        /// Stops the server on a thread of its own once its start is over. With wait the call
        /// returns when the stop is over. A failed stop is kept as lastError and handed to onError.
        /// </summary>
        private void StopServer(ConnectionState state, bool wait, Action<Exception> onError)
        {
            state.isStopping = true;

            Thread starting = state.thread;
            state.thread = new Thread(() =>
            {
                starting.Join();

                try
                {
                    state.server.Stop();
                }
                catch (Exception ex)
                {
                    if (TaskRunner.IsFatal(ex))
                    {
                        throw;
                    }

                    state.lastError = ex;
                    onError?.Invoke(ex);
                }
            });
            state.thread.Start();

            if (wait)
            {
                state.thread.Join();
            }
        }
    }

    internal partial class OpcUaServerHost
    {
        /// <summary>
        /// Starts the server at the configuration's endpoint with a DatabaseNodeManager, which
        /// builds the nodes from the database. Client certificates are checked against the
        /// configuration's list; the rejected ones go to its certificateCallback.
        /// </summary>
        public void Start()
        {
            ListCertificateValidator validator = new ListCertificateValidator(config.certificates);
            validator.CertificateChecked += config.certificateCallback;

            nodeManager = new DatabaseNodeManager();
            server = new OpcServer(config.endpointUrl, nodeManager);
            server.CertificateValidator = validator;
            server.Start();
            isStarted = true;
        }

        /// <summary>
        /// Stops a started server; its node manager releases the subscriptions and processors it
        /// holds.
        /// </summary>
        public void Stop()
        {
            if (!isStarted)
            {
                return;
            }

            isStarted = false;
            server.Dispose();
            nodeManager.Dispose();
        }
    }
}
