using System;
using System.Xml;
using System.Collections.Generic;
using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess.Data
{
    /// <summary>
    /// Static class that exposes basic operations for registering a database table or view in a Obnevio repository table.
    /// </summary>
    public static class LfExternalTable
    {
        #region Register & Unregister

        /// <summary>
        /// Registers an LF table
        /// </summary>
        /// <param name="lfTable">name of table in the repository</param>
        /// <param name="externalDB">the name of the foreign database</param>
        /// <param name="externalSchema">the name of the schema on the foreign database that contains the table to be mapped</param>
        /// <param name="externalTable">the name of the table in the foreign database being mapped into the repository</param>
        /// <param name="session">the current session</param>
        public static void Register(string lfTable, string externalDB, string externalSchema, string externalTable, Session session)
        {
            if (string.IsNullOrEmpty(lfTable))
                throw new ArgumentException(Resources.EIC_INVALID_NAME, "lfTable");
            if (string.IsNullOrEmpty(externalSchema))
                throw new ArgumentException(Resources.EIC_INVALID_NAME, "externalSchema");
            if (string.IsNullOrEmpty(externalTable))
                throw new ArgumentException(Resources.EIC_INVALID_NAME, "externalTable");
            if (session == null)
                throw new ArgumentNullException("session");

            HttpUrl uri = GetUri();

            using (HttpRequest req = session.CreateRequest(uri))
            {
                req.Method = "POST";
                req.ContentType = "application/xml; charset=\"utf-8\"";
                XmlWriter xw = XmlWriter.Create(req.GetRequestStream());
                // The "LF" prefix is bound to the cr namespace, and the server finds records by
                // that namespace, as the readers here do.
                xw.WriteStartElement("LF", "external-db", "http://obnevio.com/namespaces/cr/");
                xw.WriteElementString("lfe-tblname", "http://obnevio.com/namespaces/cr/", lfTable);
                // The database element is optional and is left out when the value is null or
                // empty; schema and table are required.
                if (!string.IsNullOrEmpty(externalDB))
                    xw.WriteElementString("ext-dbname", "http://obnevio.com/namespaces/cr/", externalDB);
                xw.WriteElementString("ext-schema", "http://obnevio.com/namespaces/cr/", externalSchema);
                xw.WriteElementString("ext-table", "http://obnevio.com/namespaces/cr/", externalTable);
                xw.WriteEndElement();
                // The writer must be closed, which flushes it, before SendRequest, or the request
                // body may be incomplete.
                xw.Close();

                using (HttpResponse resp = session.SendRequest(req))
                {
                    if (resp.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(resp);
                }
            }
        }

        /// <summary>
        /// Unregisters an existing external table link.
        /// </summary>
        /// <param name="lfTable">name of table in the repository</param>
        /// <param name="session">an active session</param>
        public static void Unregister(string lfTable, Session session)
        {
            if (string.IsNullOrEmpty(lfTable))
                throw new ArgumentException(Resources.EIC_INVALID_NAME, "lfTable");
            if (session == null)
                throw new ArgumentNullException("session");

            DeleteFromServer(lfTable, session);
        }

        #endregion

        #region Create & Modify

        /// <summary>
        /// Creates a new registration that maps a table in an external database to a table in an Obnevio repository.
        /// </summary>
        /// <param name="lfExternalDb">a new table registration to be created on the server. It may have been downloaded from one server and now being uploaded to another.</param>
        /// <param name="session">a session used for calling this method</param>
        /// <returns>An instance of <see cref="LfExternalTableInfo" /> representing the newly created table mapping object.</returns>
        public static LfExternalTableInfo Register(LfExternalTableInfo lfExternalDb, Session session)
        {
            if (lfExternalDb == null)
                throw new ArgumentNullException("info");
            if (session == null)
                throw new ArgumentNullException("session");

            // The passed object is copied and the copy is saved, so the caller's instance stays
            // bound to whatever session it had before.
            LfExternalTableInfo lf = new LfExternalTableInfo(lfExternalDb);
            lf.mySession = session;
            lf.Save();
            return lf;
        }

        /// <summary>
        /// Updates an existing registration with new configuration information.
        /// </summary>
        /// <param name="id">The unique identifier of an external table registered in the Obnevio repository.</param>
        /// <param name="info">A <see cref="LfExternalTableInfo" /> object with the new updates.</param>
        /// <param name="session">A session used for calling this method.</param>
        public static void UpdateRegistration(int id, LfExternalTableInfo info, Session session)
        {
            if (id < 1)
                throw new ArgumentOutOfRangeException("id");
            if (session == null)
                throw new ArgumentNullException("session");

            SaveToServer(info, GetUri(id), false, session);
        }

        /// <summary>
        /// Updates an existing registration with new configuration information.
        /// </summary>
        /// <param name="lfTable">Name of table in the repository</param>
        /// <param name="info">A <see cref="LfExternalTableInfo" /> object with the new updates.</param>
        /// <param name="session">A session used for calling this method.</param>
        public static void UpdateRegistration(string lfTable, LfExternalTableInfo info, Session session)
        {
            if (string.IsNullOrEmpty(lfTable))
                throw new ArgumentException(Resources.EIC_INVALID_NAME, "lfTable");
            if (session == null)
                throw new ArgumentNullException("session");

            SaveToServer(info, GetUri(lfTable), false, session);
        }

        #endregion

        #region Enumeration

        /// <summary>
        /// Retrieves information about a mapping of a table in an external database to a table in an Obnevio repository.
        /// </summary>
        /// <param name="id">The unique identifier of an external table registered with the Obnevio repository.</param>
        /// <param name="session">An existing session.</param>
        /// <returns>An instance of <see cref="LfExternalTableInfo"/> representing the newly created table mapping object.</returns>
        public static LfExternalTableInfo GetInfo(int id, Session session)
        {
            if (id < 1)
                throw new ArgumentOutOfRangeException("id");
            if (session == null)
                throw new ArgumentNullException("session");

            LfExternalTableInfo dbInfo = new LfExternalTableInfo(id, session);
            dbInfo.Refresh(false);

            return dbInfo;
        }

        /// <summary>
        /// Retrieves information about a mapping of an external data source table to an Obnevio repository table.
        /// </summary>
        /// <param name="lfTable">Name of table in the repository</param>
        /// <param name="session">An existing session.</param>
        /// <returns>An instance of <see cref="LfExternalTableInfo"/> representing the newly created table mapping object.</returns>
        public static LfExternalTableInfo GetInfo(string lfTable, Session session)
        {
            if (string.IsNullOrEmpty(lfTable))
                throw new ArgumentException(Resources.EIC_INVALID_NAME, "lfTable");
            if (session == null)
                throw new ArgumentNullException("session");

            LfExternalTableInfo dbInfo = new LfExternalTableInfo(lfTable, session);
            dbInfo.Refresh(false);

            return dbInfo;
        }

        /// <summary>
        /// Retrieves information about every registered external data source in the repository.
        /// </summary>
        /// <param name="session">An existing session.</param>
        /// <returns>An object to enumerate across all external data source registrations in the repository.</returns>
        public static LfExternalTableInfoReader EnumAll(Session session)
        {
            if (session == null)
                throw new ArgumentNullException("session");

            HttpUrl uri = new HttpUrl("/+LF/query/externaldball");
            return new LfExternalTableInfoReader(uri, session);
        }
        #endregion

        #region Helpers

        internal static List<string> GetColumns(HttpUrl uri, Session session)
        {
            List<string> colNames = new List<string>();

            using (HttpRequest request = session.CreateRequest(uri))
            using (HttpResponse response = session.SendRequest(request))
            {
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    throw ProtocolUtil.DecodeError(response);

                using (XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream()))
                {
                    // Each column name is the text content of an external-col element, in the
                    // order the server sent them; no such elements gives an empty list.
                    while (reader.ReadToFollowing("external-col", "http://obnevio.com/namespaces/cr/"))
                        colNames.Add(reader.ReadString());
                }
            }

            return colNames;
        }

        internal static void GetFromServer(LfExternalTableInfo info, HttpUrl uri, Session session)
        {
            using (HttpRequest request = session.CreateRequest(uri))
            using (HttpResponse resp = session.SendRequest(request))
            {
                // Created is accepted as success as well as OK.
                if (resp.StatusCode != System.Net.HttpStatusCode.OK &&
                    resp.StatusCode != System.Net.HttpStatusCode.Created)
                    throw ProtocolUtil.DecodeError(resp);

                using (XmlReader reader = XmlUtil.GetStdReader(resp.GetResponseStream()))
                {
                    // If the response has no external-db element, info is left unchanged and no
                    // error is raised.
                    if (reader.ReadToFollowing("external-db", "http://obnevio.com/namespaces/cr/"))
                        info.FromXml(reader);
                }
            }
        }

        internal static void DeleteFromServer(string lfTable, Session session)
        {
            // The delete goes to the collection URI, and the table name is sent in the XML body
            // instead of in the path.
            HttpUrl uri = GetUri();
            using (HttpRequest req = session.CreateRequest(uri))
            {
                req.Method = "DELETE";
                req.ContentType = "application/xml; charset=\"utf-8\"";
                XmlWriter xw = XmlWriter.Create(req.GetRequestStream());
                xw.WriteStartElement("LF", "external-db", "http://obnevio.com/namespaces/cr/");
                xw.WriteElementString("lfe-tblname", "http://obnevio.com/namespaces/cr/", lfTable);
                xw.WriteEndElement();
                xw.Close();

                using (HttpResponse resp = session.SendRequest(req))
                {
                    if (resp.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(resp);
                }
            }
        }

        internal static HttpUrl GetUri(string lfTable)
        {
            HttpUrl uri = GetUri();
            uri.AddPathComponent(lfTable);
            return uri;
        }

        internal static HttpUrl GetUri()
        {
            return new HttpUrl("/+LF/query/externaldb");
        }

        internal static HttpUrl GetUri(int id)
        {
            HttpUrl uri = GetUri();
            // Looking up by id uses a query parameter, while looking up by name adds a path
            // component.
            uri.InsertQuery("id", id);
            return uri;
        }

        internal static HttpUrl GetColumnUri(int id)
        {
            HttpUrl uri = new HttpUrl("/+LF/query/externaldbcol");
            uri.InsertQuery("id", id);
            return uri;
        }

        internal static void SaveToServer(LfExternalTableInfo info, HttpUrl uri, bool create, Session session)
        {
            using (HttpRequest request = session.CreateRequest(uri))
            {
                // POST creates a record and PUT updates one, at the URI the caller chooses.
                request.Method = create ? "POST" : "PUT";
                request.ContentType = "application/xml; charset=\"utf-8\"";

                XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
                info.ToXml(writer);
                writer.Close();

                using (HttpResponse resp = session.SendRequest(request))
                {
                    if (resp.StatusCode != System.Net.HttpStatusCode.OK &&
                        resp.StatusCode != System.Net.HttpStatusCode.Created)
                        throw ProtocolUtil.DecodeError(resp);

                    // Only a create reads back the server's copy into info, so that it picks up
                    // values assigned by the server; an update leaves info as it was.
                    if (create)
                    {
                        using (XmlReader reader = XmlUtil.GetStdReader(resp.GetResponseStream()))
                        {
                            if (reader.ReadToFollowing("external-db", "http://obnevio.com/namespaces/cr/"))
                                info.FromXml(reader);
                        }
                    }
                }
            }
        }

        #endregion
    }
}
