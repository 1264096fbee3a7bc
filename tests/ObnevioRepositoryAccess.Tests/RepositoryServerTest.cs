using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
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
        return OpenSsl(folder => { }, folder => new X509Certificate2(File.ReadAllBytes(Path.Combine(folder, "cert.pfx")), "pw", X509KeyStorageFlags.Exportable),
            "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 30 " + (server ? "-subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1" : "-subj /CN=TestSigner"),
            "pkcs12 -export -inkey key.pem -in cert.pem -out cert.pfx -passout pass:pw -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
    }

    /// <summary>
    /// An RFC 3161 time-stamp token over the data, made with openssl ts by a throw-away authority.
    /// </summary>
    protected static byte[] TimeStampToken(byte[] data)
    {
        return OpenSsl(folder =>
        {
            File.WriteAllBytes(Path.Combine(folder, "data"), data);
            File.WriteAllText(Path.Combine(folder, "serial"), "01\n");
            File.WriteAllText(Path.Combine(folder, "tsa.cnf"), "[tsa]\ndefault_tsa = t\n[t]\nserial = serial\ndefault_policy = 1.2.3.4.1\ndigests = sha256\nsigner_digest = sha256\n");
        }, folder => File.ReadAllBytes(Path.Combine(folder, "token.der")),
            "req -x509 -newkey rsa:2048 -nodes -keyout tsa.key -out tsa.pem -days 30 -subj /CN=TSA -addext extendedKeyUsage=critical,timeStamping",
            "ts -query -data data -sha256 -cert -no_nonce -out request.tsq",
            "ts -reply -config tsa.cnf -queryfile request.tsq -signer tsa.pem -inkey tsa.key -token_out -out token.der");
    }

    /// <summary>
    /// Runs openssl with each of the commands in a new temporary folder that write fills first,
    /// and gives what read takes from the folder before it is deleted.
    /// </summary>
    protected static T OpenSsl<T>(Action<string> write, Func<string, T> read, params string[] commands)
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            write(folder);
            foreach (string arguments in commands)
            {
                using (Process openssl = Process.Start(new ProcessStartInfo("openssl", arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardError = true }))
                {
                    openssl.StandardError.ReadToEnd();
                    openssl.WaitForExit();
                    Assert.Equal(0, openssl.ExitCode);
                }
            }
            return read(folder);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    protected static void WriteEdoc(DocumentInfo doc, string text)
    {
        byte[] data = Encoding.UTF8.GetBytes(text);
        using (Stream stream = doc.WriteEdoc("text/plain", data.Length))
        {
            stream.Write(data, 0, data.Length);
        }
    }

    protected static string ReadAll(Stream stream)
    {
        using (StreamReader reader = new StreamReader(stream))
        {
            return reader.ReadToEnd();
        }
    }

    /// <summary>
    /// The SMTP side of one message, its commands as one text.
    /// </summary>
    protected static string ReceiveOneMessage(TcpListener listener)
    {
        using (TcpClient client = listener.AcceptTcpClient())
        using (StreamReader reader = new StreamReader(client.GetStream()))
        using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
        {
            string commands = "";
            writer.WriteLine("220 test");
            for (string line = reader.ReadLine(); line != null && !line.StartsWith("QUIT"); line = reader.ReadLine())
            {
                commands += line + "\n";
                if (line == "DATA")
                {
                    writer.WriteLine("354 go on");
                    while (reader.ReadLine() != ".")
                    {
                    }
                }
                writer.WriteLine("250 ok");
            }
            writer.WriteLine("221 bye");
            return commands;
        }
    }
}
