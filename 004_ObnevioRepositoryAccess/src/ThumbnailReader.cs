/*
 * Posts the requested page numbers as XML and reads back a stream of thumbnail records. Each
 * record is four text lines (document id, template id, page id, image size), then that many image
 * bytes, then CRLF. The constructor builds the request and calls Reset, which sends it and opens
 * the response stream. Read parses one record at a time into current, and a null session is what
 * marks the reader closed. Because Reset resends the same request, each reset makes a fresh server
 * call.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using System.Globalization;
using System.Xml;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Reads thumbnail images from a repository server.
    /// </summary>
    public class ThumbnailReader : ObnevioObjectReader<Thumbnail>
    {
        /// <summary>
        /// Set in the constructor and cleared only by Close; IsClosed tests it, so every public
        /// operation depends on it.
        /// </summary>
        private Session session;
        private HttpRequest request;
        private HttpResponse response;
        private Stream dataReader;

        /// <summary>
        /// Gets whether or not this <see cref="ThumbnailReader"/> is closed.
        /// </summary>
        /// <value>
        /// <b>true</b> if this object is closed; otherwise, <b>false</b>.
        /// </value>
        public override bool IsClosed {
            get {
                return session == null;
            }
        }


        /// <summary>
        /// Protected constructor which prevents a default instance of this class from being created.
        /// </summary>
        protected ThumbnailReader() {
        }


        #region Internal Construction
        /// <summary>
        /// Expands each page range into individual pagenum elements: a range 3 to 5 writes 3, 4 and
        /// 5. The request is sent by the call to Reset at the end.
        /// </summary>
        internal ThumbnailReader(HttpUrl url, PageSet pages, Session session) {
            this.session = session;

            // If building or sending the request throws, the finally block closes whatever was
            // opened and the exception still propagates to the caller.
            bool success = false;
            try {
                request = session.CreateRequest(url);
                request.ContentType = "application/xml; charset=\"utf-8\"";
                XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
                writer.WriteStartElement("LF", "entry", "http://obnevio.com/namespaces/cr/");
                foreach (PageRange page in pages) {
                    for (int pageNum = page.Start; pageNum <= page.End; pageNum++) {
                        writer.WriteElementString("pagenum", "http://obnevio.com/namespaces/cr/", pageNum.ToString(CultureInfo.InvariantCulture));
                    }
                }
                writer.WriteEndElement();
                writer.Close();

                Reset();
                success = true;
            } finally {
                if (success == false) {
                    if (dataReader != null) dataReader.Close();
                    if (response != null) response.Close();
                    if (request != null) request.Close();
                }
            }
        }
        #endregion


        /// <summary>
        /// Closes this reader.  This is equivalent to calling <see cref="ThumbnailReader.Dispose()"/>.
        /// </summary>
        public override void Close() {
            if (IsClosed == false) {
                current = null;
                if (response != null)
                    response.Close();
                response = null;
                request.Close();
                request = null;
                session = null;
            }
        }

        /// <summary>
        /// Moves to the next record in this reader.
        /// </summary>
        /// <returns><b>true</b> if there are more records in this reader; otherwise, <b>false</b>.</returns>
        public override bool Read() {
            if (IsClosed) throw new InvalidOperationException(RepositoryAccess.Properties.Resources.EIC_OPERATION_NOT_RUNNING);

            try {
                // Records with a zero image size return false and are skipped. End of data shows
                // up as an EndOfStreamException from ReadString and is reported as false.
                while (ParseThumbnail(out current) == false) { }
                return true;
            } catch (EndOfStreamException) {
                return false;
            } catch (IOException ex) {
                throw new MalformedDataException("Error reading thumbnail data.", ex);
            }
        }

        /// <summary>
        /// Resets this reader to its initial condition, such that the subsequent
        /// <see cref="ThumbnailReader.Read()" /> method will read the first record in this reader.
        /// </summary>
        public override void Reset() {
            if (IsClosed) throw new InvalidOperationException(RepositoryAccess.Properties.Resources.EIC_OPERATION_NOT_RUNNING);

            // Drops any earlier stream and response so the resent request starts reading from the
            // first record.
            if (dataReader != null) {
                dataReader.Close();
                dataReader = null;
            }
            if (response != null) {
                response.Close();
                response = null;
            }
            response = session.SendRequest(request);
            if (response.StatusCode != HttpStatusCode.OK) {
                response.Close();
                throw ProtocolUtil.DecodeError(response);
            }
            dataReader = response.GetResponseStream();
            // ContentLength is later the upper bound for an image size, so a negative value is
            // rejected here.
            if (response.ContentLength < 0) {
                throw new MalformedDataException(RepositoryAccess.Properties.Resources.EIC_BAD_RESPONSE);
            }
            current = null;
        }

        private bool ParseThumbnail(out Thumbnail thumbnail) {
            int docID = int.Parse(ReadString(), NumberStyles.Integer, CultureInfo.InvariantCulture);
            int templateID = int.Parse(ReadString(), NumberStyles.Integer, CultureInfo.InvariantCulture);
            int pageID = int.Parse(ReadString(), NumberStyles.Integer, CultureInfo.InvariantCulture);
            int imageSize = int.Parse(ReadString(), NumberStyles.Integer, CultureInfo.InvariantCulture);
            // Sizes are bounded by the whole response length. For example, with a ContentLength of
            // 5000, a size of 6000 is rejected.
            if (imageSize < 0 || imageSize > response.ContentLength) {
                throw new MalformedDataException(RepositoryAccess.Properties.Resources.EIC_BAD_RESPONSE);
            }
            // A zero size has no image bytes and no trailing CRLF is read, so parsing resumes at
            // the next record's first line.
            if (imageSize == 0) {
                thumbnail = null;
                return false;
            }
            byte[] imageData = new byte[imageSize];
            int offset = 0;
            // Stream.Read may return fewer bytes than asked, so this loops until the buffer is
            // full. If the stream ends first, it stops and the rest of the buffer stays zero.
            while (offset < imageData.Length) {
                int read = dataReader.Read(imageData, offset, imageData.Length - offset);
                if (read <= 0) break;
                offset += read;
            }
            thumbnail = new Thumbnail(imageData);
            thumbnail.DocumentId = docID;
            thumbnail.PageId = pageID;

            // At end of stream ReadByte gives -1, which casts to a char other than CR or LF, so a
            // truncated record fails this check.
            char c = (char)dataReader.ReadByte();
            char d = (char)dataReader.ReadByte();
            if (c != '\r' || d != '\n') {
                throw new MalformedDataException(RepositoryAccess.Properties.Resources.EIC_BAD_RESPONSE);
            }
            return true;
        }

        /// <summary>
        /// Each byte becomes one char with no text decoding. A CR followed by anything but LF drops
        /// both bytes. An empty line or end of data throws EndOfStreamException, which Read treats
        /// as the end of records.
        /// </summary>
        private string ReadString() {
            StringBuilder sb = new StringBuilder();
            int current;
            while ((current = dataReader.ReadByte()) != -1) {
                if (current == '\r') {
                    int next = (int)dataReader.ReadByte();
                    if (next == '\n') break;
                } else {
                    sb.Append((char)current);
                }
            }
            if (sb.Length == 0) {
                throw new EndOfStreamException();
            }
            return sb.ToString();
        }
    }
}
