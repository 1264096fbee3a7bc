/*
 * Holds the import XML document and a repository session, and builds seven tables in a fixed
 * order, loading each from the import document. Other methods reach a table by its array index and
 * cast it to the expected type, so MakeTables must run before any of them. Query methods turn
 * XPath matches into item arrays that describe external files for entries, pages and briefcases.
 * Contains methods search a table by case-insensitive name. Insert methods fetch details through
 * the session, add them to a table, and turn specific repository error codes into 0 or null.
 * Warnings and new temp files are reported through the two events.
 */
using System;
using System.Globalization;
using System.Xml;
using System.Security.Principal;
using Obnevio.RepositoryAccess;

namespace Obnevio.DocumentServices
{
  /// <summary>
  /// Notifies that a warning has occurred during import.
  /// </summary>
  /// <param name="element">The xml element being imported when the warning occurred.</param>
  /// <param name="message">Warning message</param>
  /// <param name="e">The exception that caused the message</param>
  internal delegate void WarningOccurs(XmlNode element, string message, Exception e);

  /// <summary>
  /// Notifies that a temp file has been created.
  /// </summary>
  /// <param name="tempFile">The path of the temp file created.</param>
  internal delegate void TempFileCreated(string tempFile);

  /// <summary>
  /// Holds the Xml Document on which the engine is working. It allows Xml
  /// loading and querying and has table-related methods like get, and add
  /// </summary>
  internal class TableManager
  {
    /// <summary>
    /// Binds the "LF" prefix, so XPath run through SelectSingleNode and SelectNodes can name import
    /// elements.
    /// </summary>
    XmlNamespaceManager manager;
    XmlDocument importXml;
    Session session;
    /// <summary>
    /// Null until MakeTables runs. The fixed indexes are: 0 fields, 1 tags, 2 stamps, 3 link types,
    /// 4 version groups, 5 entries, 6 briefcases.
    /// </summary>
    Table[] tables;

    public event WarningOccurs Warning;
    public event TempFileCreated NewTempFile;

    /// <summary>
    /// Before MakeTables runs, this returns Fail. After that, it takes the value from the entry
    /// table at index 5.
    /// </summary>
    public FolderConflictStrategy FolderConflictAction
    {
      get
      { if (tables != null && tables.Length > 0)
        { EntryTable entryTable = (EntryTable)tables[5];
          return entryTable.FolderConflictAction;
        }
        return FolderConflictStrategy.Fail;
      }
    }

    public DocumentConflictStrategy DocumentConflictAction
    {
      get
      { if (tables != null && tables.Length > 0)
        { EntryTable entryTable = (EntryTable)tables[5];
          return entryTable.DocumentConflictAction;
        }
        return DocumentConflictStrategy.Fail;
      }
    }

    public TableManager(XmlDocument xmlDoc, Session session)
    {
      this.importXml = xmlDoc;
      this.session = session;
      this.manager = new XmlNamespaceManager(xmlDoc.NameTable);
      this.manager.AddNamespace("LF", DSUtil.LFImportNamespace);
    }

    public void MakeTables()
    {
      // The order here is the index order that every cast in this class relies on. The briefcase
      // table gets a null name.
      tables = new Table[7];

      tables[0] = new FieldTable(this, "prop.xml");
      tables[1] = new TagTable(this, "tag.xml");
      tables[2] = new StampTable(this, "stamp.xml");
      tables[3] = new LinkTypeTable(this, "link.xml");
      tables[4] = new VersionGroupTable(this, "vergrp.xml");
      tables[5] = new EntryTable(this, "toc.xml");
      tables[6] = new BriefcaseTable(this, null);

      // Load runs only after the array is fully filled, in index order, so a table loading itself
      // can already reach this manager's other tables.
      for (int i = 0; i < tables.Length; i++)
      { tables[i].Load();
      }
    }

    public Table[] QueryTables()
    { return tables;
    }

    public ElectFileItem[] QueryEFiles()
    { EntryTable entryTable = (EntryTable)tables[5];
      // Documents and alternate documents are matched by storeid, and annotations by
      // attach_storeid. That is why the ann branch below reads a different attribute.
      XmlNodeList fileNodes = entryTable.Select("//LF:edoc[@storeid] | //LF:altedoc[@storeid] | //LF:ann[@attach_storeid]");
      ElectFileItem[] items = new ElectFileItem[fileNodes.Count];
      string storeIdStr;
      string externalPath;
      XmlNode node;
      for (int i = 0; i < fileNodes.Count; i++)
      { storeIdStr = "0";
        externalPath = null;
        node = fileNodes[i];
        if (node.LocalName == "edoc")
        { storeIdStr = node.Attributes["storeid"].Value;
          externalPath = node.Attributes["ds_external"].Value;
        }
        else if (node.LocalName == "altedoc")
        { storeIdStr = node.Attributes["storeid"].Value;
          externalPath = node.Attributes["ds_external"].Value;
        }
        else if (node.LocalName == "ann")
        { storeIdStr = node.Attributes["attach_storeid"].Value;
          externalPath = node.Attributes["ds_external"].Value;
        }
        items[i] = new ElectFileItem();
        items[i].ExternalPath = externalPath;
        // XmlConvert.ToInt32 throws FormatException when the store id is not a plain integer.
        items[i].StoreId = XmlConvert.ToInt32(storeIdStr);
      }
      return items;
    }

    public PageItem[] QueryPages()
    { EntryTable entryTable = (EntryTable)tables[5];
      XmlNodeList pageNodes = entryTable.Select("//LF:pg[@storeid]");
      PageItem[] items = new PageItem[pageNodes.Count];
      XmlNode node;
      string storeIdStr;
      XmlAttribute externalImageAttr;
      XmlAttribute externalTextAttr;
      XmlAttribute externalLocationAttr;
      XmlAttribute textBeginAttr;
      XmlAttribute textEndAttr;
      for (int i = 0; i < pageNodes.Count; i++)
      { node = pageNodes[i];
        storeIdStr = node.Attributes["storeid"].Value;
        externalImageAttr = node.Attributes["ds_external_image"];
        externalTextAttr = node.Attributes["ds_external_text"];
        externalLocationAttr = node.Attributes["ds_external_location"];
        textBeginAttr = node.Attributes["ds_text_begin"];
        textEndAttr = node.Attributes["ds_text_end"];
        items[i] = new PageItem();
        items[i].StoreId = XmlConvert.ToInt32(storeIdStr);
        items[i].ExternalImage = externalImageAttr == null ? null : externalImageAttr.Value;
        items[i].ExternalText = externalTextAttr == null ? null : externalTextAttr.Value;
        items[i].ExternalLocation = externalLocationAttr == null ? null : externalLocationAttr.Value;
        // -1 marks a missing offset. PageItem.GetTarEntries treats a negative value as "use the
        // whole text file".
        items[i].TextBegin = textBeginAttr == null ? -1 : XmlConvert.ToInt64(textBeginAttr.Value);
        items[i].TextEnd = textEndAttr == null ? -1 : XmlConvert.ToInt64(textEndAttr.Value);
      }
      return items;
    }

    public BriefcaseItem[] QueryBriefcases()
    { BriefcaseTable table = (BriefcaseTable)tables[6];
      XmlNodeList briefcaseNodes = table.Select("//LF:briefcase");
      BriefcaseItem[] items = new BriefcaseItem[briefcaseNodes.Count];
      XmlNode node;
      XmlAttribute externalAttr;
      XmlAttribute pathAttr;
      for (int i = 0; i < briefcaseNodes.Count; i++)
      { node = briefcaseNodes[i];
        externalAttr = node.Attributes["ds_external"];
        pathAttr = node.Attributes["ds_path"];
        items[i] = new BriefcaseItem();
        items[i].ExternalPath = externalAttr == null ? null : externalAttr.Value;
        items[i].TargetFolder = pathAttr == null ? null : pathAttr.Value;
      }
      return items;
    }

    public BriefcaseFieldMatchStrategy QueryFieldMatchStrategy(string fieldName)
    { FieldTable table = (FieldTable)tables[0];
      XmlNodeList fieldNodes = table.Select("//LF:prop");
      foreach (XmlNode node in fieldNodes)
      { XmlAttribute nameAttr = node.Attributes["name"];
        // Compares case-insensitively. The first matching prop that has ds_on_conflict decides the
        // result. A match without that attribute lets the search go on, and when nothing decides,
        // the result is Create.
        if (nameAttr != null && string.Compare(fieldName, nameAttr.Value, true) == 0)
        { XmlAttribute conflictAttr = node.Attributes["ds_on_conflict"];
          if (conflictAttr != null)
            return ConflictActionFromString(conflictAttr.Value);
        }
      }
      return BriefcaseFieldMatchStrategy.Create;
    }

    public BriefcaseFieldMatchStrategy QueryTemplateMatchStrategy(string psetName)
    { FieldTable table = (FieldTable)tables[0];
      XmlNodeList templateNodes = table.Select("//LF:pset");
      foreach (XmlNode node in templateNodes)
      { XmlAttribute nameAttr = node.Attributes["name"];
        if (nameAttr != null && string.Compare(psetName, nameAttr.Value, true) == 0)
        { XmlAttribute conflictAttr = node.Attributes["ds_on_conflict"];
          if (conflictAttr != null)
            return ConflictActionFromString(conflictAttr.Value);
        }
      }
      return BriefcaseFieldMatchStrategy.Create;
    }

    /// <summary>
    /// "rename" maps to Create, "merge" to Match and "ignore" to IgnoreField. Any other value maps
    /// to Match. So a missing attribute gives Create through the callers, but an unrecognized value
    /// such as "skip" gives Match.
    /// </summary>
    private static BriefcaseFieldMatchStrategy ConflictActionFromString(string str)
    { switch (str)
      {
      case "rename":
        return BriefcaseFieldMatchStrategy.Create;
      case "merge":
        return BriefcaseFieldMatchStrategy.Match;
      case "ignore":
        return BriefcaseFieldMatchStrategy.IgnoreField;
      default:
        return BriefcaseFieldMatchStrategy.Match;
      }
    }

    /// <summary>
    /// Returns the id of the first linktype whose src and dest both match, ignoring case. It
    /// returns 0 when none match.
    /// </summary>
    public int ContainsLinkType(string sourceLabel, string targetLabel)
    { LinkTypeTable table = (LinkTypeTable)tables[3];
      XmlNodeList linkTypeNodes = table.Select("//LF:linktype");
      foreach (XmlNode node in linkTypeNodes)
      { XmlAttribute nameAttrSrc = node.Attributes["src"];
        XmlAttribute nameAttrDest = node.Attributes["dest"];
        if (nameAttrSrc != null && nameAttrDest != null && string.Compare(nameAttrSrc.Value, sourceLabel, true) == 0 && string.Compare(nameAttrDest.Value, targetLabel, true) == 0)
        { XmlAttribute idAttr = node.Attributes["id"];
          return XmlConvert.ToInt32(idAttr.Value);
        }
      }
      return 0;
    }
        public int InsertLinkType(string sourceLabel, string targetLabel)
        {
            LinkTypeTable table = (LinkTypeTable)tables[3];
            StringComparer strComparer = StringComparer.InvariantCultureIgnoreCase;
            // Goes through every link type in the repository and adds the first one whose labels
            // match. The using block disposes the reader even on the early return. It returns 0
            // when the repository has no match.
            using (EntryLinkTypeInfoReader linkTypeInfoReader = Obnevio.RepositoryAccess.EntryLinkType.EnumAll(session))
            {
                // Go through link types one by one to find match
                foreach (EntryLinkTypeInfo linkTypeInfo in linkTypeInfoReader)
                {
                    if (strComparer.Compare(linkTypeInfo.SourceLabel, sourceLabel) == 0 && strComparer.Compare(linkTypeInfo.TargetLabel, targetLabel) == 0)
                    {
                        return table.InsertItem(linkTypeInfo);
                    }
                }
            }

            return 0;
    }

    public bool ContainsField(string fieldName)
    { FieldTable table = (FieldTable)tables[0];
      XmlNodeList fieldNodes = table.Select("//LF:prop");
      foreach (XmlNode node in fieldNodes)
      { XmlAttribute nameAttr = node.Attributes["name"];
        if (nameAttr != null && string.Compare(fieldName, nameAttr.Value, true) == 0)
          return true;
      }
      return false;
    }

    public string InsertField(string field)
    { try
      { FieldTable table = (FieldTable)tables[0];
        // Repository error code 9016 makes this return null instead of a name. Any other
        // repository error is thrown again.
        FieldInfo info = Obnevio.RepositoryAccess.Field.GetInfo(field, session);
        table.InsertItem(info);
        return field;
      }
      catch (ObnevioRepositoryException e)
      { if (e.ErrorCode == 9016)
          return null;
        else
          throw e;
      }
    }

    public bool ContainsTemplate(string templateName)
    { FieldTable table = (FieldTable)tables[0];
      XmlNodeList templateNodes = table.Select("//LF:pset");
      foreach (XmlNode node in templateNodes)
      { XmlAttribute nameAttr = node.Attributes["name"];
        if (nameAttr != null && String.Compare(templateName, nameAttr.Value, true) == 0)
          return true;
      }
      return false;
    }

    public string InsertTemplate(string template)
    { try
      { FieldTable table = (FieldTable)tables[0];
        // Repository error code 9015 returns null. Any other repository error is thrown again.
        TemplateInfo info = Obnevio.RepositoryAccess.Template.GetInfo(template, session);
        table.InsertItem(info);
        return template;
      }
      catch (ObnevioRepositoryException e)
      { if (e.ErrorCode == 9015)
          return null; // ignore template, it is missing
        else
          throw e;
      }
    }

    /// <summary>
    /// Searches by the stampName and stampId attributes that StampTable writes. It returns 0 when
    /// no stamp matches.
    /// </summary>
    public int ContainsStamp(string stampName)
    { StampTable table = (StampTable)tables[2];
      XmlNodeList stampNodes = table.Select("//LF:stamp");
      foreach (XmlNode node in stampNodes)
      { XmlAttribute nameAttr = node.Attributes["stampName"];
        if (nameAttr != null && string.Compare(stampName, nameAttr.Value, true) == 0)
        { XmlAttribute idAttr = node.Attributes["stampId"];
          return XmlConvert.ToInt32(idAttr.Value);
        }
      }
      return 0;
    }

    /// <summary>
    /// Looks up a personal stamp first and then a public one. Error code 9096 from the personal
    /// lookup falls through to the public lookup, and the same code from the public lookup returns
    /// 0. Every other repository error propagates.
    /// </summary>
    public int InsertStamp(string stampName)
    { StampTable table = (StampTable)tables[2];
      // try personal
      StampInfo info;
      try
      { info = Obnevio.RepositoryAccess.Stamp.GetInfoPersonal(stampName, session);
        return table.InsertItem(info);
      }
      catch (ObnevioRepositoryException e)
      { if (e.ErrorCode != 9096)
          throw e;
      }

      // try public
      try
      { info = Obnevio.RepositoryAccess.Stamp.GetInfoPublic(stampName, session);
        return table.InsertItem(info);
      }
      catch (ObnevioRepositoryException e)
      { if (e.ErrorCode != 9096)
          throw e;
        return 0;
      }
    }

    /// <summary>
    /// Matches tag_name ignoring case and returns its tag_id, or 0 when there is no match.
    /// </summary>
    public int ContainsTag(string tagName)
    { TagTable table = (TagTable)tables[1];
      XmlNodeList tagNodes = table.Select("//LF:tag");
      XmlAttribute tempTagName;
      XmlAttribute tagIdAttr;
      foreach (XmlNode node in tagNodes)
      { tempTagName = node.Attributes["tag_name"];
        if (tempTagName != null && string.Compare(tempTagName.Value, tagName, true) == 0)
        { tagIdAttr = node.Attributes["tag_id"];
          return XmlConvert.ToInt32(tagIdAttr.Value);
        }
      }
      return 0;
    }

    /// <summary>
    /// Returns false when the tag is not in the table. Otherwise it parses ds_assigned as an XML
    /// boolean, so "true" or "1" means authorized.
    /// </summary>
    public bool IsTagAuthorized(int tagId)
    { TagTable table = (TagTable)tables[1];
      string path = string.Format(CultureInfo.InvariantCulture, "//LF:tag[@tag_id={0}]", tagId);
      XmlNode tagNode = table.SelectSingle(path);
      if (tagNode == null)
        return false; // not in toc...
      XmlAttribute assignedAttr = tagNode.Attributes["ds_assigned"];
      return XmlConvert.ToBoolean(assignedAttr.Value);
    }

    public int InsertTag(string tagName)
    { TagTable table = (TagTable)tables[1];
      // Throws an exception if the tag name does not work
      try
      { TagInfo info = Tag.GetInfo(tagName, session);

        // A secure tag is marked authorized only when its id appears among the session's
        // authorized tags. A tag that is not secure is always marked authorized.
        if (info.IsSecure == true)
        { // Enumerates authorized tags to find whether this tag is among them
          bool isAuthorized = false;
          // Reads the whole authorized list, and any matching id sets the flag.
          using (TagInfoReader tirRead = session.EnumAuthorizedTags())
          { foreach (TagInfo authorizedTag in tirRead)
            { if (authorizedTag.Id == info.Id)
                isAuthorized = true;
            }
          }

          return table.InsertItem(info, isAuthorized);
        }
        else
        { // The tag is not secure, automatically set it as authorized
          return table.InsertItem(info, true);
        }
      }
      catch (ObnevioRepositoryException e)
      { if (e.ErrorCode == 9077)
          return 0;
        else
          throw e;
      }
    }

    /// <summary>
    /// Resolves the trustee name through the session into a SID. StampTable.Load uses this to turn
    /// owner names into stored SID strings.
    /// </summary>
    public SecurityIdentifier GetSidByName(string trusteeName)
    { AccountReference accountRef = new AccountReference(trusteeName, session);
      return accountRef.ToSecurityIdentifier();
    }

    public SecurityIdentifier GetCreatorSid()
    { return session.UserIdentity;
    }

    public string GetCreator()
    { return session.UserName;
    }

    /// <summary>
    /// Goes through the namespace manager so that "LF:" prefixes in xpath resolve.
    /// </summary>
    public XmlNode SelectSingleNode(XmlNode node, string xpath)
    { return node.SelectSingleNode(xpath, manager);
    }

    public XmlNodeList SelectNodes(XmlNode node, string xpath)
    { return node.SelectNodes(xpath, manager);
    }

    public XmlElement GetRootElement()
    { return importXml.DocumentElement;
    }

    /// <summary>
    /// Does nothing when no handler is subscribed.
    /// </summary>
    public void IssueWarning(XmlNode node, string message, Exception e)
    { if (Warning != null)
        Warning(node, message, e);
    }

    /// <summary>
    /// The extension is added directly with no separator, so a caller that wants a dot must include
    /// it, as in ".tif". Subscribers get the final path before it is returned.
    /// </summary>
    public string GetTempFile(string extension)
    { string tmpFile = DSUtil.GetTempFile();
      if (!string.IsNullOrEmpty(extension))
        tmpFile = tmpFile + extension;
      if (NewTempFile != null)
        NewTempFile(tmpFile);
      return tmpFile;
    }
  }
}
