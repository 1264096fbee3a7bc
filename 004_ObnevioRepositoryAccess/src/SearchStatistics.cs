/*
 * Fetches totals for one search from the server, for a search identified by its UUID. The internal
 * constructor checks its arguments. Unless no flags are given, it builds the statsex URL from the
 * search UUID and passes it to GetStatsFromServer. That method writes one empty request element
 * per requested flag, sends the request and fills the matching properties from the reply, using
 * HasFlag to decide which elements to write. Properties for statistics that were not requested, or
 * that the reply omits, keep their default of zero.
 */
using System;
using System.Net;
using System.Xml;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Gets statistics for the server.
    /// </summary>
    [Serializable]
    public class SearchStatistics
    {
        /// <summary>
        /// Search statistic flags.
        /// </summary>
        [Flags]
        [Serializable]
        public enum Flags
        {
            /// <summary>
            /// No search statistic flags
            /// </summary>
            None = 0,

            /// <summary>
            /// Page count
            /// </summary>
            PageCount = 1,

            /// <summary>
            /// Image file size
            /// </summary>
            ImageFileSize = 2,

            /// <summary>
            /// Text file size
            /// </summary>
            TextFileSize = 4,

            /// <summary>
            /// Electronic file size
            /// </summary>
            ElectronicFileSize = 8,

            /// <summary>
            /// Document count
            /// </summary>
            DocumentCount = 16,

            /// <summary>
            /// Folder count
            /// </summary>
            FolderCount = 32,

            /// <summary>
            /// Shortcut count
            /// </summary>
            ShortcutCount = 64,

            /// <summary>
            /// All
            /// </summary>
            All = PageCount | ImageFileSize | TextFileSize | ElectronicFileSize | DocumentCount | FolderCount | ShortcutCount,
        };

        /// <summary>
        /// The number of pages in the current search.
        /// </summary>
        public int PageCount { get; internal set; }

        /// <summary>
        /// The total image file size in the current search.
        /// </summary>
        public long ImageFileSize { get; internal set; }

        /// <summary>
        /// The total text file size in the current search.
        /// </summary>
        public long TextFileSize { get; internal set; }

        /// <summary>
        /// The total electronic file size in the current search.
        /// </summary>
        public long ElectronicFileSize { get; internal set; }

        /// <summary>
        /// The number of documents in the current search.
        /// </summary>
        public int DocumentCount { get; internal set; }

        /// <summary>
        /// The number of folders in the current search.
        /// </summary>
        public int FolderCount { get; internal set; }

        /// <summary>
        /// The number of shortcuts in the current search.
        /// </summary>
        public int ShortcutCount { get; internal set; }

        internal SearchStatistics(Search search,Flags flags, Session session)
        {
            // A search without a UUID cannot be addressed, because the UUID becomes a path
            // component of the request URL; null and empty both fail here.
            if (search == null  || string.IsNullOrEmpty(search.SearchUuid))
            {
                throw new ArgumentException("Search object is invalid.", "search");
            }

            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            // With no flags nothing is fetched, and the object comes back with every statistic at
            // zero, after both arguments have been checked.
            if (flags == Flags.None)
            {
                return;
            }

            // The search UUID is added below this base path as a further path component.
            HttpUrl uri = new HttpUrl("/+LF/search/statsex");
            uri.AddPathComponent(search.SearchUuid);

            GetStatsFromServer(uri, flags, session);
        }

        /// <summary>
        /// Writes the list of requested statistics as the request body, sends the request and reads
        /// the reply into the properties. A non-OK status is turned into an exception by
        /// ProtocolUtil.DecodeError, and a reply without a search-stats element raises
        /// MalformedDataException.
        /// </summary>
        private void GetStatsFromServer(HttpUrl uri, Flags flags, Session session)
        {
            using (HttpRequest request = session.CreateRequest(uri))
            {
                request.Method = "GET";
                request.ContentType = "application/xml; charset=\"utf-8\"";

                XmlWriter writer = XmlWriter.Create(request.GetRequestStream());

                // The body is a search-stats element holding one empty child per requested
                // statistic; these element names must match the names the reply loop below looks
                // for.
                writer.WriteStartElement("LF", "search-stats", "http://obnevio.com/namespaces/cr/");

                if (HasFlag(flags, Flags.PageCount))
                {
                    writer.WriteElementString("LF", "page-count", "http://obnevio.com/namespaces/cr/", "");
                }
                if (HasFlag(flags, Flags.ImageFileSize))
                {
                    writer.WriteElementString("LF", "image-size", "http://obnevio.com/namespaces/cr/", "");
                }
                if (HasFlag(flags, Flags.TextFileSize))
                {
                    writer.WriteElementString("LF", "text-size", "http://obnevio.com/namespaces/cr/", "");
                }
                if (HasFlag(flags, Flags.ElectronicFileSize))
                {
                    writer.WriteElementString("LF", "elect-size", "http://obnevio.com/namespaces/cr/", "");
                }
                if (HasFlag(flags, Flags.DocumentCount))
                {
                    writer.WriteElementString("LF", "doc-count", "http://obnevio.com/namespaces/cr/", "");
                }
                if (HasFlag(flags, Flags.FolderCount))
                {
                    writer.WriteElementString("LF", "folder-count", "http://obnevio.com/namespaces/cr/", "");
                }
                if (HasFlag(flags, Flags.ShortcutCount))
                {
                    writer.WriteElementString("LF", "shortcut-count", "http://obnevio.com/namespaces/cr/", "");
                }

                writer.WriteEndElement(); // search-stats
                // Closing the writer flushes the whole body into the request stream before the
                // request is sent.
                writer.Close();

                using (HttpResponse response = session.SendRequest(request))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw ProtocolUtil.DecodeError(response);
                    }

                    XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream());
                    // The reader is placed on the search-stats element; the loop below then visits
                    // it and every node after it up to the end of the stream.
                    if (!reader.ReadToFollowing("search-stats", "http://obnevio.com/namespaces/cr/"))
                    {
                        throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
                    }

                    do
                    {
                        // Only elements in the repository namespace are considered, and local
                        // names not listed below are skipped.
                        if (reader.NodeType == XmlNodeType.Element &&
                            reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
                        {
                            if (reader.LocalName == "page-count")
                            {
                                // ReadString moves the reader past the element's text. XmlConvert
                                // parses the value in invariant form, so an empty or non-numeric
                                // value throws FormatException and a value too large for the type
                                // throws OverflowException.
                                PageCount = XmlConvert.ToInt32(reader.ReadString());
                            }
                            else if (reader.LocalName == "image-size")
                            {
                                // Sizes are parsed as 64-bit values, while the counts are parsed
                                // as 32-bit values.
                                ImageFileSize = XmlConvert.ToInt64(reader.ReadString());
                            }
                            else if (reader.LocalName == "text-size")
                            {
                                TextFileSize = XmlConvert.ToInt64(reader.ReadString());
                            }
                            else if (reader.LocalName == "elect-size")
                            {
                                ElectronicFileSize = XmlConvert.ToInt64(reader.ReadString());
                            }
                            else if (reader.LocalName == "doc-count")
                            {
                                DocumentCount = XmlConvert.ToInt32(reader.ReadString());
                            }
                            else if (reader.LocalName == "folder-count")
                            {
                                FolderCount = XmlConvert.ToInt32(reader.ReadString());
                            }
                            else if (reader.LocalName == "shortcut-count")
                            {
                                ShortcutCount = XmlConvert.ToInt32(reader.ReadString());
                            }
                        }
                    } while (reader.Read());
                }
            }
        }

        /// <summary>
        /// True only when every bit of flag2 is also set in flag1. For example, with flags
        /// PageCount | DocumentCount (17), 17 &amp; DocumentCount (16) is 16, so document count is
        /// requested, while 17 &amp; ImageFileSize (2) is 0, so image size is not. When flag2 is
        /// None the result is always true.
        /// </summary>
        private static bool HasFlag(Flags flag1, Flags flag2)
        {
            return (flag1 & flag2) == flag2;
        }
    }
}
