/*
 * Builds an XML table whose document opens with a UTF-8 declaration and a versiongroups root
 * carrying version 1.0; Load does nothing.
 */
using System.Xml;

namespace Obnevio.DocumentServices
{
    class VersionGroupTable : Table
    {
        public VersionGroupTable(TableManager tableManager, string name)
            : base(tableManager, name)
        {
            // The declaration is appended first because XmlDocument requires it before the root
            // element.
            content.AppendChild(content.CreateXmlDeclaration("1.0", "UTF-8", null));
            XmlElement xmle = CreateElement("versiongroups");
            AddAttribute(xmle, null, "version", "version", "1.0");
            content.AppendChild(xmle);
        }

        public override void Load()
        {
        }
    }
}
