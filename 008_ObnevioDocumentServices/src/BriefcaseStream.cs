using System;
using System.Collections.Generic;
using System.IO;
using Obnevio.DocumentServices.ZipLib.Tar;

namespace Obnevio.DocumentServices
{
    /// <summary>
    /// A read-only stream of the briefcase: a POSIX ustar archive of the entries the enumerator
    /// gives, built while it is read. Each entry's content stream is closed once it is read.
    /// </summary>
    internal class BriefcaseStream : Stream
    {
        private IEnumerator<ITarEntry> entries;

        // The header, padding or end-of-archive bytes still to be read.
        private byte[] block = new byte[2 * LfTarHeader.BlockSize];
        private int blockLength;
        private int blockPosition;

        // The content of the current entry still to be read.
        private Stream content;
        private long contentLeft;
        private long contentSize;

        private bool ended;
        private long position;

        public BriefcaseStream(IEnumerator<ITarEntry> entries)
        {
            if (entries == null)
            {
                throw new ArgumentNullException("entries");
            }
            this.entries = entries;
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get { return position; }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Fills the buffer as far as the archive goes; fewer bytes than asked are returned only
        /// at its end.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int total = 0;
            while (total < count)
            {
                if (blockPosition < blockLength)
                {
                    int n = Math.Min(count - total, blockLength - blockPosition);
                    Array.Copy(block, blockPosition, buffer, offset + total, n);
                    blockPosition += n;
                    total += n;
                }
                else if (content != null)
                {
                    ReadContent(buffer, offset, count, ref total);
                }
                else if (!NextEntry())
                {
                    break;
                }
            }
            position += total;
            return total;
        }

        private void ReadContent(byte[] buffer, int offset, int count, ref int total)
        {
            if (contentLeft > 0)
            {
                int n = content.Read(buffer, offset + total, (int)Math.Min(count - total, contentLeft));
                if (n <= 0)
                {
                    throw new IOException("A briefcase entry ended before its size.");
                }
                contentLeft -= n;
                total += n;
                return;
            }

            // The content is done: close it and pad it to a whole block.
            content.Close();
            content = null;
            int remainder = (int)(contentSize % LfTarHeader.BlockSize);
            SetBlock(remainder == 0 ? 0 : LfTarHeader.BlockSize - remainder);
        }

        /// <summary>
        /// Queues the next entry's header, or the two zero blocks that end the archive.
        /// </summary>
        private bool NextEntry()
        {
            if (ended)
            {
                return false;
            }
            if (!entries.MoveNext())
            {
                ended = true;
                SetBlock(2 * LfTarHeader.BlockSize);
                return true;
            }

            ITarEntry entry = entries.Current;
            entry.TarHeader.WriteHeader(block);
            blockLength = LfTarHeader.BlockSize;
            blockPosition = 0;
            if (!entry.IsDirectory)
            {
                content = entry.OpenRead();
                contentSize = entry.TarHeader.Size;
                contentLeft = contentSize;
            }
            return true;
        }

        private void SetBlock(int zeros)
        {
            Array.Clear(block, 0, zeros);
            blockLength = zeros;
            blockPosition = 0;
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

        protected override void Dispose(bool disposing)
        {
            if (disposing && content != null)
            {
                content.Close();
                content = null;
            }
            base.Dispose(disposing);
        }
    }
}
