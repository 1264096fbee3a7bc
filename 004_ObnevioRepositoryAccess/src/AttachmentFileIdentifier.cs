/*
 * Parses a space-separated list of store identifiers, each five comma-separated decimal numbers,
 * into structs holding entry, version, one-based page, item and store numbers. ParseIds splits the
 * list and passes each token to the constructor, which throws MalformedDataException when a token
 * lacks the pattern.
 */
using System;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Obnevio.RepositoryAccess
{
    //Identifies an attachment page with a store identifier of the form
    //{entryid},{version},{page},{itemid},{storeid}
    public struct AttachmentFileIdentifier
    {
        /// <summary>
        /// The pattern is unanchored, so the five numbers may sit inside a longer token and any
        /// surrounding text is ignored.
        /// </summary>
        private static readonly Regex reAttachId = new Regex(@"(\d+),(\d+),(\d+),(\d+),(\d+)");

        internal AttachmentFileIdentifier(string strStoreID)
        {
            Match m = reAttachId.Match(strStoreID);
            if (!m.Success)
            {
                throw new MalformedDataException("invalid attachment file identifier");
            }

            //the page number that's part of the store identifier is zero based,
            // which isn't communicated to the user
            EntryId = int.Parse(m.Groups[1].ToString(), CultureInfo.InvariantCulture);
            Version = int.Parse(m.Groups[2].ToString(), CultureInfo.InvariantCulture);
            // For example, "5,2,0,9,1" gives PageNumber 1.
            PageNumber = int.Parse(m.Groups[3].ToString(), CultureInfo.InvariantCulture) + 1;
            ItemId = int.Parse(m.Groups[4].ToString(), CultureInfo.InvariantCulture);
            StoreId = int.Parse(m.Groups[5].ToString(), CultureInfo.InvariantCulture);

        }

        internal static AttachmentFileIdentifier[] ParseIds(string strStoreIds)
        {
            if (!string.IsNullOrEmpty(strStoreIds))
            {
                // Repeated spaces yield no empty tokens, and one bad token makes the whole call
                // throw.
                string[] arrIds = strStoreIds.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                AttachmentFileIdentifier[] ids = new AttachmentFileIdentifier[arrIds.Length];
                for (int i = 0; i < arrIds.Length; i++)
                {
                    ids[i] = new AttachmentFileIdentifier(arrIds[i]);
                }
                return ids;
            }
            // Null or empty input gives an empty array, not null.
            return new AttachmentFileIdentifier[0];
        }

        public int EntryId;
        public int Version;
        public int PageNumber;
        public int ItemId;
        public int StoreId;
    }
}
