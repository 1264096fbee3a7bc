using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Obnevio.RepositoryAccess
{
  /// <summary>
  /// A list of property values, all represented by one property name.
  /// Each item in the list has an LDAP type, which is represented by an
  /// <see cref="LdapPropertyType"/> value. The appropriate .NET type of
  /// that value can be obtained from <see cref="LfSearchResultCollection.GetPropertyType"/>.
  /// </summary>
  public class LfPropertyValueCollection : CollectionBase
  {
    /// <summary>
    /// Gets the name of the LDAP property.
    /// </summary>
    /// <value>A string, the name of the LDAP property.</value>
    public string PropertyName { get; private set; }

    /// <summary>
    /// Gets the property value represented by the specified index.
    /// </summary>
    /// <param name="index">The index of the collection to return.</param>
    public object this[int index]
    {
      get { return this.List[index]; }
    }

    /// <summary>
    /// Gets a value indicating whether the collection contains the specified value.
    /// </summary>
    /// <param name="value">The property value to locate.</param>
    /// <returns>True if the value is found in the collection; otherwise false.</returns>
    public bool Contains(object value)
    {
      return this.List.Contains(value);
    }

    /// <summary>
    /// Copies the elements of the collection to a one-dimensional Array, starting at the
    /// target index.
    /// </summary>
    /// <param name="array">The one-dimensional array that is the destination of the copied
    /// elements.</param>
    /// <param name="index">The index at which copying  begins.</param>
    public void CopyTo(object[] array, int index)
    {
      this.List.CopyTo(array, index);
    }

    /// <summary>
    /// Returns the index of a specified item in the collection; otherwise -1.
    /// </summary>
    /// <param name="value">The property value to search for.</param>
    /// <returns>The index of the specified item in the collection; otherwise -1.</returns>
    public int IndexOf(object value)
    {
      return this.List.IndexOf(value);
    }

    /// <summary>
    /// Adds the property value to the collection.
    /// </summary>
    /// <param name="value">The property value to add.</param>
    /// <returns>Returns the index number of this item in the collection.</returns>
    public int Add(object value)
    {
      return this.List.Add(value);
    }

    /// <summary>
    /// Reads the values of one ldapattribute element into a new collection. The reader must be
    /// positioned on that element's start tag. On return it rests on the matching end tag, or on
    /// the same empty element, so the caller's own Read moves past it.
    /// </summary>
    internal static LfPropertyValueCollection FromXml(XmlReader reader, string propName, 
      LdapPropertyType type)
    {
      LfPropertyValueCollection coll = new LfPropertyValueCollection();
      coll.PropertyName = propName;

      // If the reader is not on an ldapattribute start element, an empty collection is returned
      // and the reader is not moved.
      if (reader.LocalName == "ldapattribute" && 
        reader.NamespaceURI == XmlUtil.LfNamespace && 
        reader.NodeType == XmlNodeType.Element)
      {
        // A self-closing ldapattribute has no values and no end tag, so scanning on would run into
        // the sibling elements.
        if (reader.IsEmptyElement)
          return coll;

        while (!reader.EOF)
        {
          // Finish
          if (reader.LocalName == "ldapattribute" && 
            reader.NamespaceURI == XmlUtil.LfNamespace && 
            reader.NodeType == XmlNodeType.EndElement)
          {
            break;
          }

          // Each value should be an Element, but if the XML sent back is
          // somehow malformed, it's better to just skip it.
          if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "v"
            && reader.NamespaceURI == XmlUtil.LfNamespace)
          {
            // An empty v element still adds an entry, converted from null. The index of each value
            // therefore matches its position in the XML.
            if (reader.IsEmptyElement)
              coll.List.Add(PropValToLdapAttribute(null, type));
            else
              coll.List.Add(PropValToLdapAttribute(reader.ReadString(), type));
          }

          // ReadString already stops on the v end tag, so this Read moves past it. Any other node
          // is skipped one step at a time.
          reader.Read();
        }
      }

      return coll;
    }

    /// <summary>
    /// Turns the raw text of one value into the .NET type for the given LDAP type. Empty text gives
    /// null for Date, Integer and Long, so missing values do not throw. Text that is present but
    /// malformed still throws FormatException from Parse.
    /// </summary>
    private static object PropValToLdapAttribute(string raw, LdapPropertyType type)
    {
      switch (type)
      {
        case LdapPropertyType.Null:
          return null;
        case LdapPropertyType.Binary:
          // Missing text becomes an empty byte array, not null.
          return Convert.FromBase64String(raw ?? "");
        case LdapPropertyType.Bool:
          // Only the exact text "1" is true. "true", empty text and null all give false.
          return raw == "1";
        case LdapPropertyType.Date:
          if (String.IsNullOrEmpty(raw))
            return null;
          // Parse uses the invariant culture, so the same text gives the same date on every
          // machine.
          return DateTime.Parse(raw, CultureInfo.InvariantCulture);
        case LdapPropertyType.Integer:
          if (String.IsNullOrEmpty(raw))
            return null;
          return Int32.Parse(raw);
        case LdapPropertyType.Long:
          if (String.IsNullOrEmpty(raw))
            return null;
          return Int64.Parse(raw);
        case LdapPropertyType.String:
          return raw;
        // Unknown types keep the raw string, so new server types still load.
        default:
          return raw;
      }
    }
  }
}
