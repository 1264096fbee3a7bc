using System.Xml;

namespace Obnevio.RepositoryAccess.Activity
{
    /// <summary>
    /// Represents a move entry activity.
    /// </summary>
    public sealed class MoveEntryActivity
        : ActivityRecord
    {
        /// <summary>
        /// Gets the destination parent folder's ID. 
        /// </summary>
        public int DestinationParentId { get; private set; }

        /// <summary>
        /// Gets the destination parent folder's path.
        /// </summary>
        public string DestinationParentPath { get; private set; }

        /// <summary>
        /// Gets the destination parent folder's UUID. This value is <see cref="System.Guid.Empty"/> if this ActivityType is 
        /// <see cref="ActivityType.DeleteEntry"/> or <see cref="ActivityType.DeleteField"/>.
        /// </summary>
        public System.Guid DestinationParentUuid { get; private set; }

        /// <summary>
        /// Gets the destination path of the entry.
        /// </summary>
        public string DestinationPath { get; private set; }

        /// <summary>
        /// Gets the ID of the entry.
        /// </summary>
        public int EntryId { get; private set; }

        /// <summary>
        /// Gets the type of the entry.
        /// </summary>
        public new EntryType EntryType { get; private set; }

        /// <summary>
        /// Gets the UUID of the changed entry.
        /// </summary>
        public System.Guid EntryUuid { get; private set; }

        /// <summary>
        /// Gets the source parent folder's ID.
        /// </summary>
        public int SourceParentId { get; private set; }

        /// <summary>
        /// Gets the source parent folder's path.
        /// </summary>
        public string SourceParentPath { get; private set; }

        /// <summary>
        /// Gets the source parent folder's UUID. This value is <see cref="System.Guid.Empty"/> if 
        /// this ActivityType is <see cref="ActivityType.CreateEntry"/> or <see cref="ActivityType.DeleteField"/>.
        /// </summary>
        public System.Guid SourceParentUuid { get; private set; }

        /// <summary>
        /// Gets the original path of the entry.
        /// </summary>
        public string SourcePath { get; private set; }

        internal override void FromXml(System.Xml.XmlReader reader)
        {
            // Source attributes come from the old-entry element, matched by local name, element
            // type and the server namespace. The parent path is derived from the path, so a
            // separate parent-path attribute is never read.
            if (reader.LocalName == "oldens" && reader.NodeType == System.Xml.XmlNodeType.Element && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
            {
                if (reader.MoveToFirstAttribute())
                {
                    do
                    {
                        if (reader.LocalName == "uuid")
                            EntryUuid = System.Xml.XmlConvert.ToGuid(reader.Value);
                        else if (reader.LocalName == "path")
                        {
                            SourcePath = ProtocolUtil.ToUserPath(reader.Value);
                            SourceParentPath = EntryPath.GetFolderPath(SourcePath);
                        }
                        else if (reader.LocalName == "tocid")
                            EntryId = System.Xml.XmlConvert.ToInt32(reader.Value);
                        else if (reader.LocalName == "parentuuid")
                            SourceParentUuid = System.Xml.XmlConvert.ToGuid(reader.Value);
                        else if (reader.LocalName == "parentid")
                            SourceParentId = System.Xml.XmlConvert.ToInt32(reader.Value);
                        else if (reader.LocalName == "etype")
                            EntryType = (EntryType)System.Xml.XmlConvert.ToInt32(reader.Value);
                    }
                    while (reader.MoveToNextAttribute());
                }
            }

            // Checked separately, not as else-if, so each call handles whichever of the two
            // elements the reader is on.
            if (reader.LocalName == "newens" && reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == "http://obnevio.com/namespaces/cr/")
            {
                if (reader.MoveToFirstAttribute())
                {
                    do
                    {
                        if (reader.LocalName == "path")
                        {
                            DestinationPath = ProtocolUtil.ToUserPath(reader.Value);
                            DestinationParentPath = EntryPath.GetFolderPath(DestinationPath);
                        }
                        else if (reader.LocalName == "parentuuid")
                            DestinationParentUuid = System.Xml.XmlConvert.ToGuid(reader.Value);
                        else if (reader.LocalName == "parentid")
                            DestinationParentId = System.Xml.XmlConvert.ToInt32(reader.Value);
                    }
                    while (reader.MoveToNextAttribute());
                }
            }
        }

        internal override void ParseFromNotification(Notification notification)
        {
            // Base fields are filled first. The move-specific fields below then come from the
            // notification.
            base.ParseFromNotification(notification);

            // Notifications carry no parent IDs or UUIDs, so those stay at their defaults. Only
            // the parent paths are derived here.
            DestinationPath = notification.EntryPath;
            SourcePath = notification.OldEntryPath;
            EntryId = notification.Id;
            EntryType = notification.EntryType;
            EntryUuid = notification.Uuid;

            // Both parent paths are derived from the full paths, so they are only as valid as the
            // paths the notification carried.
            SourceParentPath = EntryPath.GetFolderPath(SourcePath);
            DestinationParentPath = EntryPath.GetFolderPath(DestinationPath);
        }
    }
}
