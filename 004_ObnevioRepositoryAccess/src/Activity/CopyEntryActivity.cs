/*
 * Holds the source and destination of a copied repository entry: the uuid, id and path of each,
 * the destination's parent, and the entry type. FromXml fills it from the attributes of an
 * enschange element. ParseFromNotification instead takes a Notification's old values as the source
 * and its new values as the destination. Both derive each parent folder path from the full path
 * with EntryPath.GetFolderPath.
 */
using System;
using System.Xml;

namespace Obnevio.RepositoryAccess.Activity
{
	public sealed class CopyEntryActivity : ActivityRecord
	{
        public Guid DestinationUuid { get; private set; }
        public int DestinationId { get; private set; }
        public int DestinationParentId { get; private set; }
        public string DestinationPath { get; private set; }
        public string DestinationParentPath { get; private set; }
        public Guid DestinationParentUuid { get; private set; }
        public EntryType EntryType { get; private set; }
        public Guid SourceUuid { get; private set; }
        public int SourceId { get; private set; }
        public string SourceParentPath { get; private set; }
        public string SourcePath { get; private set; }
        
		internal override void FromXml(XmlReader reader)
		{
			// Only an enschange element in this namespace is read; for any other element the
			// method returns and every property keeps its value.
			if (reader.LocalName != "enschange" || reader.NamespaceURI != "http://obnevio.com/namespaces/cr/")
				return;
			// Attributes are read in whatever order they appear, and unknown names are skipped;
			// the loop ends with the reader on the last attribute, not back on the element.
			if (reader.MoveToFirstAttribute())
			{
				do
				{
					if (reader.LocalName == "srcuuid")
                        SourceUuid = XmlConvert.ToGuid(reader.Value);
					else if (reader.LocalName == "srcid")
						SourceId = XmlConvert.ToInt32(reader.Value);
					else if (reader.LocalName == "srcpath")
					{
                        SourcePath = ProtocolUtil.ToUserPath(reader.Value);
                        // The parent path is derived from the already converted path, so it
                        // follows the form ToUserPath returns.
                        SourceParentPath = EntryPath.GetFolderPath(SourcePath);
					}
					else if (reader.LocalName == "destuuid")
                        DestinationUuid = XmlConvert.ToGuid(reader.Value);
					else if (reader.LocalName == "destid")
						DestinationId = XmlConvert.ToInt32(reader.Value);
					else if (reader.LocalName == "destpath")
					{
                        DestinationPath = ProtocolUtil.ToUserPath(reader.Value);
                        DestinationParentPath = EntryPath.GetFolderPath(DestinationPath);
					}
					else if (reader.LocalName == "destparentid")
						DestinationParentId = XmlConvert.ToInt32(reader.Value);
					else if (reader.LocalName == "destparentuuid")
                        DestinationParentUuid = XmlConvert.ToGuid(reader.Value);
					else if (reader.LocalName == "etype")
						EntryType = (RepositoryAccess.EntryType)XmlConvert.ToInt32(reader.Value);
				} while (reader.MoveToNextAttribute());
			}
		}

        internal override void ParseFromNotification(Notification notification)
        {
            // DestinationParentId and DestinationParentUuid are not set here and keep whatever
            // values they already had.
            base.ParseFromNotification(notification);

            SourceUuid = notification.OldUuid;
            SourceId = notification.OldId;
            SourcePath = notification.OldEntryPath;

            DestinationUuid = notification.Uuid;
            DestinationId = notification.Id;
            DestinationPath = notification.EntryPath;

            EntryType = notification.EntryType;

            SourceParentPath = EntryPath.GetFolderPath(SourcePath);
            DestinationParentPath = EntryPath.GetFolderPath(DestinationPath);
        }
	}
}
