using System;
using System.IO;

namespace Obnevio.RepositoryAccess
{
    /// <summary>Offers forward-only access to word locations data in a .fwl file.</summary>
    /// <remarks>
    /// <para>Use the WordLocations class to write word locations to a .fwl file.</para>
    /// <para>Note that in this class, the WordLocationOnPage properties are meaningless and
    /// will always be null due to the internal implementation of the word location data structure.
    /// Instead, use the WordLocationOnPageBoundingBox class directly and reconstruct
    /// the line breaks from the data manually.</para>
    /// </remarks>
    [Serializable]
    public class WordLocationsReader : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// The index of the next location to return. It equals locations.Length at the end of the
        /// data.
        /// </summary>
        int pos;
        Obnevio.RepositoryAccess.Common.LfRectangle[] locations;

        /// <summary>Gets whether there is more data to read.</summary>
        /// <value>Whether the reader is at the end of the stream.</value>
        public bool EndOfStream
        {
            get
            {
                // Throws NullReferenceException after Close, because Close sets locations to null.
                return pos == locations.Length;
            }
        }

        /// <summary>Gets the number of word locations in this file.</summary>
        /// <value>The number of word locations in this file.</value>
        public int WordLocationCount
        {
            get
            {
                return locations.Length;
            }
        }

        /// <summary>Gets the current position in the reader.</summary>
        /// <value>The current position in the reader.</value>
        public int Position
        {
            get
            {
                return pos;
            }
        }

        /// <summary>Initializes a new instance of the WordLocationsReader class on the specified path.</summary>
        /// <param name="fileName">The complete file path to read.</param>
        /// <exception cref="ArgumentNullException">fileName is null.</exception>
        public WordLocationsReader(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) { throw new ArgumentNullException("fileName"); }
            using (FileStream stream = File.OpenRead(fileName))
                LoadFromStream(stream);
        }

        /// <summary>Initializes a new instance of the WordLocationsReader class on the specified stream.</summary>
        /// <param name="input">The input stream.</param>
        /// <exception cref="ArgumentNullException">input is null.</exception>
        public WordLocationsReader(Stream input)
        {
            if (input == null) { throw new ArgumentNullException("input"); }
            LoadFromStream(input);
        }

        /// <summary>Reads a single locations from the stream.</summary>
        /// <returns>The next location in the input stream.</returns>
        /// <exception cref="EndOfStreamException">A read past the end of input occurred.</exception>
        public Common.LfRectangle Read()
        {
            if (EndOfStream) { throw new EndOfStreamException(); }
            return locations[pos++];
        }

        /// <summary>Reads a series of word locations into buffer.</summary>
        /// <returns>The number of word locations actually read into the buffer.</returns>
        /// <param name="buffer">The buffer to write into.</param>
        /// <param name="index">The index in buffer to begin writing.</param>
        /// <param name="count">The maximum number of word locations to read.</param>
        /// <exception cref="ArgumentException"><paramref name="index"/> or <paramref name="count"/> are
        /// outside of the range of the specified <paramref name="buffer"/>.</exception>
        /// <exception cref="ArgumentNullException">buffer is null.</exception>
        public int Read(Common.LfRectangle[] buffer, int index, int count)
        {
            if (buffer == null) { throw new ArgumentNullException("buffer"); }
            // An index equal to buffer.Length is rejected even when count is 0, so an empty buffer
            // can never pass this check.
            if (index < 0 || index >= buffer.Length) { throw new ArgumentOutOfRangeException("index"); }
            if (count < 0 || count + index > buffer.Length) { throw new ArgumentOutOfRangeException("count"); }
            // Returns fewer than count at the end of the data, and 0 once all locations have been
            // read.
            int ret = Math.Min(count, locations.Length - pos);
            Array.Copy(locations, pos, buffer, index, ret);
            pos += ret;
            return ret;
        }

        /// <summary>Closes the stream.</summary>
        public void Close()
        {
            pos = 0;
            locations = null;
        }

        private void LoadFromStream(Stream input)
        {
            // Each record takes 8 bytes: four UInt16 values for X, Y, Width and Height. A trailing
            // partial record is ignored; a 20-byte stream gives 2 locations.
            locations = new Common.LfRectangle[input.Length / 8];
            // Disposing the BinaryReader also closes the caller's stream. The stream must be
            // seekable so that Length can be read.
            using (BinaryReader reader = new BinaryReader(input))
            {
                for (int i = 0; i < locations.Length; i++)
                {
                    locations[i].X = reader.ReadUInt16();
                    locations[i].Y = reader.ReadUInt16();
                    locations[i].Width = reader.ReadUInt16();
                    locations[i].Height = reader.ReadUInt16();
                }
            }
            // Compares every pair of locations, which is quadratic in the word count. When two
            // locations compare equal, half their overlap is removed from each.
            for (int i = 0; i < locations.Length; i++)
            {
                for (int j = i + 1; j < locations.Length; j++)
                {
                    if (locations[i] == locations[j])
                    {
                        int width = locations[i].Width;
                        int width2 = locations[j].Width;
                        // For example, a Right of 110 and a Left of 100 give a widthToRemove of 5.
                        // The first box shrinks by 5 and the second shifts right by 5.
                        int widthToRemove = (locations[i].Right - locations[j].Left) / 2;
                        // A width never drops below zero. When the reduction would make it
                        // negative, that width stays unchanged, although X is still shifted.
                        if (width - widthToRemove >= 0)
                            width -= widthToRemove;
                        if (width2 - widthToRemove >= 0)
                            width2 -= widthToRemove;
                        locations[i].Width = width;
                        locations[j].X += widthToRemove;
                        locations[j].Width = width2;
                    }
                }
            }
        }

        void IDisposable.Dispose()
        {
            this.Close();
        }
    }
}
