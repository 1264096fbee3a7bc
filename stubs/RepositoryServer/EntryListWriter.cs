// Stand-in for the server's binary entry-list format, the one 004's EntryListReader parses: a
// header (signature, format version 6, UTF-8 code page, column count, listing size, batch size),
// the column definitions (template field columns carry their name and field type), then one
// record per row with a null flag and a typed value for each column.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Obnevio.Stubs.RepositoryServer
{
    /// <summary>
    /// The value types of the format.
    /// </summary>
    internal enum ColumnType : byte
    {
        Int = 1,
        Int8 = 2,
        Double = 3,
        Bool = 4,
        String = 5,
        Date = 6,
        DateTime = 7,
        Time = 8,
        Uuid = 9,
        Blob = 10,
        Decimal = 12,
    }

    /// <summary>
    /// One column of a listing: a system column (by id) or a template field (id 100 and a name).
    /// </summary>
    internal sealed class ListColumn
    {
        public const byte PropertyId = 100;

        public byte Id;
        public ColumnType Type;
        public FieldDef Field;
    }

    internal sealed class EntryListWriter
    {
        private const int Marker = 0x0201FA02;
        private const ushort Version = 6;

        private readonly MemoryStream buffer = new MemoryStream();
        private readonly BinaryWriter writer;
        private readonly List<ListColumn> columns;

        /// <param name="columns">The columns, at least one.</param>
        /// <param name="totalRows">The size of the whole listing.</param>
        /// <param name="batchRows">The rows this reply holds.</param>
        public EntryListWriter(List<ListColumn> columns, int totalRows, int batchRows)
        {
            this.columns = columns;
            writer = new BinaryWriter(buffer, Encoding.UTF8);
            writer.Write(Marker);
            writer.Write(Version);
            writer.Write((ushort)Encoding.UTF8.CodePage);
            writer.Write((ushort)0);
            writer.Write(columns.Count);
            writer.Write((uint)totalRows);
            writer.Write((uint)batchRows);
            foreach (ListColumn column in columns)
            {
                MemoryStream definition = new MemoryStream();
                BinaryWriter def = new BinaryWriter(definition, Encoding.UTF8);
                def.Write(column.Id);
                def.Write((byte)column.Type);
                if (column.Id == ListColumn.PropertyId)
                {
                    WriteUnicode(def, column.Field.Name);
                    def.Write((byte)column.Field.Type[0]);
                    def.Write((short)column.Field.Format);
                    WriteUnicode(def, column.Field.Pattern);
                    WriteUnicode(def, column.Field.Currency);
                    // Multi-valued fields are listed by their first value.
                    def.Write((byte)0);
                }
                def.Flush();
                writer.Write((ushort)(definition.Length + 2));
                writer.Write(definition.ToArray());
            }
        }

        /// <summary>
        /// Writes one row; values[i] belongs to columns[i], null for no value.
        /// </summary>
        public void WriteRow(object[] values)
        {
            writer.Write(Marker);
            for (int i = 0; i < columns.Count; i++)
            {
                object value = values[i];
                if (value == null)
                {
                    writer.Write((byte)1);
                    continue;
                }
                ColumnType type = columns[i].Type;
                writer.Write((byte)0);
                writer.Write((byte)type);
                switch (type)
                {
                    case ColumnType.Int:
                        writer.Write(4u);
                        writer.Write(Convert.ToInt32(value));
                        break;
                    case ColumnType.Int8:
                        writer.Write(8u);
                        writer.Write(Convert.ToInt64(value));
                        break;
                    case ColumnType.Double:
                        writer.Write(8u);
                        writer.Write(Convert.ToDouble(value));
                        break;
                    case ColumnType.Bool:
                        writer.Write(1u);
                        writer.Write((byte)((bool)value ? 1 : 0));
                        break;
                    case ColumnType.String:
                    case ColumnType.Decimal:
                        WriteString(Convert.ToString(value, CultureInfo.InvariantCulture));
                        break;
                    case ColumnType.Date:
                    case ColumnType.DateTime:
                    case ColumnType.Time:
                        writer.Write(8u);
                        writer.Write(((DateTime)value).ToFileTimeUtc());
                        break;
                    case ColumnType.Uuid:
                        writer.Write(16u);
                        writer.Write(((Guid)value).ToByteArray());
                        break;
                    case ColumnType.Blob:
                        byte[] blob = (byte[])value;
                        writer.Write(blob.Length);
                        writer.Write(blob);
                        break;
                }
            }
        }

        public byte[] ToArray()
        {
            writer.Flush();
            return buffer.ToArray();
        }

        /// <summary>
        /// A string of format version 3 and later: a plain (not cached) mark, the byte length and
        /// the UTF-8 bytes.
        /// </summary>
        private void WriteString(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            writer.Write((byte)0);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        /// <summary>
        /// Field names and patterns in column definitions are UTF-16 with a byte length.
        /// </summary>
        private static void WriteUnicode(BinaryWriter def, string value)
        {
            byte[] bytes = Encoding.Unicode.GetBytes(value ?? "");
            def.Write(bytes.Length);
            def.Write(bytes);
        }
    }
}
