/*
 * Limits reads from a base stream to a fixed number of bytes, counted from wherever the base
 * stream is already positioned. Callers seek the base stream first and then pass the wrapper to a
 * hash or XML reader, which sees end-of-stream at the limit.
 */
using System;
using System.IO;

namespace Obnevio.RepositoryAccess
{
    internal sealed class PartialContentStream : Stream
    {
        private long length;
        /// <summary>
        /// Running count of bytes returned so far, compared against length to detect the end.
        /// </summary>
        private long bytesRead;


        public PartialContentStream(Stream baseStream, long len)
        {
            BaseStream = baseStream;
            length = len;
            bytesRead = 0;
        }

        public Stream BaseStream { get; private set; }

        #region Stream members

        public override bool CanRead
        {
            get { return BaseStream.CanRead; }
        }

        public override bool CanSeek
        {
            // Only a count of bytes read is tracked, not a base-stream offset, so seeking and
            // Position are unsupported.
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override void Flush()
        {
            BaseStream.Flush();
        }

        public override long Length
        {
            get { return length; }
        }

        public override long Position
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Already did what we need to do
            if (bytesRead >= length)
                return 0;

            // Clamps the request to the bytes remaining; with length 100, bytesRead 90 and count
            // 32, this gives 10.
            int canRead = (int)(Math.Min(bytesRead + count, length) - bytesRead);
            int numRead = BaseStream.Read(buffer, offset, canRead);

            // Advances by the amount actually read, so a short read from the base stream does not
            // end the range early.
            bytesRead += numRead;
            return numRead;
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

        #endregion
    }
}
