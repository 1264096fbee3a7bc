using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Xml;
using Microsoft.Win32;
using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Base of the entry listings (folder, search result, user area, single entry). Rows are
    /// fetched in windows through rowset requests and kept in a <see cref="ScrollingCache"/>;
    /// row numbers start at 1.
    /// </summary>
    /// <remarks>
    /// A rowset request is an XREPORT on the listed URI whose body is an LF:browse element naming
    /// the columns, the sort columns, the depth, the shortcut and type filters and the window
    /// (offset, count). The reply is an entry list stream (see EntryListReader); its header value
    /// "entrylisting" is the number of rows of the whole listing.
    /// </remarks>
    public abstract class EntryListingBase
    {
        /// <summary>
        /// Rows asked for at once when a row outside the cache is read.
        /// </summary>
        private const int WINDOW_SIZE = 500;

        /// <summary>
        /// Rows the cache keeps before it evicts; SingleEntryListing lowers it to 1.
        /// </summary>
        private const int DEFAULT_CACHE_LIMIT = 1000;

        internal EntryListingBaseSettings setting;
        internal int entryId;
        internal string entryPath;
        /// <summary>
        /// The path the server reports in X-LF-Realname, which may differ from entryPath in case.
        /// </summary>
        internal string realPath;
        internal EntryListingType listingType;
        internal EntryDepth depth = EntryDepth.One;

        private ScrollingCache cache;
        /// <summary>
        /// The columns sent with every rowset request, set once by PrepareForSystemColumns.
        /// </summary>
        private List<ColumnSpecifier> columns;
        /// <summary>
        /// The listing size from the last rowset reply.
        /// </summary>
        private int totalRows;

        /// <summary>
        /// Neither argument is used here, so subclasses can check them after this runs.
        /// </summary>
        internal EntryListingBase(EntryListingBaseSettings setting, Session session)
        {
            this.setting = setting;
            this.Session = session;
            cache = new ScrollingCache(DEFAULT_CACHE_LIMIT, LoadRowData, this);
        }

        /// <summary>
        /// Gets the session this listing reads through.
        /// </summary>
        public Session Session { get; private set; }

        /// <summary>
        /// Gets the number of rows in the listing.
        /// </summary>
        public int RowCount
        {
            get { return cache.RowCount; }
        }

        internal int CacheLimit
        {
            get { return cache.CacheLimit; }
            set { cache.CacheLimit = value; }
        }

        /// <summary>
        /// Gets the value of a system column in a row, or null when the row has no value for it.
        /// </summary>
        /// <param name="rowNumber">The row, starting at 1.</param>
        /// <param name="columnType">The column to read.</param>
        public object GetDatum(int rowNumber, SystemColumn columnType)
        {
            return GetStandardDatum(cache.GetRowData(rowNumber), columnType);
        }

        /// <summary>
        /// Gets the value of a system column in a row, formatted for the session's locale.
        /// </summary>
        /// <param name="rowNumber">The row, starting at 1.</param>
        /// <param name="columnType">The column to read.</param>
        public string GetDatumAsString(int rowNumber, SystemColumn columnType)
        {
            return GetStandardDatumAsString(cache.GetRowData(rowNumber), columnType);
        }

        /// <summary>
        /// Gets the value of a template field column in a row, or null when the row has no value.
        /// </summary>
        /// <param name="rowNumber">The row, starting at 1.</param>
        /// <param name="fieldName">The field name given to the listing settings.</param>
        public object GetDatum(int rowNumber, string fieldName)
        {
            ColumnValue value;
            return cache.GetRowData(rowNumber).TryGetValue(fieldName, out value) ? value.value : null;
        }

        internal virtual object GetStandardDatum(EntryListingRow rowArray, SystemColumn columnType)
        {
            ColumnValue value;
            if (!rowArray.TryGetValue(columnType, out value))
            {
                return null;
            }
            // Entry types arrive as integers.
            if (columnType == SystemColumn.EntryType || columnType == SystemColumn.LinkType)
            {
                return (EntryType)(int)value.value;
            }
            return value.value;
        }

        internal virtual string GetStandardDatumAsString(EntryListingRow rowArray, SystemColumn columnType)
        {
            ColumnValue value;
            if (!rowArray.TryGetValue(columnType, out value) || value.value == null)
            {
                return "";
            }
            if (columnType == SystemColumn.EntryType)
            {
                // A document with an extension shows its native file type, as the recycle bin does.
                ColumnValue extension;
                if (rowArray.TryGetValue(SystemColumn.Extension, out extension) && !String.IsNullOrEmpty(extension.value as string))
                {
                    return GetNativeFileType((string)extension.value);
                }
                switch ((EntryType)(int)value.value)
                {
                    case EntryType.Document: return Resources.IDS_ENTRY_TYPE_DOCUMENT;
                    case EntryType.Folder: return Resources.IDS_ENTRY_TYPE_FOLDER;
                    case EntryType.RecordSeries: return Resources.IDS_ENTRY_TYPE_RECSERIES;
                    default: return Resources.IDS_ENTRY_TYPE_UNKNOWN;
                }
            }
            SessionLocale locale = this.Session.GetSessionLocale();
            switch (value.type)
            {
                case ColumnDataType.Date:
                    // A date has no time of day, so it is not moved into the session's time zone.
                    return locale.Format(value.value, LocaleFormat.ShortDate);
                case ColumnDataType.DateTime:
                    return locale.Format(locale.ToLocalTime((DateTime)value.value), LocaleFormat.ShortDateTime);
                case ColumnDataType.Time:
                    return locale.Format(value.value, LocaleFormat.ShortTime);
                case ColumnDataType.Int:
                case ColumnDataType.Int8:
                case ColumnDataType.Double:
                case ColumnDataType.Decimal:
                    return locale.Format(value.value, LocaleFormat.GeneralNumber);
                default:
                    return Convert.ToString(value.value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Fetches the first rows of the listing.
        /// </summary>
        internal abstract EntryListingRow[] GetInitialRowData(int preload);

        /// <summary>
        /// Fetches winSize rows starting at rowIndex (1-based); null when there are no more.
        /// </summary>
        internal abstract EntryListingRow[] GetMoreRowData(int rowIndex, int winSize);

        /// <summary>
        /// Loads the first rows and the listing size; subclasses call it last in their
        /// constructors.
        /// </summary>
        internal void GetListing(int preload)
        {
            EntryListingRow[] rows = GetInitialRowData(preload);
            cache.RowCount = totalRows;
            if (rows != null && rows.Length > 0)
            {
                cache.CacheRowData(1, rows);
            }
        }

        /// <summary>
        /// Builds the column set of the listing: the id, type and extension columns the listing
        /// itself reads, followed by the columns of the settings.
        /// </summary>
        internal void PrepareForSystemColumns()
        {
            columns = new List<ColumnSpecifier>();
            columns.Add(new ColumnSpecifier(SystemColumn.Id));
            columns.Add(new ColumnSpecifier(SystemColumn.EntryType));
            columns.Add(new ColumnSpecifier(SystemColumn.Extension));
            foreach (ColumnSpecifier column in setting.Columns)
            {
                if (!columns.Contains(column))
                {
                    columns.Add(column);
                }
            }
        }

        /// <summary>
        /// Gets the entry id of a row.
        /// </summary>
        internal int GetIdOfRow(int rowNumber)
        {
            ColumnValue value;
            if (!cache.GetRowData(rowNumber).TryGetValue(SystemColumn.Id, out value))
            {
                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
            }
            return (int)value.value;
        }

        internal EntryListingRow[] GetRowsetData(HttpUrl url, int offset, int count, EntryDepth depth)
        {
            return GetRowsetData(url, null, offset, count, depth);
        }

        /// <summary>
        /// Sends one rowset request for count rows from offset (0-based) and returns them.
        /// </summary>
        internal EntryListingRow[] GetRowsetData(HttpUrl url, List<KeyValuePair<string, string>> headers, int offset, int count, EntryDepth depth)
        {
            using (HttpRequest request = Session.CreateRequest(url))
            {
                request.Method = "XREPORT";
                request.ContentType = "application/xml; charset=\"utf-8\"";
                request.Headers.Add("X-LF-Protocol", "report=3,2,1;lst=6,5,4,3,2,1");
                if (headers != null)
                {
                    foreach (KeyValuePair<string, string> header in headers)
                    {
                        request.Headers.Add(header.Key, header.Value);
                    }
                }

                XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
                WriteBrowseXml(writer, offset, count, depth);
                writer.Close();

                using (HttpResponse response = Session.SendRequest(request))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);

                    string realName = response.GetResponseHeader("X-LF-Realname");
                    if (!String.IsNullOrEmpty(realName))
                    {
                        realPath = EntryPath.ConvertFromUrl(realName);
                    }

                    using (EntryListReader listReader = new EntryListReader(response.GetResponseStream()))
                    {
                        if (!listReader.Parse())
                            throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                        totalRows = (int)(uint)listReader.GetHeaders()["entrylisting"];
                        List<List<ColumnValue>> values = listReader.GetValues();
                        EntryListingRow[] rows = new EntryListingRow[values.Count];
                        for (int i = 0; i < rows.Length; i++)
                        {
                            rows[i] = new EntryListingRow(values[i]);
                        }
                        return rows;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the name the system gives a file type, from its extension.
        /// </summary>
        internal static string GetNativeFileType(string extension)
        {
            string ext = extension.StartsWith(".", StringComparison.Ordinal) ? extension : "." + extension;
            // The registry names the type on Windows; elsewhere the key is missing.
            using (RegistryKey extKey = Registry.ClassesRoot.OpenSubKey(ext))
            {
                string progId = extKey == null ? null : extKey.GetValue(null) as string;
                if (!String.IsNullOrEmpty(progId))
                {
                    using (RegistryKey typeKey = Registry.ClassesRoot.OpenSubKey(progId))
                    {
                        string typeName = typeKey == null ? null : typeKey.GetValue(null) as string;
                        if (!String.IsNullOrEmpty(typeName))
                            return typeName;
                    }
                }
            }
            return ext.Substring(1).ToUpperInvariant() + " File";
        }

        /// <summary>
        /// Fills the cache with the window starting at rowIndex; it is the cache's callback.
        /// </summary>
        private static int LoadRowData(EntryListingBase caller, int rowIndex)
        {
            EntryListingRow[] rows = caller.GetMoreRowData(rowIndex, WINDOW_SIZE);
            if (rows != null && rows.Length > 0)
            {
                caller.cache.CacheRowData(rowIndex, rows);
            }
            return 0;
        }

        private void WriteBrowseXml(XmlWriter writer, int offset, int count, EntryDepth depth)
        {
            writer.WriteStartElement("LF", "browse", XmlUtil.LfNamespace);
            writer.WriteStartElement("LF", "columns", XmlUtil.LfNamespace);
            foreach (ColumnSpecifier column in columns)
            {
                WriteColumn(writer, column, null);
            }
            writer.WriteEndElement();
            writer.WriteStartElement("LF", "sort", XmlUtil.LfNamespace);
            for (int i = 0; i < setting.SortColumnCount; i++)
            {
                WriteColumn(writer, setting[i].Key, setting[i].Value == SortDirection.Ascending ? "asc" : "desc");
            }
            writer.WriteEndElement();
            writer.WriteElementString("LF", "depth", XmlUtil.LfNamespace, ((int)depth).ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("LF", "followshortcut", XmlUtil.LfNamespace, setting.FollowShortcuts ? "T" : "F");
            writer.WriteElementString("LF", "includeshortcuts", XmlUtil.LfNamespace, setting.IncludeShortcuts ? "T" : "F");
            writer.WriteElementString("LF", "omitoldversions", XmlUtil.LfNamespace, setting.OmitOldVersions ? "T" : "F");
            writer.WriteElementString("LF", "groupbytype", XmlUtil.LfNamespace, setting.GroupByEntryType ? "T" : "F");
            writer.WriteElementString("LF", "entryfilter", XmlUtil.LfNamespace, ((int)setting.EntryFilter).ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("LF", "offset", XmlUtil.LfNamespace, offset.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("LF", "count", XmlUtil.LfNamespace, count.ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();
        }

        /// <summary>
        /// A system column is written as its LF column element, a field column as the field name
        /// in the fields namespace; dir is "asc" or "desc" in the sort list.
        /// </summary>
        private static void WriteColumn(XmlWriter writer, ColumnSpecifier column, string dir)
        {
            if (column.IsSystemColumn)
                writer.WriteStartElement("LF", ColumnSpecifier.ColumnToString(column.ColumnType), XmlUtil.LfNamespace);
            else
                writer.WriteStartElement(XmlUtil.LfFieldPrefix, XmlUtil.ToWebDavName(column.FieldName), XmlUtil.LfFieldNamespace);
            if (dir != null)
                writer.WriteAttributeString("dir", dir);
            writer.WriteEndElement();
        }
    }
}
