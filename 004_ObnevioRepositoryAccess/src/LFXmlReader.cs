using System.IO;
using System.Xml;

namespace Obnevio.RepositoryAccess
{
  /// <summary>The XmlReader behind XmlUtil.GetStdReader, for the XML replies of the server.</summary>
  internal sealed class LFXmlReader : XmlTextReader
  {
    /// <summary>
    /// Whitespace between elements is skipped, so the readers see the same nodes whether or not
    /// the reply is indented.
    /// </summary>
    public LFXmlReader(Stream input)
      : base(input)
    {
      WhitespaceHandling = WhitespaceHandling.None;
    }
  }
}
