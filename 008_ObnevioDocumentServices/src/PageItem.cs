/*
 * Describes one stored page, which can have an image file, a text file and a location file, and
 * turns those files into tar entries. Each entry is named with the page's store path plus ".TIF",
 * ".TXT" or ".LOC". When the text is only a byte range inside a larger file, the file is opened
 * and positioned at the start of the range. It is then wrapped in the nested stream, so readers
 * see only that slice. Process and Cleanup do nothing.
 */
using System;
using System.IO;

namespace Obnevio.DocumentServices
{
  internal class PageItem : IVolumeFile
  {
    /// <summary>
    /// Passed to DSUtil.GetPageStorePath to build the prefix for every entry name.
    /// TableManager.QueryPages sets it from the page's storeid attribute.
    /// </summary>
    public int StoreId;
    public string ExternalImage;
    public string ExternalText;
    public string ExternalLocation;
    /// <summary>
    /// Byte offsets into the ExternalText file. QueryPages stores -1 when the attribute is missing,
    /// and a negative value in either offset makes the whole text file the entry. For example,
    /// begin 100 and end 250 give the 150 bytes that start at offset 100.
    /// </summary>
    public long TextBegin;
    public long TextEnd;

    public bool HasImage
    {
      get { return !string.IsNullOrEmpty(ExternalImage); }
    }

    public bool HasText
    {
      get { return !string.IsNullOrEmpty(ExternalText); }
    }

    public bool HasLocation
    {
      get { return !string.IsNullOrEmpty(ExternalLocation); }
    }

    /// <summary>
    /// Counts the files that are present first, so the array has exactly one slot for each. Slots
    /// are filled in a fixed order: image, then text, then location. A page with no external files
    /// gives an empty array.
    /// </summary>
    public FileTarEntry[] GetTarEntries()
    { int count = 0;
      if (HasImage)
        count++;
      if (HasText)
        count++;
      if (HasLocation)
        count++;
      string prefix = DSUtil.GetPageStorePath(StoreId);
      FileTarEntry[] ret = new FileTarEntry[count];
      int index = 0;
      if (HasImage)
      { ret[index] = new FileTarEntry(prefix + ".TIF", ExternalImage);
        index++;
      }
      // The ranged branch seeks before wrapping the file, because the wrapper cannot seek and
      // reads from wherever the file stream already is. The open FileStream then belongs to the
      // wrapper, which closes it when it is closed.
      if (HasText)
      { if (TextEnd >= 0 && TextBegin >= 0)
        { FileStream fs = File.OpenRead(ExternalText);

          // Start reading at the begin offset.  
          fs.Seek(TextBegin, SeekOrigin.Begin);
          // Equal offsets give a zero-length entry whose reads return 0 at once.
          long length = TextEnd - TextBegin; // The length of content to return

          PartialContentStream pfs = new PartialContentStream(fs, length);

          ret[index] = new FileTarEntry(prefix + ".TXT", pfs);
        }
        else
          ret[index] = new FileTarEntry(prefix + ".TXT", ExternalText);
        // The index moves on in both branches, because either one fills a slot.
        index++;
      }
      if (HasLocation)
      { ret[index] = new FileTarEntry(prefix + ".LOC", ExternalLocation);
        index++;
      }
      return ret;
    }
        #region IVolumeFile Members

        public void Process()
        {
        }

        public void Cleanup()
        {
        }

        #endregion

        /// <summary>
        /// A stream which will only read the first given number of bytes
        /// </summary>
        private sealed class PartialContentStream : Stream
        {
            // The number of bytes to read
            private long length;

            // The number of bytes we've read so far
            private long bytesRead;

            /// <summary>
            /// Default constructor which creates a stream which reads the first given bytes
            /// from the given base stream
            /// </summary>
            /// <param name="baseStream">The stream to read data from</param>
            /// <param name="length">The bytes to read</param>
            public PartialContentStream(Stream baseStream, long length)
            {
                // Reads start at the base stream's current position, so the caller must position
                // it before constructing this wrapper.
                this.BaseStream = baseStream;
                this.length = length;
                this.bytesRead = 0;
            }

            /// <summary>
            /// The stream we're wrapping
            /// </summary>
            public Stream BaseStream { get; private set; }

            public override bool CanRead
            {
                get { return BaseStream.CanRead; }
            }

            public override bool CanSeek
            {
                // Seeking and Position both throw, because the wrapper does not track where it is
                // inside the base stream.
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
                // Reports the requested window length, not the base stream's length. If the file
                // holds fewer bytes, reads simply end early.
                get { return length; }
            }

            public override long Position
            {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                if (bytesRead >= length)
                {
                    return 0;
                }

                // Trims the request so it never goes past the window. For example, with length
                // 150, bytesRead 120 and count 64: Min(184, 150) - 120 = 30. The cast is safe
                // because the result is never more than count.
                int bytesToRead = (int)(Math.Min(bytesRead + count, length) - bytesRead);
                int bytesReallyRead = BaseStream.Read(buffer, offset, bytesToRead);
                // Adds the bytes actually returned rather than the bytes requested, so a short
                // read from the base stream does not shrink the window.
                bytesRead += bytesReallyRead;
                return bytesReallyRead;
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

            public override void Close()
            {
                // Closes the wrapped stream as well. For a page's text, that is the FileStream
                // opened in GetTarEntries.
                BaseStream.Close();
                base.Close();
            }
        }
    }
}
