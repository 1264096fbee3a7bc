using System;
using System.Xml;
using System.Collections.Generic;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// A collection of access rights for grant or deny.
    /// We received all of the access rights in a &lt;D:grant&gt; or &lt;D:deny&gt; tag. 
    /// All rights wrapped in this tag will be the same access control type: Allow or Deny.
    /// </summary>
    internal class AccessRightCollection
    {
        /// <summary>
        /// Gets an array of access rights.
        /// </summary>
        public String[] Rights { get { return rights.ToArray(); } }

        /// <summary>
        /// Rights are kept in the order received, duplicates included. The Rights property returns
        /// a new array on each call.
        /// </summary>
        List<String> rights = new List<String>();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="reader">Initial XmlReader</param>
        public AccessRightCollection(XmlReader reader)
        { }

        /// <summary>
        /// Parses access rights from a XmlReader.
        /// </summary>
        /// <param name="reader">An XmlReader object</param>
        public void FromXml(XmlReader reader)
        {
            // Every element inside D:privilege adds its local name, whatever its depth. Its prefix
            // is dropped, so names from different namespaces look the same.
            if (reader.NodeType == XmlNodeType.Element && reader.Prefix == "D" && reader.LocalName == "privilege")
            {
                if (!reader.IsEmptyElement)
                {
                    while (reader.Read() && !(reader.NodeType == XmlNodeType.EndElement && reader.Prefix == "D" && reader.LocalName == "privilege"))
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            this.rights.Add(reader.LocalName);
                        }
                    }
                }
            }
        }
    }
}
