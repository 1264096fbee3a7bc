using System.Xml;
using Obnevio.RepositoryAccess;

namespace Obnevio.DocumentServices
{
    /// <summary>
    /// Builds link.xml from the repository's link types the entries' links name. Ids are given
    /// in order from 1.
    /// </summary>
    internal class LinkTypeTable : Table
    {
        int linkTypeId;

        public LinkTypeTable(TableManager tableManager, string name)
            : base(tableManager, name)
        {
            content.AppendChild(content.CreateXmlDeclaration("1.0", "UTF-8", null));
            XmlElement root = CreateElement("entrylinktypes");
            AddAttribute(root, null, "version", "version", "1.0");
            content.AppendChild(root);
            linkTypeId = 1;
        }

        /// <summary>
        /// The manifest names link types only on the links themselves; they are inserted as
        /// EntryTable meets them.
        /// </summary>
        public override void Load()
        {
        }

        public int InsertItem(EntryLinkTypeInfo linkType)
        {
            XmlElement node = CreateElement("linktype");
            AddAttribute(node, "id", XmlConvert.ToString(linkTypeId));
            AddAttribute(node, "desc", linkType.Description ?? "");
            AddAttribute(node, "src", linkType.SourceLabel);
            AddAttribute(node, "dest", linkType.TargetLabel);
            content.DocumentElement.AppendChild(node);

            return linkTypeId++;
        }
    }
}
