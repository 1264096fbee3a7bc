/*
 * Drives the HTTP client end to end against a one-shot TCP server on the loopback address. Each
 * test starts a listener on a free port and hands a canned response to Serve. It then sends
 * through HttpConnection and HttpRequest and waits on the Serve task to compare the parsed request
 * line, headers and body with what it set. Serve answers one connection per call, so a test
 * expecting several round trips chains several calls. Helpers build a zlib body for deflate
 * answers and a self-signed certificate for TLS, and each test stops its listener in finally so
 * the port is released even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Obnevio.HttpClient;
using Xunit;

/// <summary>
/// Sends requests through ObnevioHttpClient and the winhttp stand-in (stubs/winhttp) to a small
/// HTTP listener on 127.0.0.1 that records what reaches it and answers with a given response.
/// </summary>
public class HttpClientTests
{
    /// <summary>
    /// Holds one request as Serve parsed it: the request line, each header line in arrival order
    /// with its original casing, and the body bytes with any chunked framing removed.
    /// </summary>
    private sealed class ReceivedRequest
    {
        public string RequestLine;
        public List<string> Headers = new List<string>();
        public byte[] Body;

        /// <summary>
        /// Returns every value of the named header, matched case-insensitively on the "Name:"
        /// prefix and trimmed, in arrival order. An absent header gives an empty array and a
        /// repeated one gives several entries, which is how the tests check that a header such as
        /// Content-Length went out once.
        /// </summary>
        public string[] Header(string name)
        {
            return Headers.Where(h => h.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))
                .Select(h => h.Substring(name.Length + 1).Trim()).ToArray();
        }
    }

    /// <summary>
    /// Accepts one connection (over TLS when given a certificate), reads one request (body by
    /// Content-Length or chunked) and writes the response.
    /// </summary>
    private static Task<ReceivedRequest> Serve(TcpListener listener, byte[] response, X509Certificate2 certificate = null)
    {
        // The work runs on a pool thread so the test can go on to send. AcceptTcpClient blocks
        // until the client connects, which is why every test calls Serve before sending.
        return Task.Run(() =>
        {
            using (TcpClient client = listener.AcceptTcpClient())
            {
                Stream stream = client.GetStream();
                if (certificate != null)
                {
                    var tls = new SslStream(stream);
                    // Server side of TLS with no client certificate, TLS 1.2 only and no
                    // revocation check; from here on every read and write goes through the
                    // decrypted stream.
                    tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    stream = tls;
                }
                var request = new ReceivedRequest { RequestLine = ReadLine(stream) };
                // Header lines are read up to the first empty line. ReadLine also returns an empty
                // string when the connection closes, so the loop stops at the end of the stream
                // too.
                for (string line = ReadLine(stream); line.Length > 0; line = ReadLine(stream))
                {
                    request.Headers.Add(line);
                }
                var body = new MemoryStream();
                // Contains rather than equality, so a header of "gzip, chunked" is also read as
                // chunked.
                if (request.Header("Transfer-Encoding").Any(v => v.Contains("chunked")))
                {
                    // Each chunk size line is hex: "5" gives 5 and "7" gives 7, and a size of 0
                    // ends the loop. The ReadLine after each chunk's data consumes the CRLF that
                    // follows it.
                    for (int size = Convert.ToInt32(ReadLine(stream), 16); size > 0; size = Convert.ToInt32(ReadLine(stream), 16))
                    {
                        body.Write(ReadExactly(stream, size), 0, size);
                        ReadLine(stream);
                    }
                    // Consumes the empty line after the zero-size chunk; no trailer headers are
                    // read.
                    ReadLine(stream);
                }
                else if (request.Header("Content-Length").Length > 0)
                {
                    // Only the first Content-Length value is used; with neither header the body
                    // stays empty.
                    int length = int.Parse(request.Header("Content-Length")[0]);
                    body.Write(ReadExactly(stream, length), 0, length);
                }
                request.Body = body.ToArray();
                // The response goes out only after the whole request has been read, so a test
                // reading Result after SendRequest sees the complete request. Disposing the client
                // then closes the connection.
                stream.Write(response, 0, response.Length);
                return request;
            }
        });
    }

    /// <summary>
    /// Reads bytes up to '\n' or the end of the stream and drops every '\r', so "Host: x\r\n" gives
    /// "Host: x". Each byte becomes one char, which fits the ASCII request head.
    /// </summary>
    private static string ReadLine(Stream stream)
    {
        var line = new StringBuilder();
        for (int c = stream.ReadByte(); c != '\n' && c != -1; c = stream.ReadByte())
        {
            if (c != '\r') line.Append((char)c);
        }
        return line.ToString();
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked for, so it is called again until count bytes
    /// have arrived.
    /// </summary>
    private static byte[] ReadExactly(Stream stream, int count)
    {
        var buffer = new byte[count];
        for (int read = 0; read < count;)
        {
            read += stream.Read(buffer, read, count - read);
        }
        return buffer;
    }

    private static TcpListener StartListener()
    {
        // Port 0 lets the system pick a free port, which PortOf then reads back from the bound
        // endpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return listener;
    }

    private static int PortOf(TcpListener listener)
    {
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// A zlib stream (2-byte header, raw deflate, Adler-32), as a server sends for
    /// "Content-Encoding: deflate".
    /// </summary>
    private static byte[] Zlib(byte[] data)
    {
        // DeflateStream writes only raw deflate, so the two header bytes go in first by hand and
        // the checksum goes in last.
        var output = new MemoryStream();
        output.WriteByte(0x78);
        output.WriteByte(0x9C);
        // leaveOpen keeps output usable after the DeflateStream is disposed. Disposing it flushes
        // the final deflate block before the checksum is appended.
        using (var deflate = new DeflateStream(output, CompressionMode.Compress, true))
        {
            deflate.Write(data, 0, data.Length);
        }
        // Adler-32 over the uncompressed bytes, with both sums kept modulo 65521. For the single
        // byte 'a' (97), a becomes 98 and b becomes 98, giving 0x00620062.
        uint a = 1, b = 0;
        foreach (byte x in data)
        {
            a = (a + x) % 65521;
            b = (b + a) % 65521;
        }
        uint adler = (b << 16) | a;
        // The checksum is stored high byte first, as zlib requires.
        output.Write(new[] { (byte)(adler >> 24), (byte)(adler >> 16), (byte)(adler >> 8), (byte)adler }, 0, 4);
        return output.ToArray();
    }

    /// <summary>
    /// A self-signed certificate for 127.0.0.1 (common name and subjectAltName) with its private
    /// key, made with openssl in the folder, which keeps it as cert.pem.
    /// </summary>
    private static X509Certificate2 ServerCertificate(string folder)
    {
        // The first command makes a key and a self-signed certificate. The second packs both into
        // cert.pfx under the password "pw", because the server side of TLS needs the private key
        // together with the certificate.
        foreach (string arguments in new[]
        {
            "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 30 -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1",
            "pkcs12 -export -inkey key.pem -in cert.pem -out cert.pfx -passout pass:pw -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1",
        })
        {
            using (Process openssl = Process.Start(new ProcessStartInfo("openssl", arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardError = true }))
            {
                // Standard error is drained before WaitForExit so a full pipe cannot stall
                // openssl; a non-zero exit code fails the test here.
                openssl.StandardError.ReadToEnd();
                openssl.WaitForExit();
                Assert.Equal(0, openssl.ExitCode);
            }
        }
        return new X509Certificate2(Path.Combine(folder, "cert.pfx"), "pw");
    }

    private static string ReadAll(HttpResponse response)
    {
        // Decodes the whole body as UTF-8; for a deflate answer this is the inflated text.
        using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
        {
            return reader.ReadToEnd();
        }
    }

    [Fact]
    public void CustomVerbWithHostBodyAndBasicCredentialsReachesTheServerAndTheDeflatedAnswerComesBack()
    {
        TcpListener listener = StartListener();
        try
        {
            // 200 copies of the same element compress well, so the compressed and the plain
            // lengths clearly differ.
            string answer = string.Concat(Enumerable.Repeat("<entry name=\"a\"/>", 200));
            byte[] zipped = Zlib(Encoding.UTF8.GetBytes(answer));
            // Content-Length is the compressed length, as a server sends it on the wire.
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 207 Multi-Status\r\nServer: test\r\nContent-Encoding: deflate\r\n"
                + "X-LF-Supports: a,b\r\nSet-Cookie: sesstoken=abc; Path=/\r\nContent-Length: " + zipped.Length + "\r\n\r\n");
            Task<ReceivedRequest> served = Serve(listener, head.Concat(zipped).ToArray());

            using (var connection = new HttpConnection("127.0.0.1", PortOf(listener)))
            using (HttpRequest request = connection.CreateRequest(new Uri("/+LF/sess/cur?fields=groups", UriKind.Relative)))
            {
                request.Method = "XREPORT";
                request.Host = "repo-1";
                request.Credentials = new HttpCredential { UserName = "a", Password = "b", Scheme = HttpAuthenticationScheme.Basic };
                request.ContentType = "application/xml";
                request.Accept = "text/xml";
                request.Headers.Add("X-LF-Protocol", "report=3,2,1");
                byte[] body = Encoding.UTF8.GetBytes("<report/>");
                request.GetRequestStream().Write(body, 0, body.Length);
                using (HttpResponse response = request.SendRequest())
                {
                    // Waiting here cannot hang, because Serve has already written its answer by
                    // the time SendRequest returns.
                    ReceivedRequest received = served.Result;
                    // The custom verb and the relative Uri's path and query reach the request line
                    // unchanged.
                    Assert.Equal("XREPORT /+LF/sess/cur?fields=groups HTTP/1.1", received.RequestLine);
                    // Host carries the value set on the request, not the connection's address.
                    Assert.Equal(new[] { "repo-1" }, received.Header("Host"));
                    // Basic authentication sends the user name and password joined by a colon and
                    // Base64-encoded.
                    Assert.Equal(new[] { "Basic YTpi" }, received.Header("Authorization"));
                    Assert.Equal(new[] { "report=3,2,1" }, received.Header("X-LF-Protocol"));
                    Assert.Equal(new[] { "application/xml" }, received.Header("Content-Type"));
                    Assert.Equal(new[] { "text/xml" }, received.Header("Accept"));
                    // "<report/>" is 9 UTF-8 bytes, announced once.
                    Assert.Equal(new[] { "9" }, received.Header("Content-Length"));
                    Assert.Equal("<report/>", Encoding.UTF8.GetString(received.Body));

                    Assert.Equal((HttpStatusCode)207, response.StatusCode);
                    Assert.Equal("Multi-Status", response.StatusDescription);
                    Assert.Equal("test", response.Server);
                    // Looked up in lowercase though the server sent "X-LF-Supports", so the lookup
                    // ignores case.
                    Assert.Equal("a,b", response.GetResponseHeader("x-lf-supports"));
                    Assert.Equal("sesstoken=abc; Path=/", response.Headers["Set-Cookie"]);
                    // ContentLength reports the compressed length from the header, while ReadAll
                    // below returns the inflated text.
                    Assert.Equal(zipped.Length, response.ContentLength);
                    Assert.True(response.IsCompressed);
                    Assert.Equal(answer, ReadAll(response));
                }
            }
        }
        finally
        {
            listener.Stop();
        }
    }

    /// <summary>
    /// A GET with a body, sent buffered with a known length, chunked (alone or after a transfer
    /// coding, "chunked" last), or straight to the wire
    /// with its Content-Length set both as a header and as ContentLength (as the repository
    /// client does): the body arrives whole and its length is announced once. The answer comes
    /// back chunked.
    /// </summary>
    [Theory]
    [InlineData("buffered")]
    [InlineData("chunked")]
    [InlineData("gzip")]
    [InlineData("streamed")]
    public void RequestBodiesArriveWholeAndChunkedAnswersAreRead(string mode)
    {
        TcpListener listener = StartListener();
        try
        {
            byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n5\r\nhello\r\n7\r\n, world\r\n0\r\n\r\n");
            Task<ReceivedRequest> served = Serve(listener, response);
            // 50,000 bytes, written below in two calls of 20,000 and 30,000 so the body crosses a
            // write boundary.
            byte[] body = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("0123456789", 5000)));

            using (var connection = new HttpConnection("127.0.0.1", PortOf(listener)))
            using (HttpRequest request = connection.CreateRequest(new Uri("/+LF/sessionvariable", UriKind.Relative)))
            {
                // "chunked" and "gzip" both send chunked; "gzip" also names gzip as a transfer
                // coding, which must be listed before chunked.
                if (mode == "chunked" || mode == "gzip")
                {
                    request.SendChunked = true;
                    request.TransferEncoding = mode == "gzip" ? "gzip" : null;
                }
                else
                {
                    // "buffered" lets the request collect the body before sending it. "streamed"
                    // turns buffering off and also adds the Content-Length header by hand, so the
                    // test checks that the header still goes out only once.
                    request.AllowWriteStreamBuffering = mode == "buffered";
                    if (mode == "streamed")
                    {
                        request.Headers.Add("Content-Length", body.Length.ToString());
                    }
                    request.ContentLength = body.Length;
                }
                Stream stream = request.GetRequestStream();
                stream.Write(body, 0, 20000);
                stream.Write(body, 20000, body.Length - 20000);
                using (HttpResponse response2 = request.SendRequest())
                {
                    ReceivedRequest received = served.Result;
                    Assert.Equal("GET /+LF/sessionvariable HTTP/1.1", received.RequestLine);
                    // In the gzip mode too, the server gets the original bytes back after removing
                    // the chunk framing.
                    Assert.Equal(body, received.Body);
                    if (mode == "chunked" || mode == "gzip")
                    {
                        Assert.Empty(received.Header("Content-Length"));
                        // A single Transfer-Encoding header naming gzip before chunked, with no
                        // Content-Length next to it.
                        Assert.Equal(new[] { mode == "gzip" ? "gzip, chunked" : "chunked" }, received.Header("Transfer-Encoding"));
                    }
                    else
                    {
                        Assert.Equal(new[] { body.Length.ToString() }, received.Header("Content-Length"));
                    }

                    Assert.Equal(HttpStatusCode.OK, response2.StatusCode);
                    // The chunked answer has no Content-Length, so ContentLength is -1, and
                    // reading joins the chunks "hello" and ", world".
                    Assert.Equal(-1, response2.ContentLength);
                    Assert.False(response2.IsCompressed);
                    Assert.Equal("hello, world", ReadAll(response2));
                }
            }
        }
        finally
        {
            listener.Stop();
        }
    }

    /// <summary>
    /// Negotiate through the secur32 stand-in (stubs/secur32), whose tokens are the signed-in
    /// user's name and the target: the first token goes to HTTP/&lt;host&gt;, the server's 401
    /// with a token of its own gets the request sent again with the next token (which carries
    /// the server's), and a 401 without a token is the answer.
    /// </summary>
    [Fact]
    public void NegotiateSendsTheSignedInUsersTokenAndAnswersTheServersNextRound()
    {
        TcpListener listener = StartListener();
        try
        {
            // The challenge offers Basic and Negotiate. The Negotiate token is the Base64 of
            // "server says", which the client's next token has to carry back.
            byte[] challenge = Encoding.ASCII.GetBytes("HTTP/1.1 401 Unauthorized\r\nWWW-Authenticate: Basic realm=\"r\", Negotiate " + Convert.ToBase64String(Encoding.UTF8.GetBytes("server says"))
                + "\r\nContent-Length: 0\r\n\r\n");
            byte[] accepted = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\n\r\nok");
            byte[] refused = Encoding.ASCII.GetBytes("HTTP/1.1 401 Unauthorized\r\nWWW-Authenticate: Negotiate\r\nContent-Length: 0\r\n\r\n");
            // Three Serve calls in a row, each taking one connection, so the exchange uses three
            // separate connections: challenge, acceptance, refusal.
            Task<ReceivedRequest[]> served = Task.Run(() => new[] { Serve(listener, challenge).Result, Serve(listener, accepted).Result, Serve(listener, refused).Result });
            string first = Environment.UserName + "\nHTTP/127.0.0.1";

            using (var connection = new HttpConnection("127.0.0.1", PortOf(listener)))
            {
                using (HttpRequest request = connection.CreateRequest())
                {
                    request.Method = "OPTIONS";
                    // The credential names no user, so the signed-in user's token is sent. The 401
                    // with a server token leads to a second send, and only its 200 is returned.
                    request.Credentials = new HttpCredential { Scheme = HttpAuthenticationScheme.Negotiate };
                    using (HttpResponse response = request.SendRequest())
                    {
                        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                        Assert.Equal("ok", ReadAll(response));
                    }
                }
                using (HttpRequest request = connection.CreateRequest())
                {
                    // The second request starts a fresh exchange. Its 401 carries no token, so it
                    // is returned as the response instead of being retried.
                    request.Credentials = new HttpCredential { Scheme = HttpAuthenticationScheme.InheritedCredentials };
                    using (HttpResponse response = request.SendRequest())
                    {
                        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
                        Assert.Equal(HttpAuthenticationScheme.Negotiate, response.PreferredAuthScheme);
                    }
                }
            }
            // Single checks that each server saw exactly one Authorization header. The "Negotiate
            // " prefix is cut off and the rest is Base64-decoded back to text.
            string[] tokens = served.Result.Select(r => Encoding.UTF8.GetString(Convert.FromBase64String(r.Header("Authorization").Single().Substring("Negotiate ".Length)))).ToArray();
            // The second token adds the server's token on a new line; the third starts again from
            // the first.
            Assert.Equal(new[] { first, first + "\nserver says", first }, tokens);
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public void RefusedConnectionRaisesHttpException()
    {
        // The listener is started and stopped only to get a port that nothing listens on.
        TcpListener listener = StartListener();
        int port = PortOf(listener);
        listener.Stop();

        using (var connection = new HttpConnection("127.0.0.1", port))
        using (HttpRequest request = connection.CreateRequest())
        {
            request.Method = "OPTIONS";
            HttpException error = Assert.Throws<HttpException>(() => request.SendRequest());
            // The HttpException wraps a Win32Exception, and the test expects its native error code
            // to be 12029.
            Assert.Equal(12029, Assert.IsType<Win32Exception>(error.InnerException).NativeErrorCode);
        }
    }

    /// <summary>
    /// A secure request goes over TLS to a server whose certificate the client trusts through
    /// SSL_CERT_FILE (OpenSSL's trust store, under the winhttp stand-in), and the request reports
    /// that certificate.
    /// </summary>
    [Fact]
    public void SecureRequestGoesOverTlsAndReportsTheServerCertificate()
    {
        // A fresh folder for the key, certificate and PFX, removed in finally.
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        TcpListener listener = StartListener();
        try
        {
            X509Certificate2 certificate = ServerCertificate(folder);
            // The client trusts the self-signed certificate through this variable, so it is set
            // before the request; finally clears it again so later tests are not affected.
            Environment.SetEnvironmentVariable("SSL_CERT_FILE", Path.Combine(folder, "cert.pem"));
            Task<ReceivedRequest> served = Serve(listener, Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 6\r\n\r\nsecure"), certificate);

            // IsSecure makes the client speak TLS to the port where Serve wraps the connection in
            // SslStream.
            using (var connection = new HttpConnection("127.0.0.1", PortOf(listener)) { IsSecure = true })
            using (HttpRequest request = connection.CreateRequest(new Uri("/+LF/sess/cur", UriKind.Relative)))
            using (HttpResponse response = request.SendRequest())
            {
                Assert.Equal("GET /+LF/sess/cur HTTP/1.1", served.Result.RequestLine);
                Assert.Equal("secure", ReadAll(response));
                HttpCertificateInfo info = request.CertificateInfo;
                // Subject and issuer are the same because the certificate signs itself.
                Assert.Equal("CN=127.0.0.1", info.Subject);
                Assert.Equal("CN=127.0.0.1", info.Issuer);
                // The dates and thumbprint must match the certificate the server presented.
                Assert.Equal(certificate.NotBefore, info.ValidFrom);
                Assert.Equal(certificate.NotAfter, info.Expiry);
                Assert.Equal(certificate.Thumbprint, info.Thumbprint);
                // The server allows only TLS 1.2, so the protocol name starts with "TLS".
                Assert.StartsWith("TLS", info.ProtocolName);
                Assert.NotEmpty(info.EncryptionAlgorithmName);
                Assert.True(info.KeySize >= 128);
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("SSL_CERT_FILE", null);
            listener.Stop();
            // Deleted recursively after the listener stops, taking the key and both certificate
            // files with it.
            Directory.Delete(folder, true);
        }
    }
}
