using System;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Obnevio.HttpClient;
using Obnevio.RepositoryAccess;
using Obnevio.Stubs.RepositoryServer;
using Xunit;

/// <summary>
/// Sessions over TLS: the stand-in server listens for TLS as well, with a test certificate that
/// the client trusts through SSL_CERT_FILE, the trust store OpenSSL (under the winhttp stand-in)
/// reads.
/// </summary>
public class SecureSessionTests : RepositoryServerTest
{
    private readonly X509Certificate2 certificate = TestCertificate(true);
    /// <summary>
    /// The PEM trust file named by SSL_CERT_FILE; Dispose deletes it.
    /// </summary>
    private readonly string trustFile = Path.GetTempFileName();

    public SecureSessionTests()
    {
        Trust(certificate);
        // Port 0 takes a free port, for plain and TLS listening alike; the TLS one becomes
        // SecurePort.
        server = new RepositoryServer(0, new[] { "admin:secret" }, "Repository", TimeSpan.FromMinutes(15));
        server.ListenTls(0, certificate);
        server.Start();
    }

    private void Trust(X509Certificate2 trusted)
    {
        // Base64 broken into 76-character lines between the markers, the PEM layout.
        File.WriteAllText(trustFile, "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(trusted.RawData, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n");
        Environment.SetEnvironmentVariable("SSL_CERT_FILE", trustFile);
    }

    public override void Dispose()
    {
        base.Dispose();
        // The variable is process-wide, so it is cleared for the tests that follow.
        Environment.SetEnvironmentVariable("SSL_CERT_FILE", null);
        File.Delete(trustFile);
    }

    [Fact]
    public void ASessionOverTlsTakesTheSecurePortTheServerReportsAndHoldsTheServerCertificate()
    {
        Server lfs = new Server("127.0.0.1", server.Port);
        // Refresh reads the server's settings, including the secure port the registration takes
        // up.
        lfs.Refresh();
        lfs.IsConnectionSecure = true;
        RepositoryRegistration registration = new RepositoryRegistration(lfs, "Repository");
        Assert.Equal(server.SecurePort, registration.SecurePort);
        Assert.True(registration.UseTls);
        Assert.True(new Repository(registration).IsTlsPreferred);

        session = Session.Create(registration, "admin", "secret");
        Assert.True(session.IsSecure);
        Assert.Equal(1, Folder.GetRootFolder(session).Id);
        CertificateInfo info = session.ServerCertificateInfo;
        Assert.Equal(certificate.Subject, info.Subject);
        Assert.Equal(certificate.Issuer, info.Issuer);
        Assert.Equal(certificate.NotBefore, info.ValidFrom);
        Assert.Equal(certificate.NotAfter, info.Expiry);
        Assert.Equal(certificate.Thumbprint, info.Thumbprint);
        Assert.StartsWith("TLS", info.ProtocolName);
        Assert.Equal("sha256WithRSAEncryption", info.SignatureAlgorithmName);
        Assert.True(info.KeySize >= 128);
    }

    /// <summary>
    /// The log-in fails (ERROR_WINHTTP_SECURE_FAILURE) on a certificate that names another host,
    /// and on one the client does not trust; the session stays logged out.
    /// </summary>
    [Fact]
    public void TheServerCertificateMustNameTheServerAndBeTrusted()
    {
        Session s = new Session();
        AssertSecureFailure(() => s.LogIn("admin", "secret", new RepositoryRegistration("localhost", "Repository", server.Port, server.SecurePort) { UseTls = true }));
        Assert.False(s.IsAuthenticated);

        // The trust file now holds a newly made certificate, so the server's own is no longer
        // trusted.
        Trust(TestCertificate(true));
        s = new Session();
        AssertSecureFailure(() => s.LogIn("admin", "secret", new RepositoryRegistration("127.0.0.1", "Repository", server.Port, server.SecurePort) { UseTls = true }));
        Assert.False(s.IsAuthenticated);
    }

    private static void AssertSecureFailure(Action logIn)
    {
        HttpException e = Assert.Throws<HttpException>(logIn);
        Assert.Equal(12175, Assert.IsType<Win32Exception>(e.InnerException).NativeErrorCode);
    }
}
