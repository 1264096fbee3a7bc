namespace Obnevio.RepositoryAccess.Activity
{
    using System;
    using System.Xml;

    /// <summary>
    /// Represens a remove field value activity.
    /// </summary>
    public sealed class RemoveFieldValueActivity : ActivityRecord
    {
        /// <summary>
        /// Gets the entry ID of the entry that the field was removed from.
        /// </summary>
        public int EntryId { get; private set; }

        /// <summary>
        /// Gets the path of the entry that the field was removed from.
        /// </summary>
        public string EntryPath { get; private set; }

        /// <summary>
        /// Gets the UUID of the entry that the field was removed from.
        /// </summary>
        public Guid EntryUuid { get; private set; }

        /// <summary>
        /// Gets the ID of the field that was removed.
        /// </summary>
        public int FieldId { get; private set; }

        /// <summary>
        /// Gets the name of the field that was removed.
        /// </summary>
        public string FieldName { get; private set; }

        /// <summary>
        /// Gets the type of entry that the field was removed from.
        /// </summary>
        public EntryType EntryType { get; private set; }

        /// <summary>
        /// Parses an instance of RemoveFieldValueActivity from the given XML.
        /// </summary>
        /// <param name="reader">The XML reader to parse the XML from.</param>
        internal override void FromXml(XmlReader reader)
        {
            // Only an enschange element in the repository namespace is parsed. Anything else
            // leaves all properties at their defaults without error.
            if (reader.LocalName != "enschange" || reader.NamespaceURI != "http://obnevio.com/namespaces/cr/")
            {
                return;
            }
            else if (!reader.MoveToFirstAttribute())
            {
                return;
            }

            // Attributes are matched by local name in any order, and unknown ones are ignored. Bad
            // number or GUID text throws, after earlier attributes may already be set.
            do
            {
                if (reader.LocalName == "uuid")
                {
                    this.EntryUuid = XmlConvert.ToGuid(reader.Value);
                }
                else if (reader.LocalName == "path")
                {
                    this.EntryPath = ProtocolUtil.ToUserPath(reader.Value);
                }
                else if (reader.LocalName == "tocid")
                {
                    this.EntryId = XmlConvert.ToInt32(reader.Value);
                }
                else if (reader.LocalName == "propid")
                {
                    this.FieldId = XmlConvert.ToInt32(reader.Value);
                }
                else if (reader.LocalName == "propname")
                {
                    // The field name is stored as received. Only path goes through ToUserPath.
                    this.FieldName = reader.Value;
                }
                else if (reader.LocalName == "etype")
                {
                    // The cast does not check the number, so a value with no matching EntryType
                    // member is kept as it is.
                    this.EntryType = (EntryType)XmlConvert.ToInt32(reader.Value);
                }
            }
            while (reader.MoveToNextAttribute());
        }
    }
}
