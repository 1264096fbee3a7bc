/*
 * Fills a page-creation activity record from an "enschange" element in the LF namespace by copying
 * its uuid, path, tocid, pageid and pagenum attributes into the matching properties.
 */
using System.Xml;

namespace Obnevio.RepositoryAccess.Activity
{
    /// <summary>
    /// This typed ActivityRecord represents the creation of a page for an entry.
    /// </summary>
    public sealed class CreatePageActivity : ActivityRecord
    {
        public string EntryPath { get; private set; }
        public int EntryId { get; private set; }
        public System.Guid EntryUuid { get; private set; }
        public int PageNumber { get; private set; }
        public long PageId { get; private set; }

        internal override void FromXml(XmlReader reader)
        {
            // Any other element returns at once, so every property keeps its default: a null path,
            // zero numbers and an empty Guid.
            if (reader.LocalName != "enschange" || reader.NamespaceURI != XmlUtil.LfNamespace)
                return;

            // read attributes
            if (reader.MoveToFirstAttribute())
            {
                // Attribute names not listed are skipped, and a bad number or Guid makes
                // XmlConvert throw. When the loop ends, the reader is left on the last attribute,
                // not on the element.
                do
                {
                    if (reader.LocalName == "uuid")
                        EntryUuid = XmlConvert.ToGuid(reader.Value);
                    else if (reader.LocalName == "path")
                        EntryPath = ProtocolUtil.ToUserPath(reader.Value);
                    else if (reader.LocalName == "tocid")
                        EntryId = XmlConvert.ToInt32(reader.Value);
                    else if (reader.LocalName == "pageid")
                        PageId = XmlConvert.ToInt64(reader.Value);
                    else if (reader.LocalName == "pagenum")
                        PageNumber = XmlConvert.ToInt32(reader.Value);
                } while (reader.MoveToNextAttribute());
            }
        }
    }
}
