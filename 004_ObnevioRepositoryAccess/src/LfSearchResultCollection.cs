using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;

namespace Obnevio.RepositoryAccess
{
  /// <summary>
  /// The directory entries found by an <see cref="LfDirectorySearcher"/> search, in the order the
  /// server returned them.
  /// </summary>
  /// <seealso cref="LfDirectoryEntry"/>
  public class LfSearchResultCollection : ReadOnlyCollection<LfDirectoryEntry>
  {
    /// <summary>
    /// Reads every directoryentry element of the reply at once, because the reader is disposed
    /// when the search returns. id is the LDAP server profile the entries were found on.
    /// </summary>
    internal LfSearchResultCollection(XmlReader reader, int id, Session session)
      : base(new List<LfDirectoryEntry>())
    {
      while (reader.ReadToFollowing("directoryentry", XmlUtil.LfNamespace))
      {
        // The entry reads its children up to its own end tag.
        this.Items.Add(new LfDirectoryEntry(session, reader, id));
      }
    }
  }
}
