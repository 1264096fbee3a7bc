using System;
using System.Xml;

namespace Obnevio.RepositoryAccess.Activity
{
    /// <summary>
    /// Represents an entry creation activity that was logged in the repository's extended activity log.
    /// </summary>
    public sealed class CreateEntryActivity : ActivityRecord
    {
        /// <summary>
        /// Null means the record did not say whether the entry was created locked.
        /// </summary>
        Nullable<bool> islocked = null;
        /// <summary>
        /// Gets the numeric entry ID of the entry created.
        /// </summary>
        public int EntryId { get; private set; }
        /// <summary>
        /// Gets the entry type of the entry created.
        /// </summary>
        public EntryType EntryType { get; private set; }
        /// <summary>
        /// Gets the UUID of the entry created.
        /// </summary>
        public Guid EntryUuid { get; private set; }
        /// <summary>
        /// Gets the entry ID of the parent folder having the new entry.
        /// </summary>
        public int ParentId { get; private set; }
        /// <summary>
        /// Gets the path of the parent's folder having the new entry, in the VfsPath format.
        /// </summary>
        public string ParentPath { get; private set; }
        /// <summary>
        /// Gets the UUID of the parent folder having the new entry.
        /// </summary>
        public Guid ParentUuid { get; private set; }
        /// <summary>
        /// Gets the path of the entr in the VfsPath format.
        /// </summary>
        public string Path { get; private set; }

        /// <summary>
        /// Gets a value <see langword="true"/> if the document was created as a locked checkout; otherwise, value <see langword="false"/>.
        /// </summary>
        public bool? IsLocked
        {
            get { return this.islocked; }
        }

        internal override void FromXml(XmlReader reader)
        {
            // Any other element is ignored and all properties keep their defaults.
            if (reader.LocalName != "enschange" ||
                reader.NamespaceURI != "http://obnevio.com/namespaces/cr/")
                return;

            // Only attributes are read. Their order does not matter and unknown names are skipped.
            if (reader.MoveToFirstAttribute())
            {
                do
                {
                    if (reader.LocalName == "uuid")
                        this.EntryUuid = XmlConvert.ToGuid(reader.Value);
                    else if (reader.LocalName == "path")
                    {
                        // ParentPath is derived from the converted user path, not from the raw
                        // attribute value.
                        this.Path = ProtocolUtil.ToUserPath(reader.Value);
                        this.ParentPath = EntryPath.GetFolderPath(this.Path);
                    }
                    else if (reader.LocalName == "tocid")
                        this.EntryId = XmlConvert.ToInt32(reader.Value);
                    else if (reader.LocalName == "parentuuid")
                        this.ParentUuid = XmlConvert.ToGuid(reader.Value);
                    else if (reader.LocalName == "parentid")
                        this.ParentId = XmlConvert.ToInt32(reader.Value);
                    else if (reader.LocalName == "etype")
                        this.EntryType = (EntryType)XmlConvert.ToInt32(reader.Value);
                    else if (reader.LocalName == "islocked")
                        this.islocked = XmlUtil.ToBoolean(reader.Value);
                }
                while (reader.MoveToNextAttribute());
            }
        }

        /// <summary>
        /// ParentId and ParentUuid are not set on this path and stay at their defaults.
        /// </summary>
        internal override void ParseFromNotification(Notification notification)
        {
            base.ParseFromNotification(notification);
            this.EntryUuid = notification.Uuid;
            this.EntryId = notification.Id;
            this.Path = notification.EntryPath;
            this.EntryType = notification.EntryType;
            // As in FromXml, the parent path is derived from the entry path rather than read
            // separately.
            this.ParentPath = EntryPath.GetFolderPath(this.Path);
            this.islocked = notification.Islocked;
        }
    }
}
