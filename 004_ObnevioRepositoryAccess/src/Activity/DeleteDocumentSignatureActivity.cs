namespace Obnevio.RepositoryAccess.Activity
{
    using System;
    using System.Xml;

    /// <summary>
    /// Represent a delete document signature activity
    /// </summary>
    public sealed class DeleteDocumentSignatureActivity : ActivityRecord
    {
        /// <summary>
        /// Gets the entry ID of the entry that had the signature deleted.
        /// </summary>
        public int EntryId { get; private set; }

        /// <summary>
        /// Gets the path of the entry that had the signature deleted.
        /// </summary>
        public string EntryPath { get; private set; }

        /// <summary>
        /// Gets the UUID of the entry that had the signature deleted.
        /// </summary>
        public Guid EntryUuid { get; private set; }

        /// <summary>
        /// Gets the ID of the signature that was deleted.
        /// </summary>
        public int SignatureId { get; private set; }

        /// <summary>
        /// Parses an instance of DeleteDocumentSignatureActivity from the given XML.
        /// </summary>
        /// <param name="reader">The XML reader to parse the XML from.</param>
        internal override void FromXml(XmlReader reader)
        {
            // Any other element is ignored without error. The properties then keep their defaults:
            // 0, null and Guid.Empty.
            if (reader.LocalName != "documentsignature" || reader.NamespaceURI != "http://obnevio.com/namespaces/cr/")
            {
                return;
            }
            else if (!reader.MoveToFirstAttribute())
            {
                return;
            }

            // Attributes are matched by local name only and in any order. Unknown attributes are
            // skipped. A malformed uuid or number makes XmlConvert throw partway, after some
            // properties may already be set.
            do
            {
                if (reader.LocalName == "uuid")
                {
                    this.EntryUuid = XmlConvert.ToGuid(reader.Value);
                }
                else if (reader.LocalName == "path")
                {
                    // The wire path goes through ProtocolUtil.ToUserPath before it is stored, so
                    // EntryPath is in user form.
                    this.EntryPath = ProtocolUtil.ToUserPath(reader.Value);
                }
                else if (reader.LocalName == "tocid")
                {
                    this.EntryId = XmlConvert.ToInt32(reader.Value);
                }
                else if (reader.LocalName == "id")
                {
                    this.SignatureId = XmlConvert.ToInt32(reader.Value);
                }
            }
            while (reader.MoveToNextAttribute());
        }

        /// <summary>
        /// Parses an instance from the given notification record.
        /// </summary>
        /// <param name="notification">The notification record.</param>
        internal override void ParseFromNotification(Notification notification)
        {
            // The base fields are filled first, then the entry and signature fields are taken from
            // the notification.
            base.ParseFromNotification(notification);

            this.EntryUuid = notification.Uuid;
            this.EntryId = notification.Id;
            this.EntryPath = notification.EntryPath;
            this.SignatureId = notification.SignatureId;
        }
    }
}
