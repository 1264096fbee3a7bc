using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Principal;
using System.Xml;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Listing representing the entries in the recycle bin.
    /// </summary>
    public sealed class RecycleBinListing : ListingBase<RecycleBinListingRow> 
    {
        /// <summary>
        /// Holds the caller's filter plus "&amp;doctype=7"; every row and window URI starts from
        /// it, while the base constructor's count URI adds doctype itself.
        /// </summary>
        private string param;
        /// <summary>
        /// Builds a lock-listing URI that caps results with num; with no filter, only the num query
        /// follows the "?".
        /// </summary>
        private static string ConstructPreloadUri(bool plockOnly, string param, int preload)
        {
            string uri = plockOnly ? "/+LF/plocks?" : "/+LF/locks?";
            // An empty or null param is skipped here so the URI does not begin its query with a
            // stray "&".
            if(string.IsNullOrEmpty(param)) return uri + "num=" + preload.ToString(CultureInfo.InvariantCulture);
            return uri + param + "&num=" + preload.ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// The count=0 URI goes to the base listing; param must already be an encoded query
        /// fragment, since it is joined raw.
        /// </summary>
        internal RecycleBinListing(string param, Session session)
            : base("/+LF/recyclebin?" + param + "&doctype=7&count=0", session)
        {
            this.param = param + "&doctype=7";
        }
        /// <summary>
        /// Returns a filled <c>RecycleBinListingRow</c> for the specified row.
        /// </summary>
        /// <param name="rowIndex">
        /// Row to retrieve. This numbering is based 1 so the first row is 1.
        /// </param>
        public RecycleBinListingRow GetRecycleBinRow(int rowIndex)
        {
            // Row numbering is 1-based; the array order must match the one GetRowDataFromXml
            // builds, or the casts below throw.
            var baseData = GetRowBaseData(rowIndex);
            return new RecycleBinListingRow(Session) //Use the base object values to construct the RecycleBinListingRow.
            {
                ParentPath = (string)baseData[0],
                Name = (string)baseData[1],
                EntryId = (int)baseData[2],
                EntryUuid = (Guid)baseData[3],
                EntryType = (EntryType)baseData[4],
                createdTime_ = (DateTime)baseData[5],
                deletedTime_ = (DateTime)baseData[6],
                DeleterSid = (SecurityIdentifier)baseData[7],
                DeleterName = (string)baseData[8],
                EdocMimeType = (string)baseData[9],
                Extension = Uri.UnescapeDataString((string)baseData[10] ?? ""),
                ObjectType = (RecycleBinObjectType)baseData[11],
                PageNumber = (int)baseData[12],
                PageCount = (int)baseData[13],
                FileId = (long) baseData[14],
                FileSize = (long)baseData[15]
            };
        }
      
        /// <summary>
        /// Gets several rows of data, from a specified start point.
        /// </summary>
        /// <param name="rowIndex">
        /// First row to get data for. This numbering is based 1 so the first row is 1.
        /// </param>
        /// <param name="windowSize">
        /// Number of rows to get data for.
        /// </param>
        /// <returns>
        /// An array of filled <c>RecycleBinListingRow</c> objects.
        /// </returns>
        public RecycleBinListingRow[] GetRowsData(int rowIndex, int windowSize)
        {
            // Unlike GetRecycleBinRow, Extension is taken as sent here and is not unescaped.
            var rows = GetRowsBaseData(rowIndex, windowSize);
            var result = new List<RecycleBinListingRow>(rows.Length);
            foreach (var baseData in rows) //Use each set of base data to construct a RecyclBinRow and add it to the return list.
            { 
                result.Add(new RecycleBinListingRow(Session)
                {
                    ParentPath = (string)baseData[0],
                    Name = (string)baseData[1],
                    EntryId = (int)baseData[2],
                    EntryUuid = (Guid)baseData[3],
                    EntryType = (EntryType)baseData[4],
                    createdTime_ = (DateTime)baseData[5],
                    deletedTime_ = (DateTime)baseData[6],
                    DeleterSid = (SecurityIdentifier)baseData[7],
                    DeleterName = (string)baseData[8],
                    EdocMimeType = (string)baseData[9],
                    Extension = (string)baseData[10],
                    ObjectType = (RecycleBinObjectType)baseData[11],
                    PageNumber = (int)baseData[12],
                    PageCount = (int)baseData[13],
                    FileId = (long)baseData[14],
                    FileSize = (long) baseData[15]
                });
            }
            return result.ToArray();
        }

        /// <summary>
        /// Builds an object array that contains only basic data from parsed data from an Xml response.
        /// </summary>
        /// <returns>
        /// Object array consisting of the following objects in the given order:
        /// string ParentPath
        /// string Name
        /// int EntryId
        /// Guid EntryUuid
        /// EntryType EntryType
        /// DateTime createdTime_
        /// DateTime deletedTime_
        /// SecurityIdentifier DeleterSid
        /// string DeleterName
        /// string EdocMimeType
        /// string Extension
        /// RecycleBinObjectType ObjectType
        /// int PageNumber
        /// int PageCount
        /// long FileId
        /// long FileSize
        /// </returns>
        protected override object[][] GetRowDataFromXml(XmlReader reader)
        {
            var resultList = new List<object[]>();
            while (reader.ReadToFollowing("entry"))
            {
                // Slot order is the contract read by both row builders; adding a field means
                // updating all three places.
                var objectarr = new object[16];
                objectarr[0] = ProtocolUtil.ToUserPath(reader.GetAttribute("path")); //ParentPath
                // Throws if entryname is missing, as Replace is called on the attribute value
                // directly.
                objectarr[1] = reader.GetAttribute("entryname").Replace('\\', '/'); //Name
                objectarr[2] = XmlConvert.ToInt32(reader.GetAttribute("tocid")); //EntryId
                objectarr[3] = new Guid(reader.GetAttribute("uuid")); //EntryUuid
                objectarr[4] = (EntryType)XmlConvert.ToInt32(reader.GetAttribute("etype")); //EntryType
                string createdTime = reader.GetAttribute("created"); //createdTime
                // AdjustToUniversal stores created and deleted times in UTC; a missing attribute
                // makes Parse throw.
                objectarr[5] = DateTime.Parse(createdTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                string deletedTime = reader.GetAttribute("deleted"); //deletedTime
                objectarr[6] = DateTime.Parse(deletedTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                objectarr[7] = new SecurityIdentifier(reader.GetAttribute("sid")); //DeleterSid
                objectarr[8] = reader.GetAttribute("username") ?? ""; //DeleterName
                objectarr[9] = reader.GetAttribute("edocmime") ?? ""; //EdocMimeType
                objectarr[10] = reader.GetAttribute("extension") ?? ""; //Extension
                // Optional numeric attributes default to "0" so absent values parse instead of
                // throwing.
                objectarr[11] = XmlConvert.ToInt32(reader.GetAttribute("doctype") ?? "0"); //ObjectType
                objectarr[12] = XmlConvert.ToInt32(reader.GetAttribute("pagenum") ?? "0"); //PageNumber
                objectarr[13] = XmlConvert.ToInt32(reader.GetAttribute("page-count") ?? "0"); //PageCount
                objectarr[14] = XmlConvert.ToInt64(reader.GetAttribute("edocid") ?? "0"); //FileId
                objectarr[15] = XmlConvert.ToInt64(reader.GetAttribute("size") ?? "0"); //FileSize
                resultList.Add(objectarr);
            }
            return resultList.ToArray();
        }
        /// <summary>
        /// Creates the Uri for getting a single row from this listing.
        /// </summary>
        protected override string GenerateRowUri(int rowIndex)
        {
            // rowIndex is 1-based and offset is 0-based, so row 1 asks for offset 0; 500 rows are
            // requested from that point.
            return "/+LF/recyclebin?" + param + "&offset=" +
                (rowIndex - 1).ToString(CultureInfo.InvariantCulture) + "&count=" + "500";
        }
        /// <summary>
		/// Creates the Uri required for getting several rows of data.
		/// </summary>
		protected override string GenerateRowsUri(int rowIndex, int windowSize)
		{
		    // Row 5 with a window of 20 gives offset=4&count=20.
		    return "/+LF/recyclebin?" + param
		           + "&offset=" + (rowIndex - 1).ToString(CultureInfo.InvariantCulture)
		           + "&count=" + windowSize.ToString(CultureInfo.InvariantCulture);
		}

        protected override int GetIDByRow(int rowIndex)
        {
            // Fetches the whole row to read one id, costing one request per call.
            return GetRowData(rowIndex).EntryId;
        }

        protected override RecycleBinListingRow GetRowData(int rowIndex)
        {
            return GetRecycleBinRow(rowIndex);
        }
    }
}
