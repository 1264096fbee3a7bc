namespace Obnevio.RepositoryAccess.Activity
{
    using System;
    using System.Xml;

    /// <summary>
    /// A <see cref="System.Type"/> describes an entry that was actively monitored by the Activity Extension.
    /// The type is available only when retrieving the activity via a notification.
    /// </summary>
    /// <remarks>
    /// This type is not serializable because it maps to an applcation driven action:
    /// <c>RELEASE_ENTRY_ACTIVITY: type name(index)[2]</c>.
    /// </remarks>
    /// <seealso cref="NotificationListener"/>
    /// <seealso cref="ActivityRecord"/>
    public sealed class ReleaseEntryActivity : ActivityRecord
    {
        /// <summary>
        /// Gets an activity mask containing flags for changed entry properties or permissions.
        /// </summary>
        /// <seealso cref="HasActivity"/>
        public int ActivityMask { get; private set; }

        /// <summary>
        /// Gets the repository wide Id of the changed entry.
        /// </summary>
        public int EntryId { get; private set; }

        /// <summary>
        /// Gets the type of the entry.
        /// </summary>
        public EntryType EntryType { get; private set; }

        /// <summary>
        /// Gets the GUID of the changed entry.
        /// </summary>
        public Guid EntryUuid { get; private set; }

        /// <summary>
        /// Gets the full path to the parent of the changed entry.
        /// </summary>
        public string ParentPath { get; private set; }

        /// <summary>
        /// Gets the full path to the changed entry.
        /// </summary>
        public string Path { get; private set; }

        /// <summary>
        /// Gets the lowest sequence number of activities for the changed entry.
        /// </summary>
        public long LowestSequenceNumber { get; private set; }

        /// <summary>
        /// Gets the highest sequence number of activities for the changed entry.
        /// </summary>
        public long HighestSequenceNumber { get; private set; }

        /// <summary>
        /// Gets the number of activity records for the instance.
        /// </summary>
        public int ActivityRecordCount { get; private set; }

        /// <summary>
        /// Gets the version control status of the changed entry.
        /// </summary>
        public bool? IsVersionControlled { get { return isVersioned; } }

        private bool? isVersioned;

        /// <summary>
        /// Returns a value indicating whether the activity record has an activity.
        /// </summary>
        /// <param name="activityType">One of the <see cref="ActivityType"/> flags.</param>
        /// <returns><c>true</c> if the activity record has the activity.</returns>
        public bool HasActivity(ActivityType activityType)
        {
            // True if any bit of the given flag is set in the mask.
            return (this.ActivityMask & (int)activityType) == 0 ? false : true;
        }

        /// <summary>
        /// Returns an array of activity types available in the activity record.
        /// </summary>
        public ActivityType[] GetActivities()
        {
            // Counts set bits by clearing the lowest one each pass, e.g. mask 0b1010 takes two
            // passes and gives 2.
            int count = 0;
            int mask = this.ActivityMask;
            while (mask != 0)
            {
                mask &= mask - 1;
                count++;
            }

            // The array is sized from the mask bits, so it is correct only when every set bit in
            // the mask maps to exactly one ActivityType value; a combined-flag enum value or an
            // unnamed mask bit changes the number of matches and jj would no longer fit the array.
            ActivityType[] activities = new ActivityType[count];
            Array allActivities = Enum.GetValues(typeof(ActivityType));
            for (int ii = 0, jj = 0; ii < allActivities.Length; ii++)
            {
                ActivityType type = (ActivityType)allActivities.GetValue(ii);
                if (this.HasActivity(type))
                    activities[jj++] = type;
            }
            return activities;
        }

        internal override void FromXml(XmlReader reader)
        {
            // Only these four element names are read; any other element leaves the record
            // unchanged.
            if (reader.LocalName == "doc" ||
                reader.LocalName == "folder" ||
                reader.LocalName == "shortcut" ||
                reader.LocalName == "recordseries")
            {
                if (reader.LocalName == "doc")
                    EntryType = EntryType.Document;
                else if (reader.LocalName == "folder")
                    EntryType = EntryType.Folder;
                else if (reader.LocalName == "shortcut")
                    EntryType = EntryType.Shortcut;
                else if (reader.LocalName == "recordseries")
                    EntryType = EntryType.RecordSeries;
                
                // Values come from attributes. An etype attribute overrides the type taken from
                // the element name.
                if (reader.MoveToFirstAttribute())
                {
                    do
                    {
                        if (reader.LocalName == "uuid")
                            this.EntryUuid = XmlConvert.ToGuid(reader.Value);
                        else if (reader.LocalName == "path")
                        {
                            this.Path = ProtocolUtil.ToUserPath(reader.Value);
                            // ParentPath is derived from the user-form path, so the two always
                            // agree.
                            this.ParentPath = EntryPath.GetFolderPath(this.Path);
                        }
                        else if (reader.LocalName == "tocid")
                            this.EntryId = XmlConvert.ToInt32(reader.Value);
                        else if (reader.LocalName == "events")
                            this.ActivityMask = XmlConvert.ToInt32(reader.Value);
                        else if (reader.LocalName == "etype")
                            this.EntryType = (EntryType)XmlConvert.ToInt32(reader.Value);
                        else if (reader.LocalName == "column_version_controlled")
                        {
                            this.isVersioned = XmlUtil.ToBoolean(reader.Value);
                        }
                    }
                    while (reader.MoveToNextAttribute());
                }
            }
        }

        internal override void ParseFromNotification(Notification notification)
        {
            base.ParseFromNotification(notification);
            this.ActivityMask = notification.ActivityMask;
            this.EntryId = notification.Id;
            this.EntryType = notification.EntryType;
            this.EntryUuid = notification.Uuid;
            // An empty notification path keeps any path already set instead of clearing it.
            if (!String.IsNullOrEmpty(notification.EntryPath))
            {
                this.Path = notification.EntryPath;
                this.ParentPath = EntryPath.GetFolderPath(this.Path);
            }
            this.LowestSequenceNumber = notification.LowestASN;
            this.HighestSequenceNumber = notification.HighestASN;
            this.ActivityRecordCount = notification.CountASN;
            this.isVersioned = notification.IsVersioned;
        }
    }
}
