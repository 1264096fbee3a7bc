/*
 * Static operations on comment templates stored under a folder entry: create, fetch, list and
 * delete. Public methods check their arguments, with folder and template ids required to be at
 * least 1, then build a URI under /+LF/entry with a ctempl query and pass it on. The internal
 * helpers each send one request and turn an unexpected status into an exception through
 * ProtocolUtil.DecodeError. SaveToServer and GetFromServer exchange the template as XML through
 * CommentTemplateInfo's ToXml and FromXml.
 */
using System;
using System.Globalization;
using System.Xml;
using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess.Discussions
{
    public sealed class CommentTemplate
    {
        /// <summary>
        /// The id goes into the ctempl query and fid into the path, so callers pass the template id
        /// first and the folder id second.
        /// </summary>
        internal static HttpUrl GetUri(int id, int fid)
        {
            HttpUrl httpUrl = new HttpUrl("/+LF/entry");
            httpUrl.AddPathComponent(fid);
            httpUrl.InsertQuery("ctempl", id);
            return httpUrl;
        }

        public static CommentTemplateInfo Create(CommentTemplateInfo info, Session session)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            // The copy, not the object passed in, gets the session set here and is saved and
            // returned.
            CommentTemplateInfo commentTemplateInfo = new CommentTemplateInfo(info);
            commentTemplateInfo.mySession = session;
            commentTemplateInfo.Save();
            return commentTemplateInfo;
        }

        public static void Delete(int folderId, int commentTemplateId, Session session)
        {
            // Zero and negative ids are rejected before any request is built.
            if (folderId < 1)
            {
                throw new ArgumentOutOfRangeException("folderId");
            }

            if (commentTemplateId < 1)
            {
                throw new ArgumentOutOfRangeException("commentTemplateId");
            }

            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            DeleteFromServer(GetUri(commentTemplateId, folderId), session);
        }

        public static CommentTemplateInfo GetInfo(int folderId, int commentTemplateId, Session session)
        {
            if (folderId < 1)
            {
                throw new ArgumentOutOfRangeException("folderId");
            }

            if (commentTemplateId < 1)
            {
                throw new ArgumentOutOfRangeException("commentTemplateId");
            }

            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            CommentTemplateInfo commentTemplateInfo = new CommentTemplateInfo(commentTemplateId, folderId, session);
            // false is passed to the refresh of the freshly built info.
            commentTemplateInfo.Refresh(false);
            return commentTemplateInfo;
        }

        public static CommentTemplateInfoReader Enum(int folderId, Session session)
        {
            if (folderId < 1)
            {
                throw new ArgumentOutOfRangeException("folderId");
            }

            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            HttpUrl httpUrl = new HttpUrl("/+LF/entry");
            httpUrl.AddPathComponent(folderId);
            // The ctempl query carries no id here, addressing the folder's templates as a whole
            // rather than a single one.
            httpUrl.InsertQuery("ctempl");
            return new CommentTemplateInfoReader(httpUrl, session);
        }

        internal static void SaveToServer(CommentTemplateInfo info, HttpUrl uri, bool create, Session session)
        {
            using (HttpRequest httpRequest = session.CreateRequest(uri))
            {
                // Create posts a new template with Overwrite F and expects 201; an update puts
                // with Overwrite T and expects 200.
                httpRequest.Method = (create ? "POST" : "PUT");
                httpRequest.ContentType = "application/xml; charset=\"utf-8\"";
                httpRequest.Headers.Add("Overwrite", (object)(create ? "F" : "T"));
                XmlWriter xmlWriter = XmlWriter.Create(httpRequest.GetRequestStream());
                info.ToXml(xmlWriter, create);
                // Closing the writer flushes the XML into the request body before the request is
                // sent.
                xmlWriter.Close();
                using (HttpResponse httpResponse = session.SendRequest(httpRequest))
                {
                    if ((int)httpResponse.StatusCode != (create ? 201 : 200))
                    {
                        throw ProtocolUtil.DecodeError(httpResponse);
                    }

                    if (create)
                    {
                        // The server reports the new template's id in the X-LF-ID header; a
                        // missing header counts as malformed, and int.Parse throws on text that is
                        // not an integer.
                        string responseHeader = httpResponse.GetResponseHeader("X-LF-ID");
                        if (responseHeader != null)
                        {
                            info.Id = int.Parse(responseHeader, NumberStyles.Integer, CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                        }
                    }
                }
            }
        }

        internal static void GetFromServer(CommentTemplateInfo info, HttpUrl uri, Session session)
        {
            using (HttpRequest request = session.CreateRequest(uri))
            {
                using (HttpResponse httpResponse = session.SendRequest(request))
                {
                    if ((int)httpResponse.StatusCode != 200)
                    {
                        throw ProtocolUtil.DecodeError(httpResponse);
                    }

                    XmlReader stdReader = XmlUtil.GetStdReader(httpResponse.GetResponseStream());
                    // If the reply holds no commentempl element, info is left as it was without an
                    // error.
                    if (stdReader.ReadToFollowing("commentempl", "http://obnevio.com/namespaces/cr/"))
                    {
                        info.FromXml(stdReader);
                    }

                    stdReader.Close();
                }
            }
        }

        internal static void DeleteFromServer(HttpUrl uri, Session session)
        {
            using (HttpRequest httpRequest = session.CreateRequest(uri))
            {
                httpRequest.Method = "DELETE";
                using (HttpResponse httpResponse = session.SendRequest(httpRequest))
                {
                    // Both 200 and 204 are accepted as a successful delete.
                    if ((int)httpResponse.StatusCode != 200 && (int)httpResponse.StatusCode != 204)
                    {
                        throw ProtocolUtil.DecodeError(httpResponse);
                    }
                }
            }
        }
    }
}
