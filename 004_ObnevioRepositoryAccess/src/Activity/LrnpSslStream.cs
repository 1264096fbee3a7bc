/*
 * Wraps a NetworkStream in SslStream and keeps its own reference so DataAvailable can report bytes
 * waiting on the socket; these are raw encrypted bytes, not decrypted data already buffered.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace Obnevio.RepositoryAccess.Activity
{
    internal sealed class LrnpSslStream : SslStream
    {
        private NetworkStream innerStream;

        public bool DataAvailable => innerStream.DataAvailable;

        public LrnpSslStream(NetworkStream netStream, bool leaveInnerStreamOpen, RemoteCertificateValidationCallback userCertificateValidationCallback)
            : base(netStream, leaveInnerStreamOpen, userCertificateValidationCallback)
        {
            innerStream = netStream;
        }
    }
}
