using System;
using System.Xml;

namespace Obnevio.RepositoryAccess.Activity
{
	/// <summary>
	/// An activity representing the creation of a signature on a document.
	/// </summary>
	public sealed class CreateDocumentSignatureActivity : ActivityRecord
	{
		/// <summary>
		/// Gets the ID of the entry the signature was added to.
		/// </summary>
		public int EntryId { get; private set; }
		/// <summary>
		/// Gets the path of the entry the signature was created for.
		/// May be empty if the entry was deleted.
		/// </summary>
		public string EntryPath { get; private set; }
		/// <summary>
		/// Gets the UUID of the entry the signature was created for.
		/// </summary>
		public Guid EntryUuid { get; private set; }
		/// <summary>
		/// Gets the new document signature identifier
		/// </summary>
		public int SignatureId { get; private set; }

		internal override void FromXml(XmlReader reader)
		{
			// Signature records arrive as documentsignature elements; anything else is ignored.
			if (reader.LocalName != "documentsignature" || reader.NamespaceURI != XmlUtil.LfNamespace)
				return;

			if (!reader.MoveToFirstAttribute())
				return;

			// Attributes may come in any order. Note that "id" here is the signature ID, while the
			// entry ID comes from "tocid".
			do
			{
				if (reader.LocalName == "uuid")
					EntryUuid = XmlConvert.ToGuid(reader.Value);
				else if (reader.LocalName == "path")
					EntryPath = ProtocolUtil.ToUserPath(reader.Value);
				else if (reader.LocalName == "tocid")
					EntryId = XmlConvert.ToInt32(reader.Value);
				else if (reader.LocalName == "id")
					SignatureId = XmlConvert.ToInt32(reader.Value);
				
			} while (reader.MoveToNextAttribute());
		}

		internal override void ParseFromNotification(Notification notification)
		{
			// The base fields are filled first, then the entry and signature fields are taken
			// directly from the notification.
			base.ParseFromNotification(notification);
			EntryUuid = notification.Uuid;
			EntryId = notification.Id;
			EntryPath = notification.EntryPath;
			SignatureId = notification.SignatureId;
		}
	}
}
