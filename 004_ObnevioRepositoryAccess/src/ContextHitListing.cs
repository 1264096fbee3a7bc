using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Lists the context hits of one document of a search, or of one context-hit column value of
    /// an LFQL query. Row numbers start at 1.
    /// </summary>
    /// <seealso cref="ContextHit"/>
    public sealed class ContextHitListing : ListingBase<ContextHit>, IDisposable
    {
        /// <summary>
        /// The URI without the window, for example "/+LF/search/contexthits/{id}?docid=12".
        /// </summary>
        private string baseUri;
        private int preload;

        /// <summary>
        /// For a search (isQuery false) id is the entry id of the document; for a query it is the
        /// context-hit id of a result column.
        /// </summary>
        internal ContextHitListing(Guid operationId, bool isQuery, int id, int preload, Session session)
            : this(GetBaseUri(operationId, isQuery, id), preload, session)
        {
        }

        /// <summary>
        /// rowIndex is the query result row the context-hit id belongs to ("row.id" values).
        /// </summary>
        internal ContextHitListing(Guid operationId, bool isQuery, int id, int rowIndex, int preload, Session session)
            : this(GetBaseUri(operationId, isQuery, id) + "&row=" + rowIndex.ToString(CultureInfo.InvariantCulture), preload, session)
        {
        }

        private ContextHitListing(string baseUri, int preload, Session session)
            : base(GetWindowUri(baseUri, 1, preload), session)
        {
            this.baseUri = baseUri;
            this.preload = preload;
        }

        /// <summary>
        /// Gets the context hit at the specified row.
        /// </summary>
        /// <param name="rowIndex">The row, starting at 1.</param>
        /// <exception cref="ArgumentOutOfRangeException">rowIndex is less than 1 or greater than
        /// the number of rows in this listing.</exception>
        public ContextHit GetRow(int rowIndex)
        {
            return ToContextHit(GetRowBaseData(rowIndex));
        }

        /// <summary>
        /// Gets windowSize context hits starting at the specified row.
        /// </summary>
        /// <param name="rowIndex">The first row, starting at 1.</param>
        /// <param name="windowSize">The number of rows wanted.</param>
        public ContextHit[] GetRows(int rowIndex, int windowSize)
        {
            object[][] data = GetRowsBaseData(rowIndex, windowSize);
            ContextHit[] result = new ContextHit[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                result[i] = ToContextHit(data[i]);
            }
            return result;
        }

        /// <summary>
        /// Releases the cached hits.
        /// </summary>
        public void Dispose()
        {
            ClearCache();
        }

        protected override ContextHit GetRowData(int rowIndex)
        {
            return GetRow(rowIndex);
        }

        protected override string GenerateRowUri(int rowIndex)
        {
            return GenerateRowsUri(rowIndex, preload);
        }

        protected override string GenerateRowsUri(int rowIndex, int windowSize)
        {
            return GetWindowUri(baseUri, rowIndex, windowSize);
        }

        /// <summary>
        /// Each "contexthit" element becomes an array in the order ToContextHit reads it.
        /// </summary>
        protected override object[][] GetRowDataFromXml(XmlReader reader)
        {
            List<object[]> result = new List<object[]>();
            while (reader.ReadToFollowing("contexthit", XmlUtil.LfNamespace))
            {
                object[] row = new object[13];
                if (!reader.IsEmptyElement)
                {
                    while (reader.Read() && !(reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "contexthit"))
                    {
                        if (reader.NodeType != XmlNodeType.Element)
                            continue;
                        int slot = Array.IndexOf(ElementNames, reader.LocalName);
                        if (slot >= 0)
                            row[slot] = reader.ReadString();
                    }
                }
                result.Add(row);
            }
            return result.ToArray();
        }

        /// <summary>
        /// The child elements of a contexthit, in slot order.
        /// </summary>
        private static readonly string[] ElementNames = new string[] {
            "hittype", "annid", "pagenum", "pageoffset", "context", "hl1offset", "hl1length",
            "hl2offset", "hl2length", "hitwidth", "edochitcount", "fieldhitcount", "fieldname" };

        private static ContextHit ToContextHit(object[] row)
        {
            return new ContextHit
            {
                HitType = (HitType)ToInt32(row[0]),
                AnnotationId = ToInt32(row[1]),
                PageNumber = ToInt32(row[2]),
                PageOffset = ToInt32(row[3]),
                Context = (string)row[4] ?? "",
                Highlight1Offset = ToInt32(row[5]),
                Highlight1Length = ToInt32(row[6]),
                Highlight2Offset = ToInt32(row[7]),
                Highlight2Length = ToInt32(row[8]),
                HitWidth = ToInt32(row[9]),
                EdocHitCount = ToInt32(row[10]),
                FieldHitCount = ToInt32(row[11]),
                FieldName = (string)row[12] ?? ""
            };
        }

        private static int ToInt32(object value)
        {
            // Elements left out of a hit count as 0.
            return String.IsNullOrEmpty((string)value) ? 0 : XmlConvert.ToInt32((string)value);
        }

        private static string GetBaseUri(Guid operationId, bool isQuery, int id)
        {
            return isQuery
                ? "/+LF/query/contexthits/" + operationId.ToString() + "?cnodeid=" + id.ToString(CultureInfo.InvariantCulture)
                : "/+LF/search/contexthits/" + operationId.ToString() + "?docid=" + id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Row 1 is offset 0, so rowIndex 5 with windowSize 20 gives "&amp;start=4&amp;count=20".
        /// </summary>
        private static string GetWindowUri(string baseUri, int rowIndex, int windowSize)
        {
            return baseUri + "&start=" + (rowIndex - 1).ToString(CultureInfo.InvariantCulture)
                + "&count=" + windowSize.ToString(CultureInfo.InvariantCulture);
        }
    }
}
