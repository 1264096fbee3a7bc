using System;
using System.IO;
using Obnevio.HttpClient;
using System.Diagnostics.CodeAnalysis;

namespace Obnevio.RepositoryAccess
{
    //-----------------------------------------------------------------------
    /// <summary>
    /// A read-only <see cref="Stream"/> which downloads data from the repository.
    /// </summary>
    /// <remarks>
    /// The GET is sent when the stream is created, so the content type and length are known
    /// before anything is read. When the server stores a checksum of the data it sends it in the
    /// X-LF-Checksum header (hexadecimal) with its algorithm in X-LF-Checksum-Algorithm.
    /// </remarks>
    //-----------------------------------------------------------------------
    [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix", MessageId = "Stream")]
    public class ObnevioReadStream : Stream, IDisposable
    {
        private Stream stream;
        private HttpRequest request;
        private HttpResponse response;
        private long length;
        private long position;
        private HashHelper hash;
        private bool disposed = false;

        //-------------------------------------------------------------------
        /// <summary>
        /// Opens a stream on the whole content at url.
        /// </summary>
        /// <param name="url">The url of the content.</param>
        /// <param name="session">The Session object this stream belongs to.</param>
        //-------------------------------------------------------------------
        internal ObnevioReadStream(HttpUrl url, Session session) :
                this(url, new StreamRange(-1, -1), session) {
        }

        //-------------------------------------------------------------------
        /// <summary>
        /// Opens a stream on a byte range of the content at url.
        /// </summary>
        /// <param name="url">The url of the content.</param>
        /// <param name="byteRange">The range to read; an invalid range reads the whole content.</param>
        /// <param name="session">The Session object this stream belongs to.</param>
        //-------------------------------------------------------------------
        internal ObnevioReadStream(HttpUrl url, StreamRange byteRange, Session session)
        {
            string range = Document.RangeToString(byteRange);
            bool success = false;
            try
            {
                this.request = session.CreateRequest(url);
                this.request.Method = "GET";
                if (range.Length > 0)
                {
                    this.request.Headers.Add("Range", range);
                }

                this.response = session.SendRequest(this.request);
                // 206 answers a range request.
                if ((int)this.response.StatusCode != 200 && (int)this.response.StatusCode != 206)
                {
                    throw ProtocolUtil.DecodeError(this.response);
                }

                this.ContentType = this.response.GetResponseHeader("Content-Type");
                this.ChecksumAlgorithm = this.response.GetResponseHeader("X-LF-Checksum-Algorithm");
                this.StoredChecksum = this.response.GetResponseHeader("X-LF-Checksum");
                this.length = this.response.ContentLength;
                this.stream = this.response.GetResponseStream();
                success = true;
            }
            finally
            {
                // The caller never gets the stream when this fails, so nothing else could close it.
                if (!success)
                {
                    if (this.response != null)
                        this.response.Close();
                    if (this.request != null)
                        this.request.Close();
                }
            }
        }

        /// <summary>
        /// Gets the MIME type the server gave for the content.
        /// </summary>
        public string ContentType { get; private set; }

        /// <summary>
        /// Gets or sets whether a checksum of the data read is computed. Set it before reading;
        /// the result is in <see cref="ComputedChecksum"/> once the stream is closed.
        /// </summary>
        public bool ComputeChecksum { get; set; }

        /// <summary>
        /// Gets the name of the checksum algorithm of the stored checksum, or null.
        /// </summary>
        public string ChecksumAlgorithm { get; private set; }

        /// <summary>
        /// Gets the checksum the server stores for the content, or null.
        /// </summary>
        public string StoredChecksum { get; private set; }

        /// <summary>
        /// Gets the checksum of the data read, in hexadecimal; null until the stream is closed or
        /// when no checksum was computed.
        /// </summary>
        public string ComputedChecksum { get; private set; }

        /// <summary>
        /// Gets whether the stream has been closed.
        /// </summary>
        public bool IsClosed
        {
            get { return this.disposed; }
        }

        public override bool CanRead
        {
            get { return !this.disposed; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        /// <summary>
        /// The Content-Length of the reply.
        /// </summary>
        public override long Length
        {
            get { return this.length; }
        }

        /// <summary>
        /// Setting the position skips forward by reading; moving back is not supported.
        /// </summary>
        public override long Position
        {
            get
            {
                return this.position;
            }
            set
            {
                if (value < this.position)
                {
                    throw new NotSupportedException();
                }
                byte[] buffer = new byte[8192];
                while (this.position < value)
                {
                    if (Read(buffer, 0, (int)Math.Min(buffer.Length, value - this.position)) == 0)
                    {
                        throw new EndOfStreamException();
                    }
                }
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }

            // The hash starts with the first read, so ComputeChecksum is honoured if it was set
            // before any data was read.
            if (this.hash == null && this.ComputeChecksum && this.position == 0 && !String.IsNullOrEmpty(this.ChecksumAlgorithm))
            {
                this.hash = new HashHelper();
                if (!this.hash.Initialize(this.ChecksumAlgorithm))
                {
                    this.hash = null;
                }
            }

            int read = this.stream.Read(buffer, offset, count);
            if (this.hash != null && read > 0)
            {
                this.hash.TransformBlock(buffer, offset, read, null, 0);
            }
            this.position += read;
            return read;
        }

        public override void Close()
        {
            if (!this.disposed)
            {
                if (this.hash != null)
                {
                    this.hash.TransformFinalBlock(new byte[0], 0, 0);
                    this.ComputedChecksum = HashHelper.ToHex(this.hash.Hash);
                    this.hash.Close();
                    this.hash = null;
                }

                if (this.stream != null)
                {
                    this.stream.Close();
                    this.stream = null;
                }

                if (this.response != null)
                {
                    this.response.Close();
                    this.response = null;
                }

                if (this.request != null)
                {
                    this.request.Close();
                    this.request = null;
                }

                base.Close();
                this.disposed = true;
            }
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        void IDisposable.Dispose()
        {
            this.Close();
        }
    }
}
