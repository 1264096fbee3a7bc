/*
 * Reads server session records one at a time, either from a WMI management class or from an HTTP
 * listing. The constructor used decides the source: the management constructor keeps an instance
 * enumerator, while the HTTP constructor keeps a connection and a request and calls Reset to send
 * it and position an XML reader. Read and Reset branch on which source fields are set, and Read
 * builds the current SessionInfo from the next instance or sess element. Close releases everything
 * and nulls the source fields so that IsClosed becomes true.
 */
using System;
using System.Management;
using System.Xml;
using System.Security;
using System.Security.Principal;
using System.Security.Permissions;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    ///  Provides a read-only forward-only View of Sessions of the server.
    ///  Use <see cref="Server.GetSessionLock"/>() instead to get more 
    ///  functionality to manage Sessions of the server.
    /// </summary>
    [SecuritySafeCritical]
    public sealed class ServerSessionInfoReader : ObnevioObjectReader<SessionInfo>
    {
        #region Fields

        /// <summary>
        /// Each reader sets only one source: sessionClass and enumerator for management, or
        /// connection with request, response and reader for HTTP. IsClosed tests only sessionClass
        /// and connection.
        /// </summary>
        private ManagementClass sessionClass = null;
        private ManagementObjectCollection.ManagementObjectEnumerator enumerator = null;
        private ServerSession connection = null;
        private HttpClient.HttpRequest request = null;
        private HttpClient.HttpResponse response = null;
        private XmlReader reader = null;

        #endregion Fields

        /// <summary>
        /// Value indicating whether the reader is closed.
        /// </summary>
        public override bool IsClosed
        {
            [SecuritySafeCritical]
            get { return sessionClass == null && connection == null; }
        }

        #region Constructors

        /// <summary>
        /// Initialize the SessionInfoReader.
        /// </summary>
        [SecuritySafeCritical]
        internal ServerSessionInfoReader(HttpUrl uri, Server server)
        {
            bool success = false;

            try
            {
                // connection must be set before Reset runs, because Reset throws while both source
                // fields are null and the reader counts as closed.
                connection = server.GetServerSess();
                request = connection.CreateRequest(uri);
                Reset();
                success = true;
            }
            finally
            {
                // If creating the request or Reset threw, whatever was opened is closed and
                // connection is cleared, so the half-built reader reports closed; the exception
                // still propagates.
                if (!success)
                {
                    if (reader != null)
                    {
                        reader.Close();
                    }
                    if (response != null)
                    {
                        response.Close();
                    }
                    if (request != null)
                    {
                        request.Close();
                    }
                    connection = null;
                }
            }
        }

        internal ServerSessionInfoReader(ManagementClass sessionClass)
        {
            // The class is kept so that Close can dispose of it, while the enumerator walks its
            // instances for Read.
            this.sessionClass = sessionClass;
            this.enumerator = sessionClass.GetInstances().GetEnumerator();
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// Close the entry reader.
        /// </summary>
        [SecuritySafeCritical]
        public override void Close()
        {
            // After the first Close both source fields are null, so a second call does nothing.
            if (!IsClosed)
            {
                if (enumerator != null)
                {
                    enumerator.Dispose();
                }
                enumerator = null;

                if (sessionClass != null)
                {
                    sessionClass.Dispose();
                }
                sessionClass = null;

                if (reader != null)
                {
                    reader.Close();
                }
                reader = null;
                if (response != null)
                {
                    response.Close();
                }
                response = null;
                if (request != null)
                {
                    request.Close();
                }
                request = null;
                // Nulling connection, together with sessionClass above, is what marks the reader
                // closed, so later Read or Reset calls throw InvalidOperationException.
                connection = null;
                current = null;
            }
        }

        /// <summary>
        /// Advances the reader to the next record.
        /// This method must be called to access the first record on the reader.
        /// </summary>
        /// <returns>
        /// True if there are more rows; false if not.
        /// </returns>
        [SecuritySafeCritical]
        public override bool Read()
        {
            if (IsClosed)
                throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);

            if (enumerator != null)
            {
                // When the enumerator is exhausted, false is returned and current keeps the last
                // record.
                if (!enumerator.MoveNext())
                    return false;
                current = new SessionInfo();
                ManagementObject managementObject = (ManagementObject)enumerator.Current;

                current.SessionId = (int)managementObject["SessionID"];
                current.UserIdentity = new SecurityIdentifier((string)managementObject["SID"]);
                current.RepositoryName = (string)managementObject["RepositoryName"];
                current.UserName = (string)managementObject["UserName"];
                current.ClientHostName = (string)managementObject["ClientHost"];
                current.ApplicationName = (string)managementObject["UserAgent"];
                current.OSUserName = (string)managementObject["OsUserName"];
                // Log-on and last-activity strings are parsed with the invariant culture and
                // adjusted to UTC.
                current.logOnTime = DateTime.Parse((string)managementObject["LoginTime"], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal);
                current.lastActivity = DateTime.Parse((string)managementObject["LastActivityTime"], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal);

                // The 4 bit marks a read-only session and the 0x10 bit forbids license sharing, so
                // the second test is inverted. For example, flags 0x14 give IsReadOnly true and
                // CanShareLicense false, and flags 0 give false and true.
                const int kSessionFlagReadOnly = 4;
                const int kSessionFlagNoShareLicense = 0x10;

                int sessionFlags = (int)managementObject["SessionFlags"];

                current.IsReadOnly = (sessionFlags & kSessionFlagReadOnly) != 0;
                current.CanShareLicense = (sessionFlags & kSessionFlagNoShareLicense) == 0;
                return true;
            }
            else
            {
                // In HTTP mode, Reset has left the reader on the col element, so each call moves
                // to the next sess element and builds the record from it. Once none remain, false
                // is returned.
                if (connection != null && reader.ReadToFollowing("sess", "http://obnevio.com/namespaces/cr/"))
                {
                    current = new SessionInfo(reader, null);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reset the reader to read from the start. The reader will return to before the first record.
        /// </summary>
        [SecuritySafeCritical]
        public override void Reset()
        {
            if (IsClosed)
                throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);

            if (enumerator != null)
            {
                // For the management source, rewinding the enumerator is the whole reset.
                enumerator.Reset();
            }
            if (connection != null)
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
                if (response != null)
                {
                    response.Close();
                    response = null;
                }
                // The same request object is sent again after the old reader and response are
                // closed, so every Reset fetches a fresh listing from the server.
                response = connection.SendRequest(request, null, null);
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    // DecodeError reads the response before it is closed, but the field still
                    // points to it; Close later closes it a second time.
                    Exception error = ProtocolUtil.DecodeError(response);
                    response.Close();
                    throw error;
                }

                reader = XmlUtil.GetStdReader(response.GetResponseStream());
                // A reply with no col element is rejected before any record is read.
                if (!reader.ReadToFollowing("col", "http://obnevio.com/namespaces/cr/"))
                {
                    throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
                }
            }

            // Clearing current puts the reader before the first record, so Read must run before a
            // record is available.
            current = null;
        }
        #endregion Public Methods
    }
}
