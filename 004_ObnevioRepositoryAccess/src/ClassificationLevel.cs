/*
 * Static entry points for classification levels on the server. The public methods check the
 * session and build a URL, and the internal helpers each send one HTTP request through that
 * session; any status code they don't accept is turned into an exception by
 * ProtocolUtil.DecodeError. GetInfo fills a new ClassificationLevelInfo through Refresh, Delete
 * sends a DELETE to the level's URL, and Enum hands the collection URL to a
 * ClassificationLevelInfoReader. GetFromServer, SaveToServer and DeleteFromServer take a
 * ready-made URL, so GetUri's positive-number check only guards callers that build their URL with
 * it.
 */
using Obnevio.RepositoryAccess.Discussions;
using System;
using HttpClient = global::Obnevio.HttpClient;
using System.Xml;
using System.Security.Principal;
using System.Net;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Provides methods for creating, deleting, and managing security on classification levels, as well as enumerating existing classification levels.  
    /// </summary>
    /// <remarks>
    /// This class contains methods for managing the security on classification levels in the repository.
    /// </remarks>
    /// <seealso cref="ClassificationLevelInfo"/>
    public static class ClassificationLevel
    {
        /// <summary>
        /// levelNumber is not checked here; the info object is returned only after Refresh(false)
        /// has run on it.
        /// </summary>
        public static ClassificationLevelInfo GetInfo(int levelNumber, Session session)
        {
            if (session == null)
                throw new ArgumentNullException("session");
            ClassificationLevelInfo classificationLevelInfo = new ClassificationLevelInfo(levelNumber, session);
            classificationLevelInfo.Refresh(false);
            return classificationLevelInfo;
        }

        /// <summary>
        /// A level number of zero or less makes GetUri throw InvalidOperationException before any
        /// request is sent.
        /// </summary>
        public static void Delete(int levelNumber, Session session)
        {
            if (session == null)
                throw new ArgumentNullException("session");
            DeleteFromServer(GetUri(levelNumber), session);
        }
        
        public static ClassificationLevelInfoReader Enum (Session session)
        {
            if (session == null)
                throw new ArgumentNullException("session");
            // The collection URL has no level component and no trailing slash, unlike the
            // per-level URLs built by GetUri.
            return new ClassificationLevelInfoReader(new HttpUrl("/+LF/classlevel"), session);
        }

        internal static void GetFromServer (ClassificationLevelInfo info, HttpUrl uri, Session session)
        {
            using (HttpClient.HttpRequest request = session.CreateRequest(uri))
            {
                using (HttpClient.HttpResponse response = session.SendRequest(request))
                {
                    // Only 200 counts as success for a read.
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);
                    System.Xml.XmlReader xr = XmlUtil.GetStdReader(response.GetResponseStream());
                    // The reader must be positioned on the classlevel element before FromXml runs.
                    // A response without that element raises MalformedDataException.
                    if (!xr.ReadToFollowing("classlevel", XmlUtil.LfNamespace))
                        throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
                    info.FromXml(xr);
                    xr.Close();
                }
            }
        }
        
        internal static void DeleteFromServer (HttpUrl uri, Session session)
        {
            using (HttpClient.HttpRequest request = session.CreateRequest(uri))
            {
                request.Method = "DELETE";
                using (HttpClient.HttpResponse response = session.SendRequest(request))
                {
                    // Both 200 and 204 are accepted, because a successful delete may return no
                    // body.
                    if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.NoContent)
                        throw ProtocolUtil.DecodeError(response);
                }
            }
        }

        internal static void SaveToServer (ClassificationLevelInfo info, HttpUrl uri, bool create, Session session)
        {
            using (HttpClient.HttpRequest request = session.CreateRequest(uri))
            {
                request.Method = "PUT";
                request.ContentType = "application/xml; charset=\"utf-8\"";
                // The method is PUT in both cases; only this header differs, "F" when creating and
                // "T" when updating an existing level.
                request.Headers.Add("Overwrite", create ? "F" : "T");
                // The XML body is written, and the writer closed, before SendRequest, so the
                // request stream holds the complete document when it is sent.
                System.Xml.XmlWriter xw = System.Xml.XmlWriter.Create(request.GetRequestStream());
                info.ToXml(xw);
                xw.Close();
                using (HttpClient.HttpResponse response = session.SendRequest(request))
                {
                    if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.NoContent)
                        throw ProtocolUtil.DecodeError(response);
                }
            }
        }
        
        internal static HttpUrl GetUri (int levelNum)
        {
            // For example, a levelNum of 0 or -3 throws, while 3 yields the classlevel URL with 3
            // appended as a path component.
            if (levelNum <= 0)
                throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
            HttpUrl uri = new HttpUrl("/+LF/classlevel/");
            uri.AddPathComponent(levelNum);

            return uri;
        }
    }
}
