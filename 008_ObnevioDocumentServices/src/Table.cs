/*
 * Base for the XML tables written into a volume backup. Each instance owns one XmlDocument plus a
 * namespace manager mapping the LF prefix used by Select and SelectSingle, and CreateElement
 * places every new element in that same namespace. Subclasses fill the document in Load with the
 * attribute helpers here, while source lookups, warnings and temporary files go through the shared
 * TableManager.
 */
using System;
using System.Xml;
using System.IO;

namespace Obnevio.DocumentServices
{
    /// <summary>
    /// Represents a table in the volume backup file. 
    /// </summary>
    internal abstract class Table
    {
        #region Internal Methods

        /// <summary>
        /// Loads the data from xml presentation.
        /// </summary>
        public abstract void Load();

        #endregion Internal Methods

        #region Protected Methods

        /// <summary>
        /// The namespace registered here matches the one CreateElement uses, so Select queries with
        /// the LF prefix find the elements this table creates.
        /// </summary>
        public Table(TableManager tableManager, string name)
        {
            content = new XmlDocument();
            contentNs = new XmlNamespaceManager(content.NameTable);
            contentNs.AddNamespace("LF", "http://obnevio.com/namespaces/cr/");

            this.tableManager = tableManager;
            this.name = name;
        }

        public string GetName()
        {
            return name;
        }

        public XmlDocument GetDocument()
        {
            return content;
        }

        public XmlNodeList Select(string xpath)
        {
            return content.SelectNodes(xpath, contentNs);
        }

        public XmlNode SelectSingle(string xpath)
        {
            return content.SelectSingleNode(xpath, contentNs);
        }

        protected XmlElement CreateElement(string localName)
        {
            return content.CreateElement("LF", localName, "http://obnevio.com/namespaces/cr/");

        }

        protected void IssueWarning(XmlNode node, string message, Exception e)
        {
            tableManager.IssueWarning(node, message, e);
        }

        protected void IssueWarning(XmlNode node, string message)
        {
            IssueWarning(node, message, null);
        }

        protected string GetTempFile()
        {
            return GetTempFile(null);
        }

        protected string GetTempFile(string extension)
        {
            return tableManager.GetTempFile(extension);
        }

        /// <summary>
        /// Adds an attribute to the element.
        /// </summary>
        /// <param name="root">Target element</param>
        /// <param name="name">Attribute name</param>
        /// <param name="value">Attribute value</param>
        protected void AddAttribute(XmlElement root, string name, string value)
        {
            // The attribute has no namespace; Append replaces any attribute of the same name
            // already on the element.
            XmlAttribute attr = content.CreateAttribute(name);
            attr.Value = value;
            root.Attributes.Append(attr);
        }

        /// <summary>
        /// Copy attribute from source attributes.
        /// </summary>
        /// <param name="root">Target element</param>
        /// <param name="attrs">Source attributes collection</param>
        /// <param name="importName">Source attribute name</param>
        /// <param name="exportName">Target attribute name</param>
        /// <param name="defaultValue">Attribute default value</param>
        protected void AddAttribute(XmlElement root, XmlAttributeCollection attrs, string importName, string exportName, string defaultValue)
        {
            XmlAttribute attr = content.CreateAttribute(exportName);

            // Only an absent source attribute takes the default; a present but empty one is copied
            // as empty. Null attrs counts as absent, which lets callers force the default.
            if (attrs == null || attrs[importName] == null)
            {
                attr.Value = defaultValue;
            }
            else
            {
                attr.Value = attrs[importName].Value;
            }

            root.Attributes.Append(attr);
        }

        protected string ConvertRefFiles(XmlNode node)
        {
            return ConvertRefFiles(node, null);
        }

        /// <summary>
        /// Resolves the ref attribute of a fileref child to an existing file path, or returns null
        /// when there is no fileref. Any failure, such as a missing ref attribute, a path outside
        /// basePath or a missing file, is reported as a warning and also returns null.
        /// </summary>
        protected string ConvertRefFiles(XmlNode node, string basePath)
        {
            try
            {
                string refPath = null;
                XmlNode refNode = tableManager.SelectSingleNode(node, "child::LF:fileref");
                if (refNode != null)
                {
                    if (String.IsNullOrEmpty(basePath))
                    {
                        refPath = refNode.Attributes["ref"].Value;
                    }
                    else
                    {
                        refPath = Path.Combine(basePath, refNode.Attributes["ref"].Value);
                        string baseFull = Path.GetFullPath(basePath);
                        // The trailing separator makes the prefix test match whole folder names,
                        // so with base C:\data a ref resolving to C:\data2\x is rejected.
                        if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                        {
                            baseFull += Path.DirectorySeparatorChar;
                        }
                        // Both sides are full paths with segments such as .. already resolved, and
                        // the comparison ignores case.
                        if (!Path.GetFullPath(refPath).StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new UnauthorizedAccessException();
                        }
                    }
                    if (!File.Exists(refPath))
                    {
                        throw new FileNotFoundException();
                    }
                    return refPath;
                }

                return null;
            }
            catch (Exception ex)
            {
                IssueWarning(node, Properties.Resources.ERR_IMPENG_EXFILE, ex);
                // Ignore the document and continue
                return null;
            }
        }

        /// <summary>
        /// Copy boolean attribute from source attributes.
        /// </summary>
        /// <param name="root">Target element</param>
        /// <param name="attrs">Source attributes collection</param>
        /// <param name="importName">Source attribute name</param>
        /// <param name="exportName">Target attribute name</param>
        /// <param name="defaultValue">Attribute default value</param>
        protected void AddAttribute(XmlElement root, XmlAttributeCollection attrs, string importName, string exportName, bool defaultValue)
        {
            XmlAttribute attr = content.CreateAttribute(exportName);
            bool value = defaultValue;

            if (attrs != null && attrs[importName] != null)
            {
                // Accepts values such as true, false, 1 and 0; anything else throws
                // FormatException to the caller. The result is written as 1 or 0.
                value = XmlConvert.ToBoolean(attrs[importName].Value);
            }
            attr.Value = (value ? "1" : "0");
            root.Attributes.Append(attr);
        }
        #endregion Protected Methods

        #region Protected Fields

        protected TableManager tableManager;
        /// <summary>
        /// The document the subclass fills; VolumeFileEnumerator reads it through GetDocument.
        /// </summary>
        protected XmlDocument content; 
        protected string name;
        protected XmlNamespaceManager contentNs;

        #endregion Protected Fields
    }
}
