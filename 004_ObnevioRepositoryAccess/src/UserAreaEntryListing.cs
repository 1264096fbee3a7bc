/*
 * Lists the entries of one user area by requesting "/+LF/uarea" with that area's id, one level
 * deep. The base class drives paging through GetInitialRowData and GetMoreRowData.
 */
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess{
	public class UserAreaEntryListing : EntryListingBase {
		public UserAreaInfo UserArea { get; private set; }

		internal override EntryListingRow[] GetMoreRowData(int rowIndex, int winSize) {
			// Subtracts one from rowIndex, so a rowIndex of 1 asks for rows from offset 0, the
			// same start as the initial load.
			return GetRowsetData(this.GetUriString(), rowIndex - 1, winSize, EntryDepth.One);
		}

		internal override EntryListingRow[] GetInitialRowData(int preload) {
			// PrepareForSystemColumns runs only before the first fetch.
			PrepareForSystemColumns();
			return GetRowsetData(this.GetUriString(), 0, preload, EntryDepth.One);
		}

		/// <summary>
		/// Preloads one row by default.
		/// </summary>
		internal UserAreaEntryListing(UserAreaInfo userArea, EntryListingSettings settings, Session session)
			: this(userArea, settings, 1, session) {

		}

		internal UserAreaEntryListing(UserAreaInfo userArea, EntryListingSettings settings, int preloadRows, Session session)
			: base(settings, session) {

			this.UserArea = userArea;
			this.listingType = EntryListingType.UserArea;
			// GetListing fetches rows right away, so UserArea must be set first because
			// GetUriString reads its Id.
			GetListing(preloadRows);

		}

		private HttpUrl GetUriString() {
			HttpUrl u = new HttpUrl("/+LF/uarea");
			u.InsertQuery("id", this.UserArea.Id);
			return u;
		}

	}
}
