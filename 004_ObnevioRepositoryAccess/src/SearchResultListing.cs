using System;
using System.Collections.Generic;

using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
	/// Stores the results of a successful search request. The results are in the form of a
    /// row set.
    /// </summary>
    public class SearchResultListing : EntryListingBase
    {
        private Search search;

        private List<KeyValuePair<string, string>> headers;

		/// <summary>
		/// Gets the Search object on which to obtain the search result listing from.
		/// </summary>
        public Search Search
        {
            get
            {
                return search;
            }
        }

        /// <summary>
        /// Only for internal use.  Creates a new instance of the <see cref="SearchResultListing"/> class when a Search is performed.
        /// </summary>
        /// <param name="search">The <see cref="Search"/> instance on which the search request is called.</param>
        /// <param name="searchSettings">The search settings to be used in the search.</param>
        internal SearchResultListing(Search search, SearchListingSettings searchSettings)
            : this(search, searchSettings, 1)
        {
        }

        /// <summary>
        /// Sends X-LF-Refresh with every rowset request, "T" or "F" from the settings. The first
        /// rows are loaded in the constructor.
        /// </summary>
        internal SearchResultListing(Search search, SearchListingSettings searchSettings, int preloadRows)
            : base(searchSettings, search.Session)
        {
            this.search = search;
            headers = new List<KeyValuePair<string, string>>();
            KeyValuePair<string, string> refreshHeader = new KeyValuePair<string,string>("X-LF-Refresh", searchSettings.Refresh ? "T" : "F");
            headers.Add(refreshHeader);
            listingType = EntryListingType.SearchResults;

            GetListing(preloadRows);
        }

        internal override EntryListingRow[] GetInitialRowData(int preload)
        {
            PrepareForSystemColumns();
            return GetRowsetData(GetUriString(), headers, 0, preload, EntryDepth.One);
        }

        internal override EntryListingRow[] GetMoreRowData(int rowIndex, int windowSize)
        {
            if (rowIndex < 1) 
                throw new ArgumentOutOfRangeException("rowIndex");
            // Row indexes here start at 1, while the server offset starts at 0, so row 1 maps to
            // offset 0.
            return GetRowsetData(GetUriString(), headers, rowIndex - 1, windowSize, EntryDepth.One);
        }
        
        /// <summary>
        /// Get a context hit listing with hits from the previous listing of results.
        /// </summary>
        /// <param name="rowNumber">The row number.</param>
        /// <returns></returns>
        /// <remarks>
		/// <para>
		/// The row number identifies an element in the SearchResultListing object. The row numbers
		/// begin at 1.
		/// </para>
        /// </remarks>
        public ContextHitListing GetContextHitListing(int rowNumber)
        {
            return GetContextHitListing(rowNumber, Search.HITS_TO_PRELOAD);
        }

		/// <summary>
		/// Gets a context hit listing with hits from the previous listing of results.
		/// </summary>
		/// <param name="rowNumber">The row number.</param>
		/// <param name="rowsToPreload">The rows to preload.</param>
		/// <returns></returns>
		/// <remarks>
		/// <para>
		/// The row number identifies an element in the SearchResultListing object. The row numbers
		/// begin at 1.
		/// </para>
		/// </remarks>
        public ContextHitListing GetContextHitListing(int rowNumber, int rowsToPreload)
        {
            if (rowNumber < 1)
                throw new ArgumentOutOfRangeException("rowNumber");

            if (rowsToPreload < 1)
                throw new ArgumentOutOfRangeException("rowsToPreload");

			// there needs to be a search running..
			if (search == null || search.Id == Guid.Empty)
				throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);

            // Uses search.Id to identify the search, but the result URI uses SearchUuid.
            return new ContextHitListing(search.Id, false, GetIdOfRow(rowNumber), rowsToPreload, this.Session);
        }

        private HttpUrl GetUriString()
        {
            // Throws when no search is running (Id is Guid.Empty).
            if (search.Id != Guid.Empty)
                return new HttpUrl("/+LF/search/result/" + search.SearchUuid);
            else
                throw new InvalidOperationException(Properties.Resources.EIC_OPERATION_NOT_RUNNING);
        }
    }
}
