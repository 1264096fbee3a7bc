/*
 * Lists the child entries of one folder, one level deep, by fetching windows of rows from the
 * folder's entry URI through the base listing machinery. The constructor records the folder and
 * its id, then loads the first rows at once. Later windows come through GetMoreRowData. The parent
 * id column is answered from the folder object rather than from row data.
 */
namespace Obnevio.RepositoryAccess
{
    public sealed class FolderListing : EntryListingBase
    {
        private FolderInfo parent;

        public FolderInfo Folder
        {
            get { return parent; }
        }

        internal FolderListing(FolderInfo parent, EntryListingSettings setting)
            : this(parent, setting, 1)
        {
        }

        internal FolderListing(FolderInfo parent, EntryListingSettings setting, int preloadRows)
            : base(setting, parent.Session)
        {
            this.parent = parent;
            this.setting = setting;
            entryId = parent.Id;
            listingType = EntryListingType.Folder;
            // GetListing runs last, after entryId and listingType are set, because the row fetch
            // overrides below read entryId.
            GetListing(preloadRows);
        }

        internal override object GetStandardDatum(EntryListingRow rowArray, SystemColumn columnType)
        {
            if (columnType == SystemColumn.ParentId)
            {
                return parent.Id;
            }
            return base.GetStandardDatum(rowArray, columnType);
        }

        internal override string GetStandardDatumAsString(EntryListingRow rowArray, SystemColumn columnType)
        {
            if (columnType == SystemColumn.ParentId)
            {
                return this.Session.GetSessionLocale().Format(parent.Id, LocaleFormat.GeneralNumber);
            }
            return base.GetStandardDatumAsString(rowArray, columnType);
        }

        internal override EntryListingRow[] GetMoreRowData(int rowIndex, int winSize)
        {
            // rowIndex is shifted down by one to match the zero-based start that GetInitialRowData
            // passes. For example, rowIndex 51 requests rows from offset 50.
            return GetRowsetData(Entry.GetUri(entryId), rowIndex - 1, winSize, EntryDepth.One);
        }

        internal override EntryListingRow[] GetInitialRowData(int preload)
        {
            // System columns are prepared once, before the first fetch; later windows skip this
            // step.
            PrepareForSystemColumns();
            return GetRowsetData(Entry.GetUri(entryId), 0, preload, EntryDepth.One);
        }
    }
}
