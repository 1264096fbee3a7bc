using System;
using System.IO;
using System.Xml.Serialization;
using Obnevio.RepositoryAccess.Properties;
using Obnevio.HttpClient;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Obnevio.RepositoryAccess
{
    //-----------------------------------------------------------------------
    /// <summary>
    /// A write-only <see cref="Stream"/> which uploads data to the repository.
    /// </summary>
    //-----------------------------------------------------------------------
    [SuppressMessage("Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "destDoc")]
    [SuppressMessage("Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix", MessageId = "Stream")]
    internal class ObnevioWriteStream : Stream, IDisposable
	{
		private Stream stream;
		private string contentType_;
		private string byteRange_;
		private long totalSize;
		private long writtenSize;
		protected Session session;
		protected HttpRequest request;
		private bool disposed = false;

		//-------------------------------------------------------------------
		/// <summary>
		/// Creates a new ObnevioWriteStream.
		/// </summary>
		/// <param name="url">The url of the document page page.</param>
		/// <param name="contentType">The content type of the uploaded data.</param>
		/// <param name="size">Size of the total document page that is going to be 
		/// uploaded to the server.</param>
		/// <param name="lockToken">The lock token needed to alter this version.</param>
		/// <param name="session">The Session object this stream belongs to.</param>
		//-------------------------------------------------------------------
		internal ObnevioWriteStream(HttpUrl url, string contentType, long size, string lockToken, Session session) :
				this(url, contentType, size, new StreamRange(-1, -1), lockToken, session) {
		}

		//-------------------------------------------------------------------
		/// <summary>
		/// Creates a new ObnevioWriteStream.
		/// </summary>
		/// <param name="url">The url of the document page page.</param>
		/// <param name="contentType">The content type of the uploaded data.</param>
		/// <param name="size">Size of the total document page that is going to be 
		/// uploaded to the server.</param>
		/// <param name="byteRange">Sets the range for a partial file upload.</param>
		/// <param name="lockToken">The lock token needed to alter this version.</param>
		/// <param name="session">The Session object this stream belongs to.</param>
		//-------------------------------------------------------------------
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "long")]
		internal ObnevioWriteStream(HttpUrl url, string contentType, long size, StreamRange byteRange, 
				string lockToken, Session session) {
			this.session = session;
			// A null or empty content type is sent as application/octet-stream.
			if (String.IsNullOrEmpty(contentType)) {
				this.contentType_ = "application/octet-stream";
			}
			else {
				this.contentType_ = contentType;
			}
			// A range of (-1,-1) stands for the whole upload. The Range header is added only when
			// this string is non-empty.
			this.byteRange_ = Document.RangeToString(byteRange);
			this.totalSize = size;
			bool success = false;
			try {
				this.request = session.CreateRequest(url);
				this.request.Method = "PUT";

				// write as we get the data
				this.request.AllowWriteStreamBuffering = false;
				this.request.Headers.Add("Content-Length", this.totalSize.ToString(CultureInfo.InvariantCulture));
				this.request.ContentLength = this.totalSize;
				this.request.Headers.Add("Content-Type", this.contentType_);
				if (!String.IsNullOrEmpty(lockToken)) {
					this.request.Headers.Add("If", ProtocolUtil.GetUntaggedIfToken(lockToken));
				}
				if (this.byteRange_.Length > 0) {
					this.request.Headers.Add("Range", this.byteRange_);
				}

				this.stream = this.request.GetRequestStream();
				success = true;
			}
			finally {
				// If the request stream cannot be obtained, the request is closed here, because
				// the constructor fails before Close could ever run.
				if (!success && this.request != null) {
					this.request.Close();
				}
			}
		}

        public override bool CanRead
        {
            get { return false; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanTimeout
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override long Length
        {
            get { return stream.Length; }
        }

        public override long Position
        {
            get
            {
                return stream.Position;
            }
            set
            {
                if (value != stream.Position)
                {
                    throw new NotSupportedException();
                }
            }
        }

        public override void  Close()
        {
            if (!this.disposed)
            {
                try
                {
                    if (this.stream != null && this.request != null)
                    {
                        if (totalSize == 0)
                        {
                            FinishWrite();
                        }
                        else if (writtenSize < totalSize)
                        {
                            throw new IOException(String.Format(CultureInfo.InvariantCulture,
                                "The stream was closed after {0} of {1} bytes were written.", writtenSize, totalSize));
                        }
                    }
                }
                finally
                {
                    if (this.stream != null)
                    {
                        stream.Close();
                        stream = null;
                    }

                    if (this.request != null)
                    {
                        request.Close();
                        request = null;
                    }

                    base.Close();
                    this.disposed = true;
                }
            }
        }

        public override void  Flush()
        {
            stream.Flush();
        }

        public override int Read(Byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            // seeking is allowed if you aren't moving the stream

            if ((origin == SeekOrigin.Current && offset == 0) ||
                (origin == SeekOrigin.Begin && offset == Position) ||
                (origin == SeekOrigin.End && (Position == totalSize + offset)))
            {
                return Position;
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(Byte[] buffer, int offset, int count)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }

            if (offset >= buffer.Length)
            {
                throw new ArgumentOutOfRangeException("offset");
            }

            if (count > buffer.Length || count < 1)
            {
                throw new ArgumentOutOfRangeException("count");
            }

            // Writes after the declared size are dropped silently, and FinishWrite runs only once.
            if (writtenSize >= totalSize)
            {
                return;
            }

            stream.Write(buffer, offset, count);
            // writtenSize can exceed totalSize if the last chunk overruns. The extra bytes are
            // still sent to the request stream.
            writtenSize += count;

            // The response is read as soon as the declared byte count is reached, so the upload
            // finishes inside Write, not inside Close.
            if (writtenSize >= totalSize)
            {
                FinishWrite();
            }
        }

		/// <summary>
		/// Accepts 200 or 201. Any other status is decoded into an exception.
		/// </summary>
		protected virtual void FinishWrite() {
			Flush();
			using (HttpResponse response = session.SendRequest(request)) {
				if ((int)response.StatusCode != 200 && (int)response.StatusCode != 201) {
					throw ProtocolUtil.DecodeError(response);
				}
			}
		}

        void IDisposable.Dispose()
        {
            this.Close();
        }
	}
}
