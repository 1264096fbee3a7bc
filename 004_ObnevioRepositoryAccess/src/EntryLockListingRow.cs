using System;
using System.Security.Principal;
using System.Text;

using Obnevio.HttpClient;
using Resources = Obnevio.RepositoryAccess.Properties.Resources;


namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Row of entry lock
    /// </summary>
    [Serializable]
    public sealed class EntryLockListingRow
    {
        /// <summary>
        /// The session is not serialized, so it is null after deserialization.
        /// CreationTimeAsString, and CreationTime for a set time, then throw, while CreationTimeUtc
        /// still works.
        /// </summary>
        [NonSerialized]
        private Session session;

        internal EntryLockListingRow(Session session)
        {
            this.session = session;
        }

        /// <summary>
        /// The entry's uuid.
        /// </summary>
        public Guid EntryUuid { get; internal set; }

        /// <summary>
        /// The lock lifetime in milliseconds. For user locks, the value is -1. For shared locks,
        /// the lock is released after there are no lock requests in the shared lock lifetime. 
        /// For exclusive locks, the lock is automatically released after the lock lifetime.
        /// The shared and exclusive lifetime is for locks created with the TriggerTime property
        /// specified (That is, locks that are created with the WaitLock method using the IdentityReference
        /// or NodeName property and PersistentLockTime value in the session attached to repository.)
        /// </summary>
        public int LockLifeTime { get; internal set; }

        /// <summary>
        /// String that indicates the Time the lock object was created.
        /// </summary>
        public string CreationTimeAsString
        {
            get
            {
                return session.GetSessionLocale().Format(CreationTime, LocaleFormat.ShortDateTime);
            }
        }

        internal DateTime creationTime_;

        /// <summary>
        /// Utc time the lock object was created.
        /// </summary>
        public DateTime CreationTimeUtc
        {
            get { return creationTime_; }
        }

        /// <summary>
        /// Time the lock object was created.
        /// </summary>
        public DateTime CreationTime
        {
            get
            {
                // An unset time (DateTime.MinValue) is returned unconverted, so it stays
                // recognizable and no locale lookup is made.
                if (creationTime_ == DateTime.MinValue)
                    return creationTime_;
                return session.GetSessionLocale().ToLocalTime(creationTime_);
            }
        }

        /// <summary>
        /// Client comment when requesting lock.
        /// </summary>
        public string Comment { get; internal set; }

        /// <summary>
        /// Extension for the entry.
        /// </summary>
        public string Extension { get; internal set; }

        /// <summary>
        /// MimeType.
        /// </summary>
        public string MimeType { get; internal set; }

        /// <summary>
        /// Entry ID
        /// </summary>
        public int EntryId { get; internal set; }

        /// <summary>
        /// Entry name
        /// </summary>
        public string EntryName { get; internal set; }

        /// <summary>
        /// Parent path.
        /// </summary>
        public string ParentPath { get; internal set; }

        /// <summary>
        /// Full path of the entry.
        /// </summary>
        public string Path { get { return EntryPath.Make(ParentPath, EntryName); } }

        /// <summary>
        /// SID of owner.
        /// </summary>
        public SecurityIdentifier Sid { get; internal set; }

        /// <summary>
        /// Lock token of the entry lock.
        /// </summary>
        public string LockToken { get; internal set; }
    }

    /// <summary>
    /// Entry lock listing options.
    /// </summary>
    [Serializable]
    public class EntryLockListingSettings
    {
        /// <summary>
        /// Destination of the trustee description, or the SID string.
        /// </summary>
        public IdentityReference IdentityReference { get; set; }

        private bool plockOnly = true;

        /// <summary>
        /// Indicates whether to list the non-persistent lock or just persistent locks.  
        /// By default, only persistent locks are displayed. 
        /// </summary>
        public bool PersistentLocksOnly
        {
            get { return plockOnly; }
            set { plockOnly = value; }
        }

        /// <summary>
        /// Name of column to sort the returned locks by.  By default, locks are sorted by TimeOfCreation.
        /// </summary>
        public PersistentLockColumn SortColumn { get; set; }

        /// <summary>
        /// Sort order of the returned locks.  By default, locks are returned in ascending order, sorted by the time the lock was acquired.
        /// </summary>
        public SortDirection SortDirection { get; set; }

        /// <summary>
        /// Unique session identifier used to limit locks to only those created by a particular user.
        /// </summary>
        public int SessionId { get; set; }

        /// <summary>
        /// Builds the query string without a leading '?', joining parts with '&amp;'. With all
        /// defaults the string is empty. Example: EntryName, Descending and SessionId 12 give
        /// "sort=name&amp;order=desc&amp;sessid=12".
        /// </summary>
        internal string ToParam()
        {
            StringBuilder strBuilder = new StringBuilder();

            if (IdentityReference != null)
            {
                strBuilder.Append("sid=");
                // A non-SID identity is translated to a SID first. Translate throws
                // IdentityNotMappedException when the name cannot be mapped.
                strBuilder.Append((IdentityReference is SecurityIdentifier) ? IdentityReference.Value : IdentityReference.Translate(typeof(SecurityIdentifier)).Value);
            }
            // Sort and order are sent only for a column other than TimeOfCreation, so
            // SortDirection has no effect while sorting by that column.
            if (SortColumn != PersistentLockColumn.CreationTime)
            {
                if (strBuilder.Length != 0)
                {
                    strBuilder.Append("&");
                }

                strBuilder.Append("sort=");
                strBuilder.Append(SortByColumnString(SortColumn));

                strBuilder.Append("&order=");
                strBuilder.Append((SortDirection == SortDirection.Ascending) ? "asc" : "desc");
            }
            // Zero or a negative value means no session filter is sent.
            if (SessionId > 0)
            {
                if (strBuilder.Length != 0)
                {
                    strBuilder.Append("&");
                }

                strBuilder.Append("sessid=");
                strBuilder.Append(SessionId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            return strBuilder.ToString();
        }

        private static string SortByColumnString(PersistentLockColumn col)
        {
            switch (col)
            {
                case PersistentLockColumn.Comment:
                    return "comment";
                case PersistentLockColumn.EntryName:
                    return "name";
                case PersistentLockColumn.Path:
                    return "path";
                case PersistentLockColumn.CreationTime:
                    return "created";
                case PersistentLockColumn.Sid:
                    return "owner";
                // Any column not listed, TimeOfCreation included, maps to tocid.
                default:
                    return "tocid";
            }
        }
    }
}
