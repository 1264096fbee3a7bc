/*
 * Fetches page and file statistics of one document in a single WebDAV PROPFIND and keeps them as
 * read-only properties. The constructor writes a request body asking for the filepath,
 * getcontentlength and doc-stats properties, requires a 207 multistatus reply, then scans every
 * element of the reply. Attributes of doc-stats fill the page counts, filepath fills
 * ElecDocumentPath and getcontentlength fills ElecDocumentSize. Any value the reply omits stays at
 * zero or null. The protected constructor lets a subclass set the values itself.
 */
using System.Xml;

namespace Obnevio.RepositoryAccess
{
    public class DocumentStatistics
    {
        public int ImagePageCount { get; protected set; }

        public int TextPageCount { get; protected set; }

        public int LocationsPageCount { get; protected set; }

        public int ThumbnailCount { get; protected set; }

        public int RecycledPageCount { get; protected set; }

        public long ElecDocumentSize { get; protected set; }

        public string ElecDocumentPath { get; protected set; }

        public int PageCount { get; protected set; }

        protected DocumentStatistics()
        {
        }

        internal DocumentStatistics(HttpUrl url, Session session)
        {
            using (Obnevio.HttpClient.HttpRequest httpRequest = session.CreateRequest(url))
            {
                httpRequest.Method = "PROPFIND";
                httpRequest.ContentType = "application/xml; charset=\"utf-8\"";
                // Depth 0 limits the reply to the addressed resource itself, not its children.
                httpRequest.Headers.Add("Depth", "0");
                XmlWriter xmlWriter = XmlWriter.Create(httpRequest.GetRequestStream());
                xmlWriter.WriteStartElement("D", "propfind", "DAV:");
                // The LF prefix is declared on the root so the cr-namespace property elements
                // below are written with that prefix.
                xmlWriter.WriteAttributeString("xmlns", "LF", null, "http://obnevio.com/namespaces/cr/");
                xmlWriter.WriteStartElement("D", "prop", "DAV:");
                xmlWriter.WriteElementString("filepath", "http://obnevio.com/namespaces/cr/", "");
                xmlWriter.WriteElementString("D", "getcontentlength", "DAV:", "");
                xmlWriter.WriteElementString("doc-stats", "http://obnevio.com/namespaces/cr/", "");
                // Only prop is closed explicitly; Close ends the still-open propfind element and
                // flushes the body before it is sent.
                xmlWriter.WriteEndElement();
                xmlWriter.Close();
                using (Obnevio.HttpClient.HttpResponse httpResponse = session.SendRequest(httpRequest))
                {
                    // Any status other than 207 is turned into an exception by
                    // ProtocolUtil.DecodeError before any statistic is set.
                    if ((int)httpResponse.StatusCode != 207)
                    {
                        throw ProtocolUtil.DecodeError(httpResponse);
                    }

                    XmlReader stdReader = XmlUtil.GetStdReader(httpResponse.GetResponseStream());
                    // Elements are matched wherever they sit in the multistatus tree, so their
                    // nesting inside response and propstat does not matter.
                    while (stdReader.Read())
                    {
                        if (stdReader.NodeType == XmlNodeType.Element)
                        {
                            if (stdReader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
                            {
                                if (stdReader.LocalName == "doc-stats")
                                {
                                    // If doc-stats has no attributes, the reader stays on the
                                    // element, whose name matches no case, and the loop ends at
                                    // once.
                                    stdReader.MoveToFirstAttribute();
                                    do
                                    {
                                        // Unknown attributes are skipped, and XmlConvert throws on
                                        // a count that is not an integer; for example
                                        // img-count="3" sets ImagePageCount to 3.
                                        switch (stdReader.LocalName)
                                        {
                                            case "deleted-page-count":
                                                RecycledPageCount = XmlConvert.ToInt32(stdReader.Value);
                                                break;
                                            case "img-count":
                                                ImagePageCount = XmlConvert.ToInt32(stdReader.Value);
                                                break;
                                            case "loc-count":
                                                LocationsPageCount = XmlConvert.ToInt32(stdReader.Value);
                                                break;
                                            case "lft-count":
                                                ThumbnailCount = XmlConvert.ToInt32(stdReader.Value);
                                                break;
                                            case "txt-count":
                                                TextPageCount = XmlConvert.ToInt32(stdReader.Value);
                                                break;
                                            case "page-count":
                                                PageCount = XmlConvert.ToInt32(stdReader.Value);
                                                break;
                                        }
                                    }
                                    while (stdReader.MoveToNextAttribute());
                                }
                                else if (stdReader.LocalName == "filepath")
                                {
                                    // ReadString returns the element's text content, so an empty
                                    // filepath element gives an empty string rather than null.
                                    ElecDocumentPath = stdReader.ReadString();
                                }
                            }
                            else if (stdReader.NamespaceURI == "DAV:" && stdReader.LocalName == "getcontentlength")
                            {
                                // An empty length leaves the size at zero; XmlConvert throws on a non-numeric length.
                                string contentLength = stdReader.ReadString();
                                if (contentLength.Length != 0)
                                {
                                    ElecDocumentSize = XmlConvert.ToInt64(contentLength);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
