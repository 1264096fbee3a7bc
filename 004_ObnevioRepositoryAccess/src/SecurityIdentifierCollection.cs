/*
 * Read-only collections of security identifiers. The base class adds range-checked copying into
 * arrays, and the recycle-bin variant keeps a session so that each trustee's recycle bin can be
 * fetched by position.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;


namespace Obnevio.RepositoryAccess
{
    public class SecurityIdentifierCollection : ReadOnlyCollection<SecurityIdentifier>
    {
        internal SecurityIdentifierCollection(IList<SecurityIdentifier> sids) : base(sids) { }

        /// <summary>
        /// Copies the whole collection to the start of array.
        /// </summary>
        public void CopyTo(SecurityIdentifier[] array)
        {
            CopyTo(array, 0);
        }

        public void CopyTo(int index, SecurityIdentifier[] array, int arrayIndex, int count)
        {
            if (count < 0)
                throw new ArgumentOutOfRangeException("count");
            if (array == null)
                throw new ArgumentNullException("array");
            // The source range must fit: with Count 5, index 2 and count 3 pass (2+3=5), while
            // count 4 throws.
            if (index < 0 || index + count > this.Count)
                throw new ArgumentOutOfRangeException("index");
            if (arrayIndex < 0 || arrayIndex + count > array.Length)
                throw new ArgumentOutOfRangeException("arrayIndex");

            for (int i = 0, j = index, k = arrayIndex; i < count; ++i)
                array[k++] = this.Items[j++];
        }
    }

    public sealed class RecycleBinTrusteeCollection : SecurityIdentifierCollection
    {
        private Session mySession;
        internal RecycleBinTrusteeCollection(IList<SecurityIdentifier> sids, Session session) : base(sids) { mySession = session;}

        public RecycleBinListing GetRecycleBin(int index)
        {
            // Fetches the listing for the trustee at index, sorted by id ascending, through the
            // session given to the constructor.
            return RecycleBin.GetListing(RecycleBinColumn.Id, SortDirection.Ascending, this[index], mySession);
        }
    }
}
