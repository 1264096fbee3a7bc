/*
 * Parses the command line, opens a connection and a single request on it, sends the request, then
 * prints the certificate if there is one, the status line, each header and the body read as UTF-8.
 * The nested using blocks dispose the reader, response, request and connection in reverse order,
 * even when a step throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Obnevio.HttpClient;

// Sends one request through 007 (and the winhttp stand-in) and prints the status, the headers and
// the body: HttpClientExample [--secure] <host> <port> <path> [<method>] [<user> <password>]
// With --secure the request goes over TLS and the server certificate is printed first.
internal static class Program
{
    private static int Main(string[] args)
    {
        // --secure is recognised only as the first argument. Dropping it keeps the positional
        // indexes below the same in both modes.
        bool secure = args.Length > 0 && args[0] == "--secure";
        if (secure)
        {
            args = args.Skip(1).ToArray();
        }
        // Host, port and path are required. A non-numeric port makes int.Parse throw instead of
        // printing the usage line.
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: HttpClientExample [--secure] <host> <port> <path> [<method>] [<user> <password>]");
            return 1;
        }
        using (HttpConnection connection = new HttpConnection(args[0], int.Parse(args[1])) { IsSecure = secure })
        using (HttpRequest request = connection.CreateRequest(new Uri(args[2], UriKind.Relative)))
        {
            request.Method = args.Length > 3 ? args[3] : "GET";
            // Credentials need both a user and a password. With five arguments, a user but no
            // password, no credentials are set.
            if (args.Length > 5)
            {
                request.Credentials = new HttpCredential { UserName = args[4], Password = args[5], Scheme = HttpAuthenticationScheme.Basic };
            }
            using (HttpResponse response = request.SendRequest())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                // Read after SendRequest; when it is null, the two certificate lines are skipped.
                HttpCertificateInfo certificate = request.CertificateInfo;
                if (certificate != null)
                {
                    Console.WriteLine("Certificate: {0}, issued by {1}, valid {2:u} to {3:u}", certificate.Subject, certificate.Issuer, certificate.ValidFrom, certificate.Expiry);
                    Console.WriteLine("  {0}, {1}, {2} ({3} bits), thumbprint {4}", certificate.ProtocolName, certificate.SignatureAlgorithmName, certificate.EncryptionAlgorithmName, certificate.KeySize, certificate.Thumbprint);
                }
                Console.WriteLine("{0} {1}", (int)response.StatusCode, response.StatusDescription);
                foreach (var header in response.Headers)
                {
                    Console.WriteLine("{0}: {1}", header.Key, header.Value);
                }
                Console.WriteLine();
                Console.WriteLine(reader.ReadToEnd());
            }
        }
        return 0;
    }
}
