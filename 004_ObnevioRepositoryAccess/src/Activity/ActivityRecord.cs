/*
 * Activity records built from either an XML element or a server notification. ActivityRecord holds
 * the activity type, sequence number and user SID, which it copies from a Notification. Subclasses
 * override FromXml and ParseFromNotification to add their own fields. RestoreEntryActivity reads
 * entry id, type, UUID and path from the element's attributes or from the notification. In both
 * cases it then derives ParentPath from Path, so Path must be set first.
 */
using System;
using System.IO;
using System.Xml;
using System.Diagnostics;
using System.Security.Principal;

namespace Obnevio.RepositoryAccess.Activity
{
    #region ActivityRecord

    /// <summary>
    /// Represents an activity record.
    /// </summary>
    [Serializable()]
    public class ActivityRecord
    {
        /// <summary>
        /// Gets the activity type.
        /// </summary>
        public ActivityType ActivityType { get; internal set; }

        /// <summary>
        /// Gets the sequence number.
        /// </summary>
        public long SequenceNumber { get; internal set; }

        /// <summary>
        /// Gets the user SID.
        /// </summary>
        public SecurityIdentifier UserSid { get; internal set; }


        internal ActivityRecord()
        {
        }

        /// <summary>
        /// The base record reads nothing from XML. Subclasses whose data comes in an element
        /// override this.
        /// </summary>
        internal virtual void FromXml(XmlReader reader)
        {
        }

        internal virtual void ParseFromNotification(Notification notification)
        {
            this.ActivityType = notification.ActivityType;
            this.SequenceNumber = notification.SequenceNumber;
            this.UserSid = notification.UserSid;
        }
    }

    #endregion

    #region RestoreEntryActivity

    /// <summary>
    /// Represents a restore entry activity record.
    /// </summary>
    public sealed class RestoreEntryActivity : ActivityRecord
    {
        #region Properties

        public int EntryId { get; private set; }

        public EntryType EntryType { get; private set; }

        public Guid EntryUuid { get; private set; }

        public string ParentPath { get; private set; }

        public string Path { get; private set; }

        #endregion

        internal override void FromXml(XmlReader reader)
        {
            // Elements with any other local name are ignored, so every property keeps its default
            // value.
            if (reader.LocalName == "doc" ||
                reader.LocalName == "folder" ||
                reader.LocalName == "shortcut" ||
                reader.LocalName == "recordseries")
            {
                // The element name sets a first EntryType. An "etype" attribute, read later in the
                // attribute loop, overwrites it; an element such as folder with etype attribute
                // giving another value ends with that value.
                if (reader.LocalName == "doc")
                    this.EntryType = EntryType.Document;

                else if (reader.LocalName == "folder")
                    this.EntryType = EntryType.Folder;

                else if (reader.LocalName == "shortcut")
                    this.EntryType = EntryType.Shortcut;

                else if (reader.LocalName == "recordseries")
                    this.EntryType = EntryType.RecordSeries;

                // When the element has no attributes, only the EntryType is set. After the loop
                // the reader stays on the last attribute read.
                if (reader.MoveToFirstAttribute())
                {
                    do
                    {
                        // Attributes with other names are skipped. XmlConvert throws
                        // FormatException on malformed uuid, tocid or etype text.
                        if (reader.LocalName == "uuid")
                        { this.EntryUuid = XmlConvert.ToGuid(reader.Value); }
                        else if (reader.LocalName == "path")
                        {
                            // ParentPath is computed from the converted path, so both properties
                            // are in the same form.
                            this.Path = ProtocolUtil.ToUserPath(reader.Value);
                            this.ParentPath = EntryPath.GetFolderPath(this.Path);
                        }
                        else if (reader.LocalName == "tocid")
                        { this.EntryId = XmlConvert.ToInt32(reader.Value); }
                        else if (reader.LocalName == "etype")
                        { this.EntryType = (EntryType)XmlConvert.ToInt32(reader.Value); }
                    }
                    while (reader.MoveToNextAttribute());
                }
            }

        }

        internal override void ParseFromNotification(Notification notification)
        {
            // The base call sets the shared activity fields before the entry-specific ones.
            base.ParseFromNotification(notification);
            this.EntryId = notification.Id;
            this.EntryType = notification.EntryType;
            this.EntryUuid = notification.Uuid;
            this.Path = notification.EntryPath;
            // Path is assigned on the line above, so ParentPath is derived from the notification's
            // path.
            this.ParentPath = EntryPath.GetFolderPath(this.Path);
        }
    }

    #endregion
}
