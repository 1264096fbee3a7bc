using System;
using System.Xml;
using System.Diagnostics.Contracts;
using Obnevio.HttpClient;
using System.Net;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Provide access to Obnevio Server data structures, template definitions 
    /// in the Obnevio repository
    /// </summary>
    /// <remarks>
    /// <para>This class provides a snapshot view of a live data structure. Initially,
    /// the contents are unavailable. As you enumerate each item, a new item
    /// is published. You may enumerate it as soon as the server has finished
    /// sending its response.</para>
    /// <para>This class does not provide any guarantee of data integrity. It
    /// is possible for templates to be created, modified or deleted while
    /// you are enumerating templates. Therefore, it is the caller's
    /// responsibility to do its best to keep these events from happening
    /// while enumerating objects.</para>
    /// </remarks>
    public sealed class TemplateInfoReader : ObnevioObjectReader<TemplateInfo>
    {
        /// <summary>
        /// All four handles are null while the reader is closed; Close and a failed constructor
        /// release them in the order reader, response, request.
        /// </summary>
        private Session session;
        private HttpRequest request;
        private HttpResponse response;
        private XmlReader reader;

        /// <summary>
        /// Gets a value indicating whether this instance is closed.
        /// </summary>
        /// <value>
        ///	  <c>true</c> if this instance is closed; otherwise, <c>false</c>.
        /// </value>
        public override bool IsClosed
        {
            // A null session is the only closed marker, so Close must clear it last, after the
            // handles are released.
            get { return session == null; }
        }

        /// <summary>
        /// Constructs a TemplateInfo reader from the specified URL and
        /// session.
        /// </summary>
        /// <param name="uri">URL for query.</param>
        /// <param name="session">Session for query.</param>
        internal TemplateInfoReader(HttpUrl uri, Session session)
        {
            // The session is stored first because Reset checks IsClosed, which reads this field.
            this.session = session;

            // If Reset throws (bad status or malformed body), the finally block releases whatever
            // was already opened, so no HTTP resources leak from a failed constructor.
            bool succeeded = false;
            try
            {
                request = session.CreateRequest(uri);
                Reset();
                succeeded = true;
            }
            finally
            {
                if (!succeeded)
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

        /// <summary>
        /// Closes the reader.
        /// </summary>
        /// <remarks>
        /// After closing the reader, you will not be able to enumerate objects
        /// anymore. You can, however, use the object you were last enumerating
        /// as if it were not enumerated by a reader.
        /// </remarks>
        public override void Close()
        {
            if (!IsClosed)
            {
                // Dropping current means no item from a closed reader is exposed through it.
                current = null;
                // The XML reader is closed before the response whose stream it reads, and the
                // response before its request.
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

        /// <summary>
        /// Reads a single template information object to the current position
        /// and moves the reader to the next template.
        /// </summary>
        /// <returns>
        /// true if the record was successfully read; false if there are no more
        /// records to be read.
        /// </returns>
        public override bool Read()
        {
            // A Reset that failed leaves no reader until a Reset succeeds.
            if (IsClosed || reader == null)
                throw new System.InvalidOperationException(
                    Resources.EIC_OPERATION_NOT_RUNNING);

            // Skip white-space, because it was not stable data, and we may
            // have read past the last </col>.
            while (reader.EOF == false && reader.NodeType == XmlNodeType.Whitespace)
                reader.Read();

            // If we have read past the </col>, don't read any further!
            if (reader.EOF || (reader.NodeType == XmlNodeType.EndElement
                && reader.LocalName == "col"))
            {
                return false;
            }

            // If the cursor is not already on a pset element, it scans forward to the next one.
            // False means no more items remain.
            if (reader.NodeType != XmlNodeType.Element ||
                reader.NamespaceURI != XmlUtil.LfNamespace ||
                reader.LocalName != "pset")
            {
                if (!reader.ReadToFollowing("pset", XmlUtil.LfNamespace))
                    return false;
            }

            // Each item gets a new object, so items returned earlier are not overwritten by later
            // reads.
            current = new TemplateInfo(session);
            current.FromXml(reader);
            return true;
        }

        /// <summary>
        /// Closes and attempts to reopen the underlying query at the current
        /// surface.
        /// </summary>
        /// <remarks>
        /// This method is mainly provided to support the ADO.NET clients.
        /// </remarks>
        public override void Reset()
        {
            if (IsClosed)
                throw new System.InvalidOperationException(
                    Resources.EIC_OPERATION_NOT_RUNNING);

            // The previous reader and response are released before the same request is sent again,
            // so only one response is open at a time.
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
            // On a non-OK status the response is closed before the error is decoded and thrown.
            // The caller never receives a half-opened reader.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                response.Close();
                throw ProtocolUtil.DecodeError(response);
            }

            reader = XmlUtil.GetStdReader(response.GetResponseStream());
            // A body without a col element is treated as malformed rather than as an empty result.
            if (!reader.ReadToFollowing("col", XmlUtil.LfNamespace))
                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
            // Moves past the col start tag so that the first Read sees the first item or
            // whitespace.
            reader.Read(); // Advance to the first item in the collection.

            current = null;
        }
    }
}
