/*
 * Provides a TextWriter whose text becomes the body of an HTTP PUT to a repository URL. The
 * constructor builds the request, adding Content-Type, an If header from a lock token and a Range
 * header when those are present, and opens a writer over the request stream. Nothing is sent until
 * Close or Dispose, which flushes, sends the request and throws a decoded protocol error unless
 * the server answers 200 or 201.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess
{
    class ObnevioTextWriteStream : TextWriter
    {
        Session session;
        StreamWriter stream;
        string contentType_;
        string byteRange_;
        protected internal HttpRequest request;
        private bool disposed;

        private Encoding encoding;
        public override Encoding Encoding
        {
            get { return encoding; }
        }

        public ObnevioTextWriteStream(HttpUrl url, string contentType, string lockToken, Session session)
            : this(url, contentType, new StreamRange(-1, -1), lockToken, session)
        {
        }

        /// <summary>
        /// A null or empty content type falls back to application/octet-stream, so the Content-Type
        /// header is always added.
        /// </summary>
        public ObnevioTextWriteStream(HttpUrl url, string contentType, StreamRange byteRange, string lockToken, Session session)
            : base(CultureInfo.InvariantCulture)
        {
            this.session = session;

            if (String.IsNullOrEmpty(contentType))
                contentType_ = "application/octet-stream";
            else
                contentType_ = contentType;

            byteRange_ = Document.RangeToString(byteRange);
            request = session.CreateRequest(url);
            request.Method = "PUT";
            if (contentType_.Length > 0)
                ((IDictionary<string, object>)request.Headers).Add("Content-Type", contentType_);
            if (!String.IsNullOrEmpty(lockToken))
                ((IDictionary<string, object>)request.Headers).Add("If", ProtocolUtil.GetUntaggedIfToken(lockToken));
            if (byteRange_.Length > 0)
                ((IDictionary<string, object>)request.Headers).Add("Range", byteRange_);

            // Text is encoded as little-endian UTF-16 without a byte order mark, and the Encoding
            // property reports this encoding.
            encoding = new System.Text.UnicodeEncoding(false, false);

            stream = new StreamWriter(request.GetRequestStream(), encoding);
        }

        public override void Close()
        {
            Dispose(true);
        }

        public override void Flush()
        {
            stream.Flush();
        }

        /// <summary>
        /// Sends the request at most once; after a successful send, the disposed flag makes later
        /// calls do nothing. On an error status the writer is closed before the exception is
        /// thrown.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                Flush();
                using (HttpResponse response = session.SendRequest(request))
                {
                    if ((int)response.StatusCode != 200 && (int)response.StatusCode != 201)
                    {
                        stream.Close();

                        throw ProtocolUtil.DecodeError(response);
                    }
                }

                stream.Close();
                if (this.request != null)
                {
                    this.request.Close();
                    this.request = null;
                }
            }
            this.disposed = true;
        }

        /// <summary>
        /// Every write goes straight to the inner writer, and nothing reaches the server before
        /// disposal.
        /// </summary>
        public override void Write(char value)
        {
            stream.Write(value);
        }
        public override void Write(char[] buffer)
        {
            stream.Write(buffer);
        }
        public override void Write(string value)
        {
            stream.Write(value);
        }
        public override void Write(char[] buffer, int index, int count)
        {
            stream.Write(buffer, index, count);
        }
    }
}
