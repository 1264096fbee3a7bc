/*
 * Decodes a binary entry-list stream into column definitions, a header dictionary and rows of
 * typed column values. Parse must run first. It reads a fixed start marker, a format version from
 * 1 to 6 and, from version 2, a code page. It then reads the column definitions and one record per
 * marker until the stream runs out. The version read there steers every later read, including the
 * overridden ReadString, which decodes UTF-8 or UTF-16 text and, from version 3, fills and
 * consults a per-reader string cache. CheckEndOfStream turns the EndOfStreamException raised at a
 * marker position into a normal end, and the accessors then hand out the filled collections.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using Obnevio.RepositoryAccess.Common;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// One instance holds the state of a single parse: the cache, columns and rows all accumulate,
    /// and a second Parse on the same instance would fail at headers.Add because the "entrylisting"
    /// key already exists.
    /// </summary>
    internal class EntryListReader : BinaryReader
    {
        //EntryListTransferStream versions 
        //  1 - Initial version.
        //  2 - Change the encoding to UTF-8. 
        //  3 - String caching
        //  4 - EntryListSendResults has value
        //  5 - add column properties
        //  6 - new server datatype
        private int version;
        /// <summary>
        /// Stays 0 for version 1 streams, so ReadString then takes its UTF-16 branch.
        /// </summary>
        private int codePage;

        /// <summary>
        /// Column definitions in stream order; each record's values are read in exactly this order.
        /// </summary>
        private List<ColumnDef> columns = new List<ColumnDef>(8);

        /// <summary>
        /// Keyed by a single byte widened to char, so there can be at most 256 cached strings; a
        /// key sent again overwrites the earlier string.
        /// </summary>
        private Dictionary<char, string> stringCache = new Dictionary<char, string>(16);

        /// <summary>
        /// Parse adds only the "entrylisting" key, holding the server datatype version id as a
        /// uint.
        /// </summary>
        private Dictionary<string, object> headers = new Dictionary<string, object>(16);
        
        /// <summary>
        /// One inner list per record; null or unknown-typed columns add nothing, so an inner list
        /// can be shorter than the column count and values must be matched by their id and name,
        /// not by position.
        /// </summary>
        private List<List<ColumnValue>> columnVals = new List<List<ColumnValue>>(128);

        public EntryListReader(Stream stream)
            : base(stream)
        {
        }
        #region Accessor methods

        /// <summary>
        /// Returns the live list rather than a copy, so changes made by a caller are seen by this
        /// reader.
        /// </summary>
        internal List<List<ColumnValue>> GetValues()
        {
            return this.columnVals;
        }

        internal List<ColumnDef> GetColumns()
        {
            return this.columns;
        }

        internal Dictionary<string, object> GetHeaders()
        {
            return this.headers;
        }
        #endregion


        /// <summary>
        /// Returns true whenever it returns; malformed input raises MalformedDataException. A
        /// stream that ends inside a column definition or record lets EndOfStreamException escape,
        /// because only the reads at marker positions are guarded.
        /// </summary>
        public bool Parse()
        {
            // The record start 
            if (this.ReadInt32() != 0x0201FA02)
            {
                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
            }

            // Read the file version
            this.version = this.ReadUInt16();
            // Each later comparison of version gates a field that exists only from that version
            // on.
            if (this.version < 1 || this.version > 6)
            {
                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
            }

            if (this.version >= 2)
            {
                this.codePage = this.ReadUInt16();
                // Only the UTF-16 and UTF-8 code pages are allowed, matching the two decode
                // branches in ReadString.
                if (codePage != Encoding.Unicode.CodePage && codePage != Encoding.UTF8.CodePage)
                {
                    throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                }
            }

            // Reserved bytes length
            ushort reservedLength = this.ReadUInt16();
            // Reserved bytes are read and dropped so the following fields line up; their content
            // is never examined.
            if (reservedLength > 0)
            {
                // Skip the reserved bytes
                this.ReadBytes(reservedLength);
            }

            // Column Count
            int columnCount = this.ReadInt32();
            // A count of zero or one above 65535 is rejected before any definitions are read.
            if (columnCount == 0 || columnCount > ushort.MaxValue)
            {
                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
            }

            // Server datatype version id             
            uint serverDatatypeVersionID = this.ReadUInt32();
            this.headers.Add( "entrylisting", serverDatatypeVersionID );

            // Number Entry Records in this Batch
            uint batchRecordCount = serverDatatypeVersionID;
            // Before version 4 no batch size is sent, so the server datatype version id doubles as
            // the record count; a sent count of 0 falls back to it too. For example, a version 3
            // stream with id 5 gives batchRecordCount 5.
            if (this.version >= 4)
            {
                batchRecordCount = this.ReadUInt32();
                if (0 == batchRecordCount)
                {
                    batchRecordCount = serverDatatypeVersionID;
                }
            }

            // Column definitions
            for (int i = 0; i < columnCount; i++)
            {
                ColumnDef col = new ColumnDef();
                // The header length is consumed but not used to skip ahead, so every field below
                // must be read exactly or later columns lose alignment.
                this.ReadUInt16();                         // column header length.
                col.id = (ColumnID)this.ReadByte();        // column id
                col.type = (ColumnDataType)this.ReadByte();// column datatype
                // Only property columns carry extra fields; other columns are defined by id and
                // type alone.
                if (col.id == ColumnID.Property)
                {
                    int length = this.ReadInt32();
                    // Lengths are byte counts limited to 2048, and names are decoded as UTF-16
                    // whatever code page the stream declared.
                    if (length < 0 || length > 2048)
                    {
                        throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                    }
                    byte[] data = this.ReadBytes(length);  // field name 
                    UnicodeEncoding converter = new UnicodeEncoding();
                    col.name = converter.GetString(data);

                    if (this.version >= 5)
                    {
                        // ReadChar is not overridden, so it decodes one character with the base
                        // reader's default UTF-8 encoding; the format follows as an Int16.
                        col.proptype = (FieldType)ReadChar();
                        col.propformat = (FieldFormat)ReadInt16();
                        
                        length = this.ReadInt32();
                        if (length < 0 || length > 2048)
                        {
                            throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                        }
                        data = this.ReadBytes(length);
                        col.proppattern = converter.GetString(data);

                        length = this.ReadInt32();
                        if (length < 0 || length > 2048)
                        {
                            throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                        }
                        data = this.ReadBytes(length);
                        col.propcurrency = converter.GetString(data);
                    }

                    if ( version >= 6 )
                    {
                        // Any nonzero byte marks the column multi-valued, which adds a count byte
                        // before each of its values in every record.
                        col.MultiValued = ReadByte() == 0 ? false : true;
                    }
                }

                this.columns.Add(col);
            }

            // number receives the first record marker; if the stream ends right after the
            // definitions, Parse returns with no rows.
            int number = -1;
            // Batch loop
            bool hasMoreData = CheckEndOfStream(ref number);
            if (hasMoreData == true)
            {
                // Probable error with the data;
                return true;
            }

            // Record loop
            //
            //  nSourceEntryItem - 0 based index of the current Source Entry Item (Storage Node) 
            //     being processed for the Entry List Batch.
            //
            //  minIndex - the beginning 0 based index of the current entry list batch
            //
            //  maxIndex - the ending (not inclusive) 0 based index of the current entry list batch
            //
            //  nBatchIndex - 0 based index of the current record in the current entry list batch
            //
            int nSourceEntryItem = 0; // nSourceEntryItem means the index of current source entry item (Storage Node). 
            // minIndex stays 0, so nBatchIndex always equals nSourceEntryItem, which equals the
            // number of rows added. With batchRecordCount 3, nSourceEntryItem reaches 3 after the
            // third record; on the next pass it equals maxIndex, keeps the value 3, and maxIndex
            // moves to 103, then again every 100 records.
            int minIndex = nSourceEntryItem;
            int maxIndex = (int)batchRecordCount;
            int nBatchIndex = 0;
            bool quit = true;
            // quit is never changed, so the loop ends only when CheckEndOfStream reports the end
            // of the stream or a read throws.
            while (quit == true)
            {
                nBatchIndex = (nSourceEntryItem - minIndex);

                //If the SourceEntryItem points to the next Storage Node but not a property or an attribute
                //we need to insert a NULL record. That means we could not get any information from current Storage node. 
                if (nSourceEntryItem == maxIndex)
                {
                    //Because our target set is serveral Storage Nodes. When we process a new set of 
                    //Storage Nodes, we need to change them into the initial state. 
                    minIndex = 0;
                    nSourceEntryItem = minIndex + nBatchIndex;

                    maxIndex = nBatchIndex + 100;
                }

                nSourceEntryItem++;


                List<ColumnValue> values = new List<ColumnValue>(columnCount);
                // The row is added before the marker is checked, so a bad marker leaves an empty
                // row in columnVals when the exception is thrown.
                this.columnVals.Add(values);

                // number holds the Int32 read by the previous CheckEndOfStream; records start with
                // the same value as the stream header.
                if (number != 0x0201FA02) //record marker
                {
                    throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                }

                // Column loop
                for (int i = 0; i < columnCount; i++)
                {
                    ColumnDef col = this.columns[i];
                    ColumnValue colValue = new ColumnValue();
                    colValue.id = col.id;
                    if (col.id == ColumnID.Property) //property
                    {
                        colValue.name = col.name;
                        // The count byte comes before the null flag, so it is read even when the
                        // value turns out to be null.
                        if (this.version >= 6 && col.MultiValued)
                        {
                            colValue.valueCount = ReadByte();
                        }
                    }
                    byte isNull = this.ReadByte();
                    // Any nonzero flag means null: no type or payload follows, and nothing is
                    // added for this column.
                    if (isNull == 0)
                    {
                        // The type is taken from each value rather than from the column
                        // definition, so a value's type can differ from the declared column type.
                        ColumnDataType type = (ColumnDataType)this.ReadByte();   //column type
                        colValue.type = type;

                        // Fixed-size types carry a uint length that must equal the payload size: 4
                        // for Int and Hresult, 8 for Int8, Double and the date types, 1 for Bool
                        // and 16 for Uuid.
                        if (ColumnDataType.Int == type)         //int
                        {
                            if (4 != this.ReadUInt32())
                            {
                                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                            }
                            colValue.value = this.ReadInt32();
                        }
                        else if (ColumnDataType.Int8 == type)   //int8
                        {
                            if (8 != this.ReadUInt32())
                            {
                                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                            }
                            colValue.value = this.ReadInt64();
                        }
                        else if (ColumnDataType.Double == type) //double
                        {
                            if (8 != this.ReadUInt32())
                            {
                                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                            }
                            colValue.value = this.ReadDouble();
                        }
                        else if (ColumnDataType.Decimal == type) // decimal
                        {
                            string val = ReadString();
                            // Decimals arrive as text parsed with the invariant culture, so
                            // "1,234.5" yields 1234.5m whatever the local separators; text that
                            // does not parse makes decimal.Parse throw FormatException.
                            decimal decVal = decimal.Parse(val, NumberStyles.Any, CultureInfo.InvariantCulture);
                            colValue.value = decVal;
                        }
                        else if (ColumnDataType.String == type) //string
                        {
                            string val = this.ReadString();

                            // Only Name and Path values go through ProtocolUtil.ToUserPath; other
                            // strings are kept as read.
                            if (ColumnID.Name == colValue.id || ColumnID.Path == colValue.id)
                            {
                                val = ProtocolUtil.ToUserPath(val);
                            }
                            colValue.value = val;
                        }
                        else if (ColumnDataType.Bool == type)   //bool
                        {
                            if (1 != this.ReadUInt32())
                            {
                                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                            }
                            byte val = this.ReadByte();
                            if (val == 0)
                            {
                                colValue.value = false;
                            }
                            else if (val == 1)
                            {
                                colValue.value= true;
                            }
                            else
                            {
                                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                            }
                        }
                        else if (ColumnDataType.Date == type || ColumnDataType.DateTime == type || ColumnDataType.Time == type) //date,datetime,time
                        {
                            uint len = this.ReadUInt32();
                            if (len != 8)
                            {
                                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                            }

                            long fileTime = this.ReadInt64();
                            // A zero FILETIME is rejected instead of being converted.
                            if (fileTime == 0)
                            {
                                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                            }

                            if (ColumnDataType.DateTime == type || ColumnDataType.Date == type)
                            {
                                // Date and DateTime both become a UTC DateTime with the time part
                                // kept.
                                colValue.value = DateTime.FromFileTimeUtc(fileTime);
                            }
                            else if (ColumnDataType.Time == type)
                            {
                                DateTime dt = DateTime.FromFileTimeUtc(fileTime);
                                // Only hour, minute and second of the UTC value survive; the date
                                // part and sub-second ticks are dropped.
                                TimeOfDay timeOfDay = new TimeOfDay(dt.Hour, dt.Minute, dt.Second);
                                colValue.value = timeOfDay;
                            }
                            else
                            {
                                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                            }
                        }
                        else if (ColumnDataType.Uuid == type)   //guid
                        {
                            if (16 != this.ReadUInt32())
                            {
                                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                            }

                            Guid guidVal = new Guid(this.ReadBytes(16));
                            colValue.value = guidVal;
                        }
                        else if (ColumnDataType.Blob == type)   //binary
                        {
                            int length = this.ReadInt32();
                            // The length is checked only for being negative; ReadBlock may return
                            // fewer bytes if the stream ends early.
                            byte[] blob = this.ReadBlock(length);

                            colValue.value = blob;
                        }
                        else if (ColumnDataType.Hresult == type) //hresult
                        {
                            if (4 != this.ReadUInt32())
                            {
                                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                            }
                            int hresult = this.ReadInt32();
                            colValue.value = hresult;
                        }
                        else
                        {
                            //discard
                            int length = this.ReadInt32();
                            this.ReadBlock(length);

                            continue;
                        }

                        //add column value
                        values.Add(colValue);

                    }// end of if (isNull == 0)
                }// end of for

                // Reads the next record marker; the stream ending here is the normal way Parse
                // finishes.
                hasMoreData = CheckEndOfStream(ref number);
                if (hasMoreData == true)
                {
                    if (nSourceEntryItem != maxIndex)
                    {
                        this.columnVals.RemoveRange(nSourceEntryItem, this.columnVals.Count - nSourceEntryItem);
                    }
 
                    // Probable error with the data;
                    return true;
                }

            }//end of while

            return true;
        }

        /// <summary>
        /// Overrides BinaryReader.ReadString, so strings in this stream use an Int32 byte length
        /// instead of the base 7-bit prefix. From version 3 a style byte comes first: 1 returns a
        /// cached string by a one-byte key, 2 reads a key and stores the string that follows under
        /// it, and any other value reads a plain string.
        /// </summary>
        public override string ReadString()
        {
            byte style = 0;
            byte cacheChar = 0;
            char c;

            if (this.version >= 3)
            {
                style = this.ReadByte();
                if (style == 1)
                {
                    c = (char)this.ReadByte();
                    if (!this.stringCache.ContainsKey(c))
                    {
                        throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                    }
                    return this.stringCache[c];
                }
                else if (style == 2)
                {
                    cacheChar = this.ReadByte();
                }
            }

            int length = this.ReadInt32();
            // A zero or negative length yields an empty string without reading data, so with style
            // 2 nothing is cached for the key.
            if (length <= 0)
            {
                return "";
            }

            //limit the maximum size 
            if (length > 1024 * 512)
            {
                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
            }

            // codePage is the value checked in Parse; version 1 leaves it 0 and so falls to
            // UTF-16.
            if (this.codePage == Encoding.UTF8.CodePage)
            {
                byte[] data = this.ReadBytes(length);
                string str = Encoding.UTF8.GetString(data);

                if (this.version >= 3 && style == 2) // StringStyle.Cache
                {
                    this.stringCache[(char)cacheChar] = str;
                }

                return str;
            }
            else
            {
                byte[] data = this.ReadBytes(length);
                string str = Encoding.Unicode.GetString(data);

                if (this.version >= 3 && style == 2)// StringStyle.Cache
                {
                    this.stringCache[(char)cacheChar] = str;
                }

                return str;
            }
        }


        /// <summary>
        /// Reads a length-prefixed payload in 81920-byte steps, and lengths up to that size take
        /// one ReadBytes call. Because ReadBytes returns a shorter array at end of stream, the loop
        /// stops on the first short read, and the result may hold fewer bytes than length.
        /// </summary>
        private byte[] ReadBlock(int length)
        {
            if (length < 0)
            {
                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
            }

            const int chunkSize = 81920;
            if (length <= chunkSize)
            {
                return this.ReadBytes(length);
            }

            using (MemoryStream buffer = new MemoryStream())
            {
                int remaining = length;
                while (remaining > 0)
                {
                    int wanted = Math.Min(remaining, chunkSize);
                    byte[] part = this.ReadBytes(wanted);
                    buffer.Write(part, 0, part.Length);
                    remaining -= part.Length;
                    if (part.Length < wanted)
                    {
                        break;
                    }
                }
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Sets number and returns false when four bytes are available. Returns true when ReadInt32
        /// raises EndOfStreamException, since the stream carries no end record.
        /// </summary>
        public bool CheckEndOfStream(ref int number)
        {
            try
            {
                number = this.ReadInt32();
                return false;
            }
            catch (EndOfStreamException)
            {
                // Need to do this because the entry list stream does not send any more 
                // data and connection keepalive was disabled.  In other words, there's no 
                // way to tell the parser without throwing an exception.

                return true;
            }
        }
    }
}
