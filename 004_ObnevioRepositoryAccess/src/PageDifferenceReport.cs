using System;
using System.Xml;
using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Provides a report about the differences between two versions of an image page.
    /// </summary>
    public sealed class PageDifferenceReport
    {
        /// <summary>
        /// Page ids are used only when PageNumber is -1, which is the case for the constructor that
        /// takes page ids.
        /// </summary>
        private long pageid1;
        private long pageid2;

        /// <summary>
        /// Gets the server session that was used to generate this difference report. 
        /// </summary>
        public Session Session { get; private set; }

        /// <summary>
        /// Gets the Entry ID of the <see href="T:EntryInfo">Entry</see> that this report is about.
        /// </summary>
        public int EntryId { get; private set; }

        /// <summary>
        /// Gets the page number (0-based, and may be <see href="P:PageInfo.Number"/>) that this report is about.
        /// </summary>
        public int PageNumber { get; private set; }

        /// <summary>
        /// Gets the first version number compared in this difference report.
        /// </summary>
        public int Version1 { get; private set; }

        /// <summary>
        /// Gets the second version number compared in this difference report.
        /// </summary>
        public int Version2 { get; private set; }

        /// <summary>
        /// Gets whether the image data changed between versions.
        /// </summary>
        /// <value><b>true</b> if the image changed, <b>false</b> otherwise.</value>
        public bool ImageChanged { get; private set; }

        /// <summary>
        /// Gets whether the text data changed between the versions.
        /// </summary>
        /// <value><b>true</b> if the text changed, <b>false</b> otherwise.</value>
        public bool TextChanged { get; private set; }


        /// <summary>
        /// Gets the number of added annotations together between the two versions.
        /// </summary>
        public int AnnotationsAdded { get; private set; }

        /// <summary>
        /// Gets the number of deleted annotations together between the two versions.
        /// </summary>
        public int AnnotationsDeleted { get; private set; }

        /// <summary>
        /// Gets the number of changed annotations together between the two versions.
        /// </summary>
        public int AnnotationsChanged { get; private set; }


        /// <summary>
        /// Creates a new instance of a <see cref="T:PageDifferenceReport"/> object.
        /// </summary>
        /// <param name="entryId">The entryId of the Entry.</param>
        /// <param name="pageNum">Pagenum.</param>
        /// <param name="version1">Version 1</param>
        /// <param name="version2">The version2.</param>
        /// <param name="session">The session.</param>
        /// <exception cref="T:System.Net.WebException">If a connection error occurs.</exception>
        /// <exception cref="T:ObnevioServerException">If a server error occurs.</exception>
        /// <exception cref="T:ObnevioBadDataException">If a protocol error occurs.</exception>
        /// <exception cref="T:System.ObjectDisposedException">If session object has been garbage collected.</exception>
        /// <exception cref="T:System.ArgumentException">If a repository does not exist at the URI of this session.</exception>
        internal PageDifferenceReport(int entryId, int pageNum, int version1, int version2, Session session)
        {
            EntryId = entryId;
            PageNumber = pageNum;
            Version1 = version1;
            Version2 = version2;
            Session = session;

            // The report is fetched at construction time, so building one always makes a round
            // trip and may throw network or server errors.
            GetFromServer();
        }

        /// <summary>
        /// Creates a new instance of a <see cref="T:PageDifferenceReport"/> object.
        /// </summary>
        /// <param name="entryId">The entryId of the Entry.</param>
        /// <param name="pid1">The page identification 1.</param>
        /// <param name="pid2">The page identification 2.</param>
        /// <param name="version1">The version1.</param>
        /// <param name="version2">The version2.</param>
        /// <param name="session">The session.</param>
        /// <exception cref="T:System.Net.WebException">If a connection error occurs.</exception>
        /// <exception cref="T:ObnevioServerException">If a server error occurs.</exception>
        /// <exception cref="T:ObnevioBadDataException">If a protocol error occurs.</exception>
        /// <exception cref="T:System.ObjectDisposedException">If session object has been garbage collected.</exception>
        /// <exception cref="T:System.ArgumentException">If a repository does not exist at the URI of this session.</exception>
        internal PageDifferenceReport(int entryId, long pid1, long pid2, int version1, int version2, Session session)
        {
            EntryId = entryId;
            // -1 is the marker that GetUri tests to choose the page-id query over the page-number
            // query.
            PageNumber = -1; // super invalid
            pageid1 = pid1;
            pageid2 = pid2;
            Version1 = version1;
            Version2 = version2;
            Session = session;

            GetFromServer();
        }

        /// <summary>
        /// Gets this instance from the Server.
        /// </summary>
        /// <exception cref="T:System.Net.WebException">If a connection error occurs.</exception>
        /// <exception cref="T:ObnevioServerException">If a server error occurs.</exception>
        /// <exception cref="T:ObnevioBadDataException">If a protocol error occurs.</exception>
        /// <exception cref="T:System.ObjectDisposedException">If session object has been garbage collected.</exception>
        /// <exception cref="T:System.ArgumentException">If a repository does not exist at the URI of this session.</exception>
        private void GetFromServer()
        {
            using (HttpRequest req = Session.CreateRequest(GetUri()))
            {
                using (HttpResponse res = Session.SendRequest(req))
                {
                    // Any status other than success is turned into the server's decoded error,
                    // before any of the body is parsed.
                    if (res.StatusCode != System.Net.HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(res);

                    XmlReader reader = XmlUtil.GetStdReader(res.GetResponseStream());

                    // The fields are matched by local name anywhere in the body, and elements that
                    // do not appear keep their defaults of false or 0.
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element
                            && reader.NamespaceURI == XmlUtil.LfNamespace)
                        {
                            if (reader.LocalName == "pg-img-changed")
                            {
                                ImageChanged = XmlUtil.ToBoolean(reader.ReadString());
                            }
                            else if (reader.LocalName == "pg-txt-changed")
                            {
                                TextChanged = XmlUtil.ToBoolean(reader.ReadString());
                            }
                            else if (reader.LocalName == "pg-anns-added")
                            {
                                // XmlConvert throws a FormatException when a count is not a valid
                                // Int32.
                                AnnotationsAdded = XmlConvert.ToInt32(reader.ReadString());
                            }
                            else if (reader.LocalName == "pg-anns-deleted")
                            {
                                AnnotationsDeleted = XmlConvert.ToInt32(reader.ReadString());
                            }
                            else if (reader.LocalName == "pg-anns-changed")
                            {
                                AnnotationsChanged = XmlConvert.ToInt32(reader.ReadString());
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a formatted HttpUrl that can be used to retrieve this report from the server.
        /// </summary>
        /// <returns>The GetUrl.</returns>
        private HttpUrl GetUri()
        {
            // Only positive entry ids produce a URL; 0 or negative ids throw here, at
            // construction, before any request is sent.
            if (EntryId > 0)
            {
                HttpUrl uri = new HttpUrl("/+LF/versiondiff");
                uri.AddPathComponent(EntryId);
                if (PageNumber != -1)
                {
                    // Example: entry 12, page 0, versions 1 and 3 give
                    // /+LF/versiondiff/12?pagenum=0&v1=1&v2=3.
                    uri.InsertQuery("pagenum", PageNumber);
                }
                else
                {
                    uri.InsertQuery("pgid1", pageid1);
                    uri.InsertQuery("pgid2", pageid2);
                }
                uri.InsertQuery("v1", Version1);
                uri.InsertQuery("v2", Version2);
                return uri;
            }
            else
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
        }

    }
}
