using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Obnevio.RepositoryAccess;
using Obnevio.Stubs.RepositoryServer;
using Xunit;

/// <summary>
/// Tests run from Session against the stand-in repository server (stubs/RepositoryServer), which
/// a test starts on a free port of 127.0.0.1 and Dispose stops, logging "session" out first.
/// </summary>
public abstract class RepositoryServerTest : IDisposable
{
    protected RepositoryServer server;
    protected Session session;

    protected void Start(TimeSpan sessionTimeout, params string[] users)
    {
        server = new RepositoryServer(0, users, "Repository", sessionTimeout);
        server.Start();
    }

    protected RepositoryRegistration Registration
    {
        get { return new RepositoryRegistration("127.0.0.1", "Repository", server.Port, 443); }
    }

    protected Session LogIn(string user, string password)
    {
        return Session.Create(Registration, user, password);
    }

    public virtual void Dispose()
    {
        if (session != null && session.IsAuthenticated)
        {
            session.LogOut();
        }
        if (server != null)
        {
            server.Stop();
        }
    }

    /// <summary>
    /// A self-signed RSA certificate with its private key, made with openssl; a server's names
    /// 127.0.0.1 (common name and subjectAltName), as a TLS client checks.
    /// </summary>
    protected static X509Certificate2 TestCertificate(bool server = false)
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            foreach (string arguments in new[]
            {
                "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 30 " + (server ? "-subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1" : "-subj /CN=TestSigner"),
                "pkcs12 -export -inkey key.pem -in cert.pem -out cert.pfx -passout pass:pw -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1",
            })
            {
                using (Process openssl = Process.Start(new ProcessStartInfo("openssl", arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardError = true }))
                {
                    openssl.StandardError.ReadToEnd();
                    openssl.WaitForExit();
                    Assert.Equal(0, openssl.ExitCode);
                }
            }
            return new X509Certificate2(File.ReadAllBytes(Path.Combine(folder, "cert.pfx")), "pw", X509KeyStorageFlags.Exportable);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
