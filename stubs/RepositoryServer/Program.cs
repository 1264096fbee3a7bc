// Stand-in for the document repository server program that 004_ObnevioRepositoryAccess connects
// to. It serves one repository, kept in memory, on 127.0.0.1:
//   RepositoryServer <port> <user:password>... [--windows-user <name>]... [--repository <name>]
//                    [--session-timeout <seconds>] [--ldif <file>] [--tls <port> <file.pfx>]
// The repository name (default "Repository") is what clients log in to; sessions idle longer than
// the timeout (default 900 seconds) expire. The first user is the repository's administrator. The
// Windows accounts sign in with Negotiate (Windows sign-in is not rebuilt; see stubs/secur32), to
// the repository or to a server session; the first one is a server administrator. The LDIF file
// holds the directory its LDAP server profiles search. With --tls it also listens for TLS on the
// second port, showing the certificate (with its private key, no password) of the PKCS#12 file,
// and reports that port as its secure port. It runs until it is stopped (Ctrl+C).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace Obnevio.Stubs.RepositoryServer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port;
            List<string> users = new List<string>();
            List<string> windowsUsers = new List<string>();
            string name = "Repository";
            int timeout = 900;
            string ldif = null;
            int tlsPort = -1;
            string tlsCertificate = null;
            if (args.Length < 2 || !int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out port))
            {
                return Usage();
            }
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "--repository" && i + 1 < args.Length)
                {
                    name = args[++i];
                }
                else if (args[i] == "--session-timeout" && i + 1 < args.Length && int.TryParse(args[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out timeout))
                {
                    i++;
                }
                else if (args[i] == "--windows-user" && i + 1 < args.Length)
                {
                    windowsUsers.Add(args[++i]);
                }
                else if (args[i] == "--ldif" && i + 1 < args.Length)
                {
                    ldif = args[++i];
                }
                else if (args[i] == "--tls" && i + 2 < args.Length && int.TryParse(args[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out tlsPort))
                {
                    tlsCertificate = args[i + 2];
                    i += 2;
                }
                else if (args[i].IndexOf(':') > 0)
                {
                    users.Add(args[i]);
                }
                else
                {
                    return Usage();
                }
            }
            if (users.Count + windowsUsers.Count == 0)
            {
                return Usage();
            }

            RepositoryServer server = new RepositoryServer(port, users, name, TimeSpan.FromSeconds(timeout));
            foreach (string windowsUser in windowsUsers)
            {
                server.AddWindowsUser(windowsUser);
            }
            if (ldif != null)
            {
                server.LoadDirectory(ldif);
            }
            if (tlsCertificate != null)
            {
                server.ListenTls(tlsPort, new X509Certificate2(tlsCertificate, ""));
            }
            server.Start();
            Console.WriteLine("Repository \"{0}\" (stand-in server) listening on 127.0.0.1:{1}", name, server.Port);
            Console.WriteLine("Server signing certificate: {0}", server.SigningCertificate.Thumbprint);
            if (tlsCertificate != null)
            {
                Console.WriteLine("TLS on 127.0.0.1:{0}", server.SecurePort);
            }
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e)
            {
                e.Cancel = true;
                stop.Set();
            };
            stop.WaitOne();
            server.Stop();
            return 0;
        }

        private static int Usage()
        {
            Console.Error.WriteLine("usage: RepositoryServer <port> <user:password>... [--windows-user <name>]... [--repository <name>] [--session-timeout <seconds>] [--ldif <file>] [--tls <port> <file.pfx>]");
            return 1;
        }
    }
}
