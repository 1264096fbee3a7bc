using System;
using System.Security;
using System.Xml;

namespace Obnevio.RepositoryAccess.Activity
{
	/// <summary>
	/// An activity indicating a tag identifiers was unassigned from an entry.
	/// </summary>
	public sealed class UnassignTagActivity : ActivityRecord
	{
		/// <summary>
		/// Gets the ID of the entry the payload (the tag) was removed from.
		/// </summary>
		public int EntryId { get; private set;  }
		/// <summary>
		/// Gets the path of the entry the payload was removed from.
		/// May be empty if the entry was deleted.
		/// </summary>
		public string EntryPath { get; private set; }
		/// <summary>
		/// Gets the UUID of the entry the payload was removed from.
		/// May be empty if the entry was deleted.
		/// </summary>
		public Guid EntryUuid { get; private set; }
		/// <summary>
		/// Gets the ID corresponding to the tag removed.
		/// </summary>
		public int TagId { get; private set; }
		/// <summary>
		/// Gets the name of the tag removed.
		/// </summary>
		public string TagName { get; private set; }
		/// <summary>
		/// Gets the type of entry the payload (the tag) was removed from.
		/// </summary>
		public EntryType EntryType { get; private set; }

		internal override void FromXml(XmlReader reader)
		{
			// Any other element is ignored, leaving all properties at their defaults.
			if (reader.LocalName != "enschange" || reader.NamespaceURI != XmlUtil.LfNamespace)
				return;

			// Attributes may come in any order and unknown ones are skipped. The reader is left on
			// the last attribute.
			if (reader.MoveToFirstAttribute())
			{
				do
				{
					// A malformed GUID or integer value throws a FormatException and stops parsing
					// partway.
					if (reader.LocalName == "uuid")
						EntryUuid = XmlConvert.ToGuid(reader.Value);
					else if (reader.LocalName == "path")
						EntryPath = ProtocolUtil.ToUserPath(reader.Value);
					else if (reader.LocalName == "tocid")
						EntryId = XmlConvert.ToInt32(reader.Value);
					else if (reader.LocalName == "tagid")
						TagId = XmlConvert.ToInt32(reader.Value);
					else if (reader.LocalName == "tagname")
						TagName = reader.Value;
					else if (reader.LocalName == "etype")
						EntryType = (EntryType)XmlConvert.ToInt32(reader.Value);
				} while (reader.MoveToNextAttribute());
			}
		}
	}
}
