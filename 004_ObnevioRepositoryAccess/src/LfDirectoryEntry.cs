using System;
using System.Linq;
using System.Xml;
using Obnevio.RepositoryAccess.Data;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess
{
  /// <summary>
  /// Contains information about an LDAP directory entry. Instances of this class are
  /// returned from repository searches on the LDAP directory. You can also create your
  /// own instances if the distinguished name of an entry is known. The 
  /// <see cref="LfDirectoryEntry.LdapServerProfileId"/> identifier is used to enable
  /// searching the LDAP directory.
  /// </summary>
  /// <seealso cref="LfDirectorySearcher"/>
  /// <seealso cref="LfSearchResultCollection"/>
  /// <seealso cref="User"/>
  /// <seealso cref="Group"/>
  public class LfDirectoryEntry
  {
    /// <summary>
    /// Reads the children of a directoryentry element until its end tag. The id is given to the
    /// property collection so each property set records its server profile.
    /// </summary>
    internal LfDirectoryEntry(Session session, XmlReader reader, int id)
    {
      this.Session = session;
      this.LdapServerProfileId = id;

      while (!reader.EOF)
      {
        // Finish
        if (reader.LocalName == "directoryentry" && reader.NodeType == XmlNodeType.EndElement &&
             reader.NamespaceURI == XmlUtil.LfNamespace)
        {
          break;
        }

        if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == XmlUtil.LfNamespace)
        {
          int type;
          switch (reader.LocalName)
          {
            // These cases continue rather than break, because ReadElementContent and the property
            // collection already move the reader past the element. The Read at the bottom of the
            // loop would otherwise skip the next sibling.
            case "name":
               this.DistinguishedName = reader.ReadElementContentAsString();
              continue;
            case "directoryentrytype":
              type = reader.ReadElementContentAsInt();
              this.DirectoryEntryType = (DirectoryEntryType)type;
              continue;
            // The reader is left on the ldapattributes end tag, or just past an empty one. The
            // next pass then steps over it.
            case "ldapattributes":
              this.Properties = new LfPropertyCollection(reader, id);
              continue;
            default:
              break;
          }
        }

        reader.Read();
      }
    }

    /// <summary>
    /// Creates a new instance of <see cref="LfDirectoryEntry"/> with 
    /// the specified distinguished name.
    /// </summary>
    /// <param name="ldapProfileId">The LDAP profile identifier of the LDAP server profile.</param>
    /// <param name="distinguishedName">The distinguished name of the LDAP directory entry.</param>
    public LfDirectoryEntry(int ldapProfileId, string distinguishedName)
    {
      this.LdapServerProfileId = ldapProfileId;
      this.DistinguishedName = distinguishedName;
    }

    /// <summary>
    /// Gets the Session object representing the user's connection to the repository.
    /// </summary>
    /// <value>The <see cref="Session"/> object.</value>
    public Session Session { get; private set; }

    /// <summary>
    /// Gets the distinguished name of the LDAP directory entry.
    /// </summary>
    /// <value>A string, the LDAP distinguished name.</value>
    public string DistinguishedName { get; private set; }

    /// <summary>
    /// Gets the collection of the directory entry's properties. 
    /// </summary>
    /// <value>A <see cref="LfPropertyCollection"/> object, the properties collection of the 
    /// directory entry.</value>
    public LfPropertyCollection Properties { get; private set; }

    /// <summary>
    /// Gets the directory entry type of the LDAP directory entry.
    /// </summary>
    /// <value>A <see cref="DirectoryEntryType"/> object that identifies the directory entry type
    /// of the LDAP directory entry.</value>
    public DirectoryEntryType DirectoryEntryType { get; private set; }

    /// <summary>
    /// Gets the LDAP profile identifier of the LDAP server profile.
    /// </summary>
    /// <value>A integer, the LDAP server profile identifier.</value>
    public int LdapServerProfileId { get; private set; }

    /// <summary>
    /// Conducts a single-level search from the current object.  
    /// </summary>
    /// <param name="pageSize">Determines how to retrieve data from the LDAP server.  If
    /// the LDAP server profile has a page size, this value will be ignored.</param>
    /// <param name="loadProperties">If set to <see langword="true"/>, will retrieve all 
    /// properties of all children.</param>
    /// <param name="asynchronous">If set to True, will cause asynchronous server communication.
    /// This is only recommended for clients running on .NET 4.0 or above.</param>
    /// <param name="flags">A <see cref="LfDirectorySearchFlags"/> value that represents how
    /// this search should be preformed. </param>
    /// <returns>
    /// Returns an <see cref="LfSearchResultCollection"/> object that represents a list of 
    /// the specified child objects.
    /// </returns>
    public LfSearchResultCollection GetChildren(int pageSize, bool loadProperties,
      bool asynchronous, LfDirectorySearchFlags flags)
    {
      // The search is a single level below this entry, on the same server profile as this entry.
      LfDirectorySearcher searcher = new LfDirectorySearcher(this.Session)
      {
        PageSize = pageSize,
        LoadProperties = loadProperties,
        Asynchronous = asynchronous,
        SearchRoot = this,
        LdapServerProfileId = this.LdapServerProfileId,
        Flags = flags
      };

      return searcher.FindChildren();
    }
  }
}
