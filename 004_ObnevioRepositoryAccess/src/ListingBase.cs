using System;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Base of the listings whose rows come as XML (recycle bin, locks, context hits). Each row is
    /// parsed into an object array by the subclass and cached by its 1-based row number.
    /// </summary>
    /// <remarks>
    /// Every reply is a GET whose document element carries the listing size in its "total"
    /// attribute; the rows inside it are read by <see cref="GetRowDataFromXml"/>.
    /// </remarks>
    /// <typeparam name="T">The row type the subclass builds from the object arrays.</typeparam>
    public abstract class ListingBase<T>
    {
        private Dictionary<int, object[]> rows = new Dictionary<int, object[]>();

        /// <summary>
        /// Requests uri at once; the rows it returns become rows 1, 2 and so on.
        /// </summary>
        internal ListingBase(string uri, Session session)
        {
            this.Session = session;
            CacheRows(1, SendRequest(uri));
        }

        /// <summary>
        /// Gets the session this listing reads through.
        /// </summary>
        public Session Session { get; private set; }

        /// <summary>
        /// Gets the number of rows in the listing.
        /// </summary>
        public int RowCount { get; private set; }

        /// <summary>
        /// Reads the rows from a reply, each as an object array.
        /// </summary>
        protected abstract object[][] GetRowDataFromXml(XmlReader reader);

        /// <summary>
        /// Gives the URI that fetches the row at rowIndex (and possibly the rows after it).
        /// </summary>
        protected abstract string GenerateRowUri(int rowIndex);

        /// <summary>
        /// Gives the URI that fetches windowSize rows from rowIndex.
        /// </summary>
        protected abstract string GenerateRowsUri(int rowIndex, int windowSize);

        /// <summary>
        /// Gets the row at rowIndex as the subclass's row type.
        /// </summary>
        protected abstract T GetRowData(int rowIndex);

        /// <summary>
        /// Gets the id of the entry at rowIndex; listings whose rows name an entry override it.
        /// </summary>
        protected virtual int GetIDByRow(int rowIndex)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets the object array of one row, fetching it when it is not cached.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">rowIndex is less than 1 or greater than
        /// the number of rows.</exception>
        protected object[] GetRowBaseData(int rowIndex)
        {
            if (rowIndex < 1 || rowIndex > RowCount)
                throw new ArgumentOutOfRangeException("rowIndex");

            object[] row;
            if (!rows.TryGetValue(rowIndex, out row))
            {
                CacheRows(rowIndex, SendRequest(GenerateRowUri(rowIndex)));
                if (!rows.TryGetValue(rowIndex, out row))
                    throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
            }
            return row;
        }

        /// <summary>
        /// Gets the object arrays of windowSize rows from rowIndex; fewer when the listing ends
        /// first.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">rowIndex is less than 1 or greater than
        /// the number of rows, or windowSize is less than 1.</exception>
        protected object[][] GetRowsBaseData(int rowIndex, int windowSize)
        {
            if (rowIndex < 1 || rowIndex > RowCount)
                throw new ArgumentOutOfRangeException("rowIndex");
            if (windowSize < 1)
                throw new ArgumentOutOfRangeException("windowSize");

            int count = Math.Min(windowSize, RowCount - rowIndex + 1);
            for (int i = rowIndex; i < rowIndex + count; i++)
            {
                if (!rows.ContainsKey(i))
                {
                    CacheRows(rowIndex, SendRequest(GenerateRowsUri(rowIndex, count)));
                    break;
                }
            }

            object[][] result = new object[count][];
            for (int i = 0; i < count; i++)
            {
                if (!rows.TryGetValue(rowIndex + i, out result[i]))
                    throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
            }
            return result;
        }

        /// <summary>
        /// Drops every cached row; later reads fetch them again.
        /// </summary>
        protected void ClearCache()
        {
            rows.Clear();
        }

        private void CacheRows(int rowIndex, object[][] data)
        {
            for (int i = 0; i < data.Length; i++)
            {
                rows[rowIndex + i] = data[i];
            }
        }

        private object[][] SendRequest(string uri)
        {
            using (HttpRequest request = Session.CreateRequest(new HttpUrl(uri)))
            {
                using (HttpResponse response = Session.SendRequest(request))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw ProtocolUtil.DecodeError(response);

                    using (XmlReader reader = XmlUtil.GetStdReader(response.GetResponseStream()))
                    {
                        // The size is read from the document element before the rows below it.
                        reader.MoveToContent();
                        RowCount = XmlConvert.ToInt32(reader.GetAttribute("total") ?? "0");
                        return GetRowDataFromXml(reader);
                    }
                }
            }
        }
    }
}
