using System;
using System.Security.Cryptography.X509Certificates;

namespace App.Core
{
    internal partial class ListCertificateValidator
    {
        private static bool CertificatesMatch(X509Certificate2 trusted, X509Certificate2 presented)
        {
            throw new NotImplementedException("issue 5");
        }

        private void OnCertificateRejected(X509Certificate2 certificate)
        {
            throw new NotImplementedException("issue 5");
        }
    }

    internal partial class ConnectionMonitor
    {
        private void StartServers(ServerConfiguration configuration, bool restart, bool wait, Action<Exception> onError)
        {
            throw new NotImplementedException("issue 5");
        }

        private void StopServer(ConnectionState state, bool wait, Action<Exception> onError)
        {
            throw new NotImplementedException("issue 5");
        }
    }
}
