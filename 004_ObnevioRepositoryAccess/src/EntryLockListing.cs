using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Principal;
using System.Xml;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Holds a list of permanent locks and temporary locks the current user
    /// has on entries in a repository.
    /// </summary>
    /// <seealso cref="PersistentLock"/>
    public sealed class EntryLockListing : ListingBase<EntryLockListingRow>
    {
        /// <summary>
        /// Builds the URI for the first request, which preloads rows: "num" gives the row count.
        /// For example, plockOnly true, param "sort=x" and preload 5 give
        /// "/+LF/plocks?sort=x&amp;num=5".
        /// </summary>
        private static string ConstructPreloadUri(bool plockOnly, string param, int preload)
        {
            string path = plockOnly ? "/+LF/plocks?" : "/+LF/locks?";
            // With no filter or sort parameter the query starts at "num" directly, so there is no
            // leading "&" after the "?".
            if (string.IsNullOrEmpty(param))
            {
                return path + "num=" + preload.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                return path + param + "&num=" + preload.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The query string from the settings. GenerateRowsUri reuses it so every paged request
        /// keeps the same filter and sort as the preload request.
        /// </summary>
        private string param;
        /// <summary>
        /// Selects between the plocks and locks endpoints. It also decides whether
        /// GetPersistentLockFromRow returns a lock.
        /// </summary>
        private bool plockOnly = true;

        internal EntryLockListing(string param, int preload, bool plockOnly, Session session)
            : base(ConstructPreloadUri(plockOnly, param, preload), session)
        {
            this.param = param;
            this.plockOnly = plockOnly;
        }

        /// <summary>
        /// The settings that this listing uses for sorting and filtering.
        /// </summary>
        public EntryLockListingSettings Settings
        {
            get;
            private set;
        }

        /// <summary>
        /// Constructs a <see cref="PersistentLock"/> object from the properties stored
        /// at the specified row.
        /// </summary>
        /// <param name="rowIndex">The index of the row to construct a <see cref="PersistentLock"/>
        /// from.</param>
        /// <returns>A <see cref="PersistentLock"/> containing the properties stored at the specified row
        /// of this listing.
        /// </returns>
        public PersistentLock GetPersistentLockFromRow(int rowIndex)
        {
            // A PersistentLock is built only for listings limited to persistent locks. Otherwise
            // the method returns null rather than throwing.
            if (plockOnly)
            {
                return new PersistentLock(GetRow(rowIndex), Session);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the row of this listing at the specified index.
        /// </summary>
        /// <param name="rowIndex">The index of the row to retrieve.</param>
        /// <returns>An <see cref="EntryLockListingRow"/> containing the properties stored at the specified row.</returns>
        /// <exception cref="System.ArgumentOutOfRangeException">rowIndex less than 1 or greater than the number of rows in this listing</exception>
        public EntryLockListingRow GetRow(int rowIndex)
        {
            // The array slots follow the order GetRowDataFromXml fills them in. A change to either
            // side must be made to both, or these casts fail.
            object[] row = GetRowBaseData(rowIndex);
            return new EntryLockListingRow(Session)
            {
                LockToken = (string)row[0],
                Sid = (SecurityIdentifier)row[1],
                ParentPath = (string)row[2],
                EntryName = (string)row[3],
                EntryId = (int)row[4],
                MimeType = (string)row[5],
                Extension = (string)row[6],
                Comment = (string)row[7],
                creationTime_ = (DateTime)row[8],
                EntryUuid = (Guid)row[9],
                LockLifeTime = (int)row[10],
            };
        }

        /// <summary>
        /// Returns a sequential series of rows in the listing, ranging from the first specified
        /// index to the first specified index plus the window size.
        /// </summary>
        /// <param name="rowIndex">The index of the first wanted row.</param>
        /// <param name="windowSize">The number of rows to return.</param>
        /// <returns>An <see cref="EntryLockListingRow"/> array containing the rows between <c>rowIndex</c> and <c>rowIndex +
        /// windowSize</c>.</returns>
        /// <exception cref="System.ArgumentOutOfRangeException">rowIndex less than 1 or greater than the number
        /// of rows in this listing</exception>
        public EntryLockListingRow[] GetRows(int rowIndex, int windowSize)
        {
            // The result may be shorter than windowSize when the listing has fewer rows left.
            object[][] rows = GetRowsBaseData(rowIndex, windowSize);
            List<EntryLockListingRow> result = new List<EntryLockListingRow>(rows.Length);
            foreach (var row in rows)
            {
                result.Add(new EntryLockListingRow(Session)
                {
                    LockToken = (string)row[0],
                    Sid = (SecurityIdentifier)row[1],
                    ParentPath = (string)row[2],
                    EntryName = (string)row[3],
                    EntryId = (int)row[4],
                    MimeType = (string)row[5],
                    Extension = (string)row[6],
                    Comment = (string)row[7],
                    creationTime_ = (DateTime)row[8],
                    EntryUuid = (Guid)row[9],
                    LockLifeTime = (int)row[10],
                });
            }
            return result.ToArray();
        }

        #region creation interface

        /// <summary>
        /// Requests and prepares an <c>EntryLockListing</c> from the repository referenced
        /// by the provided <see cref="Session"/> object with default settings.
        /// </summary>
        /// <param name="session">
        /// The <see cref="Session"/> that will be used to connect and authenticate
        /// against the repository.
        /// </param>
        /// <returns>
        /// A new <c>EntryLockListing</c> object, which contains immediately
        /// accessible data about entry locks and temporary locks for the current user.
        /// </returns>
        /// <remarks>
        /// <para>
        /// The default settings are applied to filter this listing to include only
        /// the logged-in user's plocks in a single session, and to sort by
        /// <see cref="PersistentLockColumn.EntryId"/> in ascending order, to preload zero rows
        /// upon retrieval.
        /// </para>
        /// </remarks>
        public static EntryLockListing GetListing(Session session)
        {
            // Preload 0 means the initial request asks for no rows. Rows are then fetched on
            // demand through GetRowsUri.
            return GetListing(0, PersistentLockColumn.EntryId, SortDirection.Ascending, session);
        }

        /// <summary>
        /// Requests and prepares an <c>EntryLockListing</c> from the repository referenced
        /// by the provided <see cref="Session"/> object with default settings,
        /// filtered for an account by SID.
        /// </summary>
        /// <param name="ident">
        /// The SID (string or otherwise) of the user with the locks this <c>GetListing</c> is
        /// returning. The default value is the SID of the current session.
        /// </param>
        /// <param name="session">
        /// The <see cref="Session"/> that will be used to connect and authenticate
        /// against the repository.
        /// </param>
        /// <returns>
        /// An <c>EntryLockListing</c> containing entry locks and temporary locks for
        /// the current user.
        /// </returns>
        /// <remarks>
        /// <para>
        /// The default settings are applied to filter this listing to include only
        /// the logged-in user's plocks in a single session, and to sort by
        /// <see cref="PersistentLockColumn.EntryId"/> in ascending order, to preload zero rows
        /// upon retrieval.
        /// </para>
        /// </remarks>
        public static EntryLockListing GetListing(IdentityReference ident, Session session)
        {
            return GetListing(ident, 0, PersistentLockColumn.EntryId, SortDirection.Ascending,
                session);
        }

        /// <summary>
        /// Requests and prepares an <c>EntryLockListing</c> from the repository referenced
        /// by the provided <see cref="Session"/> object with default settings,
        /// with a specified sort column, sort order, and preload number.
        /// </summary>
        /// <param name="preload">
        /// The number of entries that should be preloaded in the returned <c>EntryLockListing</c>.
        /// </param>
        /// <param name="sortColumn">
        /// The column by which to sort the returned <c>EntryLockListing</c>,
        /// see <see cref="PersistentLockColumn"/>.
        /// </param>
        /// <param name="sortDir">
        /// The direction by which to sort the returned <c>EntryLockListing</c>,
        /// see <see cref="RepositoryAccess.SortDirection"/>.
        /// </param>
        /// <param name="session">
        /// The <see cref="Session"/> that will be used to connect and authenticate
        /// against the repository.
        /// </param>
        /// <returns>
        /// A new <c>EntryLockListing</c> object, which contains immediately
        /// accessible data from entry locks and temporary locks for the current user.
        /// </returns>
        /// <remarks>
        /// <para>
        /// The default settings are applied to filter this listing to include only
        /// the logged-in user's plocks in a single session.
        /// </para>
        /// <para>
        /// Using the <paramref name="preload"/> value specified, the rows represented
        /// by the returned listing are automatically loaded into the returned object.
        /// These can be quickly accessed using the <c>GetRow</c> and <c>GetRows</c>
        /// method.
        /// </para>
        /// </remarks>
        public static EntryLockListing GetListing(int preload, PersistentLockColumn sortColumn,
            SortDirection sortDir, Session session)
        {
            return GetListing(null, preload, sortColumn, sortDir, session);
        }

        /// <summary>
        /// Requests and prepares an <c>EntryLockListing</c> from the repository referenced
        /// by the provided <see cref="Session"/> object with a specified SID,
        /// sort column, sort order, and preload number.
        /// </summary>
        /// <param name="ident">
        /// The SID (string or otherwise) of the user with the locks this <c>GetListing</c> is
        /// returning. The value can be null, indicating the default is used.
        /// </param>
        /// <param name="preload">
        /// The number of entries that should be preloaded in the returned <c>EntryLockListing</c>.
        /// </param>
        /// <param name="sortColumn">
        /// The column by which to sort the returned <c>EntryLockListing</c>,
        /// see <see cref="PersistentLockColumn"/>.
        /// </param>
        /// <param name="sortDir">
        /// The direction by which to sort the returned <c>EntryLockListing</c>,
        /// see <see cref="RepositoryAccess.SortDirection"/>.
        /// </param>
        /// <param name="session">
        /// The <see cref="Session"/> that will be used to connect and authenticate
        /// against the repository.
        /// </param>
        /// <returns>
        /// A new <c>EntryLockListing</c> object, which contains immediately
        /// accessible data from entry locks and temporary locks for the user
        /// represented by the provided <paramref name="ident"/>.
        /// </returns>
        /// <remarks>
        /// <para>
        /// Using the <paramref name="preload"/> value specified, the rows represented
        /// by the returned listing are automatically loaded into the returned object.
        /// These can be quickly accessed using the <c>GetRow</c> and <c>GetRows</c>
        /// members of the returned listing.
        /// </para>
        /// </remarks>
        public static EntryLockListing GetListing(IdentityReference ident,
            int preload, PersistentLockColumn sortColumn, SortDirection sortDir, Session session)
        {
            // SessionId 0 and PersistentLocksOnly true make up the default filter. A null ident
            // leaves the user to the settings' default.
            return GetListing(preload, new EntryLockListingSettings()
            {
                IdentityReference = ident,
                SessionId = 0,
                PersistentLocksOnly = true,
                SortColumn = sortColumn,
                SortDirection = sortDir
            }, session);
        }

        /// <summary>
        /// Requests and prepares an <c>EntryLockListing</c> from the repository referenced
        /// by the provided <see cref="Session"/> object with specified
        /// settings and preload number.
        /// </summary>
        /// <param name="preload">
        /// The number of entries that should be preloaded in the returned <c>EntryLockListing</c>.
        /// </param>
        /// <param name="settings">
        /// An <see cref="EntryLockListingSettings"/> object with a specified user, sort column,
        /// sort order, and whether to only list <c>PersistentLock</c> objects.
        /// </param>
        /// <param name="session">
        /// The <see cref="Session"/> that will be used to connect and authenticate
        /// against the repository.
        /// </param>
        /// <returns>
        /// A new <c>EntryLockListing</c> object, which contains immediately
        /// accessible data from entry locks and temporary locks for the user
        /// defined by <paramref name="settings"/>.
        /// </returns>
        /// <remarks>
        /// <para>
        /// Using the <paramref name="preload"/> value specified, the rows represented
        /// by the returned listing are automatically loaded into the returned object.
        /// These can be quickly accessed using the <c>GetRow</c> and <c>GetRows</c>
        /// methods.
        /// </para>
        /// </remarks>
        public static EntryLockListing GetListing(int preload, EntryLockListingSettings settings, Session session)
        {
            // Preload must not be negative. It goes straight into the "num" query value.
            if (preload < 0) { throw new ArgumentException("Rows to preload must be nonnegative."); }
            if (settings == null) { throw new ArgumentNullException("settings"); }
            if (session == null) { throw new ArgumentNullException("session"); }
            // Settings are assigned after the base constructor has already sent the preload
            // request. The URI therefore comes from settings.ToParam(), not from this property.
            return new EntryLockListing(settings.ToParam(), preload,
                settings.PersistentLocksOnly, session)
            {
                Settings = settings
            };
        }

        #endregion

        #region --- LibCommon overriden methods ---

        /// <summary>
        /// A single-row request fetches a window of 500 rows starting at that row, so nearby rows
        /// come back in the same response.
        /// </summary>
        protected override string GenerateRowUri(int rowIndex)
        {
            return GenerateRowsUri(rowIndex, 500);
        }

        /// <summary>
        /// Row indexes are 1-based but the server offset is 0-based. For example, rowIndex 1 with
        /// windowSize 50 gives "count=50&amp;offset=0".
        /// </summary>
        protected override string GenerateRowsUri(int rowIndex, int windowSize)
        {
            string path = plockOnly ? "/+LF/plocks?" : "/+LF/locks?";
            if (string.IsNullOrEmpty(param))
            {
                return path + "count=" + windowSize.ToString(CultureInfo.InvariantCulture)
                    + "&offset=" + (rowIndex - 1).ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                return path + param + "&count=" + windowSize.ToString(CultureInfo.InvariantCulture)
                    + "&offset=" + (rowIndex - 1).ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Only "plock" elements are read, on both the plocks and locks endpoints. Each one becomes
        /// an object array whose slot order matches the casts in GetRow and GetRows.
        /// </summary>
        protected override object[][] GetRowDataFromXml(XmlReader reader)
        {
            List<object[]> rows = new List<object[]>();
            while (reader.ReadToFollowing("plock"))
            {
                // The creation time is parsed with the invariant culture and converted to UTC, so
                // the result does not depend on the client's locale or time zone.
                string created = reader.GetAttribute("created");
                rows.Add(new object[]{
                    /* LockToken - 0 */ reader.GetAttribute("locktoken"),
                    /* Sid - 1 */ new SecurityIdentifier(reader.GetAttribute("sid")),
                    /* ParentPath - 2 */ ProtocolUtil.ToUserPath(reader.GetAttribute("path")),
                    /* EntryName - 3 */ reader.GetAttribute("name").Replace('\\', '/'),
                    /* EntryId - 4 */ XmlConvert.ToInt32(reader.GetAttribute("tocid")),
                    /* MimeType - 5 */ reader.GetAttribute("mime"),
                    /* Extension - 6 */ reader.GetAttribute("extension"),
                    /* Comment - 7 */ reader.GetAttribute("comment"),
                    /* creationTime_ - 8 */ DateTime.Parse(created,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal),
                    /* EntryUuid - 9 */ XmlConvert.ToGuid(reader.GetAttribute("uuid")
                        ?? Guid.Empty.ToString()),
                    /* LockLifeTime - 10 */ XmlConvert.ToInt32(reader.GetAttribute("locklifetime") ?? "0"),
                });
            }
            // If the response has no "plock" elements, the result is an empty array.
            return rows.ToArray();
        }

        /// <summary>
        /// Routes the base class's typed row access through GetRow, so row index validation stays
        /// in one place.
        /// </summary>
        protected override EntryLockListingRow GetRowData(int rowIndex)
        {
            return GetRow(rowIndex);
        }

        #endregion
    }
}
