/*
 * Converts an input table-of-contents XML tree, reached through the table manager, into a new XML
 * document held in content whose root is a toc element. Load does the work. It first gives every
 * document, folder and shortcut that has an id a new Guid. It then reads the two conflict settings
 * and walks the tree recursively, writing folder, doc and shortcut elements with their tags,
 * links, field values, electronic documents, pages and annotations. Two counters, estoreid and
 * storeid, are shared across the whole walk and only grow, so the numbers handed to edocs,
 * attachments and pages differ within one instance. Problems with a single item are reported
 * through IssueWarning and that item or attribute is dropped, while the rest of the conversion
 * goes on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using Obnevio.RepositoryAccess;

namespace Obnevio.DocumentServices
{
    /// <summary>
    /// Original schema as defined in doc_services_client/im_api_documents_v10.xsd
    /// </summary>
    internal class EntryTable : Table
    {
        /// <summary>
        /// The type of action to perform when a foldername conflict is encountered
        /// </summary>
        public FolderConflictStrategy FolderConflictAction { get; private set; }

        /// <summary>
        /// The type of action to perform when a filename conflict is encountered
        /// </summary>
        public DocumentConflictStrategy DocumentConflictAction { get; private set; }

        /// <summary>
        /// The next electronic store id to assign
        /// </summary>
        private int estoreid = 1;

        /// <summary>
        /// The next store id to assign
        /// </summary>
        private int storeid = 1;

        /// <summary>
        /// Used to look up the new guid given the legacy id
        /// </summary>
        private Dictionary<string, Guid> entryMapping = new Dictionary<string, Guid>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Constructs a new EntryTable
        /// </summary>
        /// <param name="tableManger">The table manager</param>
        /// <param name="name">The name property of the root element</param>
        public EntryTable(TableManager tableManger, string name)
            : base(tableManger, name)
        {
            // The XML declaration is appended before the root so it comes first in content. The
            // toc element created next becomes content.DocumentElement, which Load later uses as
            // the parent for all top-level output entries.
            this.content.AppendChild(this.content.CreateXmlDeclaration("1.0", "UTF-8", null));
            XmlElement tocRoot = CreateElement("toc");
            // The toc root is stamped with version 1.1 before anything else is added to the
            // document.
            AddAttribute(tocRoot, null, "version", "version", "1.1");
            this.content.AppendChild(tocRoot);
        }

        /// <summary>
        /// Loads necessary values from the <see cref="TableManager.RootNode"/>
        /// </summary>
        public override void Load()
        {
            //Find all documents and folders that has an 'id' attribute and assign it a new id
            XmlElement root = tableManager.GetRootElement();
            // The // axis finds matching elements at any depth, so every id is mapped before
            // conversion starts. This lets entry links and shortcuts refer to entries that appear
            // later in the input.
            XmlNodeList itEntity = tableManager.SelectNodes(root, "//LF:document[@id] | //LF:folder[@id] | //LF:shortcut[@id]");
            // Ids are matched ignoring case, so 'F1' and 'f1' count as the same key.
            // Dictionary.Add throws ArgumentException on the second of them, which aborts Load.
            foreach(XmlNode itEntry in itEntity)
                this.entryMapping.Add(itEntry.Attributes["id"].Value, Guid.NewGuid());

            // Load expects a toc element directly under the root. If there is none, tocNode is
            // null and reading its Attributes on the next line throws NullReferenceException.
            XmlNode tocNode = tableManager.SelectSingleNode(root, "child::LF:toc");
            XmlAttribute docConflict = tocNode.Attributes["on_document_conflict"];
            XmlAttribute folderConflict = tocNode.Attributes["on_folder_conflict"];
            // Both conflict attributes must be present and non-empty. If either is missing, Load
            // returns here: the two conflict properties keep their enum defaults, and content
            // stays as the empty toc built in the constructor, with no entries converted.
            if (docConflict == null || string.IsNullOrEmpty(docConflict.Value))
                return;
            if (folderConflict == null || string.IsNullOrEmpty(folderConflict.Value))
                return;
            // The strings are matched exactly and case-sensitively by the parsing helpers at the
            // end of the class, so an unlisted value such as 'keep' becomes MakeUnique.
            DocumentConflictAction = DocumentConflictActionFromString(docConflict.Value);
            FolderConflictAction = FolderConflictActionFromString(folderConflict.Value);

            // Recursively create the LF:folder and LF:document tags
            RecursiveConvertFolder(tocNode, this.content.DocumentElement);
        }

        /// <summary>
        /// Recursively converts doc_services_client/im_api_documents_v10.xsd to doc_sub_document_services/im_api_savedoc_v20.xsd
        /// </summary>
        /// <param name="srcCurrent">The current node in the original document.
        /// srcCurrent should correspond to the LF:toc tag or a LF:folder tag.</param>
        /// <param name="destParent">The node to use as the parent when creating the LF:folder and LF:document tags.</param>
        private void RecursiveConvertFolder(XmlNode srcCurrent, XmlNode destParent)
        {
            // Iterate through all child folders in the current location
            XmlNodeList resultFolder = tableManager.SelectNodes(srcCurrent, "child::LF:folder");
            // Each level is written in three passes: folders first, then documents, then
            // shortcuts. In the output, all folders at one level therefore come before all
            // documents and shortcuts, whatever their order in the input. The method is called
            // with the toc node at the top and with a folder's childentries node below that, and
            // it appends straight into destParent.
            foreach (XmlNode itFolder in resultFolder)
            {
                XmlAttribute folderName = itFolder.Attributes["name"];
                // A folder with no name or an empty name is skipped silently together with its
                // whole subtree, because its childentries are only visited from inside this
                // branch.
                if (folderName != null && !string.IsNullOrEmpty(folderName.Value))
                {
                    string name = folderName.Value;
                    Guid id = Guid.NewGuid();
                    // Folders with an id reuse the Guid assigned in Load, so entry links and
                    // shortcuts aimed at this folder resolve to the element written here. A folder
                    // with no id gets a fresh Guid that nothing else can reference.
                    if (itFolder.Attributes["id"] != null && this.entryMapping.ContainsKey(itFolder.Attributes["id"].Value))
                        id = this.entryMapping[itFolder.Attributes["id"].Value];

                    // Create node for this folder
                    XmlElement folderRoot = CreateElement("folder");
                    AddAttribute(folderRoot, "name", name);
                    // AddEntryAttribute writes id, comment, language and pset.
                    // AddEntryCreationAttributes then stamps created, modified and the creator
                    // values for the current moment.
                    AddEntryAttribute(folderRoot, itFolder.Attributes, id);
                    AddEntryCreationAttributes(folderRoot);

                    // Convert all entry tags and entry fields
                    XmlNode folderMeta = tableManager.SelectSingleNode(itFolder, "child::LF:metadata");
                    // Metadata is optional. When present, tags, links and field values are
                    // converted in that order, so the output folder lists entrytags, entrylinks
                    // and propvals before any childentries. Each converter returns at once when
                    // its part is absent.
                    if (folderMeta != null)
                    {
                        XmlNode folderTags = tableManager.SelectSingleNode(folderMeta, "child::LF:entrytags");
                        ConvertEntryTags(folderTags, folderRoot);
                        XmlNode folderRelations = tableManager.SelectSingleNode(folderMeta, "child::LF:entrylinks");
                        ConvertEntryLinks(folderRelations, folderRoot);
                        XmlNode folderFields = tableManager.SelectSingleNode(folderMeta, "child::LF:field_values");
                        ConvertEntryFieldValues(folderFields, folderRoot);
                    }

                    // Recursively convert all children
                    XmlNode folderChildren = tableManager.SelectSingleNode(itFolder, "child::LF:childentries");
                    if (folderChildren != null)
                    {
                        // The new childentries element is filled by the recursive call before it
                        // is attached, so the whole subtree is built off to the side and then
                        // added in one step.
                        XmlElement newFolderChildren = CreateElement("childentries");
                        RecursiveConvertFolder(folderChildren, newFolderChildren);
                        folderRoot.AppendChild(newFolderChildren);
                    }

                    // The folder is attached to destParent only after its metadata and children
                    // are complete.
                    destParent.AppendChild(folderRoot);
                }
            }

            // Iterate through all document in the current location
            XmlNodeList resultDocument = tableManager.SelectNodes(srcCurrent, "child::LF:document");
            foreach (XmlNode itDocument in resultDocument)
            {
                // Documents without a name are skipped silently, along with their metadata, edoc
                // and pages.
                XmlAttribute documentName = itDocument.Attributes["name"];
                if (documentName != null && !string.IsNullOrEmpty(documentName.Value))
                {
                    // As with folders, a document with a mapped id reuses its Guid from Load so
                    // that links and shortcuts targeting it match the id written on this doc
                    // element.
                    Guid id = Guid.NewGuid();
                    if (itDocument.Attributes["id"] != null && this.entryMapping.ContainsKey(itDocument.Attributes["id"].Value))
                        id = this.entryMapping[itDocument.Attributes["id"].Value];

                    // Create node for this document
                    string name = documentName.Value;
                    XmlElement documentRoot = CreateElement("doc");
                    AddAttribute(documentRoot, "name", name);
                    AddEntryAttribute(documentRoot, itDocument.Attributes, id);
                    // The creation timestamp string is kept so that ConvertPages can give every
                    // annotation on this document's pages the same created and modified value as
                    // the document itself.
                    string creationTime = AddEntryCreationAttributes(documentRoot);

                    // Convert all entry tags, entry fields, and relations
                    XmlNode documentMeta = tableManager.SelectSingleNode(itDocument, "child::LF:metadata");
                    // Document metadata follows the same optional path as folder metadata and
                    // produces entrytags, entrylinks and propvals ahead of the edoc.
                    if (documentMeta != null)
                    {
                        XmlNode documentTags = tableManager.SelectSingleNode(documentMeta, "child::LF:entrytags");
                        ConvertEntryTags(documentTags, documentRoot);
                        XmlNode documentRelations = tableManager.SelectSingleNode(documentMeta, "child::LF:entrylinks");
                        ConvertEntryLinks(documentRelations, documentRoot);
                        XmlNode documentFields = tableManager.SelectSingleNode(documentMeta, "child::LF:field_values");
                        ConvertEntryFieldValues(documentFields, documentRoot);
                    }

                    // Convert document's electronic edoc and associated pages
                    bool isEdocExtracted = this.ConvertEdoc(itDocument, documentRoot);

                    // Convert document's alternate edoc
                    this.ConvertAltEdocs(itDocument, documentRoot);

                    // Convert pages only if something wasn't extracted above 
                    if(!isEdocExtracted)
                        this.ConvertPages(itDocument, documentRoot, creationTime);

                    // Inside the doc element the children end up in this order: entrytags,
                    // entrylinks, propvals, edoc, pages built from extracted text, altedocs, and
                    // pages converted from the input. ConvertEdoc runs before ConvertAltEdocs, so
                    // a document's edoc takes a lower estoreid than its alternates. When
                    // ConvertEdoc returns true the input pages are not converted at all, even if
                    // extraction then failed.
                    destParent.AppendChild(documentRoot);
                }
            }

            // Iterate through all shortcuts in the current location
            XmlNodeList resultShortcut = tableManager.SelectNodes(srcCurrent, "child::LF:shortcut");
            foreach (XmlNode itShortcut in resultShortcut)
            {
                XmlAttribute name = itShortcut.Attributes["name"];
                string shortcutName = name != null ? name.Value : null;
                // shortcutName holds the same value as name.Value here. A missing or empty name
                // skips the shortcut silently, without a warning.
                if (name != null && !string.IsNullOrEmpty(name.Value))
                {
                    XmlAttribute linkto = itShortcut.Attributes["linkto"];
                    // Unlike folders and documents, a shortcut is written only when its linkto
                    // names an id mapped in Load. A shortcut whose target is missing, empty or
                    // unknown raises a warning and is left out.
                    if (linkto == null || string.IsNullOrEmpty(linkto.Value) || !this.entryMapping.ContainsKey(linkto.Value))
                    {
                        IssueWarning(itShortcut, Properties.Resources.ERR_IMPENG_SHORTCUT);
                        continue;
                    }
                    else
                    {
                        // Create node for this shortcut
                        XmlElement shortcutRoot = CreateElement("shortcut");
                        AddAttribute(shortcutRoot, "name", shortcutName);
                        // Shortcuts that carry an id reuse the Guid assigned in Load, so links to a
                        // shortcut resolve to this element. Others get a fresh Guid.
                        Guid shortcutId = Guid.NewGuid();
                        if (itShortcut.Attributes["id"] != null && this.entryMapping.ContainsKey(itShortcut.Attributes["id"].Value))
                            shortcutId = this.entryMapping[itShortcut.Attributes["id"].Value];
                        AddEntryAttribute(shortcutRoot, itShortcut.Attributes, shortcutId);
                        AddEntryCreationAttributes(shortcutRoot);
                        // linkto is rewritten to the target's new Guid, found with the same
                        // case-insensitive match as in Load. The target may be a folder, a
                        // document or another shortcut.
                        AddAttribute(shortcutRoot, "linkto", XmlConvert.ToString(this.entryMapping[linkto.Value]));

                        destParent.AppendChild(shortcutRoot);
                    }
                }
            }
        }

        /// <summary>
        /// Adds a default 'id' and 'comment' attribute and an optional 'pset' attribute to the root
        /// </summary>
        /// <param name="root">The element to add the attribute to</param>
        /// <param name="attrs">The attributes to look for the 'pset' legacy attribute</param>
        /// <param name="id">The value of the 'id' attribute</param>
        private void AddEntryAttribute(XmlElement root, XmlAttributeCollection attrs, Guid id)
        {
            // The id is written in XmlConvert's Guid text form, the same form used for shortcut
            // linkto and entry link targets, so those references compare equal to this value.
            AddAttribute(root, "id", XmlConvert.ToString(id));
            // In these three-name calls the first name is read from the input attributes and the
            // second is written to the output, with the last argument as the value when the input
            // has none. The edoc mapping of content_type to contenttype follows the same pattern.
            AddAttribute(root, attrs, "comment", "comment", "");
            AddAttribute(root, attrs, "language", "language", "");
            // attrs may be null, in which case an empty pset is written. Every return path below
            // writes exactly one pset attribute, and it is empty whenever no template could be
            // resolved.
            if (attrs == null)
            {
                AddAttribute(root, "pset", "");
                return;
            }

            XmlAttribute pset = attrs["template"];
            if (pset == null || string.IsNullOrEmpty(pset.Value))
            {
                AddAttribute(root, "pset", "");
                return;
            }

            string newpset = pset.Value;
            try
            {
                // The template is looked up by name and created through the table manager when
                // absent; InsertTemplate's return value is what gets stored. Example: template
                // 'Invoice' not yet known, so InsertTemplate('Invoice') is called and its result
                // becomes the pset value, while an empty result is treated as failure.
                if (!tableManager.ContainsTemplate(newpset))
                    newpset = tableManager.InsertTemplate(newpset);
                if (string.IsNullOrEmpty(newpset))
                {
                    IssueWarning(pset, Properties.Resources.ERR_IMGENG_MISSING_PSET);
                    AddAttribute(root, "pset", "");
                    return;
                }
            }
            catch (Exception e)
            {
                // Any exception from the lookup or insert is reported against the template
                // attribute, and the entry keeps an empty pset instead of stopping the import.
                IssueWarning(pset, Properties.Resources.ERR_IMGENG_ASSIGN_PSET, e);
                AddAttribute(root, "pset", "");
                return;
            }
            AddAttribute(root, "pset", newpset);
        }

        /// <summary>
        /// Adds the following creation attributes: 'created', 'modified', 'creator', 'creatorsid'
        /// </summary>
        /// <param name="root">The element to add the attribute to</param>
        private string AddEntryCreationAttributes(XmlElement root)
        {
            // DateTime.Now is local time, and XmlDateTimeSerializationMode.Utc converts it to UTC
            // before formatting. created and modified get the same string, which is returned so
            // callers can reuse it for annotations.
            DateTime dt = DateTime.Now;
            string dtstring = XmlConvert.ToString(dt, XmlDateTimeSerializationMode.Utc);
            AddAttribute(root, "created", dtstring);
            AddAttribute(root, "modified", dtstring);
            // Creator name and creator SID are fetched from the table manager for each entry;
            // annotations later use only the SID value.
            AddAttribute(root, "creator", this.tableManager.GetCreator());
            AddAttribute(root, "creatorsid", tableManager.GetCreatorSid().Value);
            return dtstring;
        }

        /// <summary>
        /// Converts an electronic document at the current location
        /// </summary>
        /// <param name="srcCurrent">The current node in the original document.
        /// srcCurrent should correspond to a LF:document tag.</param>
        /// <param name="destParent">The LF:document node to use as the parent when creating the LF:electronic_document tags.</param>
        private bool ConvertEdoc(XmlNode srcCurrent, XmlElement destParent)
        {
            // Returns true when the input's own pages must not be converted, and false when
            // ConvertPages should run. Only one electronic_document child is used; without one,
            // nothing is written and false is returned.
            XmlNode adjEdoc = tableManager.SelectSingleNode(srcCurrent, "child::LF:electronic_document");
            if (adjEdoc == null)
                return false;

            XmlElement newEdoc = CreateElement("edoc");
            AddAttribute(newEdoc, adjEdoc.Attributes, "content_type", "contenttype", "");
            AddAttribute(newEdoc, adjEdoc.Attributes, "extension", "ext", "");
            // The edoc takes the current estoreid, which is advanced right after whether or not a
            // file reference resolves, so each edoc consumes one number. Example: with estoreid 4,
            // this edoc gets 4 and the next edoc, altedoc or attachment gets 5.
            AddAttribute(newEdoc, "storeid", XmlConvert.ToString(this.estoreid));
            string newLastModified = XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Utc);
            // last_modified is copied from the input when present; otherwise the current time in
            // UTC form is used.
            AddAttribute(newEdoc, adjEdoc.Attributes, "last_modified", "edoc_lastmod", newLastModified);
            this.estoreid++;
            // ConvertRefFiles resolves the input's file reference to a path, and only a non-empty
            // path is written as ds_external.
            string edocfile = this.ConvertRefFiles(adjEdoc);
            if (!string.IsNullOrEmpty(edocfile))
            {
                AddAttribute(newEdoc, "ds_external", edocfile);
            }
            // The edoc element is appended before any extraction is tried, so it stays in the
            // output even when extraction is skipped or fails.
            destParent.AppendChild(newEdoc);

            // Without a resolved file there is nothing to extract from, so false lets the input
            // pages be converted instead.
            if (string.IsNullOrEmpty(edocfile))
                return false;

            // Check the extract attribute
            XmlAttribute extractAttr = adjEdoc.Attributes["extract_text"];
            // Extraction happens only when extract_text is present and parses as true.
            // XmlConvert.ToBoolean accepts true, false, 1 and 0 and throws FormatException for
            // anything else, which is not caught here.
            if (extractAttr == null)
                return false;
            if (!XmlConvert.ToBoolean(extractAttr.Value))
                return false;

            // We now know that we should replace pages with the extract engine
            XmlNode pages = tableManager.SelectSingleNode(srcCurrent, "child::LF:pages");
            // From this point the method returns true on every path, so input pages are dropped.
            // When the document has a pages element, a warning records that they were replaced.
            if (pages != null)
                IssueWarning(adjEdoc, Properties.Resources.ERR_IMGENG_PAGE_OVERWRITTEN);

            // If no extractor is available, the document ends up with neither extracted nor input
            // pages, only the edoc.
            if (!TextExtractor.IsExtractorAvailable())
            {
                IssueWarning(adjEdoc, Properties.Resources.ERR_IMGENG_NO_TEXT_EXTRACTOR);
                return true;
            }

            string newedocfile = null;
            string newocrfile = null;
            try
            {
                // the destination of the puma extract just needs the right extension for the extract engine
                // we copy the original file into a different file, giving this new file the right extension
                using (TextExtractor inputEdoc = TextExtractor.LoadExtractor())
                {
                    // The extractor decides support by file extension, so the copy made next keeps
                    // the source extension. Path.GetExtension returns it with the leading dot, for
                    // example '.pdf'.
                    string extension = Path.GetExtension(edocfile);
                    if (!inputEdoc.IsExtensionSupported(extension))
                    {
                        IssueWarning(adjEdoc, Properties.Resources.ERR_IMGENG_UNSUPPORTED_FILETYPE);
                        return true;
                    }
                    // The copy is made with overwrite disabled, so File.Copy throws if the
                    // temporary name already exists, and that exception goes to the catch below.
                    newedocfile = GetTempFile(extension);
                    File.Copy(edocfile, newedocfile, false);

                    // run the extract engine
                    newocrfile = GetTempFile();
                    // Run is given the copy as input and a second temporary path for its text
                    // output. A false result is reported, and no pages are built.
                    if (!inputEdoc.Run(newedocfile, newocrfile))
                    {
                        IssueWarning(adjEdoc, Properties.Resources.ERR_IMGENG_EXTRACT_TEXT);
                        return true;
                    }
                }
            }
            catch(Exception e)
            {
                // Any exception while loading or running the extractor is reported, and true is
                // still returned, so the input pages are not used.
                IssueWarning(adjEdoc, Properties.Resources.ERR_IMGENG_EXTRACT_TEXT, e);
                return true;
            }
            finally
            {
                // This finally runs after each exit from the try block, including the returns
                // inside the using, so the temporary copy of the edoc is removed however
                // extraction ended.
                DSUtil.SafeDeleteFile(newedocfile); // get rid of our temporary file copy
            }

            // Create the LF:pages tag
            XmlElement pagesRoot = CreateElement("pages");
            // The pages element is attached before paging starts, so if paging throws, the doc
            // keeps an empty or partly filled pages element.
            destParent.AppendChild(pagesRoot);

            // now the text extracted from the document has to be 'page' aware
            string textpagefile = GetTempFile();
            try
            {
                // The extractor output is read as UTF-16 little-endian (Encoding.Unicode).
                // ImportEngineTextPaging is given textpagefile as its destination and reports each
                // page as a start and end position through GetPages.
                using (StreamReader source = new StreamReader(File.OpenRead(newocrfile), Encoding.Unicode))
                {
                    ImportEngineTextPaging destination = new ImportEngineTextPaging(textpagefile, source);
                    destination.Process();
                    foreach (StreamRange pageindexes in destination.GetPages())
                    {
                        // pages in the document_services api maintain a storeid that maps to three files:
                        // the text file, the image file, and the voice file
                        // these values are currently set to be the same
                        XmlElement pageRoot = CreateElement("pg");
                        // Every extracted page points at the same textpagefile and differs only in
                        // its range and storeid. Example: with storeid 10 and three ranges, pg
                        // elements get storeid and id 10, 11 and 12, and storeid ends at 13.
                        AddAttribute(pageRoot, "storeid", XmlConvert.ToString(this.storeid));
                        AddAttribute(pageRoot, "id", XmlConvert.ToString(this.storeid));
                        AddAttribute(pageRoot, "ds_external_text", textpagefile);
                        AddAttribute(pageRoot, "ds_text_begin", XmlConvert.ToString(pageindexes.Start));
                        AddAttribute(pageRoot, "ds_text_end", XmlConvert.ToString(pageindexes.End));
                        pagesRoot.AppendChild(pageRoot);
                        this.storeid++;
                    }
                }
            }
            catch (Exception e)
            {
                // A paging failure is reported but still returns true, so the input pages are not
                // used as a fallback.
                IssueWarning(adjEdoc, Properties.Resources.ERR_IMGENG_GENERATE_PAGES, e);
                return true;
            }
            return true;
        }

        /// <summary>
        /// Converts an alternate electronic document at the current location
        /// </summary>
        /// <param name="srcCurrent">The current node in the original document.
        /// srcCurrent should correspond to a LF:document tag.</param>
        /// <param name="destParent">The LF:document node to use as the parent when creating the LF:alt_electronic_document tags.</param>
        private void ConvertAltEdocs(XmlNode srcCurrent, XmlElement destParent)
        {
            // Runs only when an alt_electronic_documents container exists. The altedocs element is
            // then appended even if no child qualifies, so an empty container in the input yields
            // an empty altedocs element.
            XmlNode adjAltEdocs = tableManager.SelectSingleNode(srcCurrent, "child::LF:alt_electronic_documents");
            if (adjAltEdocs == null)
                return;

            // Create the LF:altedocs tag
            XmlElement altEdocs = CreateElement("altedocs");

            XmlNodeList resultAltEdoc = tableManager.SelectNodes(adjAltEdocs, "child::LF:alt_electronic_document");
            foreach (XmlNode itAltEdoc in resultAltEdoc)
            {
                XmlAttribute altEdocName = itAltEdoc.Attributes["name"];
                // Alternates without a name are skipped without a warning and consume no estoreid.
                // Each named one takes the next estoreid whether or not its file resolves.
                if (altEdocName != null && !string.IsNullOrEmpty(altEdocName.Value))
                {
                    // Create node for this alternate edoc
                    XmlElement newAltEdoc = CreateElement("altedoc");
                    AddAttribute(newAltEdoc, itAltEdoc.Attributes, "content_type", "contenttype", "");
                    AddAttribute(newAltEdoc, itAltEdoc.Attributes, "name", "name", "");
                    AddAttribute(newAltEdoc, "storeid", XmlConvert.ToString(this.estoreid));
                    string altEdocFile = this.ConvertRefFiles(itAltEdoc);
                    if (!string.IsNullOrEmpty(altEdocFile))
                    {
                        AddAttribute(newAltEdoc, "ds_external", altEdocFile);
                    }
                    altEdocs.AppendChild(newAltEdoc);
                    this.estoreid++;
                }
            }
            destParent.AppendChild(altEdocs);
        }

        /// <summary>
        /// Converts a <see cref="Document"/>'s <see cref="Page"/> collection at the current location
        /// </summary>
        /// <param name="srcCurrent">The current node in the original document.
        /// srcCurrent should correspond to a LF:document tag.</param>
        /// <param name="destParent">The LF:document node to use as the parent when creating the LF:pages tag.</param>
        /// <param name="creationTime">The time the page was created</param>
        private void ConvertPages(XmlNode srcCurrent, XmlNode destParent, string creationTime)
        {
            // Retrieves the page collection within the doc
            XmlNode adjPages = tableManager.SelectSingleNode(srcCurrent, "child::LF:pages");
            // Without a pages element nothing is written. Otherwise one pages element is appended,
            // holding the pg elements for every input page in input order.
            if (adjPages == null)
                return;

            // Create the LF:pages tag
            XmlElement newPages = CreateElement("pages");

            // Retrieves all 'pages' in the <see cref="PageCollection"/>
            XmlNodeList resultPage = tableManager.SelectNodes(adjPages, "child::LF:page");

            // Retrieve the default filebase to use
            XmlNode filebaseNode = tableManager.SelectSingleNode(adjPages, "child::LF:filebase");
            // The filebase ref is the base passed to ConvertRefFiles for image, text and
            // attachment references on these pages; when it is absent an empty base is used.
            string defaultfilebase = "";
            if (filebaseNode != null && filebaseNode.Attributes["ref"] != null)
                defaultfilebase = filebaseNode.Attributes["ref"].Value;

            // Iterate through all page in the collection
            foreach (XmlNode itPage in resultPage)
            {
                // Keep track on the properties set on this page
                string imgfile = null;
                // These defaults describe a page with no image: one output pg (i runs from 0 to
                // below 1), not rotated, not flipped, and no OCR.
                int pagecount = 1;
                int imgindex = 0;
                bool flipped = false;
                bool rotated = false;
                bool ocr = false;
                string ocrlanguage = "";

                // Initialize the (internal) boolean if this page has the ocr attribute
                XmlAttribute ocrAttr = itPage.Attributes["ocr"];
                // ocr and ocrlanguage are read from the page, while rotated, flipped and index
                // come from its imagepart below. A malformed boolean makes XmlConvert throw, and
                // nothing in this method catches it.
                if (ocrAttr != null)
                    ocr = XmlConvert.ToBoolean(ocrAttr.Value);

                // ocrlanguage is used only when OCR runs; an empty value falls back to English
                // there.
                XmlAttribute ocrLangAttr = itPage.Attributes["ocrlanguage"];
                if (ocrLangAttr != null)
                    ocrlanguage = ocrLangAttr.Value ?? "";
                    
                //  Convert the properties within the LF:imagepart
                XmlNode imgpart = tableManager.SelectSingleNode(itPage, "child::LF:imagepart");
                if (imgpart != null)
                {
                    // The image path resolves against the pages' filebase. If it does not resolve,
                    // the page is still written once, without an image.
                    imgfile = this.ConvertRefFiles(imgpart, defaultfilebase);
                    if (!string.IsNullOrEmpty(imgfile))
                    {
                        // default to having one page per image
                        try
                        {
                            // pagecount starts as the number of pages in the image file, so a
                            // multi-page image without an index turns one input page into that
                            // many pg elements. Example: a three-page image with storeid 7 gives
                            // pg 7, 8 and 9 for image pages 0, 1 and 2.
                            pagecount = DSUtil.GetImagePageCount(imgfile);
                        }
                        catch (Exception e)
                        {
                            // An unreadable image is reported and dropped. The page still yields a
                            // pg, but with no image and therefore no OCR.
                            IssueWarning(imgpart, Properties.Resources.ERR_IMPENG_READING_IMAGE, e);
                            pagecount = 1;
                            imgfile = null;
                        }

                        // in the input, the index of the page within the image is specified, with default (ommitted) of zero
                        XmlAttribute imgindexAttr = imgpart.Attributes["index"];
                        if (imgindexAttr != null)
                        {
                            // With an index, only that one image page is used: imgindex becomes
                            // the index and pagecount becomes index plus one, so the loop below
                            // runs once. Example: index 2 runs the loop for i = 2 only, producing
                            // a single pg for the image's third page.
                            imgindex = XmlConvert.ToInt32(imgindexAttr.Value);
                            pagecount = imgindex + 1;
                        }
                        else
                            imgindex = 0;

                        // Store any image properties if necessary
                        XmlAttribute rotatedAttr = imgpart.Attributes["rotated"];
                        // rotated and flipped apply to every pg made from this image and are
                        // written as 1 or 0.
                        if (rotatedAttr != null)
                            rotated = XmlConvert.ToBoolean(rotatedAttr.Value);
                        XmlAttribute flippedAttr = imgpart.Attributes["flipped"];
                        if (flippedAttr != null)
                            flipped = XmlConvert.ToBoolean(flippedAttr.Value);
                    }
                }
                
                // Iterate across all pages and create a new page
                for (int i = imgindex; i < pagecount; i++)
                {
                    // Create the LF:pg tag
                    XmlElement newPage = CreateElement("pg");
                    // Each pg uses the current storeid as both storeid and id. The counter is
                    // advanced once per pg after it is appended, across all documents in the
                    // conversion.
                    AddAttribute(newPage, "rotated", rotated ? "1" : "0");
                    AddAttribute(newPage, "flipped", flipped ? "1" : "0");
                    AddAttribute(newPage, "storeid", XmlConvert.ToString(this.storeid));
                    AddAttribute(newPage, "id", XmlConvert.ToString(this.storeid));
                    AddAttribute(newPage, itPage.Attributes, "language", "language", "");

                    // The following fields are only used for the first new page
                    if (i == imgindex)
                    {
                        // Text and annotations belong to the input page, so they are attached only
                        // to the first pg made from it (i equal to imgindex), not to the extra pg
                        // elements of a multi-page image.
                        XmlNode textpart = tableManager.SelectSingleNode(itPage, "child::LF:textpart");
                        if (textpart != null)
                        {
                            // When OCR is requested, a supplied textpart is ignored with a
                            // warning, since the OCR step below writes ds_external_text for this
                            // pg.
                            if (ocr)
                            {
                                IssueWarning(textpart, Properties.Resources.ERR_IMPENG_TEXT_OVERWRITTEN);
                            }
                            else
                            {
                                string textfiletmp = ConvertRefFiles(textpart, defaultfilebase);
                                if (!string.IsNullOrEmpty(textfiletmp))
                                {
                                    // Postpone handling the encoding conversion as it may or may not be used
                                    // and is somewhat expensive to do wastefully
                                    XmlAttribute textencodAttr = textpart.Attributes["encoding"];
                                    string encodingtmp = null;
                                    if (textencodAttr != null)
                                        encodingtmp = textencodAttr.Value;
                                    try
                                    {
                                        Encoding textenc = null;
                                        // A missing or empty encoding leaves textenc null, and the
                                        // null is passed to ConvertToUnicodeEncoding as is. An
                                        // unknown encoding name makes Encoding.GetEncoding throw;
                                        // that is caught below, and the pg then has no text.
                                        if (!string.IsNullOrEmpty(encodingtmp))
                                            textenc = Encoding.GetEncoding(encodingtmp);
                                        string textfilenew = GetTempFile();
                                        DSUtil.ConvertToUnicodeEncoding(textfiletmp, textfilenew, textenc);
                                        // The pg references the new temporary file written by the
                                        // conversion, not the input text file.
                                        AddAttribute(newPage, "ds_external_text", textfilenew);
                                    }
                                    catch (Exception e)
                                    {
                                        IssueWarning(imgpart, Properties.Resources.ERR_IMPENG_CONVERT_ENCODING, e);
                                    }
                                }
                            }
                        }

                        // Convert all annotations on this page
                        this.ConvertAnnotations(itPage, newPage, creationTime, defaultfilebase);
                    }

                    // The pg is appended and storeid advanced before image conversion. A later
                    // continue in this loop therefore still leaves the pg in the output with its
                    // storeid, just without the image or OCR attributes that come after the
                    // failure.
                    newPages.AppendChild(newPage);
                    this.storeid++;

                    // page image is only converted after it has been added, since we need the storeid first
                    if (!string.IsNullOrEmpty(imgfile))
                    {
                        // ConvertToServerCompatible receives the image page index i along with the
                        // source path, and writes its result to a new temporary file for this pg.
                        string newfileimg = GetTempFile();
                        try
                        {
                            DSUtil.ConvertToServerCompatible(imgfile, i, newfileimg);
                        }
                        catch (Exception e)
                        {
                            IssueWarning(imgpart, Properties.Resources.ERR_IMPENG_CONVERT_IMG, e);
                            // A failed conversion skips OCR for this pg and moves on to the next
                            // image page.
                            continue;
                        }
                        AddAttribute(newPage, "ds_external_image", newfileimg);

                        // Request the ocr engine if not disabled
                        if (ocr)
                        {
                            // OCR runs on the converted image, not on the source file, so it only
                            // happens when the conversion above succeeded.
                            if (!OcrEngine.IsOcrEngineAvailable())
                            {
                                IssueWarning(imgpart, Properties.Resources.ERR_IMPENG_NO_OCR);
                            }
                            else
                            {
                                string ocrtext = null;
                                string ocrlocation = null;
                                try
                                {
                                    using (OcrEngine ocr_engine = OcrEngine.LoadEngine())
                                    {
                                        // AutoOrient and Decolumnize are switched on for every
                                        // run. Language falls back to English when the page gives
                                        // no ocrlanguage or an empty one.
                                        ocr_engine.AutoOrient = true;
                                        ocr_engine.Decolumnize = true;
                                        if (string.IsNullOrEmpty(ocrlanguage))
                                            ocr_engine.Language = "English";
                                        else
                                            ocr_engine.Language = ocrlanguage;
                                        // Run returns two file paths through out parameters, one
                                        // with the recognized text and one with location data.
                                        // Both are treated as temporary and deleted below once
                                        // converted or copied.
                                        ocr_engine.Run(newfileimg, out ocrlocation, out ocrtext);
                                    }
                                }
                                catch (Exception e)
                                {
                                    IssueWarning(imgpart, Properties.Resources.ERR_IMGENG_OCR_IMAGE, e);
                                    continue;
                                }
                                try
                                {
                                    string newfiletext = GetTempFile();
                                        
                                    // The OCR text is converted into a new temporary file, which
                                    // becomes the pg's ds_external_text. On failure, the continue
                                    // also skips copying the location data.
                                    DSUtil.ConvertToUnicodeEncoding(ocrtext, newfiletext, null);
                                    AddAttribute(newPage, "ds_external_text", newfiletext);
                                }                               
                                catch (Exception e)
                                {
                                    IssueWarning(imgpart, Properties.Resources.ERR_IMPENG_CONVERT_ENCODING, e);
                                    continue;
                                }
                                finally
                                {
                                    DSUtil.SafeDeleteFile(ocrtext); // get rid of our temporary file
                                }
                                try
                                {
                                    string newfileloc = GetTempFile();
                                    // The location file is copied to a new temporary name with
                                    // overwrite disabled. The copy is referenced from the pg, and
                                    // the engine's file is deleted in the finally.
                                    File.Copy(ocrlocation, newfileloc, false); // make a copy
                                    AddAttribute(newPage, "ds_external_location", newfileloc);
                                }
                                catch (Exception e)
                                {
                                    IssueWarning(imgpart, Properties.Resources.ERR_IMPENG_READING_LOC, e);
                                    continue;
                                }
                                finally
                                {
                                    DSUtil.SafeDeleteFile(ocrlocation); // get rid of our temporary file
                                }
                            }
                        }
                    }

                }
            }

            // The pages element is attached after all input pages are handled, so it is added even
            // when the input pages element has no page children.
            destParent.AppendChild(newPages);
        }

        /// <summary>
        /// Converts a <see cref="Page"/>'s <see cref="Annotation"/> collection at the current location
        /// </summary>
        /// <param name="srcCurrent">The current node in the original document.
        /// srcCurrent should correspond to a LF:page tag.</param>
        /// <param name="destParent">The LF:document node to use as the parent when creating the LF:annotations tag.</param>
        /// <param name="creationTime">The time the annotation was created</param>
        /// <param name="basePath">The base path to use for annotations referencing files in the doc_load file</param>
        private void ConvertAnnotations(XmlNode srcCurrent, XmlNode destParent, string creationTime, string basePath)
        {
            // Retrieves the annotation collection within the page
            XmlNode adjAnn = tableManager.SelectSingleNode(srcCurrent, "child::LF:annotations");
            // Without an annotations element nothing is written; otherwise one annotations element
            // is added to the pg passed in.
            if (adjAnn == null)
                return;
            // Create the LF:annotations tag
            XmlElement newAnns = CreateElement("annotations");

            // ChildNodes is used rather than an LF-qualified query, so every child node is
            // processed. One whose local name matches no case still yields an ann with only the
            // shared attributes.
            XmlNodeList anns = adjAnn.ChildNodes;
            // Iterate through all annotations in the collection
            int annid = 1;
            foreach (XmlNode itAnn in anns)
            {
                XmlElement newAnn = CreateElement("ann");
                // annid restarts at 1 for every page and is advanced before the type is handled,
                // so an annotation dropped later by continue still uses up its number. Example: if
                // the second of three annotations is a stamp that fails, the output has annid 1
                // and 3.
                AddAttribute(newAnn, "annid", XmlConvert.ToString(annid));
                // do not apply entry id because the client migrates connector annotations.
                // this assumption can be changed if this ever changes
                AddAttribute(newAnn, "id", XmlConvert.ToString(annid)); 
                annid++;
                // created and modified both come from the owning document's creation string rather
                // than from the input.
                AddAttribute(newAnn, "created", creationTime);
                AddAttribute(newAnn, "modified", creationTime);
                AddAttribute(newAnn, itAnn.Attributes, "comment", "comment", "");


                // Add shared attributes
                AddAttribute(newAnn, itAnn.Attributes, "protected", "protect", false);
                AddAttribute(newAnn, itAnn.Attributes, "private", "private", false);
                AddAttribute(newAnn, "accesstype", XmlConvert.ToString(0));
                AddAttribute(newAnn, "creator", this.tableManager.GetCreatorSid().Value);
                // The case is chosen by the input element's local name, so its namespace prefix
                // does not affect which branch runs.
                switch (itAnn.LocalName)
                {
                    case "highlight_annotation":
                    case "redaction_annotation":
                    case "strikeout_annotation":
                    case "underline_annotation":
                        // The four text-markup types share this branch and differ only in the type
                        // string written here.
                        if (itAnn.LocalName == "highlight_annotation") AddAttribute(newAnn, "type", "highlight");
                        if (itAnn.LocalName == "redaction_annotation") AddAttribute(newAnn, "type", "redaction");
                        if (itAnn.LocalName == "strikeout_annotation") AddAttribute(newAnn, "type", "strikeout");
                        if (itAnn.LocalName == "underline_annotation") AddAttribute(newAnn, "type", "underline");

                        AddAttribute(newAnn, itAnn.Attributes, "color", "color1", "0");
                        // start_position defaults to -1, while end_position defaults to 0.
                        AddAttribute(newAnn, itAnn.Attributes, "start_position", "pos1", "-1");
                        AddAttribute(newAnn, itAnn.Attributes, "end_position", "pos2", "0");

                        XmlAttribute dirAttrArrow = itAnn.Attributes["direction"];
                        // In this branch a missing or empty direction is written as the number 0;
                        // a present one goes through DirectionFromString, where unlisted words
                        // give LeftToRight.
                        if (dirAttrArrow == null || string.IsNullOrEmpty(dirAttrArrow.Value))
                            AddAttribute(newAnn, "direction", XmlConvert.ToString(0));
                        else
                            AddAttribute(newAnn, "direction", XmlConvert.ToString((int)DirectionFromString(dirAttrArrow.Value)));

                        XmlNode rectTable = tableManager.SelectSingleNode(itAnn, "child::LF:rects");
                        // Rects are optional. Without them, the break leaves the ann with no rects
                        // element, and the ann is still appended after the switch.
                        if (rectTable == null)
                            break;
                        XmlElement newrectTable = CreateElement("rects");
                        XmlNodeList rects = tableManager.SelectNodes(rectTable, "child::LF:rect");
                        // Each rect's four coordinates are copied with 0 as the default, in the
                        // order x1, y1, x2, y2.
                        foreach (XmlNode itRect in rects)
                        {
                            XmlElement newRect = CreateElement("rect");
                            AddAttribute(newRect, itRect.Attributes, "x1", "x1", "0");
                            AddAttribute(newRect, itRect.Attributes, "y1", "y1", "0");
                            AddAttribute(newRect, itRect.Attributes, "x2", "x2", "0");
                            AddAttribute(newRect, itRect.Attributes, "y2", "y2", "0");
                            newrectTable.AppendChild(newRect);
                        }
                        newAnn.AppendChild(newrectTable);
                        break;
                    case "stickynote_annotation":
                        AddAttribute(newAnn, "type", "note");
                        AddAttribute(newAnn, itAnn.Attributes, "color", "color1", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "x_position", "pos1", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "y_position", "pos2", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "keep_history", "keephist", false);

                        // The sticky note always gets a text element, which is empty when the
                        // input has no text child.
                        XmlNode noteTextNote = tableManager.SelectSingleNode(itAnn, "child::LF:text");
                        XmlElement newNoteTextNote = CreateElement("text");
                        if (noteTextNote != null)
                        {
                            newNoteTextNote.InnerText = noteTextNote.InnerText;
                        }
                        newAnn.AppendChild(newNoteTextNote);
                        break;
                    case "attachment_annotation":
                        AddAttribute(newAnn, "type", "attachment");
                        AddAttribute(newAnn, itAnn.Attributes, "filename", "attach_filename", "");
                        AddAttribute(newAnn, itAnn.Attributes, "mimetype", "attach_mimetype", "");
                        AddAttribute(newAnn, itAnn.Attributes, "x_position", "pos1", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "y_position", "pos2", "0");

                        XmlNode attachfileAttach = tableManager.SelectSingleNode(itAnn, "child::LF:attach_file");
                        // The attachment file resolves against the page filebase, and only a
                        // resolved file consumes an estoreid, which is shared with edocs and
                        // altedocs. Example: with estoreid 6 and a resolved file, attach_storeid
                        // is 6 and estoreid becomes 7.
                        string attachFile = attachfileAttach == null ? null : ConvertRefFiles(attachfileAttach, basePath);
                        if (!string.IsNullOrEmpty(attachFile))
                        {
                            AddAttribute(newAnn, "attach_storeid", XmlConvert.ToString(this.estoreid));
                            AddAttribute(newAnn, "ds_external", attachFile);
                            this.estoreid++;
                        }

                        XmlNode iconfileAttach = tableManager.SelectSingleNode(itAnn, "child::LF:icon_file");
                        if (iconfileAttach == null)
                            break;
                        // The icon is stored as hex text from ConvertImageData with offset 0
                        // rather than as a file. A missing icon_file element leaves no icon
                        // attribute.
                        string iconFile = this.ConvertImageData(0, iconfileAttach);
                        AddAttribute(newAnn, "icon", iconFile);
                        break;
                    // Textbox and callout share defaults of text size 10, opacity 100 and
                    // thickness 1. Both always carry a text element, which is empty when the input
                    // has none.
                    case "textbox_annotation":
                        AddAttribute(newAnn, "type", "textbox");
                        AddAttribute(newAnn, itAnn.Attributes, "left", "pos1", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "top", "pos2", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "right", "pos3", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "bottom", "pos4", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "fill_color", "color1", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "line_color", "color2", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "text_size", "textsize", "10");
                        AddAttribute(newAnn, itAnn.Attributes, "opacity", "opacity", "100");

                        // line_style is written as style1 only when present and non-empty; an
                        // unrecognized value maps to Solid.
                        XmlAttribute lineAttr = itAnn.Attributes["line_style"];
                        if (lineAttr != null && !string.IsNullOrEmpty(lineAttr.Value))
                            AddAttribute(newAnn, "style1", XmlConvert.ToString((int)LineStyleFromString(lineAttr.Value)));


                        AddAttribute(newAnn, itAnn.Attributes, "line_thickness", "thickness", "1");
                        dirAttrArrow = itAnn.Attributes["direction"];
                        // For textbox the missing-direction default is the LeftToRight member cast
                        // to int.
                        if (dirAttrArrow == null || string.IsNullOrEmpty(dirAttrArrow.Value))
                            AddAttribute(newAnn, "direction", XmlConvert.ToString((int)TextDirection.LeftToRight));
                        else
                            AddAttribute(newAnn, "direction", XmlConvert.ToString((int)DirectionFromString(dirAttrArrow.Value)));

                        noteTextNote = tableManager.SelectSingleNode(itAnn, "child::LF:text");
                        newNoteTextNote = CreateElement("text");
                        if (noteTextNote != null)
                            newNoteTextNote.InnerText = noteTextNote.InnerText;

                        newAnn.AppendChild(newNoteTextNote);

                        break;
                    case "bitmap_annotation":
                        AddAttribute(newAnn, "type", "bitmap");
                        AddAttribute(newAnn, itAnn.Attributes, "left", "pos1", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "top", "pos2", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "right", "pos3", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "bottom", "pos4", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "opacity", "opacity", "100");
                        AddAttribute(newAnn, itAnn.Attributes, "angle", "rotation", "0");
                        // Bitmap data is read from the annotation element's own file reference and
                        // hex encoded. When the reference does not resolve, data is the literal
                        // '0x'.
                        AddAttribute(newAnn, "data", this.ConvertImageData(0, itAnn));
                        break;
                    // Callout adds a focus point, pos5 and pos6, to the four box edges used by
                    // textbox.
                    case "callout_annotation":
                        AddAttribute(newAnn, "type", "callout");
                        AddAttribute(newAnn, itAnn.Attributes, "left", "pos1", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "top", "pos2", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "right", "pos3", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "bottom", "pos4", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "focus_x_position", "pos5", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "focus_y_position", "pos6", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "fill_color", "color1", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "line_color", "color2", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "text_size", "textsize", "10");
                        AddAttribute(newAnn, itAnn.Attributes, "line_thickness", "thickness", "1");
                        AddAttribute(newAnn, itAnn.Attributes, "opacity", "opacity", "100");

                        lineAttr = itAnn.Attributes["line_style"];
                        if (lineAttr != null && !string.IsNullOrEmpty(lineAttr.Value))
                            AddAttribute(newAnn, "style1", XmlConvert.ToString((int)LineStyleFromString(lineAttr.Value)));

                        // end_style maps through EndStyleFromString to style2; unknown values
                        // become None.
                        XmlAttribute endAttr = itAnn.Attributes["end_style"];
                        if (endAttr != null && !string.IsNullOrEmpty(endAttr.Value))
                            AddAttribute(newAnn, "style2", XmlConvert.ToString((int)EndStyleFromString(endAttr.Value)));

                        dirAttrArrow = itAnn.Attributes["direction"];
                        if (dirAttrArrow == null || string.IsNullOrEmpty(dirAttrArrow.Value))
                            AddAttribute(newAnn, "direction", XmlConvert.ToString((int)TextDirection.LeftToRight));
                        else
                            AddAttribute(newAnn, "direction", XmlConvert.ToString((int)DirectionFromString(dirAttrArrow.Value)));

                        noteTextNote = tableManager.SelectSingleNode(itAnn, "child::LF:text");
                        newNoteTextNote = CreateElement("text");
                        if (noteTextNote != null)
                            newNoteTextNote.InnerText = noteTextNote.InnerText;

                        newAnn.AppendChild(newNoteTextNote);

                        break;
                    case "line_annotation":
                        AddAttribute(newAnn, "type", "line");
                        AddAttribute(newAnn, itAnn.Attributes, "start_x_position", "pos1", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "start_y_position", "pos2", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "end_x_position", "pos3", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "end_y_position", "pos4", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "line_color", "color1", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "fill_color", "color2", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "line_thickness", "thickness", "1");
                        AddAttribute(newAnn, itAnn.Attributes, "opacity", "opacity", "100");

                        // Lines use style1 and style2 for the start and end markers, both parsed
                        // as line endings, and put line_style in style3. The other shapes use
                        // style1 for the line style.
                        XmlAttribute startAttr = itAnn.Attributes["start_style"];
                        if (startAttr != null && !string.IsNullOrEmpty(startAttr.Value))
                            AddAttribute(newAnn, "style1", XmlConvert.ToString((int)EndStyleFromString(startAttr.Value)));

                        endAttr = itAnn.Attributes["end_style"];
                        if (endAttr != null && !string.IsNullOrEmpty(endAttr.Value))
                            AddAttribute(newAnn, "style2", XmlConvert.ToString((int)EndStyleFromString(endAttr.Value)));

                        lineAttr = itAnn.Attributes["line_style"];
                        if (lineAttr != null && !string.IsNullOrEmpty(lineAttr.Value))
                            AddAttribute(newAnn, "style3", XmlConvert.ToString((int)LineStyleFromString(lineAttr.Value)));
                        break;
                    case "rectangle_annotation":
                        AddAttribute(newAnn, "type", "rectangle");
                        AddAttribute(newAnn, itAnn.Attributes, "left", "pos1", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "top", "pos2", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "right", "pos3", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "bottom", "pos4", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "fill_color", "color1", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "line_color", "color2", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "line_thickness", "thickness", "1");
                        AddAttribute(newAnn, itAnn.Attributes, "opacity", "opacity", "100");

                        lineAttr = itAnn.Attributes["line_style"];
                        if (lineAttr != null && !string.IsNullOrEmpty(lineAttr.Value))
                            AddAttribute(newAnn, "style1", XmlConvert.ToString((int)LineStyleFromString(lineAttr.Value)));

                        // rectangle_style becomes style2; unknown values become Rectangle.
                        XmlAttribute rectAttr = itAnn.Attributes["rectangle_style"];
                        if (rectAttr != null && !string.IsNullOrEmpty(rectAttr.Value))
                            AddAttribute(newAnn, "style2", XmlConvert.ToString((int)RectangleStyleFromString(rectAttr.Value)));
                        break;
                    case "polyline_annotation":
                        AddAttribute(newAnn, "type", "polyline");
                        AddAttribute(newAnn, itAnn.Attributes, "color", "color1", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "thickness", "thickness", "1");
                        AddAttribute(newAnn, itAnn.Attributes, "opacity", "opacity", "100");

                        // Polylines read their line style from an attribute named style, not
                        // line_style.
                        lineAttr = itAnn.Attributes["style"];
                        if (lineAttr != null && !string.IsNullOrEmpty(lineAttr.Value))
                            AddAttribute(newAnn, "style1", XmlConvert.ToString((int)LineStyleFromString(lineAttr.Value)));

                        // Polyline and freehand points are copied through ConvertLfPoints; without
                        // a points element none are written.
                        this.ConvertLfPoints(itAnn, newAnn);
                        break;
                    // Freehand takes no line style, only color, thickness and opacity plus its
                    // points.
                    case "freehand_annotation":
                        AddAttribute(newAnn, "type", "freehand");
                        AddAttribute(newAnn, itAnn.Attributes, "color", "color1", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "thickness", "thickness", "1");
                        AddAttribute(newAnn, itAnn.Attributes, "opacity", "opacity", "100");

                        this.ConvertLfPoints(itAnn, newAnn);
                        break;
                    case "stamp_annotation":
                        AddAttribute(newAnn, "type", "stamp");
                        AddAttribute(newAnn, itAnn.Attributes, "left", "pos1", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "top", "pos2", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "right", "pos3", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "bottom", "pos4", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "color", "color1", "0");
                        AddAttribute(newAnn, itAnn.Attributes, "opacity", "opacity", "100");
                        AddAttribute(newAnn, itAnn.Attributes, "angle", "rotation", "0");

                        XmlAttribute stampAttr = itAnn.Attributes["stamp_name"];
                        try
                        {
                            // A stamp without a name keeps its own image as hex data, with 14
                            // passed as the offset to the encoder. A named stamp is looked up by
                            // name, created when absent, and its id is written instead.
                            if (stampAttr == null || string.IsNullOrEmpty(stampAttr.Value))
                            {
                                AddAttribute(newAnn, "data", this.ConvertImageData(14, itAnn));
                            }
                            else
                            {
                                int stampid = this.tableManager.ContainsStamp(stampAttr.Value);
                                // An id of zero or less counts as not found or not created. In
                                // that case, or if the lookup throws, continue skips the append
                                // and the stamp is dropped from the output.
                                if (stampid <= 0)
                                    stampid = this.tableManager.InsertStamp(stampAttr.Value);
                                if (stampid <= 0)
                                {
                                    IssueWarning(itAnn, Properties.Resources.ERR_IMPENG_MISSING_STAMP);
                                    continue;
                                }
                                AddAttribute(newAnn, "stampid", XmlConvert.ToString(stampid));
                            }
                        }
                        catch (Exception e)
                        {
                            IssueWarning(itAnn, Properties.Resources.ERR_IMPENG_APPLY_STAMP, e);
                            continue;
                        }
                        break;
                        
                    default:
                        break;
                }
                // Every ann that reaches this point is appended, including those of unrecognized
                // types.
                newAnns.AppendChild(newAnn);
            }
            // The annotations element is added even if every child was dropped.
            destParent.AppendChild(newAnns);
        }

        /// <summary>
        /// Converts an LF:text tag at the current location
        /// </summary>
        /// <param name="srcCurrent">The current node in the original document.
        /// srcCurrent should correspond to a LF:annotation tag.</param>
        /// <param name="destParent">The LF:annotation node to use as the parent when creating the LF:text tag.</param>
        private void ConvertLfText(XmlNode srcCurrent, XmlNode destParent)
        {
            // Retrieve the 'text' element in the annotation if it exists
            XmlNode annText = tableManager.SelectSingleNode(srcCurrent, "child::LF:text");
            if (annText == null)
                return;

            // Create the LF:text tag inside the LF:annotations tag
            XmlElement newAtt = CreateElement("text");
            // Only the inner text is copied, so any markup inside the input text element is
            // flattened to plain text.
            newAtt.InnerText = annText.InnerText;

            destParent.AppendChild(newAtt);
        }

        /// <summary>
        /// Converts an LF:points tag at the current location
        /// </summary>
        /// <param name="srcCurrent">The current node in the original document.
        /// srcCurrent should correspond to a LF:annotation tag.</param>
        /// <param name="destParent">The LF:annotation node to use as the parent when creating the LF:rects tag.</param>
        private void ConvertLfPoints(XmlNode srcCurrent, XmlNode destParent)
        {
            // Retrieve the 'points' element in the annotation if it exists
            XmlNode annRects = tableManager.SelectSingleNode(srcCurrent, "child::LF:points");
            if (annRects == null)
                return;

            // Create the LF:points tag inside the LF:annotations tag
            XmlElement newPoints = CreateElement("points");

            // Iterate through all rect in the annotation
            XmlNodeList pointsList = tableManager.SelectNodes(annRects, "child::LF:point");
            // Each point keeps x and y with 0 as the default, written in input order.
            foreach (XmlNode itPoint in pointsList)
            {
                XmlElement newPoint = CreateElement("point");
                AddAttribute(newPoint, itPoint.Attributes, "x", "x", "0");
                AddAttribute(newPoint, itPoint.Attributes, "y", "y", "0");
                newPoints.AppendChild(newPoint);
            }

            destParent.AppendChild(newPoints);
        }

        /// <summary>
        /// Converts an entry's entry tags at the current location
        /// </summary>
        /// <param name="srcParent">The entry tags node in the original document.
        /// srcParent should correspond to a LF:entrytags tag.</param>
        /// <param name="destParent">The node to use as the parent when creating the LF:entrytags tag.</param>
        private void ConvertEntryTags(XmlNode srcParent, XmlNode destParent)
        {
            // A null source means the entry has no entrytags, and nothing is written. Otherwise an
            // entrytags element is appended even when every tag is skipped.
            if (srcParent == null)
                return;

            XmlElement newEntrytags = CreateElement("entrytags");
            XmlNodeList resultEntrytags = tableManager.SelectNodes(srcParent, "child::LF:entrytag");
            foreach (XmlNode itEntrytag in resultEntrytags)
            {
                XmlAttribute entrytagName = itEntrytag.Attributes["name"];
                if (entrytagName != null && !string.IsNullOrEmpty(entrytagName.Value))
                {
                    int tagId = 0;
                    try
                    {
                        // Tags are resolved by name. ContainsTag returns an id, where zero or less
                        // means absent, so InsertTag is tried, and a second non-positive result is
                        // reported as missing. Example: for an unknown tag 'Urgent', ContainsTag
                        // gives 0 and InsertTag gives 12, so the ta element gets id 12.
                        tagId = tableManager.ContainsTag(entrytagName.Value);
                        if (tagId <= 0)
                            tagId = tableManager.InsertTag(entrytagName.Value);
                        if (tagId <= 0)
                        {
                            IssueWarning(itEntrytag, Properties.Resources.ERR_IMPENG_MISSING_TAG);
                            continue;
                        }
                        // Even a found or newly created tag is dropped with a warning when
                        // IsTagAuthorized rejects it.
                        if (!tableManager.IsTagAuthorized(tagId))
                        {
                            IssueWarning(itEntrytag, Properties.Resources.ERR_IMPENG_UNAUTH_TAG);
                            continue;
                        }
                    }
                    catch (Exception e)
                    {
                        IssueWarning(itEntrytag, Properties.Resources.ERR_IMPENG_ASSIGN_TAG, e);
                        continue;
                    }

                    XmlElement newEntrytag = CreateElement("ta");
                    AddAttribute(newEntrytag, "id", XmlConvert.ToString(tagId));
                    // The tag's description is copied to et_descrip with an empty default; tags
                    // without a name were skipped silently above.
                    AddAttribute(newEntrytag, itEntrytag.Attributes, "description", "et_descrip", "");
                    newEntrytags.AppendChild(newEntrytag);
                }

            }
            destParent.AppendChild(newEntrytags);
        }

        /// <summary>
        /// Converts an entry's field values at the current location
        /// </summary>
        /// <param name="srcParent">The field value node in the original document.
        /// srcParent should correspond to a LF:field_values tag.</param>
        /// <param name="destParent">The node to use as the parent when creating the LF:propvals tag.</param>
        private void ConvertEntryFieldValues(XmlNode srcParent, XmlNode destParent)
        {
            if (srcParent == null)
                return;

            // A propvals element is appended even when every field is skipped.
            XmlElement newPropvals = CreateElement("propvals");
            XmlNodeList resultFields = tableManager.SelectNodes(srcParent, "child::LF:field_value");
            foreach (XmlNode itField in resultFields)
            {
                XmlAttribute fieldName = itField.Attributes["name"];
                if (fieldName != null && !string.IsNullOrEmpty(fieldName.Value))
                {
                    string fieldId = fieldName.Value;
                    try
                    {
                        // Fields are resolved by name. ContainsField reports existence and
                        // InsertField returns the name to use, so the written name can differ from
                        // the input; an empty result is reported as a missing field.
                        if (!tableManager.ContainsField(fieldId))
                            fieldId = tableManager.InsertField(fieldId);
                        if (string.IsNullOrEmpty(fieldId))
                        {
                            IssueWarning(itField, Properties.Resources.ERR_IMPENG_MISSING_FIELD);
                            continue;
                        }
                    }
                    catch (Exception e)
                    {
                        IssueWarning(itField, Properties.Resources.ERR_IMPENG_ASSIGN_FIELD, e);
                        continue;
                    }
                    if (!string.IsNullOrEmpty(fieldId))
                    {
                        XmlElement newField = CreateElement("pv");
                        AddAttribute(newField, "name", fieldId);
                        // position defaults to "0", and the field element's text is copied as the
                        // value.
                        AddAttribute(newField, itField.Attributes, "position", "pos", XmlConvert.ToString(0));
                        newField.InnerText = itField.InnerText;
                        newPropvals.AppendChild(newField);
                    }
                }
            }
            destParent.AppendChild(newPropvals);
        }

        /// <summary>
        /// Converts an entry's relations at the current location
        /// </summary>
        /// <param name="srcParent">The relation node in the original document.
        /// srcParent should correspond to a LF:relations tag.</param>
        /// <param name="destParent">The node to use as the parent when creating the LF:relations tag.</param>
        private void ConvertEntryLinks(XmlNode srcParent, XmlNode destParent)
        {
            if (srcParent == null)
                return;

            // An entrylinks element is appended whenever the input has entrylinks, even if every
            // link is skipped.
            XmlElement newEntryLinks = CreateElement("entrylinks");
            XmlNodeList resultEntryLinks = tableManager.SelectNodes(srcParent, "child::LF:entrylink");
            foreach (XmlNode itEntryLink in resultEntryLinks)
            {
                XmlAttribute entrylinkName = itEntryLink.Attributes["link_relationship"];
                // A link is converted only when it has a forward name, a reverse name and a
                // target. If any of these is missing or empty, it is skipped with no warning.
                if (entrylinkName != null && !string.IsNullOrEmpty(entrylinkName.Value))
                {
                    XmlAttribute revEntrylinkName = itEntryLink.Attributes["link_reverse_relationship"];
                    if (revEntrylinkName != null && !string.IsNullOrEmpty(revEntrylinkName.Value))
                    {
                        XmlAttribute entrylinkTarget = itEntryLink.Attributes["target"];
                        if (entrylinkTarget != null && !string.IsNullOrEmpty(entrylinkTarget.Value))
                        {
                            // The target must be an id found in Load, so it may point at any
                            // folder, document or shortcut in the input, including ones that come
                            // later. An unknown target is reported and skipped.
                            if (!this.entryMapping.ContainsKey(entrylinkTarget.Value))
                            {
                                IssueWarning(itEntryLink, Properties.Resources.ERR_IMPENG_RELATION_NO_TARGET);
                                continue;
                            }
                            string fwdName = entrylinkName.Value;
                            string revName = revEntrylinkName.Value;
                            int relationId = 0;
                            try
                            {
                                // The link type is keyed by the forward and reverse names
                                // together, and it is created when ContainsLinkType returns zero
                                // or less.
                                relationId = tableManager.ContainsLinkType(fwdName,revName);
                                if (relationId <= 0)
                                    relationId = tableManager.InsertLinkType(fwdName,revName);
                                if (relationId <= 0)
                                {
                                    IssueWarning(itEntryLink, Properties.Resources.ERR_IMPENG_MISSING_RELATIONSHIP);
                                    continue;
                                }
                            }
                            catch (Exception e)
                            {
                                IssueWarning(itEntryLink, Properties.Resources.ERR_IMPENG_RELATIONSHIP, e);
                                continue;
                            }

                            XmlElement newEntryLink = CreateElement("el");
                            AddAttribute(newEntryLink, "id", XmlConvert.ToString(relationId));
                            // The target is written as the Guid given in Load, the same value the
                            // target entry carries as its id.
                            AddAttribute(newEntryLink, "target", XmlConvert.ToString(this.entryMapping[entrylinkTarget.Value]));
                            AddAttribute(newEntryLink, itEntryLink.Attributes, "notes", "notes", "");

                            newEntryLinks.AppendChild(newEntryLink);
                        }
                    }
                }

            }
            destParent.AppendChild(newEntryLinks);
        }

        /// <summary>
        /// Converts an LF:rects tag at the current location
        /// </summary>
        /// <param name="srcCurrent">The current node in the original document.
        /// srcCurrent should correspond to a LF:annotation tag.</param>
        /// <param name="destParent">The LF:annotation node to use as the parent when creating the LF:rects tag.</param>
        private void ConvertLfRects(XmlNode srcCurrent, XmlNode destParent)
        {
            // Retrieve the 'rects' element in the annotation if it exists
            XmlNode annRects = tableManager.SelectSingleNode(srcCurrent, "child::LF:rects");
            if (annRects == null)
                return;

            // Create the LF:rects tag inside the LF:annotations tag
            XmlElement newRects = CreateElement("rects");

            // Iterate through all rect in the annotation
            XmlNodeList rectsList = tableManager.SelectNodes(annRects, "child::LF:rect");
            // Coordinates are copied in the order x1, x2, y1, y2, each defaulting to 0.
            foreach (XmlNode itRect in rectsList)
            {
                XmlElement newRect = CreateElement("rect");
                AddAttribute(newRect, itRect.Attributes, "x1", "x1", "0");
                AddAttribute(newRect, itRect.Attributes, "x2", "x2", "0");
                AddAttribute(newRect, itRect.Attributes, "y1", "y1", "0");
                AddAttribute(newRect, itRect.Attributes, "y2", "y2", "0");
                newRects.AppendChild(newRect);
            }

            destParent.AppendChild(newRects);
        }

        #region Support methods

        /// <summary>
        /// Converts a file reference into hex encoded data that can be consumed by the database
        /// </summary>
        private string ConvertImageData(int offset, XmlNode node)
        {
            string outValue;
            // The reference is resolved without a base path. When it does not resolve the result
            // is the literal '0x'; otherwise DSUtil.HexEncodeFile encodes the file, receiving the
            // given offset.
            string file = ConvertRefFiles(node);
            if (string.IsNullOrEmpty(file))
                outValue = "0x";
            else
                outValue = DSUtil.HexEncodeFile(offset, file);
            return outValue;
        }

        private static FolderConflictStrategy FolderConflictActionFromString(string str)
        {
            FolderConflictStrategy conflictActionDs;
            // Matching is exact and case-sensitive. Anything other than unique, merge or fail,
            // including 'Merge', becomes MakeUnique, the same result as 'unique'.
            switch (str)
            {
                case "unique":
                    conflictActionDs = FolderConflictStrategy.MakeUnique;
                    break;
                case "merge":
                    conflictActionDs = FolderConflictStrategy.Merge;
                    break;
                case "fail":
                    conflictActionDs = FolderConflictStrategy.Fail;
                    break;
                default:
                    conflictActionDs = FolderConflictStrategy.MakeUnique;
                    break;
            }
            return conflictActionDs;
        }
        private static DocumentConflictStrategy DocumentConflictActionFromString(string str)
        {
            DocumentConflictStrategy conflictActionDs;
            // Documents accept four words under the same rules; a value such as 'replace' is not
            // among them and yields MakeUnique.
            switch (str)
            {
                case "unique":
                    conflictActionDs = DocumentConflictStrategy.MakeUnique;
                    break;
                case "overwrite":
                    conflictActionDs = DocumentConflictStrategy.Overwrite;
                    break;
                case "skip":
                    conflictActionDs = DocumentConflictStrategy.Skip;
                    break;
                case "fail":
                    conflictActionDs = DocumentConflictStrategy.Fail;
                    break;
                default:
                    conflictActionDs = DocumentConflictStrategy.MakeUnique;
                    break;
            }
            return conflictActionDs;
        }

        private static LineStyle LineStyleFromString(string str)
        {
            // Unlisted values, including differently cased ones, fall back to Solid.
            switch (str)
            {
                case "solid": return LineStyle.Solid;
                case "dashed1": return LineStyle.Dots;
                case "dashed2": return LineStyle.DashDot;
                case "dashed3": return LineStyle.DashDotDot;
                case "dashed4": return LineStyle.Dashes;
                case "dashed5": return LineStyle.Dashed5;
                case "dashed6": return LineStyle.Dashed6;
                case "cloud1": return LineStyle.Cloud1;
                case "cloud2": return LineStyle.Cloud2;
                default: return LineStyle.Solid;
            }
        }

        private static TextDirection DirectionFromString(string str)
        {
            // Unlisted values fall through the switch to LeftToRight.
            switch (str)
            {
                case "left_to_right": return TextDirection.LeftToRight;
                case "top_to_bottom": return TextDirection.TopToBottom;
                case "right_to_left": return TextDirection.RightToLeft;
                case "bottom_to_top": return TextDirection.BottomToTop;
            }
            return TextDirection.LeftToRight;
        }

        private static LineEndingStyle EndStyleFromString(string str)
        {
            // Unlisted values fall back to None.
            switch (str)
            {
                case "none": return LineEndingStyle.None;
                case "open": return LineEndingStyle.Open;
                case "closed": return LineEndingStyle.Closed;
                case "open_reversed": return LineEndingStyle.OpenReversed;
                case "closed_reversed": return LineEndingStyle.ClosedReversed;
                case "butt": return LineEndingStyle.Butt;
                case "diamond": return LineEndingStyle.Diamond;
                case "round": return LineEndingStyle.Round;
                case "square": return LineEndingStyle.Square;
                case "slash": return LineEndingStyle.Slash;
                default: return LineEndingStyle.None;
            }
        }

        private static BoxStyle RectangleStyleFromString(string str)
        {
            // Unlisted values fall through the switch to Rectangle.
            switch (str)
            {
                case "rectangle": return BoxStyle.Rectangle;
                case "ellipse": return BoxStyle.Ellipse;
                case "rounded_rectangle": return BoxStyle.RoundedRectangle;
            }
            return BoxStyle.Rectangle;
        }

        #endregion
    }
}
