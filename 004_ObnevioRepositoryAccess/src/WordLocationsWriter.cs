using System;
using System.IO;

using Obnevio.RepositoryAccess.Common;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Allows the creation of a word locations file using a specified
    /// stream.
    /// </summary>
    public class WordLocationsWriter : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// Gets output stream the WordLocationsWriter is using.
        /// </summary>
        public Stream BaseStream { get; private set; }

        /// <summary>
        /// Initializes a new WordLocationsWriter to be used with the specified
        /// stream.
        /// </summary>
        /// <param name="baseStream">The stream to write to.</param>
        public WordLocationsWriter(Stream baseStream)
        {
            if (baseStream == null)
                throw new ArgumentNullException("baseStream");
            BaseStream = baseStream;
        }

        /// <summary>
        /// Writes a sequence of bytes to the output stream.
        /// </summary>
        /// <param name="buffer">A byte array. This method copies the bytes contained
        /// in the buffer parameter to the output stream.</param>
        /// <param name="offset">The zero-based byte offset in buffer at which to
        /// begin writing bytes contained in the buffer parameter to the output stream.</param>
        /// <param name="count">The number of bytes contained in the buffer 
        /// parameter to be copied to the output stream.</param>
        /// <exception cref="IndexOutOfRangeException">One or more arguments are out-of-range: offset,
        /// count, (offset + count) beyond the end of the buffer, or count &lt; 0.</exception>
        /// <exception cref="ArgumentException">One or more arguments are invalid.</exception>
        public void Write(LfRectangle[] buffer, int offset, int count)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");
            // Checking count on its own first ensures the offset check below cannot miss a
            // negative count.
            if (count < 0 || count > buffer.Length)
                throw new ArgumentOutOfRangeException("count");
            if (offset < 0 || offset + count > buffer.Length)
                throw new ArgumentOutOfRangeException("offset");
            for (int i = offset, last = offset + count; i < last; i++)
                Write(buffer[i]);
        }

        /// <summary>
        /// Writes a word rectangle to the output stream.
        /// </summary>
        /// <param name="rectangle">Word rectangle to write.</param>
        public void Write(LfRectangle rectangle)
        {
            // Each field is stored as an unsigned 16-bit value; Width and Height have no lower
            // bound here, so a negative value passes the check and is cast to ushort.
            if (rectangle.Left < 0 || rectangle.Left > 0xffff ||
                rectangle.Top < 0 || rectangle.Top > 0xffff ||
                rectangle.Width > 0xffff || rectangle.Height > 0xffff)
                throw new ArgumentOutOfRangeException("rectangle", "One or more coordinates are out of range.");

            // Each record is 8 bytes: Left, Top, Width, Height in that order, 2 bytes each in
            // machine byte order, which is little-endian on x86.
            BaseStream.Write(BitConverter.GetBytes((ushort)rectangle.Left), 0, 2);
            BaseStream.Write(BitConverter.GetBytes((ushort)rectangle.Top), 0, 2);
            BaseStream.Write(BitConverter.GetBytes((ushort)rectangle.Width), 0, 2);
            BaseStream.Write(BitConverter.GetBytes((ushort)rectangle.Height), 0, 2);
        }

        /// <summary>
        /// Closes the underlying stream.
        /// </summary>
        public void Close()
        {
            // The writer owns the stream, so closing or disposing the writer also closes the
            // stream passed in.
            BaseStream.Close();
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Just want nice close method to be present.")]
        void IDisposable.Dispose()
        {
            Close();
        }
    }
}
