using System;

namespace Obnevio.RepositoryAccess.Records
{
	/// <summary>
    /// A <c>Freeze</c> object that contains information about the freeze status of the entry.
    /// </summary>
    [Serializable]
	public sealed class FreezeInfo
	{
        /// <summary>
        /// Gets the entry Id of the entry being frozen.
        /// </summary>
        public int OriginEntryId { get; private set; }

        /// <summary>
        /// Gets/Sets the freeze reason of the frozen entry.
        /// </summary>
        public string Reason
        {
            get { return reason; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");

                reason = value;
                // Only a changed reason marks the object for Save; assigning the same text still
                // counts as a change.
                isModified = true;
            }
        }

        /// <summary>
        /// Gets the freeze date of the frozen entry.
        /// </summary>
        public DateTime FreezeDate { get; internal set; }

        string reason = "";
        [NonSerialized]
        Session session;
        [NonSerialized]
        bool isModified;

        internal FreezeInfo(int entryId, Session session)
        {
            OriginEntryId = entryId;
            this.session = session;
        }

        /// <summary>
        /// Saves the freeze information.
        /// </summary>
        public void Save()
        {
            // Save is a no-op until Reason is set, so nothing is sent for an unmodified object.
            if (isModified)
            {
                // The flag is cleared only after the request returns, so a failed send can be
                // saved again.
                Freeze.SendFreezeRequest(Entry.GetUri(OriginEntryId), reason, session);
                this.isModified = false;
            }
        }

        /// <summary>
        /// Unfreeze the frozen entry.
        /// </summary>
        public void Unfreeze()
        {
            Freeze.SendUnfreezeRequest(Entry.GetUri(OriginEntryId), session);
        }
    }
}
