/*
 * Streams comment templates, one per Read call, out of a single HTTP response. The constructor
 * builds the request and calls Reset. Reset sends the request, checks for 200 OK and positions an
 * XML reader just past the opening "col" element. Read then moves to each "commentempl" element
 * and fills a fresh CommentTemplateInfo from it. Close releases the reader, response and request,
 * and nulls the session.
 */
using System;
using Obnevio.RepositoryAccess.Activity;
using System.Xml;
using Obnevio.HttpClient;
using System.Net;
using Obnevio.RepositoryAccess;

namespace Obnevio.RepositoryAccess.Discussions
{
    /// <summary>
    /// Used to iterate over comment templates. Call <see cref="CommentTemplate.GetCommentTemplates(FolderInfo)"/> with
    /// this classes constructor.
    /// </summary>
    public sealed class CommentTemplateInfoReader : ObnevioObjectReader<CommentTemplateInfo>
    {
        private Session session;
        private HttpRequest request;
        private HttpResponse response;
        private XmlReader reader;

        /// <summary>
        /// Closed state depends only on the session field. Close clears it last, so Read and Reset
        /// throw on any call made after Close.
        /// </summary>
        public override bool IsClosed
        {
            get
            {
                return session == null;
            }
        }

        internal CommentTemplateInfoReader(HttpUrl uri, Session session)
        {
            this.session = session;
            // If CreateRequest or the first Reset throws, the finally block closes whatever was
            // already opened. On success, everything stays open for Read.
            bool success = false;

            try
            {
                request = session.CreateRequest(uri);
                Reset();
                success = true;
            }
            finally
            {
                if (!success)
                {
                    if (reader != null)
                        reader.Close();
                    if (response != null)
                        response.Close();
                    if (request != null)
                        request.Close();
                }
            }
        }

        public override void Close()
        {
            if (!IsClosed)
            {
                current = null;
                if (reader != null)
                    reader.Close();
                reader = null;
                if (response != null)
                    response.Close();
                response = null;
                request.Close();
                request = null;
                session = null;
            }
        }

        public override bool Read()
        {
            if (IsClosed)
            {
                throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);
            }
            // Advances to the next template element in the LF namespace. It returns false once
            // none remain in the stream.
            if (!reader.ReadToFollowing("commentempl", XmlUtil.LfNamespace))
            {
                return false;
            }
            current = new CommentTemplateInfo(session);
            current.FromXml(reader);
            return true;
        }

        public override void Reset()
        {
            if (IsClosed)
            {
                throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);
            }
            // Dropping the previous reader and response before resending lets Reset restart
            // iteration from the first template, reusing the same request.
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
            response = session.SendRequest(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                response.Close();
                throw ProtocolUtil.DecodeError(response);
            }
            reader = XmlUtil.GetStdReader(response.GetResponseStream());
            // Templates are expected inside a "col" element. A body without one is rejected as
            // malformed.
            if (!reader.ReadToFollowing("col", XmlUtil.LfNamespace))
            {
                throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
            }
            // No template is current until the first Read.
            current = null;
        }
    }
}
