/*
 * Lists one repository entry, chosen by id or by path, at depth zero. Each constructor checks its
 * arguments, records the target and loads one row at once through the base listing.
 */
namespace Obnevio.RepositoryAccess {
    using System;

    public class SingleEntryListing : EntryListingBase {
        /// <summary>
        /// Entry path
        /// </summary>
        public string Path {
            get {
                // Returns realPath when it is non-null, otherwise the path given to the
                // constructor; the id constructor never sets that path.
                return realPath ?? entryPath;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="entryId">The entry Id</param>
        /// <param name="setting">Entry Listing Settings</param>
        /// <param name="session">Session object</param>
        public SingleEntryListing(int entryId, EntryListingSettings setting, Session session) : base(setting, session) {
            // Because ids below 1 are rejected, the entryId > 0 test in GetInitialRowData picks
            // the id URI for this constructor.
            if (entryId < 1) {
                throw new ArgumentOutOfRangeException("entryId");
            }
            if (setting == null) {
                throw new ArgumentNullException("setting");
            }
            if (session == null) {
                throw new ArgumentNullException("session");
            }
            depth = EntryDepth.Zero;
            this.entryId = entryId;
            listingType = EntryListingType.SingleEntry;
            GetListing(1);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="path">Entry path</param>
        /// <param name="setting">Entry Listing Settings</param>
        /// <param name="session">Session object</param>
        public SingleEntryListing(string path, EntryListingSettings setting, Session session) : base(setting, session) {
            if (String.IsNullOrEmpty(path)) {
                throw new ArgumentException("Entry path cannot be null or empty.", "path");
            }
            if (setting == null) {
                throw new ArgumentNullException("setting");
            }
            if (session == null) {
                throw new ArgumentNullException("session");
            }
            depth = EntryDepth.Zero;
            entryPath = path;
            listingType = EntryListingType.SingleEntry;
            // Only the path constructor limits the cache to one row.
            CacheLimit = 1;
            GetListing(1);
        }

        internal override EntryListingRow[] GetInitialRowData(int preload) {
            this.PrepareForSystemColumns();
            // The id URI is used when entryId is above 0, otherwise the path URI; the request
            // starts at row 0 and asks for preload rows at EntryDepth.Zero.
            return this.GetRowsetData(this.entryId > 0 ? Entry.GetUri(this.entryId) : Entry.GetUri(this.entryPath), 0, preload, EntryDepth.Zero);
        }

        internal override EntryListingRow[] GetMoreRowData(int rowIndex, int winSize) {
            // A single-entry listing has no rows after the initial load, so this returns null for
            // any window.
            return null;
        }
    }
}
