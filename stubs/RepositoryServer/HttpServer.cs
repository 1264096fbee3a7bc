// Stand-in for the HTTP front end of the document repository server that
// 004_ObnevioRepositoryAccess talks to. A plain HTTP/1.1 loop over TcpListener on 127.0.0.1: it
// reads one request per connection (any verb, including the WebDAV-style ones; a body by
// Content-Length or chunked, on any verb, GET included), hands it to the repository and writes
// the answer with a Content-Length, then closes the connection. Given a certificate, it also
// listens for TLS on a second port (Mono's SslStream) and serves the same requests there.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Obnevio.Stubs.RepositoryServer
{
    /// <summary>
    /// One request as it arrived: the verb, the decoded path and query, the headers and the body.
    /// </summary>
    internal sealed class Request
    {
        public string Method;
        public string Target;
        public string Path;
        /// <summary>
        /// The path's segments, each unescaped on its own (a name may hold an escaped '/').
        /// </summary>
        public List<string> Segments;
        public Dictionary<string, string> Query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];

        public string Header(string name)
        {
            string value;
            return Headers.TryGetValue(name, out value) ? value : null;
        }

        public string QueryValue(string name)
        {
            string value;
            return Query.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>
        /// The value of one cookie of the Cookie header, or null.
        /// </summary>
        public string Cookie(string name)
        {
            string header = Header("Cookie");
            if (header == null)
            {
                return null;
            }
            foreach (string part in header.Split(';', ','))
            {
                string[] pair = part.Trim().Split(new[] { '=' }, 2);
                if (pair.Length == 2 && pair[0] == name)
                {
                    return pair[1];
                }
            }
            return null;
        }
    }

    /// <summary>
    /// The answer to one request.
    /// </summary>
    internal sealed class Response
    {
        public int Status;
        public List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
        public byte[] Body = new byte[0];

        public Response(int status)
        {
            Status = status;
        }

        public Response With(string name, string value)
        {
            Headers.Add(new KeyValuePair<string, string>(name, value));
            return this;
        }

        public Response WithBody(byte[] body, string contentType)
        {
            Body = body;
            return With("Content-Type", contentType);
        }
    }

    /// <summary>
    /// Accepts connections on 127.0.0.1 (and TLS connections on a second port, if asked) and
    /// serves each on a pool thread.
    /// </summary>
    internal sealed class HttpServer
    {
        private readonly TcpListener listener;
        private readonly Func<Request, Response> handler;
        private Thread acceptThread;
        private volatile bool stopping;
        private TcpListener tlsListener;
        private X509Certificate2 certificate;

        public HttpServer(int port, Func<Request, Response> handler)
        {
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.handler = handler;
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// The TLS port once started, or 0 when the server does not listen for TLS.
        /// </summary>
        public int SecurePort
        {
            get { return tlsListener != null ? ((IPEndPoint)tlsListener.LocalEndpoint).Port : 0; }
        }

        /// <summary>
        /// Listens for TLS as well, on the given port (0 picks a free one), showing the given
        /// certificate, which holds its private key; called before Start.
        /// </summary>
        public void ListenTls(int port, X509Certificate2 certificate)
        {
            this.tlsListener = new TcpListener(IPAddress.Loopback, port);
            this.certificate = certificate;
        }

        public void Start()
        {
            listener.Start();
            acceptThread = new Thread(() => AcceptLoop(listener, false)) { IsBackground = true, Name = "RepositoryServer" };
            acceptThread.Start();
            if (tlsListener != null)
            {
                tlsListener.Start();
                new Thread(() => AcceptLoop(tlsListener, true)) { IsBackground = true, Name = "RepositoryServer TLS" }.Start();
            }
        }

        public void Stop()
        {
            stopping = true;
            listener.Stop();
            if (tlsListener != null)
            {
                tlsListener.Stop();
            }
        }

        private void AcceptLoop(TcpListener listener, bool secure)
        {
            while (!stopping)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(delegate { Serve(client, secure); });
            }
        }

        private void Serve(TcpClient client, bool secure)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    if (secure)
                    {
                        SslStream tls = new SslStream(stream);
                        tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                        stream = tls;
                    }
                    Request request = ReadRequest(stream);
                    if (request == null)
                    {
                        return;
                    }
                    Response response;
                    try
                    {
                        response = handler(request);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("{0} {1}: {2}", request.Method, request.Target, e);
                        response = new Response(500).With("X-LF-ErrorCode", "9036");
                    }
                    WriteResponse(stream, request, response);
                }
                catch (IOException)
                {
                    // The client went away; nothing to answer.
                }
                catch (AuthenticationException)
                {
                    // The client refused the certificate or spoke no TLS.
                }
            }
        }

        private static Request ReadRequest(Stream stream)
        {
            string requestLine = ReadLine(stream);
            if (string.IsNullOrEmpty(requestLine))
            {
                return null;
            }
            string[] parts = requestLine.Split(' ');
            if (parts.Length < 3)
            {
                return null;
            }
            Request request = new Request { Method = parts[0], Target = parts[1] };
            for (string line = ReadLine(stream); !string.IsNullOrEmpty(line); line = ReadLine(stream))
            {
                int colon = line.IndexOf(':');
                if (colon <= 0)
                {
                    continue;
                }
                string name = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();
                string earlier;
                // A header sent twice with the same value (Content-Length from the caller and from
                // the transport) counts once.
                if (request.Headers.TryGetValue(name, out earlier) && earlier != value)
                {
                    value = earlier + ", " + value;
                }
                request.Headers[name] = value;
            }

            int question = request.Target.IndexOf('?');
            string rawPath = question < 0 ? request.Target : request.Target.Substring(0, question);
            request.Path = Uri.UnescapeDataString(rawPath);
            request.Segments = SplitPath(rawPath);
            if (question >= 0)
            {
                foreach (string pair in request.Target.Substring(question + 1).Split('&'))
                {
                    if (pair.Length == 0)
                    {
                        continue;
                    }
                    string[] kv = pair.Split(new[] { '=' }, 2);
                    request.Query[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
                }
            }

            string transfer = request.Header("Transfer-Encoding");
            string length = request.Header("Content-Length");
            if (transfer != null && transfer.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                MemoryStream body = new MemoryStream();
                for (int size = ParseChunkSize(ReadLine(stream)); size > 0; size = ParseChunkSize(ReadLine(stream)))
                {
                    byte[] chunk = ReadExactly(stream, size);
                    body.Write(chunk, 0, chunk.Length);
                    ReadLine(stream);
                }
                // Trailer lines up to the empty one.
                while (!string.IsNullOrEmpty(ReadLine(stream)))
                {
                }
                request.Body = body.ToArray();
            }
            else if (length != null)
            {
                request.Body = ReadExactly(stream, int.Parse(length.Split(',')[0].Trim(), CultureInfo.InvariantCulture));
            }
            return request;
        }

        /// <summary>
        /// Splits an escaped URL path into its unescaped segments, dropping empty ones.
        /// </summary>
        public static List<string> SplitPath(string rawPath)
        {
            List<string> segments = new List<string>();
            foreach (string segment in rawPath.Split('/'))
            {
                if (segment.Length > 0)
                {
                    segments.Add(Uri.UnescapeDataString(segment));
                }
            }
            return segments;
        }

        private static int ParseChunkSize(string line)
        {
            int semicolon = line.IndexOf(';');
            return int.Parse(semicolon < 0 ? line.Trim() : line.Substring(0, semicolon).Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads one CRLF-terminated line; header bytes are the UTF-8 of the client's text.
        /// </summary>
        private static string ReadLine(Stream stream)
        {
            MemoryStream line = new MemoryStream();
            for (int c = stream.ReadByte(); c != '\n'; c = stream.ReadByte())
            {
                if (c == -1)
                {
                    if (line.Length == 0)
                    {
                        return null;
                    }
                    break;
                }
                if (c != '\r')
                {
                    line.WriteByte((byte)c);
                }
            }
            return Encoding.UTF8.GetString(line.ToArray());
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int done = 0;
            while (done < count)
            {
                int read = stream.Read(buffer, done, count - done);
                if (read == 0)
                {
                    throw new IOException("The request body ended early.");
                }
                done += read;
            }
            return buffer;
        }

        private static void WriteResponse(Stream stream, Request request, Response response)
        {
            StringBuilder head = new StringBuilder();
            head.AppendFormat(CultureInfo.InvariantCulture, "HTTP/1.1 {0} {1}\r\n", response.Status, ReasonPhrase(response.Status));
            foreach (KeyValuePair<string, string> header in response.Headers)
            {
                head.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
            }
            head.Append("Server: RepositoryServer (stand-in)\r\n");
            head.Append("Connection: close\r\n");
            if (response.Status != 204 && response.Status != 304)
            {
                head.AppendFormat(CultureInfo.InvariantCulture, "Content-Length: {0}\r\n", response.Body.Length);
            }
            head.Append("\r\n");
            byte[] headBytes = Encoding.UTF8.GetBytes(head.ToString());
            stream.Write(headBytes, 0, headBytes.Length);
            if (request.Method != "HEAD" && response.Status != 204 && response.Status != 304)
            {
                stream.Write(response.Body, 0, response.Body.Length);
            }
            stream.Flush();
        }

        private static string ReasonPhrase(int status)
        {
            switch (status)
            {
                case 200: return "OK";
                case 201: return "Created";
                case 202: return "Accepted";
                case 204: return "No Content";
                case 206: return "Partial Content";
                case 207: return "Multi-Status";
                case 400: return "Bad Request";
                case 401: return "Unauthorized";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 405: return "Method Not Allowed";
                case 409: return "Conflict";
                case 412: return "Precondition Failed";
                case 416: return "Requested Range Not Satisfiable";
                case 501: return "Not Implemented";
                default: return "Status";
            }
        }
    }
}
