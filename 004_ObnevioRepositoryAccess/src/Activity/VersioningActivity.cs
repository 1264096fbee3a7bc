using System;
using System.Xml;

namespace Obnevio.RepositoryAccess.Activity
{
	/// <summary>
	/// An activity record that represents versioning activities.
	/// </summary>
	public sealed class VersioningActivity : ActivityRecord
	{
		/// <summary>
		/// Gets the entry ID of the entry session has executed this activity on.
		/// </summary>
		public int EntryId { get; private set; }

		/// <summary>
		/// Gets the entry path of the entry session has executed this activity on.
		/// </summary>
		public string EntryPath { get; private set; }

		/// <summary>
		/// Gets the unique ID for this entry.
		/// </summary>
		public Guid EntryUuid { get; private set; }

		/// <summary>
		/// Gets the version number of the entry (default 0).
		/// </summary>
		public int Version { get; private set; }

		/// <summary>
		/// Gets the versioning action specified in the activity record.
		/// </summary>
		public VersioningActivityType Action { get; private set; }

		/// <summary>
		/// Only the attributes of an enschange element in the LfNamespace are read. Other elements
		/// are ignored, as are unknown attribute names.
		/// </summary>
		internal override void FromXml(XmlReader reader)
		{
			if (reader.LocalName != "enschange" || reader.NamespaceURI != XmlUtil.LfNamespace)
				return;

			if (!reader.MoveToFirstAttribute())
				return;

			do
			{
				if (reader.LocalName == "uuid")
				{
					EntryUuid = XmlConvert.ToGuid(reader.Value);
				}
				else if (reader.LocalName == "path")
				{
					EntryPath = ProtocolUtil.ToUserPath(reader.Value);
				}
				else if (reader.LocalName == "tocid")
				{
					// EntryId is taken from the "tocid" attribute, not from one named "id".
					EntryId = XmlConvert.ToInt32(reader.Value);
				}
				else if (reader.LocalName == "version")
				{
					Version = XmlConvert.ToInt32(reader.Value);
				}
				else if (reader.LocalName == "action")
				{
					// The action number is cast unchecked, so a value outside
					// VersioningActivityType is kept as it is.
					Action = (VersioningActivityType)XmlConvert.ToInt32(reader.Value);
				}
			}
			while (reader.MoveToNextAttribute());
		}

		internal override void ParseFromNotification(Notification notification)
		{
			// The base fields are filled first, and then the entry fields are taken from the same
			// notification.
			base.ParseFromNotification(notification);
			EntryId = notification.Id;
			EntryUuid = notification.Uuid;
			EntryPath = notification.EntryPath;
			Version = notification.Version;
			Action = (VersioningActivityType)notification.VersioningAction;
		}
	}
}
