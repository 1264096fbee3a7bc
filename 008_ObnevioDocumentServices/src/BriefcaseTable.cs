using System.Xml;

namespace Obnevio.DocumentServices
{
    /// <summary>
    /// The briefcase files the manifest names, each imported on its own into a folder below the
    /// root path. The table has no name, so it is not written into the main briefcase.
    /// </summary>
    internal class BriefcaseTable : Table
    {
        public BriefcaseTable(TableManager tableManager, string name)
            : base(tableManager, name)
        {
            XmlElement root = CreateElement("briefcases");
            content.AppendChild(root);
        }

        public override void Load()
        {
            XmlElement importRoot = tableManager.GetRootElement();
            XmlNode briefcasesNode = tableManager.SelectSingleNode(importRoot, "child::LF:briefcases");
            if (briefcasesNode == null)
            {
                return;
            }

            foreach (XmlNode node in tableManager.SelectNodes(briefcasesNode, "child::LF:briefcase"))
            {
                // A briefcase whose file cannot be found is left out; ConvertRefFiles has
                // issued the warning.
                string file = ConvertRefFiles(node);
                if (string.IsNullOrEmpty(file))
                {
                    continue;
                }

                XmlElement briefcase = CreateElement("briefcase");
                AddAttribute(briefcase, "ds_external", file);
                AddAttribute(briefcase, node.Attributes, "path", "ds_path", "");
                content.DocumentElement.AppendChild(briefcase);
            }
        }
    }
}
