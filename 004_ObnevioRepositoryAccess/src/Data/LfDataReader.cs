using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess.Data
{
    /// <summary>
    /// A forward-only reader over the rows returned by a repository query or report.
    /// </summary>
    public class LfDataReader : DbDataReader
    {
        /// <summary>
        /// Batch size of the row ring buffer. Each fetch asks for one row fewer than this, so one
        /// slot always stays free.
        /// </summary>
        private const int ROW_CACHE_SIZE = 100;
        private const string CR_NAMESPACE = "http://obnevio.com/namespaces/cr/";

        #region Private members to track state
        private LfConnection connection;
        private Session mysession;
        private Guid operationUuid;

        /// <summary>
        /// Ring buffer of cached rows, ROW_CACHE_SIZE slots each sized to the column count. Values
        /// are kept as the raw strings from the response, or DBNull for null columns, and are
        /// converted only when a getter is called.
        /// </summary>
        private object[][] data;
        /// <summary>
        /// Slot of the row last returned by Read. It starts at -1 so the first Read moves to slot
        /// 0.
        /// </summary>
        private int currentRow = -1;
        /// <summary>
        /// Next slot that CacheResult will fill. The buffer is empty when (currentRow + 1) %
        /// ROW_CACHE_SIZE equals this value.
        /// </summary>
        private int currentPosition = 0;
        /// <summary>
        /// Set once the server reports no more rows, or after a SingleRow fetch. After that no
        /// further batch is requested.
        /// </summary>
        private bool isCompleted = false;

        private DataTable table;
        private CommandBehavior behavior;
        private TableType queryType;

        /// <summary>
        /// The one open blob, clob or context-hit object handed out last. It is disposed on the
        /// next Read, on the next such call, and on Close, so a caller must finish with it before
        /// then.
        /// </summary>
        private IDisposable disposableVal = null;
        #endregion

        internal LfDataReader (LfConnection connection, Guid operationUuid, TableType queryType)
            : this(connection, operationUuid, queryType, CommandBehavior.Default)
        { }

        internal LfDataReader(LfConnection connection, Guid operationUuid, TableType queryType, CommandBehavior behavior)
            : this(connection.Session, operationUuid, queryType, behavior)
        {
            this.connection = connection;
        }

        /// <summary>
        /// Loads the column headers up front, so that FieldCount, GetName and the schema work
        /// before the first Read. Each column's ordinal is its position in the header response.
        /// </summary>
        internal LfDataReader(Session session, Guid operationUuid, TableType queryType, CommandBehavior behavior)
        {
            this.mysession = session;
            this.queryType = queryType;
            this.behavior = behavior;
            this.operationUuid = operationUuid;

            // Construct the schema table.
            DataTable schemaTable = new DataTable();
            // The schema table holds ColumnName, ColumnOrdinal, DataType and ExtendedType in that
            // order. Other members read them by index: 0 for the name, 2 for the .NET type and 3
            // for the server column type.
            schemaTable.Locale = CultureInfo.InvariantCulture;
            DataColumn columnName = new DataColumn("ColumnName", typeof(string));
            DataColumn columnOrdinal = new DataColumn("ColumnOrdinal", typeof(int));
            DataColumn columnType = new DataColumn("DataType", typeof(Type));
            DataColumn columnExtType = new DataColumn("ExtendedType", typeof(int));
            schemaTable.Columns.AddRange(new DataColumn[] { columnName, columnOrdinal, columnType, columnExtType });

            HttpUrl url = new HttpUrl("/+LF/query/header");
            url.AddPathComponent(operationUuid);
            using (HttpRequest request = session.CreateRequest(url))
            using (HttpResponse response = session.SendRequest(request))
            {
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    throw ProtocolUtil.DecodeError(response);

                // A header response with no body cannot describe any columns, so it is rejected
                // rather than yielding a reader with zero columns.
                if (response.ContentLength == 0)
                    throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);

                using (XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream()))
                {
                    if (!reader.ReadToFollowing("query-header", CR_NAMESPACE))
                        throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);

                    int columnOrdValue = 0;

                    // Every srhcol element after query-header becomes one column, in document
                    // order.
                    while (!reader.EOF)
                    {
                        if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == CR_NAMESPACE &&
                            reader.LocalName == "srhcol")
                        {
                            string colname = reader.GetAttribute("colname");
                            int coltype = XmlConvert.ToInt32(reader.GetAttribute("coltype"));

                            DataRow row = schemaTable.NewRow();
                            row[columnName] = colname;
                            row[columnOrdinal] = columnOrdValue++;
                            row[columnType] = GetColumnType(coltype);
                            // The raw server type is kept as well, because GetValue and the
                            // provider-specific members switch on it rather than on the .NET type.
                            row[columnExtType] = coltype;
                            schemaTable.Rows.Add(row);
                        }

                        reader.Read();
                    }
                    reader.Close();
                }
            }

            table = schemaTable;
            int numColumns = table.Rows.Count;

            //cache array
            data = new object[ROW_CACHE_SIZE][];
            // Every slot is preallocated with one cell per column, so parsing writes into existing
            // arrays and never allocates per row.
            for (int i = 0; i < data.Length; i++)
                data[i] = new object[numColumns];
        }

        #region Public member properties

        /// <summary>
        /// The async operation status object for this Query or Report.
        /// </summary>
        public LongOperation Status
        {
            get
            {
                // A new status object is built on each get, tied to this operation and session.
                return new LongOperation(operationUuid, mysession);
            }
        }

        #endregion
        #region DbDataReader overridden methods

        /// <summary>
        /// Closes the DataReader object.
        /// </summary>
        public override void Close()
        {
            // IsClosed depends on mysession, which is cleared only at the end of this method. If
            // the end request below throws, the reader still counts as open and Close can be
            // called again.
            if (IsClosed)
                return;

            DisposeCachedObj();
            data = null;
            table.Clear();

            // The server-side operation is ended for built-in table queries, whose operation no
            // command holds, and for any operation when the connection is closed with it. Parsed
            // operations are ended by their command.
            if (queryType == TableType.BuiltIn || behavior == CommandBehavior.CloseConnection)
            {
                // A reader created from a connection uses that connection's current session. A
                // reader created from a bare session uses the session it was given.
                Session session = (connection == null) ? mysession : connection.Session;
                using (HttpRequest request = session.CreateRequest (new HttpUrl ("/+LF/query/end/" + operationUuid.ToString())))
                {
                    request.Method = "POST";
                    using (HttpResponse response = session.SendRequest(request))
                    {
                        if (response.StatusCode != System.Net.HttpStatusCode.OK)
                            throw ProtocolUtil.DecodeError(response);
                        operationUuid = Guid.Empty;
                    }
                }
            }

            // With CloseConnection, the owning connection is closed. A reader without a connection
            // logs its session out instead.
            if (behavior == CommandBehavior.CloseConnection)
            {
                if (connection != null)
                    connection.Close();
                else if (mysession != null)
                    mysession.LogOut();
            }

            mysession = null;
            connection = null;
        }

        /// <summary>
        /// Does not apply to LF queries. Nested queries are not supported.
        /// </summary>
        public override int Depth
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Indicates the number of fields in the DataRecord.
        /// </summary>
        public override int FieldCount
        {
            get
            {
                return table.Rows.Count;
            }
        }

        /// <summary>
        /// Gets a <seealso cref="System.IO.Stream"/> to the binary large object in the specified column ordinal.
        /// Call <seealso cref="GetBlobExtension(int)"/> and <seealso cref="GetBlobMimeType(int)"/> will give s the necessary information
        /// about the object type.
        /// </summary>
        /// <param name="ordinal">An integer containing the column ordinal.</param>
        /// <returns>A System.IO.Stream containing the binary large object. Returns null if the
        /// value of the column in the database is NULL.</returns>
        /// <exception cref="System.IndexOutOfRangeException">The specified column number value is out of range.</exception>
        /// <exception cref="System.InvalidCastException">The database column does not contain a binary value.</exception>
        public Stream GetBlob(int ordinal)
        {
            // Blob columns hold a Guid id. A null column gives Guid.Empty, which maps to a null
            // stream.
            Guid blobid = GetGuid(ordinal);
            if (blobid == Guid.Empty)
                return null;
            return GetBlobById(blobid);
        }

        /// <summary>
        /// Gets the extension of the binary large object in the specified column ordinal.
        /// </summary>
        /// <param name="ordinal">An integer containing the column ordinal.</param>
        /// <returns>A string of the binary large object's file extension without the enclosing dot.</returns>
        /// <exception cref="System.IndexOutOfRangeException">The specified column number value is out of range.</exception>
        /// <exception cref="System.InvalidCastException">The database column does not contain a binary value.</exception>
        public string GetBlobExtension(int ordinal)
        {
            return QueryBlobInfo(ordinal).Extension;
        }

        /// <summary>
        /// Gets the Multipurpose Internet Mail Extension (MIME) Type of the binary large object
        /// in the specified column ordinal.
        /// </summary>
        /// <param name="ordinal">An integer that the column ordinal.</param>
        /// <returns>A string of the binary large object's MIME media type.</returns>
        /// <exception cref="System.IndexOutOfRangeException">The specified column number value is out of range.</exception>
        /// <exception cref="System.InvalidCastException">The database column does not contain a binary value.</exception>
        public string GetBlobMimeType(int ordinal)
        {
            return QueryBlobInfo(ordinal).MimeType;
        }

        /// <summary>
        /// Gets the type string of the binary large object in the specified blob ordinal.
        /// </summary>
        /// <param name="ordinal">An integer containing the blob column ordinal.</param>
        /// <returns>A string of the object's type. An empty string if the blob is NULL.</returns>
        /// <exception cref="System.IndexOutOfRangeException">The specified column number value is out of range.</exception>
        /// <exception cref="System.InvalidCastException">The database column does not contain a binary value.</exception>
        public string GetBlobType(int ordinal)
        {
            return QueryBlobInfo(ordinal).Type;
        }

        /// <summary>
        /// Gets a BlobInfo structure for the specified iternal id object.
        /// </summary>
        /// <param name="ordinal">An integer containing the blob column ordinal.</param>
        /// <returns>A structure with the fields containing the blob object infomraiton.</returns>
        /// <exception cref="System.IndexOutOfRangeException">The specified column number value is out of range.</exception>
        /// <exception cref="System.InvalidCastException">The database column does not contain a binary value.</exception>
        public BlobInfo GetBlobInfo(int ordinal)
        {
            return QueryBlobInfo(ordinal);
        }

        /// <summary>
        /// Gets a binary large object, specified by its unique identification number.
        /// Call GetBlobExtension() and GetBlobMimeType() will give s the necessary information
        /// about the object type.
        /// </summary>
        /// <param name="blobId">A System.Guid containing the object's unique identification number.</param>
        /// <returns>A System.IO.Stream containing the binary large object. Returns null if the
        /// value of the specified object is empty.</returns>
        public Stream GetBlobById(Guid blobId)
        {
            // Disposes any stream handed out before, so only one remote stream is open per reader.
            DisposeCachedObj();

            if (blobId == Guid.Empty)
                return null;
            HttpUrl url = new HttpUrl("/+LF/query/blob");
            url.AddPathComponent(operationUuid);
            url.InsertQuery("blobid", blobId);
            // The stream is kept as the cached object, so the next Read or the next blob, clob or
            // context-hit call disposes it.
            Stream stream = new ObnevioReadStream(url, mysession);
            disposableVal = stream;
            return stream;
        }

        /// <summary>
        /// Gets a BlobInfo structure for the specified iternal id object.
        /// </summary>
        /// <param name="blobId">A System.Guid containing the object's unique identification number.</param>
        /// <returns>A structure with the fields containing the blob object infomraiton.</returns>
        public BlobInfo GetBlobInfoById(Guid blobId)
        {
            return QueryBlobInfo(blobId);
        }

        /// <summary>
        /// Gets a string containing the Obnevio ECM path to the desired entry.
        /// </summary>
        /// <param name="ordinal">An integer containing the column ordinal.</param>
        /// <returns>A string containing the Obnevio ECM path.</returns>
        /// <exception cref="System.IndexOutOfRangeException">The specified column number value is out of range.</exception>
        /// <exception cref="System.InvalidCastException">The database column does not contain an entry path value.</exception>
        public string GetEntryPath(int ordinal)
        {
            // A null path column gives an empty string, not null.
            if (IsDBNull(ordinal))
                return "";

            string path = (string)data[currentRow][ordinal];
            return ProtocolUtil.ToUserPath(path);
        }

        /// <inheritdoc/>
        public override bool GetBoolean(int ordinal)
        {
            if (IsDBNull(ordinal))
                return false;

            string data = (string)this.data[currentRow][ordinal];
            return XmlConvert.ToBoolean(data);
        }

        ///  <inheritdoc/>
        public override byte GetByte(int ordinal)
        {
            if (IsDBNull(ordinal))
                return 0;

            string data = (string)this.data[currentRow][ordinal];
            return XmlConvert.ToByte(data);
        }

        /// <inheritdoc/>
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            // GetBlob disposes the previous object as well. The stream it returns becomes the
            // cached object and stays open until the next Read.
            DisposeCachedObj();

            Stream stream = GetBlob(ordinal);
            if (stream == null)
                return 0;

            // The requested range must start within the blob. For example, a 100-byte blob
            // with dataOffset 90 and length 20 reads at most the remaining 10 bytes.
            if (dataOffset > stream.Length)
                throw new ArgumentOutOfRangeException("dataOffset");

            stream.Position = dataOffset;
            return stream.Read(buffer, bufferOffset, length);
        }

        /// <inheritdoc/>
        public override char GetChar(int ordinal)
        {
            if (IsDBNull(ordinal))
                return '\0';

            string data = (string)this.data[currentRow][ordinal];
            return XmlConvert.ToChar(data);
        }

        /// <inheritdoc/>
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            DisposeCachedObj();
            // A null clob column yields 0 characters read.
            Guid clobid = GetGuid(ordinal);
            if (clobid == Guid.Empty)
                return 0;

            HttpUrl url = new HttpUrl("/+LF/query/clob");
            url.AddPathComponent(operationUuid);
            url.InsertQuery("clobid", clobid);
            // This stream is disposed before the method returns and is not kept as the cached
            // object, unlike the one from GetClobById.
            using (Stream stream = new ObnevioReadStream(url, mysession))
            {
                // Offsets and lengths are in characters, and the content is read as UTF-16 at two
                // bytes per character. For example, dataOffset 10 and length 5 start reading at
                // byte 20 and read at most the characters left.
                if (dataOffset * 2 > stream.Length) //Assuming the file is encoded as UTF-16 where one character occupies 2 byte.
                    throw new ArgumentOutOfRangeException("dataOffset");

                stream.Position = dataOffset * 2;
                StreamReader reader = new StreamReader(stream, Encoding.Unicode, false);
                return reader.Read(buffer, bufferOffset, length);
            }
        }

        /// <summary>
        /// Gets a <seealso cref="System.IO.TextReader"/> to the character large object in the specified column ordinal.
        /// </summary>
        /// <param name="ordinal">An integer containing the column ordinal.</param>
        /// <returns>A System.IO.TextReader containing the character large object. Returns
        /// null if the value of the column in the database is NULL.</returns>
        /// <exception cref="System.IndexOutOfRangeException">The specified column number value is out of range.</exception>
        /// <exception cref="System.InvalidCastException">The database column does not contain a binary value.</exception>
        public TextReader GetClob(int ordinal)
        {
            Guid clobId = GetGuid(ordinal);
            if (clobId == Guid.Empty)
                return null;
            return GetClobById(clobId);
        }

        /// <summary>
        /// Gets a character large object, specified by its unique identification number.
        /// </summary>
        /// <param name="clobId">A System.Guid containing the object's unique identification number.</param>
        /// <returns>A System.IO.TextReader containing the character large object. Returns null
        /// if the value of the specified object is empty.</returns>
        public TextReader GetClobById(Guid clobId)
        {
            DisposeCachedObj();
            HttpUrl url = new HttpUrl("/+LF/query/clob");
            url.AddPathComponent(operationUuid);
            url.InsertQuery("clobid", clobId);

            Stream reader = new ObnevioReadStream(url, mysession);
            disposableVal = reader;
            // The StreamReader wraps the cached stream, so it stops working once the next Read or
            // the next blob or clob call disposes that stream.
            return new StreamReader(reader, Encoding.Unicode);
        }

        /// <inheritdoc/>
        public ContextHitListing GetContextHits(int ordinal, int preload)
        {
            // The column holds either a plain id or a "row.id" pair as text. An empty or null
            // column gives null.
            string chits = GetString(ordinal);
            if (string.IsNullOrEmpty(chits))
                return null;

            return GetContextHitsById(chits, preload);
        }

        /// <summary>
        /// Gets the item listing context hits available by the specified Id.
        /// </summary>
        /// <param name="id">An integer containing the context hits' unique Id.
        /// The string may also be formatted as [row-index].[unique-id].</param>
        /// <param name="preload">An integer containing the number of context hits to
        /// preload from the server when cached results are detected.</param>
        /// <returns>A <seealso cref="ContextHitListing"/> containing the specified context hits.
        /// GetContextHits returns null instead if the context hits do not exist or are inaccessible.</returns>
        public ContextHitListing GetContextHitsById(string id, int preload)
        {
            // preload must be at least 1. It is checked before the id, so a bad preload throws
            // even for an empty id.
            if (preload < 1)
                throw new ArgumentOutOfRangeException("preload");

            if (string.IsNullOrEmpty(id))
                return null;

            DisposeCachedObj();
            int cnodeId;
            int rowIndex;
            ContextHitListing listing = null;

            // A plain integer id must be positive. Zero or a negative value means no hits and
            // returns null.
            if (int.TryParse(id, out cnodeId))
            {
                if (cnodeId <= 0)
                    return null;

                listing = new ContextHitListing(operationUuid, true, cnodeId,
                    preload, mysession);
            }
            else
            {
                // Otherwise the id must be exactly "rowIndex.id", for example "3.17". Any other
                // shape, or a non-numeric part, returns null instead of throwing.
                string[] pair = id.Split(new char[]{'.'}, StringSplitOptions.RemoveEmptyEntries);
                if (pair.Length != 2)
                    return null;

                if (!int.TryParse(pair[0], out rowIndex) ||
                    !int.TryParse(pair[1], out cnodeId))
                {
                    return null;
                }

                listing = new ContextHitListing(operationUuid, true, cnodeId,
                    rowIndex, preload, mysession);
            }

            disposableVal = listing;
            return listing;
        }

        /// <inheritdoc/>
        public override string GetDataTypeName(int ordinal)
        {
            // Index 2 is the DataType column of the schema, so this returns the .NET type name,
            // not the server type name.
            return table.Rows[ordinal][2].ToString();
        }
        /// <inheritdoc/>
        public override DateTime GetDateTime(int ordinal)
        {
            if (IsDBNull(ordinal))
                return DateTime.MinValue;

            string data = (string)this.data[currentRow][ordinal];
            // Dates are parsed with the invariant culture and converted to UTC.
            return DateTime.Parse(data, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
        }
        /// <inheritdoc/>
        public override decimal GetDecimal(int ordinal)
        {
            if (IsDBNull(ordinal))
                return 0;

            string data = (string)this.data[currentRow][ordinal];
            return XmlConvert.ToDecimal(data);
        }
        /// <inheritdoc/>
        public override double GetDouble(int ordinal)
        {
            if (IsDBNull(ordinal))
                return 0;

            string data = (string)this.data[currentRow][ordinal];
            return XmlConvert.ToDouble(data);
        }

        /// <summary>
        /// Gets the enumerator that iterates this instance the rows of the the DataReader.
        /// </summary>
        /// <returns>An enumerator of the LfDataReader.</returns>
        public override System.Collections.IEnumerator GetEnumerator()
        {
            return new Enumerator(this);
        }

        /// <summary>
        /// Gets the corresponding .NET Framework data type of the object
        /// that is returned from GetValue.
        /// </summary>
        /// <param name="ordinal">An integer containing the column ordinal.</param>
        /// <returns>A .NET Framework Type of the object.</returns>
        /// <exception cref="System.IndexOutOfRangeException">The specified column number value is out of range.</exception>
        /// <exception cref="System.InvalidOperationException">The specified column does not exist in the data object.</exception>
        public override Type GetFieldType(int ordinal)
        {
            return (Type)table.Rows[ordinal][2];
        }
        /// <inheritdoc/>
        public override float GetFloat(int ordinal)
        {
            if (IsDBNull(ordinal))
                return 0;

            string data = (string)this.data[currentRow][ordinal];
            return XmlConvert.ToSingle(data);
        }
        /// <inheritdoc/>
        public override Guid GetGuid(int ordinal)
        {
            if (IsDBNull(ordinal))
                return Guid.Empty;

            string data = (string)this.data[currentRow][ordinal];
            return XmlConvert.ToGuid(data);
        }
        /// <inheritdoc/>
        public override short GetInt16(int ordinal)
        {
            if (IsDBNull(ordinal))
                return 0;

            string data = (string)this.data[currentRow][ordinal];
            return XmlConvert.ToInt16(data);
        }
        /// <inheritdoc/>
        public override int GetInt32(int ordinal)
        {
            if (IsDBNull(ordinal))
                return 0;

            string data = (string)this.data[currentRow][ordinal];
            return XmlConvert.ToInt32(data);
        }
        /// <inheritdoc/>
        public override long GetInt64(int ordinal)
        {
            if (IsDBNull(ordinal))
                return 0;

            string data = (string)this.data[currentRow][ordinal];
            return XmlConvert.ToInt64(data);
        }

        /// <summary>
        /// Gets the name of the specified column.
        /// </summary>
        /// <param name="ordinal">An integer containing the column ordinal.</param>
        /// <returns>The name of the column.</returns>
        public override string GetName(int ordinal)
        {
            string name = table.Rows[ordinal][0] as string;
            return name ?? "";
        }

        /// <inheritdoc/>
        public override int GetOrdinal(string name)
        {
            DataRowCollection columns = table.Rows;

            for (int i = 0; i < columns.Count; i++)
            {
                // Matching is ordinal and case-sensitive. An unknown name throws
                // ArgumentOutOfRangeException, not IndexOutOfRangeException.
                if (String.CompareOrdinal(name, columns[i][0] as string) == 0)
                    return i;
            }
            throw new ArgumentOutOfRangeException("name");
        }

        /// <inheritdoc/>
        public override DataTable GetSchemaTable()
        {
            // A copy is returned so that callers cannot change the schema this reader depends on.
            return table.Copy();
        }

        /// <inheritdoc/>
        public override string GetString(int ordinal)
        {
            if (IsDBNull(ordinal))
                return "";
            return (string)this.data[currentRow][ordinal];
        }
        /// <summary>
        /// Gets the value of the specified column native type.
        /// </summary>
        /// <param name="ordinal">An integer containing the column ordinal.</param>
        /// <returns>An Object containing the column value.</returns>
        /// <exception cref="System.IndexOutOfRangeException">The specified column number value is out of range.</exception>
        public override object GetValue(int ordinal)
        {
            if (IsDBNull(ordinal))
                return DBNull.Value;

            // Index 3 is ExtendedType, the raw server column type stored when the header was read.
            QueryColDataType coltype = (QueryColDataType)table.Rows[ordinal][3];

            switch (coltype) {
            case QueryColDataType.Boolean:
                return GetBoolean (ordinal);
            case QueryColDataType.Blob:
            case QueryColDataType.Clob:
            case QueryColDataType.Edoc:
            case QueryColDataType.Image:
            case QueryColDataType.Location:
            case QueryColDataType.Thumbnail:
            case QueryColDataType.PropBlob:
                // Large-object columns surface as their Guid id here. The content needs GetBlob,
                // GetClob or the provider-specific value.
                return GetGuid(ordinal);
            case QueryColDataType.Date:
            case QueryColDataType.DateTime:
            case QueryColDataType.LiteralDate:
            case QueryColDataType.LiteralDateTime:
            case QueryColDataType.Time:
            case QueryColDataType.LiteralTime:
                return GetDateTime(ordinal);
            case QueryColDataType.Decimal:
            case QueryColDataType.LiteralDecimal:
                // Decimal columns are returned as double, matching the DataType reported in the
                // schema.
                return GetDouble(ordinal);
            case QueryColDataType.Int:
            case QueryColDataType.LiteralInt:
                return GetInt32(ordinal);
            case QueryColDataType.Int64:
            case QueryColDataType.LiteralLong:
                return GetInt64(ordinal);
            case QueryColDataType.Path:
                return GetEntryPath(ordinal);
            default:
                return GetString(ordinal);
            }
        }

        /// <inheritdoc/>
        public override int GetValues(object[] values)
        {
            if (values == null)
                throw new ArgumentNullException("values");

            // Fills no more than the array holds. The return value is the count actually written.
            int n = Math.Min(table.Rows.Count, values.Length);

            for (int i = 0; i < n; i++)
            {
                values[i] = GetValue(i);
            }

            return n;
        }

        /// <inheritdoc/>
        public override bool HasRows
        {
            get
            {
                // these flags indicate that we don't really have a resultset as
                // specified in .NET Framework spec
                if ((behavior & CommandBehavior.SchemaOnly) == CommandBehavior.SchemaOnly)
                    return false;

                if ((behavior & CommandBehavior.KeyInfo) == CommandBehavior.KeyInfo)
                    return false;

                // This may issue a network request. The rows left are those between the slot after
                // currentRow and currentPosition.
                CacheResult();
                // For example, at the start currentRow is -1 and currentPosition is 0. A fetch of
                // 99 rows moves currentPosition to 99, and 0 != 99 means rows remain.
                return ((currentRow + 1) % ROW_CACHE_SIZE != currentPosition);
            }
        }
        /// <inheritdoc/>
        public override bool IsClosed
        {
            get
            {
                return (mysession == null);
            }
        }
        /// <inheritdoc/>
        public override bool IsDBNull(int ordinal)
        {
            // Valid only after a successful Read. Before it, currentRow is -1.
            return (data[currentRow][ordinal] is DBNull);
        }
        /// <inheritdoc/>
        public override bool NextResult()
        {
            return false;
        }
        /// <inheritdoc/>
        public override bool Read()
        {
            if (HasRows)
            {
                // Advances around the ring buffer, and disposes any large object opened for the
                // previous row.
                currentRow = (currentRow + 1) % ROW_CACHE_SIZE;
                DisposeCachedObj();
                return true;
            }
            else
                return false;
        }
        /// <inheritdoc/>
        public override int RecordsAffected
        {
            get
            {
                return -1;
            }
        }

        /// <summary>
        /// Gets the value of the specified column by column name in its native base type.
        /// </summary>
        /// <param name="name">An System.String containing the column name.</param>
        /// <returns>An Object containing the column value.</returns>
        /// <exception cref="System.IndexOutOfRangeException">The specified column number value is out of range.</exception>
        public override object this[string name]
        {
            get
            {
                return GetValue(GetOrdinal(name));
            }
        }
        /// <summary>
        /// Gets the value of the specified column by ordinal in its native base type.
        /// </summary>
        /// <param name="ordinal">An System.Int32 containing the column ordinal.</param>
        /// <returns>An Object containing the column value.</returns>
        public override object this[int ordinal]
        {
            get
            {
                return GetValue(ordinal);
            }
        }

        /// <inheritdoc/>
        public override Type GetProviderSpecificFieldType(int ordinal)
        {
            QueryColDataType coltype = (QueryColDataType)table.Rows[ordinal][3];
            switch (coltype)
            {
            case QueryColDataType.Blob:
            case QueryColDataType.PropBlob:
                return typeof(Stream);
            case QueryColDataType.Clob:
                return typeof(TextReader);
            case QueryColDataType.ContextHit:
            case QueryColDataType.ContextHitEx:
                return typeof(ContextHitListing);
            default:
                return base.GetProviderSpecificFieldType(ordinal);
            }

        }
        /// <inheritdoc/>
        public override object GetProviderSpecificValue(int ordinal)
        {
            QueryColDataType coltype = (QueryColDataType)table.Rows[ordinal][3];
            switch (coltype)
            {
            case QueryColDataType.Clob:
                return GetClob(ordinal);
            case QueryColDataType.Blob:
                return GetBlob(ordinal);
            case QueryColDataType.ContextHit:
            case QueryColDataType.ContextHitEx:
                // Context hits are preloaded in batches of the row cache size.
                return GetContextHits(ordinal, ROW_CACHE_SIZE);
            default:
                return base.GetProviderSpecificValue(ordinal);
            }
        }
        /// <inheritdoc/>
        public override int GetProviderSpecificValues(object[] values)
        {
            throw new NotSupportedException();
        }

        #endregion

        #region Helper methods

        private BlobInfo QueryBlobInfo(Guid blobid)
        {
            HttpUrl url = new HttpUrl("/+LF/query/blobinfo");
            url.AddPathComponent(operationUuid);
            url.InsertQuery("blobid", blobid);

            BlobInfo info = new BlobInfo();

            using (HttpRequest request = mysession.CreateRequest(url))
            using (HttpResponse response = mysession.SendRequest(request))
            {
                // This endpoint signals success with 202 Accepted, not 200 OK like the other
                // requests here.
                if (response.StatusCode != System.Net.HttpStatusCode.Accepted)
                    throw ProtocolUtil.DecodeError(response);

                using (XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream()))
                {
                    if (!reader.ReadToFollowing("query-blob-info", CR_NAMESPACE))
                        throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);

                    // Elements that are missing leave their BlobInfo fields at their defaults.
                    while (!reader.EOF)
                    {
                        if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == CR_NAMESPACE)
                        {
                            if (reader.LocalName == "extension")
                                info.Extension = reader.ReadString();
                            else if (reader.LocalName == "edocmime")
                                info.MimeType = reader.ReadString();
                            else if (reader.LocalName == "query-blob-type")
                                info.Type = reader.ReadString();
                        }

                        reader.Read();
                    }
                }
            }
            return info;
        }

        private BlobInfo QueryBlobInfo(int ordinal)
        {
            Guid blobid = GetGuid(ordinal);
            // A null blob column returns an empty BlobInfo without contacting the server.
            if (blobid == Guid.Empty)
                return new BlobInfo();

            return QueryBlobInfo(blobid);

        }

        /// <summary>
        /// Fills the ring buffer only when it is empty. Every stored row must have one cell per
        /// column in header order, because the getters index by ordinal.
        /// </summary>
        private void CacheResult()
        {
            // don't read when EOF
            if (isCompleted)
                return;

            if ((currentRow + 1) % ROW_CACHE_SIZE != currentPosition)
                return;

            string url;
            if ((behavior & CommandBehavior.SingleRow) == CommandBehavior.SingleRow)
                url = "/+LF/query/result/" + operationUuid.ToString() + "?num=1";
            else
                url = "/+LF/query/result/" + operationUuid.ToString() + "?num=" + (ROW_CACHE_SIZE - 1).ToString(CultureInfo.InvariantCulture);

            using (HttpRequest request = mysession.CreateRequest(new HttpUrl(url)))
            using (HttpResponse response = mysession.SendRequest(request))
            {
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    throw ProtocolUtil.DecodeError(response);

                // The header is read before the body, so the last batch is still parsed when
                // completion is flagged.
                this.isCompleted = response.GetResponseHeader("X-LF-LFQLResultDone") != "0";

                using (XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream()))
                {

                    if (!reader.ReadToFollowing("query-result", CR_NAMESPACE))
                        throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);

                    while (!reader.EOF)
                    {
                        if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == CR_NAMESPACE &&
                            reader.LocalName == "srhrow")
                        {
                            const string COL_ELEMENT = "srhcol";
                            const string COL_NAMESPACE = CR_NAMESPACE;

                            // Tracks which element holds the next value. Each srhcol either stores
                            // DBNull directly or names the child element that carries the value.
                            string currColElement = COL_ELEMENT;
                            int coltype = -1;

                            int colIndex = 0;

                            while (!reader.EOF)
                            {
                                if (reader.LocalName == COL_ELEMENT && reader.NamespaceURI == COL_NAMESPACE
                                    && reader.NodeType == XmlNodeType.Element)
                                {
                                    string isNull = reader.GetAttribute("colisnull");
                                    if (isNull == "1")
                                    {
                                        // ignore the value
                                        data[currentPosition][colIndex++] = DBNull.Value;
                                    }
                                    else
                                    {
                                        // The extended type, when present, takes priority over the
                                        // basic type for choosing the value element.
                                        string coltypestr = reader.GetAttribute("coltypeex");

                                        if (coltypestr == null)
                                            coltypestr = reader.GetAttribute("coltype");

                                        coltype = XmlConvert.ToInt32(coltypestr);
                                        currColElement = GetColumnElement(coltype);
                                    }
                                }
                                else if (reader.NamespaceURI == COL_NAMESPACE && reader.NodeType == XmlNodeType.Element &&
                                    ((string.IsNullOrEmpty(currColElement) && reader.LocalName.StartsWith("col", StringComparison.Ordinal))
                                    || (reader.LocalName == currColElement)))
                                {
                                    data[currentPosition][colIndex++] = reader.ReadString();
                                    // After a value is stored, the next column marker is expected
                                    // again.
                                    currColElement = COL_ELEMENT;
                                }
                                else if (reader.LocalName == "srhrow" && reader.NodeType == XmlNodeType.EndElement
                                    && reader.NamespaceURI == COL_NAMESPACE)
                                {
                                    // end of row
                                    break;
                                }
                                reader.Read();
                            }
                            // The slot index wraps at ROW_CACHE_SIZE, matching the ring arithmetic
                            // in HasRows and Read.
                            currentPosition = (currentPosition + 1) % ROW_CACHE_SIZE;
                        }
                        reader.Read();
                    }
                }
            }

            // if SingleRow command is issued mark EOF just in case
            if ((behavior & CommandBehavior.SingleRow) == CommandBehavior.SingleRow)
                isCompleted = true;
        }
        private void DisposeCachedObj()
        {
            if (disposableVal != null)
            {
                disposableVal.Dispose();
                disposableVal = null;
            }
        }

        #endregion

        #region Static helper methods

        /// <summary>
        /// Maps a server column type to the .NET type reported in the schema. Unknown types are
        /// reported as string.
        /// </summary>
        private static Type GetColumnType(int type)
        {
            QueryColDataType qtype = (QueryColDataType)type;
            switch (qtype)
            {
            case QueryColDataType.Boolean:
                return typeof(bool);
            case QueryColDataType.Blob:
            case QueryColDataType.Edoc:
            case QueryColDataType.Image:
            case QueryColDataType.Location:
            case QueryColDataType.Thumbnail:
            case QueryColDataType.PropBlob:
                    return typeof(byte[]);
            case QueryColDataType.Clob:
                return typeof(char[]);
            case QueryColDataType.Date:
            case QueryColDataType.DateTime:
            case QueryColDataType.LiteralDate:
            case QueryColDataType.LiteralDateTime:
            case QueryColDataType.LiteralTime:
            case QueryColDataType.Time:
                return typeof(DateTime);
            case QueryColDataType.Decimal:
            case QueryColDataType.LiteralDecimal:
                return typeof(double);
            case QueryColDataType.Int:
            case QueryColDataType.LiteralInt:
                return typeof(int);
            case QueryColDataType.Int64:
            case QueryColDataType.LiteralLong:
                return typeof(Int64);
            case QueryColDataType.Path:
                return typeof(EntryPath);
            case QueryColDataType.ContextHit:
            case QueryColDataType.ContextHitEx:
                return typeof(ContextHitListing);
            default:
                return typeof(string);
            }
        }

        /// <summary>
        /// Gives the XML element that carries a value of the given column type. Unknown types
        /// return an empty string, which the row parser treats as a wildcard.
        /// </summary>
        private static string GetColumnElement(int type)
        {
            QueryColDataType qtype = (QueryColDataType)type;
            switch (qtype)
            {
            case QueryColDataType.Boolean:
                return "colbool";
            case QueryColDataType.Blob:
            case QueryColDataType.Edoc:
            case QueryColDataType.Image:
            case QueryColDataType.Location:
            case QueryColDataType.Thumbnail:
            case QueryColDataType.PropBlob:
                return "colblob";
            case QueryColDataType.Clob:
                return "colclob";
            case QueryColDataType.Date:
            case QueryColDataType.DateTime:
            case QueryColDataType.LiteralDate:
            case QueryColDataType.LiteralDateTime:
            case QueryColDataType.LiteralTime:
            case QueryColDataType.Time:
                return "coldate";
            case QueryColDataType.Decimal:
            case QueryColDataType.LiteralDecimal:
                return "coldec";
            case QueryColDataType.Int:
            case QueryColDataType.LiteralInt:
            // ContextHit ids arrive as integers, while ContextHitEx ids arrive as strings in the
            // "row.id" form.
            case QueryColDataType.ContextHit:
                return "colint";
            case QueryColDataType.Int64:
            case QueryColDataType.LiteralLong:
                return "colint8";
            case QueryColDataType.Path:
                return "colpath";
            case QueryColDataType.Sid:
                return "colsid";
            case QueryColDataType.String:
            case QueryColDataType.LiteralString:
            case QueryColDataType.Text:
                return "colstr";
            case QueryColDataType.Trustee:
                return "coltrustee";
            case QueryColDataType.ContextHitEx:
                return "colstr";
            default:
                return "";
            }
        }

        #endregion

        #region Enumerator implementation

        private sealed class Enumerator : IEnumerator
        {
            LfDataReader reader;
            public Enumerator(LfDataReader reader)
            {
                this.reader = reader;
            }
            public bool MoveNext()
            {
                return reader.Read();
            }

            public void Reset()
            {
                // forward only
                throw new NotSupportedException();
            }

            public object Current
            {
                get
                {
                    // Returns the cached slot array itself, and a later fetch overwrites it.
                    // Callers must copy the values to keep them.
                    return reader.data[reader.currentRow];
                }
            }
        }

        #endregion

        #region IDispose

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            // Disposing always closes, which may end the server operation and, with
            // CloseConnection, the connection.
            Close();
            base.Dispose(disposing);
        }
        #endregion
    }
}
