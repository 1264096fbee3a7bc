using System;
using System.Collections.Generic;
using System.Xml;

namespace Obnevio.RepositoryAccess
{
  /// <summary>
  /// Represents the LDAP properties of an LDAP directory entry. For all entries that are
  /// users or groups, the properties of the entry are indexed by their LDAP name for faster
  /// searches.
  /// <para>To get the identifier of the LDAP server profile that this entry was found on, query 
  /// the <see cref="LdapServerProfileId"/> property.
  /// </para>
  /// </summary>
  /// <seealso cref="LfDirectoryEntry.Properties"/>
  /// <seealso cref="LfPropertyValueCollection"/>
  /// <seealso cref="LfDirectorySearcher"/>
  public class LfPropertyCollection : Dictionary<string, LfPropertyValueCollection>
  {
    /// <summary>
    /// Builds the dictionary from an ldapattributes element at the reader's position. Any other
    /// node leaves the collection empty and the reader unmoved, which LfDirectoryEntry relies on
    /// not happening.
    /// </summary>
    internal LfPropertyCollection(XmlReader reader, int id)
    {
      LdapServerProfileId = id;

      LfPropertyValueCollection current = null;

      if (reader.LocalName == "ldapattributes" && reader.NamespaceURI == XmlUtil.LfNamespace && 
        reader.NodeType == XmlNodeType.Element)
      {
        // Reading past the empty element here moves the reader on. That lets the caller's continue
        // move forward instead of looping on the same node.
        if (reader.IsEmptyElement)
        {
          reader.Read();
          return;
        }

        while (!reader.EOF)
        {
          // Finish
          if (reader.LocalName == "ldapattributes" && reader.NamespaceURI ==  XmlUtil.LfNamespace && 
            reader.NodeType == XmlNodeType.EndElement)
          {
            break;
          }

          if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "ldapattribute")
          {
            string name = reader.GetAttribute("name");
            if (!String.IsNullOrEmpty(name))
            {
              // A missing type attribute is treated as 0. A value outside the enum is kept as is
              // and falls into the default string conversion.
              LdapPropertyType type = (LdapPropertyType)
                XmlConvert.ToInt32(reader.GetAttribute("type") ?? "0");

              current = LfPropertyValueCollection.FromXml(reader, name, type);
              // Add throws ArgumentException if the server repeats an attribute name.
              this.Add(name, current);
            }
          }

          reader.Read();
        }
      }
    }

    /// <summary>
    /// Gets the LDAP profile identifier of the LDAP server profile.
    /// </summary>
    /// <value>A integer, the LDAP server profile identifier.</value>
    public int LdapServerProfileId { get; private set; }
  }
}
