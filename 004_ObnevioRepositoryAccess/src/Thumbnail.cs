using System;
using System.IO;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Represents a page thumbnail in the Obnevio Repository.
    /// </summary>
    [Serializable]
    public sealed class Thumbnail
    {
        /// <summary>
        /// Header layout: bytes 0 to 3 hold ItemId, 8 to 9 Rotation, 10 Version, 11 to 12 width, 13
        /// to 14 height, and 15 Flags. Bytes 4 to 7 are not read. The image bytes follow the
        /// header.
        /// </summary>
        private const int HEADER_SIZE = 16;
        /// <summary>
        /// Not serialized, so a deserialized instance reports IsComplete as false.
        /// </summary>
        [NonSerialized]
        private bool isComplete_;

        /// <summary>
        /// Gets the document ID that this thumbnail is associated with.
        /// </summary>
        public int DocumentId { get; internal set; }
        /// <summary>
        /// Gets the page ID that this thumbnail is associated with.
        /// </summary>
        public Int64 PageId { get; internal set; }
        /// <summary>
        /// Gets the version that was read from the stream for this thumbnail.
        /// </summary>
        public int Version { get; internal set; }
        /// <summary>
        /// Gets the flags that were read from the stream for this thumbnail.
        /// </summary>
        public byte Flags { get; internal set; }
        /// <summary>
        /// Gets the rotation that was read from the stream for this thumbnail.
        /// </summary>
        public short Rotation { get; internal set; }
        /// <summary>
        /// Gets the logical item ID that was read from the stream for this thumbnail.
        /// </summary>
        public int ItemId { get; internal set; }
        /// <summary>
        /// Gets the approximate width that was read from the stream for this thumbnail.
        /// </summary>
        public short ApproximateWidth { get; internal set; }
        /// <summary>
        /// Gets the approximate height that was read from the stream for this thumbnail.
        /// </summary>
        public short ApproximateHeight { get; internal set; }
        /// <summary>
        /// Gets the binary image data that was read from the stream for this thumbnail.
        /// </summary>
        public byte[] Data { get; internal set; }

        /// <summary>
        /// Gets a value indicating whether this thumbnail is complete.
        /// </summary>
        public Boolean IsComplete
        {
            get { return isComplete_; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Thumbnail"/> class with the specified
        /// data source information.
        /// </summary>
        /// <param name="documentId">The ID of the document the thumbnail is associated with.</param>
        /// <param name="pageId">The ID of the page the thumbnail is associated with.</param>
        /// <param name="input">The source stream containing the thumbnail.</param>
        public Thumbnail(int documentId, long pageId, Stream input)
        {
            if (documentId < 1)
                throw new ArgumentOutOfRangeException("documentId");
            if (pageId < 1)
                throw new ArgumentOutOfRangeException("pageId");
            if (input == null)
                throw new ArgumentNullException("input");

            DocumentId = documentId;
            PageId = pageId;

            // Disposing the reader also closes the caller's stream.
            using (BinaryReader reader = new BinaryReader(input))
            {
                Read(reader);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Thumbnail"/> class with data from
        /// a stream.
        /// </summary>
        /// <param name="input">The source stream containing the thumbnail.</param>
        public Thumbnail(Stream input)
        {
            if (input == null)
                throw new ArgumentNullException("input");

            using (BinaryReader reader = new BinaryReader(input))
            {
                Read(reader);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Thumbnail"/> class with the specified
        /// data source information.
        /// </summary>
        /// <param name="documentId">The ID of the document the thumbnail is associated with.</param>
        /// <param name="pageId">The ID of the page the thumbnail is associated with.</param>
        /// <param name="reader">An input reader containing the source data.</param>
        public Thumbnail(int documentId, long pageId, BinaryReader reader)
        {
            if (documentId < 1)
                throw new ArgumentOutOfRangeException("documentId");
            if (pageId < 1)
                throw new ArgumentOutOfRangeException("pageId");
            if (reader == null)
                throw new ArgumentNullException("reader");

            DocumentId = documentId;
            PageId = pageId;

            // The reader is not disposed here, so the caller keeps ownership of it.
            Read(reader);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Thumbnail"/> class with an input
        /// reader.
        /// </summary>
        /// <param name="reader">An input reader containing the thumbnail data.</param>
        public Thumbnail(BinaryReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");

            Read(reader);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Thumbnail"/> class with thumbnail data.
        /// </summary>
        /// <param name="thumbnailData">The thumbnail data.</param>
        public Thumbnail(byte[] thumbnailData)
        {
            if (thumbnailData == null)
                throw new ArgumentNullException("thumbnailData");
            if (thumbnailData.Length < HEADER_SIZE)
                throw new ArgumentException("Thumbnail data is truncated or invalid.", "thumbnailData");

            // BitConverter uses the machine's byte order.
            this.ItemId = BitConverter.ToInt32(thumbnailData, 0);
            this.Rotation = BitConverter.ToInt16(thumbnailData, 8);
            this.Version = thumbnailData[10];
            this.ApproximateWidth = BitConverter.ToInt16(thumbnailData, 11);
            this.ApproximateHeight = BitConverter.ToInt16(thumbnailData, 13);
            this.Flags = thumbnailData[15];

            // Everything after the 16-byte header is image data. For example, a 100-byte array
            // gives 84 data bytes.
            Data = new byte[thumbnailData.Length - 16];
            Array.Copy(thumbnailData, 16, Data, 0, Data.Length);
        }

        /// <summary>
        /// Leaves every property at its default value, and IsComplete false.
        /// </summary>
        internal Thumbnail() { }

        private void Read(BinaryReader reader)
        {
            byte[] data = new byte[HEADER_SIZE];

            // The header is read from the underlying stream directly, and the rest through the
            // reader, from the current position.
            reader.BaseStream.Read(data, 0, HEADER_SIZE);

            this.ItemId = BitConverter.ToInt32(data, 0);
            this.Rotation = BitConverter.ToInt16(data, 8);
            this.Version = data[10];
            this.ApproximateWidth = BitConverter.ToInt16(data, 11);
            this.ApproximateHeight = BitConverter.ToInt16(data, 13);
            this.Flags = data[15];

            // Everything from the current position to the end is image data. The stream must
            // support Length and Position, and the count is cast to int.
            long length = reader.BaseStream.Length - reader.BaseStream.Position;

            this.Data = reader.ReadBytes((int)length);

            // Set only after the whole read succeeds, so an exception leaves IsComplete false.
            this.isComplete_ = true;
        }
    }
}
