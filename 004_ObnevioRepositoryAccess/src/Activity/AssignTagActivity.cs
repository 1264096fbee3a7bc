namespace Obnevio.RepositoryAccess.Activity
{
    using System;
    using System.Xml;

    using Obnevio.HttpClient;

    /// <summary>
    /// Represents an activity record for assigning a tag to an entry.
    /// </summary>
    public sealed class AssignTagActivity : ActivityRecord
    {
        /// <summary>
        /// Gets the ID of the assigned entry.
        /// </summary>
        public int EntryId { get; private set; }

        /// <summary>
        /// Gets the path of the assigned entry at the time it was tagged.
        /// </summary>
        public string EntryPath { get; private set; }

        /// <summary>
        /// Gets the UUID of the assigned entry.
        /// </summary>
        public Guid EntryUuid { get; private set; }

        /// <summary>
        /// Gets the tag ID.
        /// </summary>
        public int TagId { get; private set; }

        /// <summary>
        /// Gets the tag value/name.
        /// </summary>
        public string TagName { get; private set; }

        /// <summary>
        /// Gets the type of tagged entry.
        /// </summary>
        public EntryType EntryType { get; private set; }

        internal override void FromXml(XmlReader reader)
        {
            // Elements other than the namespaced enschange element are left untouched, so the
            // record keeps its defaults.
            if (reader.LocalName != "enschange" || reader.NamespaceURI != XmlUtil.LfNamespace)
                return;

            // An element with no attributes leaves every property at its default.
            if (!reader.MoveToFirstAttribute())
                return; // shouldn't happen, but make the parser robust against degeneracy

            do
            {
                switch (reader.LocalName)
                {
                    case "uuid":
                        EntryUuid = XmlConvert.ToGuid(reader.Value);
                        break;
                    case "path":
                        EntryPath = ProtocolUtil.ToUserPath(reader.Value);
                        break;
                    case "tocid":
                        EntryId = XmlConvert.ToInt32(reader.Value);
                        break;
                    case "tagid":
                        TagId = XmlConvert.ToInt32(reader.Value);
                        break;
                    case "tagname":
                        TagName = reader.Value;
                        break;
                    case "etype":
                        // The numeric type is cast without range checking, so unknown values pass
                        // through as undefined enum members.
                        EntryType = (EntryType)XmlConvert.ToInt32(reader.Value);
                        break;

                    default:
                        break;
                }
            } while (reader.MoveToNextAttribute());
        }
    }
}
