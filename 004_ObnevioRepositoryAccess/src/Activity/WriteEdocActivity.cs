/*
 * Reads a write-edoc activity record from an enschange element in the cr namespace, walking its
 * attributes and taking uuid, path and tocid into EntryUuid, EntryPath and EntryId. Any other
 * element, or one without attributes, leaves all three at their defaults, and unknown attributes
 * are ignored.
 */
using System;
using System.Xml;

namespace Obnevio.RepositoryAccess.Activity
{
    public sealed class WriteEdocActivity : ActivityRecord
    {
        public string EntryPath { get; private set; }

        public int EntryId { get; private set; }

        public Guid EntryUuid { get; private set; }

        internal override void FromXml(XmlReader reader)
        {
            if (reader.LocalName != "enschange" || reader.NamespaceURI != "http://obnevio.com/namespaces/cr/" || !reader.MoveToFirstAttribute())
            {
                return;
            }

            do
            {
                if (reader.LocalName == "uuid")
                {
                    // XmlConvert throws on a malformed Guid or integer, which stops the rest of
                    // the attribute walk.
                    EntryUuid = XmlConvert.ToGuid(reader.Value);
                }
                else if (reader.LocalName == "path")
                {
                    EntryPath = ProtocolUtil.ToUserPath(reader.Value);
                }
                else if (reader.LocalName == "tocid")
                {
                    EntryId = XmlConvert.ToInt32(reader.Value);
                }
            }
            while (reader.MoveToNextAttribute());
        }
    }
}
