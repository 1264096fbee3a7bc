/*
 * Turns a binary report stream into XML text that callers read as an ordinary stream. Read asks
 * GenerateXml for more only when earlier output is used up. GenerateXml stores definition records
 * in the lookup tables and writes one node through an XmlWriter whose target is this same object,
 * so the writer's bytes arrive through Write into xmlBuffer, from which Read copies them. Text is
 * decoded from the code page in the header, and from version 3 on strings may be cached by index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Obnevio.RepositoryAccess.Common;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
    internal class ReportReader : Stream
    {
        /// <summary>
        /// This value follows each record's lead byte; values start at 2, and any other value makes
        /// GenerateXml throw.
        /// </summary>
        enum ReportMarker
        {
            NameSpaceDefine = 2,
            ElementDefine,
            ElementBegin,
            AttributeAdd,
            ElementEnd
        }

        const int BUFFER_SIZE = 256;

        public ushort Version { get; private set; }
        public ushort CodePage { get; private set; }

        /// <summary>
        /// Namespace URIs are keyed by a one-byte id and element names by a one-byte index;
        /// attribute names reuse that index. elementSpace maps an element index to its namespace
        /// id. A duplicate key makes Add throw, and an undefined key throws KeyNotFoundException.
        /// </summary>
        Dictionary<byte, string> namespaces = new Dictionary<byte, string>(8);
        /// <summary>
        /// Filled only by version 3 and later strings that are flagged for caching.
        /// </summary>
        Dictionary<ushort, string> stringCache = new Dictionary<ushort, string>(16);
        Dictionary<byte, string> elements = new Dictionary<byte, string>(16);
        Dictionary<byte, byte> elementSpace = new Dictionary<byte, byte>(8);
        BinaryReader reader;
        XmlWriter writer;
        byte[] xmlBuffer = new byte[BUFFER_SIZE];
        int xmlOffset;
        int xmlLength;
        bool eof;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="stream">A naviagate binary report stream.</param>
        public ReportReader(Stream stream)
        {
            // The writer targets this stream, so all it emits comes back through Write; it is
            // created before the header is read.
            writer = XmlWriter.Create(this);

            reader = new BinaryReader(stream);

            // The header is an Int32 signature, then a UInt16 version that must be from 1 to 4,
            // then a UInt16 code page used for every later string.
            if (reader.ReadInt32() != 44650843) 
                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);

            Version = reader.ReadUInt16();
            if (Version < 1 || Version > 4)
                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);

            CodePage = reader.ReadUInt16();
        }

        #region Stream implementation

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanTimeout { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override void Close()
        {
            if (reader != null)
            {
                // Closing the BinaryReader also closes the stream passed to the constructor.
                reader.Close();
                reader = null;
            }
            base.Close();
        }

        public override void Flush()
        {
            // nothing here
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!eof)
                return ReadBytesFromStream(buffer, offset, count);
            return 0;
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
            // Each Write appends after the bytes not yet read, moving them to the start of the
            // buffer; the buffer only grows.
            int pending = xmlLength - xmlOffset;
            byte[] target = xmlBuffer;
            // Example: with 10 unread bytes and a 300-byte write, a 310-byte array replaces the
            // 256-byte buffer; with 10 unread bytes and a 20-byte write, the bytes move within the
            // current array.
            if (pending + count > xmlBuffer.Length)
                target = new byte[pending + count];
            Array.Copy(xmlBuffer, xmlOffset, target, 0, pending);
            Array.Copy(buffer, offset, target, pending, count);
            xmlBuffer = target;
            xmlLength = pending + count;
            xmlOffset = 0;
        }

        #endregion

        private void GenerateXml()
        {
            // Nothing new is decoded while earlier output is still unread.
            if (xmlOffset < xmlLength)
                return;
            try
            {
                {
                    // Define records only fill the tables and loop on; the first record that
                    // writes something flushes the writer and returns, so each call emits at most
                    // one node.
                    while (true)
                    {
                        if (reader.ReadByte() != 0xce)
                            throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                        ReportMarker marker = (ReportMarker)reader.ReadByte();
                        byte index;
                        byte space;
                        string attrValue;
                        switch (marker)
                        {
                            case ReportMarker.NameSpaceDefine:
                                space = reader.ReadByte();
                                namespaces.Add(space, ReadString());
                                break;
                            case ReportMarker.ElementDefine:
                                space = reader.ReadByte();
                                index = reader.ReadByte();
                                elementSpace.Add(index, space);
                                elements.Add(index, ReadString());
                                break;
                            case ReportMarker.ElementBegin:
                                index = reader.ReadByte();
                                // After this flush the start tag stays open in the writer, so
                                // later AttributeAdd records can still add attributes to it.
                                writer.WriteStartElement(elements[index], namespaces[elementSpace[index]]);
                                writer.Flush();
                                return;
                            case ReportMarker.AttributeAdd:
                                index = reader.ReadByte();
                                attrValue = ReadAttributeValue();
                                // The name comes from the element table, and the attribute is
                                // written without a namespace.
                                writer.WriteAttributeString(elements[index], attrValue);
                                writer.Flush();
                                return;
                            case ReportMarker.ElementEnd:
                                writer.WriteEndElement();
                                writer.Flush();
                                return;
                            default:
                                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                        }
                    }
                }
            }
            catch (EndOfStreamException)
            {
                // Running out of input ends the XML with no error, and a partly read record is
                // dropped.
                eof = true;
            }
        }

        private int ReadBytesFromStream(byte[] buffer, int offset, int count)
        {
            int bytesRead = 0;
            // Each pass generates at most one node and copies as much as fits; the rest stays in
            // xmlBuffer for the next Read.
            while (bytesRead < count && !eof)
            {
                GenerateXml();
                int bytesToCopy = xmlLength - xmlOffset;
                int bytesInFlight = count - bytesRead;
                if (bytesToCopy > bytesInFlight)
                    bytesToCopy = bytesInFlight;
                Array.Copy(xmlBuffer, xmlOffset, buffer, offset + bytesRead, bytesToCopy);
                xmlOffset += bytesToCopy;
                bytesRead += bytesToCopy;
            }
            return bytesRead;
        }

        private string ReadAttributeValue()
        {
            // A String value uses ReadString's own length field. Every other type first reads a
            // UInt16 length, which only Blob, Decimal and Uuid use.
            ColumnDataType type = (ColumnDataType)reader.ReadByte();
            if (type == ColumnDataType.String)
                return ReadString();

            string val;
            ushort length = reader.ReadUInt16();

            switch (type)
            {
                case ColumnDataType.Blob:
                    // Blob and Decimal bytes are code-page text, converted to UTF-16 and returned
                    // unchanged.
                    byte[] blob = Encoding.Convert(Encoding.GetEncoding(CodePage), Encoding.Unicode, reader.ReadBytes(length));
                    val = Encoding.Unicode.GetString(blob);
                    break;
                case ColumnDataType.Bool:
                    val = reader.ReadBoolean().ToString(CultureInfo.InvariantCulture);
                    break;
                case ColumnDataType.Date:
                case ColumnDataType.DateTime:
                    long date = reader.ReadInt64();
                    // The Int64 is a Windows file time in UTC; the "R" pattern is RFC 1123, which
                    // has no fraction of a second.
                    val = DateTime.FromFileTimeUtc(date).ToString("R", CultureInfo.InvariantCulture); // don't need milliseconds
                    break;
                case ColumnDataType.Decimal:
                    byte[] number = Encoding.Convert(Encoding.GetEncoding(CodePage), Encoding.Unicode, reader.ReadBytes(length));
                    val = Encoding.Unicode.GetString(number);
                    break;
                case ColumnDataType.Double:
                    val = reader.ReadDouble().ToString(CultureInfo.InvariantCulture);
                    break;
                case ColumnDataType.Int:
                case ColumnDataType.Hresult:
                    val = reader.ReadInt32().ToString(CultureInfo.InvariantCulture);
                    break;
                case ColumnDataType.Int8:
                    val = reader.ReadInt64().ToString(CultureInfo.InvariantCulture);
                    break;
                case ColumnDataType.Null:
                    val = "";
                    break;
                case ColumnDataType.Time:
                    long bits = reader.ReadInt64();
                    // Only the hour, minute and second of the UTC value are kept.
                    DateTime time = DateTime.FromFileTimeUtc(bits);
                    // This may seem wrong but the server XML code DOES NOT convert back to local time.
                    val = new TimeOfDay(time.Hour, time.Minute, time.Second).ToString();
                    break;
                case ColumnDataType.Uuid:
                    // The Guid byte-array constructor needs exactly 16 bytes, so any other length
                    // throws.
                    val = new Guid(reader.ReadBytes(length)).ToString();
                    break;
                default:
                    throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
            }
            return val;
        }

        private string ReadString()
        {
            ushort nextReference = 0;
            byte refType = 0;
            // From version 3 on, a reference-type byte comes first, and an index byte follows it
            // if it is nonzero. Type 1 returns a cached string, type 2 reads a string and caches
            // it under the index, and 0 or any other value reads a plain string.
            if (Version > 2) // strings demarked as cachable were added in v3
            {
                refType = reader.ReadByte();
                if (refType != 0)
                    nextReference = reader.ReadByte();
            }

            if (refType == 1)
            {
                return stringCache[nextReference];
            }
            else // Common case
            {
                // The length counts bytes in the code page, not characters.
                int bytes = reader.ReadUInt16();
                byte[] data = Encoding.Convert(Encoding.GetEncoding(this.CodePage), Encoding.Unicode, reader.ReadBytes(bytes));
                string value = Encoding.Unicode.GetString(data);
                if (refType == 2)
                {
                    // Caching under an index that is already in use throws, because Add rejects
                    // duplicate keys.
                    stringCache.Add(nextReference, value);
                }
                return value;
            }
        }
    }
}
