using System;
using System.Xml;
namespace Obnevio.RepositoryAccess.Activity
{
	/// <summary>
	/// An activity representing the deletion of pages from a document.
	/// </summary>
	public sealed class DeletePageActivity : ActivityRecord
	{
		/// <summary>
		/// Gets the path of the entry the page was deleted from. May be empty if
		/// the entry was deleted.
		/// </summary>
		public string EntryPath { get; private set; }
		/// <summary>
		/// Gets the ID of the entry the page was deleted from.
		/// </summary>
		public int EntryId { get; private set; }
		/// <summary>
		/// Gets the UUID of the entry the page was deleted from.
		/// May be empty if the entry was deleted.
		/// </summary>
		public Guid EntryUuid { get; private set; }
		/// <summary>
		/// Gets the start page number of the deleted pages.
		/// </summary>
		public int StartPageNumber { get; private set; }
		/// <summary>
		/// Gets the end page number of the deleted pages.
		/// </summary>
		public int EndPageNumber { get; private set; }

		internal override void FromXml(XmlReader reader)
		{
			// Any other element is ignored, leaving all properties at their defaults.
			if (reader.LocalName != "enschange" || reader.NamespaceURI != XmlUtil.LfNamespace)
				return;

			// An element without attributes leaves every property at its default.
			if (!reader.MoveToFirstAttribute())
				return;

			do
			{
				// Attributes may come in any order and unknown ones are skipped. Malformed numbers
				// or GUIDs throw.
				if (reader.LocalName == "uuid")
					EntryUuid = XmlConvert.ToGuid(reader.Value);
				else if (reader.LocalName == "path")
					EntryPath = ProtocolUtil.ToUserPath(reader.Value);
				else if (reader.LocalName == "tocid")
					EntryId = XmlConvert.ToInt32(reader.Value);
				else if (reader.LocalName == "startpage")
					StartPageNumber = XmlConvert.ToInt32(reader.Value);
				else if (reader.LocalName == "endpage")
					EndPageNumber = XmlConvert.ToInt32(reader.Value);
			} while (reader.MoveToNextAttribute());
		}
	}
}
