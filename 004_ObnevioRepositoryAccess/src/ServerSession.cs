using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Manages server-level communication with the Obnevio server. Also handles authentication.
    /// </summary>
    internal sealed class ServerSession : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// Built once per process from this assembly's version and appended to every
        /// ApplicationName value, so the User-Agent always ends with the library tag.
        /// </summary>
        private static string versionName;
        private HttpConnection httpConnection;
        private string cookies;

        /// <summary>
        /// Static constructor, initializes version info.
        /// </summary>
        static ServerSession()
        {
            AssemblyName an = Assembly.GetExecutingAssembly().GetName();
            versionName = "(LFRA/" + an.Version.ToString() + ")";
        }

        /// <summary>
        /// Initializes server object with server info.
        /// </summary>
        /// <param name="server">Server object containing server info.</param>
        internal ServerSession(Server server)
            : this(server.Name, server.Port)
        {
        }

        /// <summary>
        /// Starts empty rather than null so that ApplicationName always yields at least the version
        /// tag.
        /// </summary>
        string appName = "";

        /// <summary>
        /// Initializes server object with the specified server name and port.
        /// </summary>
        /// <param name="serverName">Server name or IP.</param>
        /// <param name="port">Port on which WebLink Server is listening.</param>
        internal ServerSession(String serverName, int port)
        {
            if (string.IsNullOrEmpty(serverName))
                throw new ArgumentException("Server name cannot be null or empty.", "serverName");
            // 0 passes this check; only negative values and values above the 16-bit port maximum
            // are rejected.
            if (port < 0 || port > 65535)
                throw new ArgumentOutOfRangeException("port");
            Port = port;
            ServerName = serverName;
        }

        /// <summary>
        /// Gets port on which Obnevio Server is listening.
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating if SSL is being used to communicate
        /// with the server.
        /// </summary>
        public Boolean IsSecure { get; set; }

        /// <summary>
        /// Gets server name or IP used to contact the server
        /// </summary>
        public String ServerName { get; private set; }

        /// <summary>
        /// Gets a value indicating if a connection to the specified Obnevio Server was successfully established.
        /// </summary>
        public Boolean IsConnected { get; private set; }

        /// <summary>
        /// Gets or sets the application name that is included in the User-Agent header for HTTP requests to Obnevio
        /// Server.
        /// </summary>
        /// <remarks>
        /// Expected value is product name/version (name of the application)(LFRA/n.n.n.n), where product name/version
        /// refers to name and version of your product that is using LFRA and product version (and other information,
        /// like the clients OS) is in parentheses and starts with the client type. For example, the User-Agent Mozilla/4.0
        /// (Windows NT 5.1) LFCL/8.0.0.1 (WebAccess/8.0.0.1) LFRA/8.1.0.1 refers to WebAccess 8.0.0.1 running on
        /// Windows NT 5.1 (i.e. Windows XP).
        /// </remarks>
        public String ApplicationName
        {
            get
            {
                // The getter never returns null, so the null check in Connect always passes and
                // the User-Agent is always set.
                return appName + versionName;
            }
            set
            {
                // Null is refused so the getter's concatenation cannot silently drop the
                // application part.
                if (value == null)
                    throw new ArgumentNullException("value");
                appName = value;
            }
        }

        /// <summary>
        /// Initiates a new connection to the specified Obnevio Server.
        /// </summary>
        public void Connect()
        {
            // A second Connect would replace httpConnection without closing it, so it is refused
            // while connected.
            if (IsConnected)
                throw new InvalidOperationException("HttpConnection has already been connected.");

            httpConnection = new HttpConnection(ServerName, Port);
            httpConnection.IsSecure = IsSecure;
            if (ApplicationName != null)
                httpConnection.UserAgent = ApplicationName;
            // Every request on this connection, including the handshake below, times out after 45
            // seconds.
            httpConnection.Timeout = new TimeSpan(0, 0, 45);
            using (HttpRequest request = httpConnection.CreateRequest(new HttpUrl("/").ToUrl()))
            {
                HttpCredential cred = new HttpCredential();
                cred.Scheme = HttpAuthenticationScheme.Negotiate;
                // The OPTIONS handshake carries Negotiate credentials only here; later requests
                // authenticate with the session cookie alone.
                request.Method = "OPTIONS";
                request.Credentials = cred;
                request.Headers.Add("X-LF-NoRepository", "T");
                using (HttpResponse response = request.SendRequest())
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);
                    // The token is taken from the response's Set-Cookie first and falls back to a
                    // Cookie header already on the request.
                    string c = null;
                    if (response.Headers.ContainsKey("Set-Cookie"))
                        c = response.Headers["Set-Cookie"];
                    else if (request.Headers.ContainsKey("Cookie"))
                        c = (string)request.Headers["Cookie"];
                    if (c != null)
                    {
                        // Only the sesstoken value is kept, without its name or later attributes,
                        // because CreateRequest adds the "sesstoken=" prefix again.
                        int i = c.IndexOf("sesstoken=", StringComparison.Ordinal);
                        if (i != -1)
                        {
                            // 10 is the length of "sesstoken=", so i now points at the first
                            // character of the value.
                            i += 10;
                            int j = c.IndexOf(';', i);
                            if (j != -1)
                                cookies = c.Substring(i, j - i);
                            else
                                cookies = c.Substring(i);
                            // IsConnected is set only when a token was found; a 200 response
                            // without one leaves the session disconnected and without an error.
                            IsConnected = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Closes the connection with the specified Obnevio Server.
        /// </summary>
        public void Disconnect()
        {
            // Does nothing when Connect was never called, so Disconnect and Dispose can be called
            // repeatedly.
            if (httpConnection != null)
            {
                try
                {
                    // A failed close request is ignored, because the local connection has to be
                    // released whatever the server replies.
                    try
                    {
                        using (HttpRequest request = CreateRequest(new HttpUrl("/").ToUrl()))
                        {
                            request.Method = "OPTIONS";
                            // Asks the server to end the session that the cookie added by
                            // CreateRequest identifies.
                            request.Headers.Add("X-LF-Session", "Close");
                            request.SendRequest().Dispose();
                            IsConnected = false;
                        }
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    // This always runs, so httpConnection is null afterwards even if the close
                    // request threw.
                    if (httpConnection != null)
                        httpConnection.Close();
                    httpConnection = null;
                    IsConnected = false;
                }
            }
        }

        internal HttpRequest CreateRequest(HttpUrl requestUri)
        {
            return CreateRequest(requestUri.ToUrl());
        }

        private HttpRequest CreateRequest(Uri requestUri)
        {
            // Throws if there was no Connect or it was followed by Disconnect, because
            // httpConnection is null then.
            HttpRequest request = httpConnection.CreateRequest(requestUri);

            // Every request carries the session token, so the server sees it as part of the
            // authenticated session.
            request.Headers.Add("Cookie", "sesstoken=" + cookies);
            request.Headers.Add("Accept-Encoding", "deflate");
            request.Headers.Add("X-LF-NoRepository", "T");
            return request;
        }

        internal delegate void WriteXmlContent(XmlWriter writer, object[] args);

        /// <summary>
        /// On a 401 from a session that was connected, the session is rebuilt and the request is
        /// sent once more; a second 401 is returned to the caller.
        /// </summary>
        internal HttpResponse SendRequest(HttpRequest request, WriteXmlContent contentDelegate = null, object[] args = null)
        {
            WriteContent(request, contentDelegate, args);
            HttpResponse response = request.SendRequest();
            // The IsConnected check keeps a session that never connected from reconnecting in a
            // loop.
            if (IsConnected && response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // The order matters: Disconnect clears httpConnection and Connect makes a new one
                // with a new token before the copy is built.
                Disconnect();
                Connect();
                // The copy is made through CreateRequest so it carries the new session token.
                HttpRequest request2 = CreateRequest(request.RequestUri);
                request2.Method = request.Method;
                // Headers already on request2, including the new Cookie, keep their value; all
                // others are copied from the first request.
                foreach (var pair in request.Headers)
                {
                    if (!request2.Headers.ContainsKey(pair.Key))
                        request2.Headers.Add(pair.Key, pair.Value);
                }

                // The body is written again by calling the delegate, because the first request
                // stream was already used; the delegate must give the same output when called
                // twice.
                WriteContent(request2, contentDelegate, args);
                response = request2.SendRequest();
            }
            return response;
        }

        private void WriteContent(HttpRequest request, WriteXmlContent contentDelegate, object[] args)
        {
            if (contentDelegate != null)
            {
                // With a null delegate the request is sent without a body or a content type.
                request.ContentType = "application/xml; charset=\"utf-8\"";
                XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
                contentDelegate(writer, args);
                writer.Close();
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Nothing to dispose besides HttpConnection and disconnecting is probably what they're expecting if they use dispose.")]
        void IDisposable.Dispose()
        {
            // Dispose only disconnects; an instance can be connected again afterwards.
            Disconnect();
        }
    }
}
