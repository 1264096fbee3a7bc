using System;

namespace Obnevio.RepositoryAccess
{
	/// <summary>
	/// The type of listing (search results).
	/// </summary>
    [Serializable]
    public sealed class SearchListingSettings : EntryListingBaseSettings
    {
		/// <summary>
		/// Gets or sets whether to refresh the search results with database.
		/// </summary>
		/// <value>
		/// True if the search results will be refreshed with the database, otherwise False.
		/// </value>
        public bool Refresh 
		{
			// False by default, which sends X-LF-Refresh: F.
			get;
			set;
		}
    }
}
