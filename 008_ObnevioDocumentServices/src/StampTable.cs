/*
 * Builds the stamp table: an XML document with a "stamps" root at version 1.0, holding one "stamp"
 * element per stamp. Load copies each named stamp from the import document's LF:stamps section.
 * InsertItem adds stamps fetched from the repository. Both share one counter, so stamp ids are
 * consecutive and unique across the two sources. TableManager.ContainsStamp later finds entries by
 * their stampName attribute.
 */
using System.Xml;
using System.Security.Principal;
using System.IO;
using Obnevio.RepositoryAccess;

namespace Obnevio.DocumentServices
{
  internal class StampTable : Table
  {
    /// <summary>
    /// The next id to assign. It starts at 1 and goes up after each appended stamp, so ids run 1,
    /// 2, 3 in the order stamps are added.
    /// </summary>
    int stampId;

    public StampTable(TableManager tableManager, string name)
      : base(tableManager, name)
    { this.content.AppendChild(this.content.CreateXmlDeclaration("1.0", "UTF-8", null));

      XmlElement root = this.CreateElement("stamps");
      this.AddAttribute(root, null, "version", "version", "1.0");
      this.content.AppendChild(root);
      stampId = 1;
    }

    public override void Load()
    { XmlElement importRoot = tableManager.GetRootElement();
      XmlNode stampsNode = tableManager.SelectSingleNode(importRoot, "child::LF:stamps");
      if (stampsNode != null)
      { XmlNodeList stampNodes = tableManager.SelectNodes(stampsNode, "child::LF:stamp");
        string stampOwner;
        SecurityIdentifier ownerSid;
        foreach (XmlNode node in stampNodes)
        { if (node.Attributes["name"] != null && !string.IsNullOrEmpty(node.Attributes["name"].Value))
          { stampOwner = "NULL";
            if (node.Attributes["owner"] != null)
            { ownerSid = tableManager.GetSidByName(node.Attributes["owner"].Value);
              if (ownerSid != null)
                stampOwner = ownerSid.Value;
            }
            XmlElement elem = CreateElement("stamp");
            this.AddAttribute(elem, "stampId", XmlConvert.ToString(stampId));
            this.AddAttribute(elem, node.Attributes, "name", "stampName", string.Empty);
            this.AddAttribute(elem, "stampOwner", stampOwner);
            string imageFile = ConvertRefFiles(node, null);
            string hex;
            // An empty or null file result stores just "0x" as the data. Otherwise the file's
            // bytes are hex-encoded.
            if (string.IsNullOrEmpty(imageFile))
              hex = "0x";
            else
              hex = DSUtil.HexEncodeFile(14, imageFile);
            this.AddAttribute(elem, "data", hex);
            this.content.DocumentElement.AppendChild(elem);
            stampId++;
          }
        }
      }
    }

    /// <summary>
    /// Owners are written as SID strings, with "NULL" when the stamp has no owner SID. This is the
    /// same convention Load uses.
    /// </summary>
    public int InsertItem(StampInfo stamp)
    { XmlNode root = this.content.DocumentElement;
      XmlElement node = this.CreateElement("stamp");

      this.AddAttribute(node, "stampId", XmlConvert.ToString(stampId));
      this.AddAttribute(node, "stampName", stamp.Name);
      this.AddAttribute(node, "stampOwner", stamp.OwnerSid != null ? stamp.OwnerSid.Value : "NULL");
      string imageHex = DSUtil.HexEncodeFile(new MemoryStream(stamp.ImageData));
      this.AddAttribute(node, null, "image", "data", imageHex);

      root.AppendChild(node);

      // Returns the id just assigned and then moves the counter on, so the next stamp gets the
      // following number.
      return stampId++;
    }
  }
}
