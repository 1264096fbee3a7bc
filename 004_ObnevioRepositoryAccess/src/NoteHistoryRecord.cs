using System;
using System.Security.Principal;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Represent a history record of a note annotation.
    /// </summary>
    [Serializable]
    public class NoteHistoryRecord
    {
        /// <summary>
        /// Gets the text of this history record.
        /// </summary>
        public string Text { get; internal set; }

        /// <summary>
        /// Gets the security identity of the user that made the modification.
        /// May be null if no user is associated with the modification.
        /// </summary>
        public SecurityIdentifier User { get; internal set; }

        /// <summary>
        /// Gets the modification time of this history record.
        /// </summary>
        public DateTime ModificationDate { get; internal set; }
    }
}
