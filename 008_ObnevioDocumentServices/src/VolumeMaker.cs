using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Xml;
using Obnevio.RepositoryAccess;

namespace Obnevio.DocumentServices
{
    /// <summary>
    /// Use this class for creating new Obnevio volumes from scratch.
    /// An object of this type cannot be used to open and edit existing volumes.
    /// </summary>
    /// <remarks>
    /// <b>VolumeMaker</b> expects the XML output to be in a specific order. You must call various Start* methods to
    /// denote the beginning of a group of elements. After you have finished writting the elements, you must call the corresponding End* method to
    /// denote the end of the group. Refer to the code snippets for an example of how to use this class.
    /// </remarks>
    public class VolumeMaker
    {
        /// <summary>
        /// Gets the path to the root directory of the Repository
        /// </summary>
        public string RootDirectoryPath { get; private set; }
        /// <summary>
        /// Gets the folder path to the current folder
        /// </summary>
        public string CurrentFolderPath { get; private set; }
        /// <summary>
        /// Gets the volume name
        /// </summary>
        public string VolumeName { get; private set; }
        /// <summary>
        /// Each value is a bit, so a bitmask of finished sections can be kept in startedSections
        /// while the writer's CurrentState holds exactly one value.
        /// </summary>
        private enum WriterState : int
        {
            Prop = 1,
            Tag = 2,
            Stamp = 4,
            Link = 8,
            VersionGroup = 16,
            Toc = 32,
            Volume = 64,

            /// <summary>
            /// Document is 160 (32|128) and Page is 416 (160|256), so a check like (state &amp;
            /// Toc) == Toc accepts Toc, Document and Page. Any check like (state &amp; Document) ==
            /// Document accepts both Document and Page.
            /// </summary>
            Document = Toc | 128,
            Page = Document | 256
        }
        /// <summary>
        /// The writer carries the state and counters of the file it writes, so they are discarded
        /// with it when the file is closed and the field is set back to null.
        /// </summary>
        private class InternalXmlWriter : System.Xml.XmlTextWriter
        {
            public InternalXmlWriter(System.IO.TextWriter w) : base(w) { }
            public InternalXmlWriter(System.IO.Stream s) : base(s, Encoding.UTF8) { }
            public InternalXmlWriter(string filename) : base(filename, Encoding.UTF8) { }

            /// <summary>
            /// Gets or sets the current state of the InternalXmlWriter
            /// </summary>
            public WriterState CurrentState { get; set; }
            /// <summary>
            /// Generic counter for current state
            /// </summary>
            public int Index1 { get; set; }
            /// <summary>
            /// Generic counter for current state (ex. Edoc counter)
            /// </summary>
            public int Index2 { get; set; }
            /// <summary>
            /// Generic counter for current state (ex. Annotation ID)
            /// </summary>
            public int Index3 { get; set; }
        }
        /// <summary>
        /// Null means no section file is open; every Start* method requires this, so only one
        /// section file can be open at a time.
        /// </summary>
        private InternalXmlWriter writer = null;

        /// <summary>
        /// Records which section files have already been started, so each file is written only
        /// once. EndVolume reads it to write empty files for sections that were never started.
        /// </summary>
        private WriterState startedSections = 0;

        /// <summary>
        /// Initializes a new instance of a volume at the location specified by <paramref name="path"/>
        /// </summary>
        /// <param name="path">The path to where the volume is to be created.</param>
        /// <param name="volumeName">The name of the volume.</param>
        /// <exception cref="System.ArgumentNullException">The specified path argument is null or empty.</exception>
        /// <exception cref="System.ArgumentException">The specified path already contains a volume</exception>
        public VolumeMaker(string path, string volumeName)
        {
            // Both checks come before any directory or file is created, so a bad argument leaves
            // the disk untouched.
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("The path argument must not be null or empty.", "path");
            }
            if (string.IsNullOrEmpty(volumeName))
            {
                throw new ArgumentException("The volume name must not be null or empty.", "volumeName");
            }
            RootDirectoryPath = path;
            VolumeName = volumeName;

            // CreateDirectory also creates any missing parent directories.
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            //check whether the volume already exists
            string idFilePath = Path.Combine(RootDirectoryPath, "VOLUME.ID");
            string bakFilePath = Path.Combine(RootDirectoryPath, "vol.xml");

            // Either marker file means a volume is already there, so the constructor refuses
            // rather than overwriting it.
            if (File.Exists(idFilePath) || File.Exists(bakFilePath))
            {
                throw new ArgumentException("The specified path already contains a volume.", "path");
            }

            //create the Vol.Xml
            writer = new InternalXmlWriter(bakFilePath);
            // vol.xml holds only the root element and its attributes, so it is written and closed
            // right here.
            writer.WriteStartDocument();
            WriteStartingXmlComment();
            writer.WriteStartElement("LF", "vol", "http://obnevio.com/namespaces/cr/");
            writer.WriteAttributeString("max_size", "0");
            writer.WriteAttributeString("compressed", "F");
            //versioning number
            writer.WriteAttributeString("version", "1.0");
            writer.WriteEndElement();

            // The writer must be null again before any Start* method is called, because each of
            // them throws if a writer is still open.
            writer.Close();
            writer = null;

            //create the VolId.ID
            using (StreamWriter sw = new StreamWriter(File.Open(idFilePath, FileMode.CreateNew), Encoding.Unicode))
            {
                sw.WriteLine("[Required]");
                long seconds;
                int rand;
                // This is the number of whole seconds since 1970-01-01, found by dividing the tick
                // difference by 10,000,000 ticks per second. DateTime.Now is local time, so the
                // count includes the local offset.
                seconds = ((DateTime.Now.Ticks - new DateTime(1970, 1, 1, 0, 0, 0, 0).Ticks) / 10000000);
                rand = new Random().Next();
                // Both numbers are written as hex padded to 8 digits. For example, 1,000,000,000
                // seconds is written as 3B9ACA00, followed by the 8 hex digits of the random
                // number.
                sw.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}={1:X08}{2:X8}", VolumeName, seconds, rand));
                sw.WriteLine("[Supplemental]");
                sw.WriteLine("Company=Torrivel Management Center");
            }

            // "\\" is the root; StartFolder descends from it and EndFolder climbs back to it.
            CurrentFolderPath = "\\";
        }

        #region Fields and Templates
        /// <summary>
        /// Starts the writting of Templates and Field elements.
        /// </summary>
        public void StartTemplatesAndFields()
        {
            string filePath = Path.Combine(RootDirectoryPath, "prop.xml");

            // Fails if another section is open or if prop.xml has already been started once.
            if (writer != null || (startedSections & WriterState.Prop) != 0)
            {
                throw new InvalidOperationException("VolumeMaker is not in a valid state for the requested operation.");
            }

            startedSections |= WriterState.Prop;

            writer = new InternalXmlWriter(filePath);
            writer.CurrentState = WriterState.Prop;

            writer.WriteStartDocument();
            WriteStartingXmlComment();
            writer.WriteStartElement("LF", "props", "http://obnevio.com/namespaces/cr/");
            writer.WriteAttributeString("version", "1.0");
        }
        /// <summary>
        /// Adds field's definition.
        /// </summary>
        /// <param name="field">FieldInfo with field's attributes.</param>
        /// <exception cref="System.ArgumentNullException">The <paramref name="field"/> parameter is a null.</exception>
        /// <exception cref="System.InvalidOperationException">There is a <see cref="VolumeMaker.StartTemplatesAndFields"/> call without <see cref="VolumeMaker.EndTemplatesAndFields"/> call.</exception>
        /// <exception cref="System.ArgumentException">FieldItemList of the <paramref name="field"/> contains a null item.</exception>
        public void AddField(FieldInfo field)
        {
            if (field == null)
                throw new ArgumentNullException("field");

            if (writer == null || writer.CurrentState != WriterState.Prop)
                throw new InvalidOperationException("VolumeMaker is not in a valid state for the requested operation.");

            // The Prop bit is also set in StartTemplatesAndFields.
            startedSections |= WriterState.Prop;

            writer.WriteStartElement("prop", "http://obnevio.com/namespaces/cr/");
            writer.WriteAttributeString("name", field.Name);
            // The FieldType value is cast to char and written as that single character.
            writer.WriteAttributeString("type", XmlConvert.ToString((char)field.FieldType));
            writer.WriteAttributeString("len", XmlConvert.ToString(field.Length));
            writer.WriteAttributeString("flags", XmlConvert.ToString(field.Flags));
            writer.WriteAttributeString("condition", field.Constraint);
            writer.WriteAttributeString("conditionerr", field.ConstraintError);

            // Only item-list fields get a nested list element. It is written even when the list is
            // empty, leaving an empty list element.
            if (field.FieldType == FieldType.List)
            {
                writer.WriteStartElement("list", "http://obnevio.com/namespaces/cr/");

                FieldItemList items = field.GetItemList();
                if (items.Count > 0)
                {
                    foreach (string item in items)
                    {
                        // An item that is null throws partway through, after the earlier v
                        // elements have already been written to the file.
                        if (item == null)
                            throw new ArgumentException("Cannot add list item with value null.");

                        writer.WriteElementString("v", "http://obnevio.com/namespaces/cr/", item);
                    }
                }

                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }
        /// <summary>
        /// Adds a template definition to the XML.
        /// </summary>
        /// <param name="template">The template to add.</param>
        /// <exception cref="System.ArgumentNullException">The <paramref name="template"/> parameter is a null.</exception>
        /// <exception cref="System.InvalidOperationException">There is a <see cref="VolumeMaker.StartTemplatesAndFields"/> call without <see cref="VolumeMaker.EndTemplatesAndFields"/> call.</exception>
        public void AddTemplate(TemplateInfo template)
        {
            if (template == null)
            {
                throw new ArgumentNullException("template");
            }

            if (writer == null || writer.CurrentState != WriterState.Prop)
                throw new InvalidOperationException("VolumeMaker is not in a valid state for the requested operation.");

            writer.WriteStartElement("pset", "http://obnevio.com/namespaces/cr/");
            writer.WriteAttributeString("name", template.Name);
            writer.WriteAttributeString("description", template.Description);

            foreach (FieldInfo field in template.Fields)
            {
                writer.WriteElementString("LF", "prop", "http://obnevio.com/namespaces/cr/", field.Name);
            }

            writer.WriteEndElement();
        }
        /// <summary>
        /// Ends the writting of Templates and Field elements.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">There is a <see cref="VolumeMaker.StartTemplatesAndFields"/> call without <see cref="VolumeMaker.EndTemplatesAndFields"/> call.</exception>
        public void EndTemplatesAndFields()
        {
            if (writer == null || writer.CurrentState != WriterState.Prop)
                throw new InvalidOperationException("VolumeMaker is not in a valid state for the requested operation.");

            // Closes the props root element; Close then flushes and releases prop.xml.
            writer.WriteEndElement();

            writer.Close();
            writer = null;
        }
        #endregion

        #region EntryLinkTypes
        /// <summary>
        /// Starts the writting of entry link type elements
        /// </summary>
        public void StartEntryLinkTypes()
        {
            string filePath = Path.Combine(RootDirectoryPath, "link.xml");
            // Fails if another section is open or if link.xml has already been written once.
            if (writer != null || (startedSections & WriterState.Link) != 0)
            {
                throw new InvalidOperationException("VolumeMaker is not in a valid state for the requested operation.");
            }

            // The bit is set before the file is created, so a second StartEntryLinkTypes call
            // throws even if this one fails later.
            startedSections |= WriterState.Link;

            writer = new InternalXmlWriter(filePath);
            writer.CurrentState = WriterState.Link;

            writer.WriteStartDocument();
            WriteStartingXmlComment();
            writer.WriteStartElement("LF", "entrylinktypes", "http://obnevio.com/namespaces/cr/");
        }
        /// <summary>
        /// Add a document type link node
        /// </summary>
        /// <param name="entryLink">The entry link</param>
        /// <exception cref="System.ArgumentNullException" >The <paramref name="entryLink"/> parameter is a null.</exception>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartEntryLinkTypes"/> call without <see cref="VolumeMaker.EndEntryLinkTypes"/> call.</exception>
        public void AddEntryLinkType(EntryLinkTypeInfo entryLink)
        {
            if (writer == null || writer.CurrentState != WriterState.Link)
            {
                throw new InvalidOperationException("VolumeMaker is not in a valid state for the requested operation.");
            }

            // The state check runs before the null check here, so a wrong state is reported even
            // when the argument is also null.
            if (entryLink == null)
            {
                throw new ArgumentNullException("entryLink");
            }

            writer.WriteStartElement("linktype", "http://obnevio.com/namespaces/cr/");
            writer.WriteAttributeString("desc", entryLink.Description);
            writer.WriteAttributeString("src", entryLink.SourceLabel);
            writer.WriteAttributeString("dest", entryLink.TargetLabel);
            writer.WriteEndElement();
        }
        /// <summary>
        /// Ends the writting of entry link type elements
        /// </summary>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartEntryLinkTypes"/> call without <see cref="VolumeMaker.EndEntryLinkTypes"/> call.</exception>
        public void EndEntryLinkTypes()
        {
            if (writer == null || writer.CurrentState != WriterState.Link)
            {
                throw new InvalidOperationException("VolumeMaker is not in a valid state for the requested operation.");
            }

            writer.WriteEndElement();

            writer.Close();
            writer = null;
        }
        #endregion

        #region Tags
        /// <summary>
        /// Starts the writting of tag elements
        /// </summary>
        public void StartTags()
        {
            string filePath = Path.Combine(RootDirectoryPath, "tag.xml");
            if (writer != null || (startedSections & WriterState.Tag) != 0)
            {
                throw new InvalidOperationException("VolumeMaker is not in a valid state for the requested operation.");
            }

            // The bit is set before the file opens, so tag.xml can only be started once per
            // volume.
            startedSections |= WriterState.Tag;

            writer = new InternalXmlWriter(filePath);
            writer.CurrentState = WriterState.Tag;
            // Tag IDs start at 1 and rise by one per AddTag, so the first tag added gets ID 1.
            writer.Index1 = 1; //tag ID

            writer.WriteStartDocument();
            WriteStartingXmlComment();
            writer.WriteStartElement("LF", "tags", "http://obnevio.com/namespaces/cr/");
        }
        /// <summary>
        /// Adds a tag to the volume, and returns the tag ID.
        /// </summary>
        /// <param name="tag">The Tag to add.</param>
        /// <exception cref="System.ArgumentNullException">The <paramref name="tag"/> parameter is a null.</exception>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartTags"/> call without <see cref="VolumeMaker.EndTags"/> call.</exception>
        /// <exception cref="System.ArgumentException">The specified tag name already exists.</exception>
        public int AddTag(TagInfo tag)
        {
            if (writer == null || writer.CurrentState != WriterState.Tag)
            {
                throw new InvalidOperationException("VolumeMaker is not in a valid state for the requested operation.");
            }
            if (tag == null)
            {
                throw new ArgumentNullException("tag");
            }

            if (writer == null || writer.CurrentState != WriterState.Tag)
            {
                throw new InvalidOperationException("VolumeMaker is not in a valid state for the requested operation.");
            }
            writer.WriteStartElement("tag", "http://obnevio.com/namespaces/cr/");
            writer.WriteAttributeString("tag_id", XmlConvert.ToString(writer.Index1));
            writer.WriteAttributeString("tag_name", tag.Name);
            writer.WriteAttributeString("tag_descrip", tag.Description);
            writer.WriteAttributeString("is_secure", tag.IsSecure ? "1" : "0");
            writer.WriteAttributeString("wm_text", tag.WatermarkText);
            int wmX;
            int wmY;
            // The watermark position is split into two integers by DSUtil and written as wm_x and
            // wm_y.
            DSUtil.ConvertFromWMPosition(tag.WatermarkPosition, out wmX, out wmY);
            writer.WriteAttributeString("wm_x", XmlConvert.ToString(wmX));
            writer.WriteAttributeString("wm_y", XmlConvert.ToString(wmY));
            writer.WriteAttributeString("wm_angle", XmlConvert.ToString(tag.WatermarkRotationAngle));
            writer.WriteAttributeString("wm_size", XmlConvert.ToString(tag.WatermarkTextSize));
            writer.WriteAttributeString("wm_required", tag.IsWatermarkMandatory ? "1" : "0");
            writer.WriteEndElement();

            // Post-increment returns the ID just written and then advances the counter for the
            // next tag.
            return writer.Index1++;
        }
        /// <summary>
        /// Ends the writting of tag elements
        /// </summary>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartTags"/> call without <see cref="VolumeMaker.EndTags"/> call.</exception>
        public void EndTags()
        {
            if (writer == null || writer.CurrentState != WriterState.Tag)
            {
                throw new InvalidOperationException("VolumeMaker is not in a valid state for the requested operation.");
            }

            writer.WriteEndElement();

            writer.Close();
            writer = null;
        }
        #endregion

        #region Stamps
        /// <summary>
        /// Starts the writting of stamp elements.
        /// </summary>
        public void StartStamps()
        {
            string filePath = Path.Combine(RootDirectoryPath, "stamp.xml");
            if (writer != null || (startedSections & WriterState.Stamp) != 0)
            {
                throw new InvalidOperationException("VolumeMaker is not in a valid state for the requested operation.");
            }

            startedSections |= WriterState.Stamp;

            writer = new InternalXmlWriter(filePath);
            writer.CurrentState = WriterState.Stamp;
            // Stamp IDs start at 1 and are returned to callers, so a StampAnnotation can refer to
            // a stamp through its StampId.
            writer.Index1 = 1; //stamp ID

            writer.WriteStartDocument();
            WriteStartingXmlComment();
            writer.WriteStartElement("LF", "stamps", "http://obnevio.com/namespaces/cr/");
        }
        /// <summary>
        /// Adds a stamp definition.
        /// </summary>
        /// <param name="stamp">The information about the stamp being added.</param>
        /// <exception cref="System.ArgumentNullException" >The <paramref name="stamp"/> parameter is a null.</exception>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartStamps"/> call without <see cref="VolumeMaker.EndStamps"/> call.</exception>
        /// <returns>The stamp's ID.</returns>
        public int AddStamp(StampInfo stamp)
        {
            // A null stamp is passed through as null so that the overload below throws
            // ArgumentNullException for "stamp".
            return AddStamp(stamp, stamp == null ? null : stamp.OwnerSid);
        }
        /// <summary>
        /// Add a stamp definition with specified stamp owner.
        /// </summary>
        /// <param name="stamp">The information about the stamp being added.</param>
        /// <param name="ownerSid">The owner of the stamp </param>
        /// <exception cref="System.ArgumentNullException" >The <paramref name="stamp"/> parameter is a null.</exception>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartStamps"/> call without <see cref="VolumeMaker.EndStamps"/> call.</exception>
        /// <returns>The stamp's ID.</returns>
        public int AddStamp(StampInfo stamp, SecurityIdentifier ownerSid)
        {
            if (writer == null || writer.CurrentState != WriterState.Stamp)
            {
                throw new InvalidOperationException("VolumeMaker is not in a valid state for the requested operation.");
            }

            if (stamp == null)
            {
                throw new ArgumentNullException("stamp");
            }

            writer.WriteStartElement("stamp", "http://obnevio.com/namespaces/cr/");
            writer.WriteAttributeString("stampName", stamp.Name);
            writer.WriteAttributeString("stampId", XmlConvert.ToString(writer.Index1));

            string binSID = "NULL";
            if (ownerSid != null)
            {
                Byte[] sidBytes = new Byte[ownerSid.BinaryLength];
                ownerSid.GetBinaryForm(sidBytes, 0);
                // The binary form of the SID is written as uppercase hex with the dashes from
                // BitConverter removed. For example, the bytes 01 05 give "0105".
                binSID = BitConverter.ToString(sidBytes).Replace("-", "");
            }
            writer.WriteAttributeString("stampOwner", binSID);

            // HexEncodeFile starts with "0x", so a stamp without image data gets data="0x".
            string encodebuf = "0x";
            if (stamp.ImageData != null && stamp.ImageData.Length > 0)
            {
                encodebuf = DSUtil.HexEncodeFile(new MemoryStream(stamp.ImageData));
            }
            writer.WriteAttributeString("data", encodebuf);
            writer.WriteAttributeString("isHidden", "0");

            writer.WriteEndElement();

            // Returns the ID written into stampId, then advances the counter.
            return writer.Index1++;
        }
        /// <summary>
        /// Ends the writting of stamp elements.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartStamps"/> call without <see cref="VolumeMaker.EndStamps"/> call.</exception>
        public void EndStamps()
        {
            if (writer == null || writer.CurrentState != WriterState.Stamp)
            {
                throw new InvalidOperationException("VolumeMaker is not in a valid state for the requested operation.");
            }

            writer.WriteEndElement();

            writer.Close();
            writer = null;
        }
        #endregion

        #region Entries
        /// <summary>
        /// Starts the writting of primary entity elements.
        /// </summary>
        public void StartEntries()
        {
            string filePath = Path.Combine(RootDirectoryPath, "toc.xml");
            // toc.xml can be started only once, and only while no other section file is open.
            if (writer != null || (startedSections & WriterState.Toc) != 0)
            {
                throw new InvalidOperationException("VolumeMaker is not in a valid state for the requested operation.");
            }

            startedSections |= WriterState.Toc;

            writer = new InternalXmlWriter(filePath);
            writer.CurrentState = WriterState.Toc;

            // Page store IDs count pages across the whole volume, not per document. They advance
            // only in EndPage.
            writer.Index1 = 1; //page number
            // Electronic documents and attachment annotations share this counter, so their store
            // IDs never collide.
            writer.Index2 = 1; // edoc store naming
            // Annotation IDs are numbered per page and are reset to 1 in EndPage.
            writer.Index3 = 1; // annotation ID

            writer.WriteStartDocument();
            WriteStartingXmlComment();
            writer.WriteStartElement("LF", "toc", "http://obnevio.com/namespaces/cr/");
        }
        /// <summary>
        /// Starts a new folder at the next level, under the current folder.
        /// </summary>
        /// <param name="cep">The common properties of the folder.</param>
        /// <returns>The folder ID.</returns>
        /// <exception cref="System.ArgumentNullException" >The <paramref name="cep"/> parameter is a null.</exception>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartEntries"/> call without <see cref="VolumeMaker.EndEntries"/> call.</exception>
        public Guid StartFolder(CommonEntryProperties cep)
        {
            return StartFolder(cep, "");
        }
        /// <summary>
        /// Starts a new and empty folder at the next level, under the current folder which does not contain any entities.
        /// </summary>
        /// <param name="cep">The common properties of the folder.</param>
        /// <returns>The folder ID.</returns>
        /// <exception cref="System.ArgumentNullException" >The <paramref name="cep"/> parameter is a null.</exception>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartEntries"/> call without <see cref="VolumeMaker.EndEntries"/> call.</exception>
        public Guid StartEmptyFolder(CommonEntryProperties cep)
        {
            // StartFolder leaves CurrentState at Toc, which is exactly what EndFolder requires.
            Guid newID = StartFolder(cep);
            EndFolder();

            return newID;
        }
        /// <summary>
        /// Starts a new folder at the next level with the template assigend.
        /// </summary>
        /// <param name="cep">The common entry properties.</param>
        /// <param name="templateName">The name of the template.</param>
        /// <returns>The folder ID.</returns>
        /// <exception cref="System.ArgumentNullException" >The <paramref name="cep"/> parameter is a null.</exception>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartEntries"/> call without <see cref="VolumeMaker.EndEntries"/> call.</exception>
        public Guid StartFolder(CommonEntryProperties cep, string templateName)
        {
            return StartFolder(cep, templateName, new FieldValueCollection());
        }
        /// <summary>
        /// Starts a new empty folder at the next level with the template assigend.
        /// </summary>
        /// <param name="cep">The common entry properties.</param>
        /// <param name="templateName">The name of the template.</param>
        /// <returns>The folder ID.</returns>
        /// <exception cref="System.ArgumentNullException" >The <paramref name="cep"/> parameter is a null.</exception>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartEntries"/> call without <see cref="VolumeMaker.EndEntries"/> call.</exception>
        public Guid StartEmptyFolder(CommonEntryProperties cep, string templateName)
        {
            Guid newID = StartFolder(cep, templateName);
            EndFolder();

            return newID;
        }
        /// <summary>
        /// Starts a new folder at the next level with the template assigend to the folder, and field values for that template assigned to the folder.
        /// </summary>
        /// <param name="cep">The common entry properties.</param>
        /// <param name="templateName">The name of the template.</param>
        /// <param name="fieldValues">The <see cref="Obnevio.RepositoryAccess.FieldValueCollection"/> for the entry.</param>
        /// <returns>The folder ID.</returns>
        /// <exception cref="System.ArgumentNullException" >The <paramref name="cep"/> parameter is a null.</exception>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartEntries"/> call without <see cref="VolumeMaker.EndEntries"/> call.</exception>
        public Guid StartFolder(CommonEntryProperties cep, string templateName, FieldValueCollection fieldValues)
        {
            return StartFolder(cep, new OptionalEntryProperties()
            {
                Fields = fieldValues,
                Template = templateName
            });
        }
        /// <summary>
        /// Starts a new empty folder at the next level with the template assigend to the folder, and field values for that template assigned to the folder.
        /// </summary>
        /// <param name="cep">The common entry properties.</param>
        /// <param name="templateName">The name of the template.</param>
        /// <param name="fieldValues">The <see cref="Obnevio.RepositoryAccess.FieldValueCollection"/> for the entry.</param>
        /// <returns>The folder ID.</returns>
        /// <exception cref="System.ArgumentNullException" >The <paramref name="cep"/> parameter is a null.</exception>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartEntries"/> call without <see cref="VolumeMaker.EndEntries"/> call.</exception>
        public Guid StartEmptyFolder(CommonEntryProperties cep, string templateName, FieldValueCollection fieldValues)
        {
            Guid newID = StartFolder(cep, templateName, fieldValues);
            EndFolder();

            return newID;
        }
        /// <summary>
        /// Starts a new folder at the next level with the specified properties.
        /// </summary>
        /// <param name="cep">The common entry properties.</param>
        /// <param name="oep">The optional entry properties.</param>
        /// <returns>The folder ID.</returns>
        /// <exception cref="System.ArgumentNullException" >The <paramref name="cep"/> or <paramref name="oep"/> parameter is a null.</exception>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartEntries"/> call without <see cref="VolumeMaker.EndEntries"/> call.</exception>
        public Guid StartFolder(CommonEntryProperties cep, OptionalEntryProperties oep)
        {
            if (cep == null)
            {
                throw new ArgumentNullException("cep");
            }
            if (oep == null)
            {
                throw new ArgumentNullException("oep");
            }
            // The mask check accepts Toc, Document and Page (see the WriterState values).
            if (writer == null || (writer.CurrentState & WriterState.Toc) != WriterState.Toc)
            {
                throw new InvalidOperationException("VolumeMaker is not in a valid state for the requested operation.");
            }

            //end all the open elements
            if (writer.CurrentState == WriterState.Page)
            {
                EndPage();
            }
            if (writer.CurrentState == WriterState.Document)
            {
                EndDocument();
            }

            writer.WriteStartElement("LF", "folder", "http://obnevio.com/namespaces/cr/");

            Guid newID = Guid.NewGuid();
            // A fresh GUID is generated for every folder; it is returned so shortcuts can target
            // it through AddShortcut.
            writer.WriteAttributeString("id", XmlConvert.ToString(newID));
            WriteCommonEntryProperties(cep);

            // An empty template name writes no pset attribute rather than an empty one.
            if (!string.IsNullOrEmpty(oep.Template))
            {
                writer.WriteAttributeString("pset", oep.Template);
            }

            //write the field values
            WriteFieldValues(oep.Fields);

            WriteTagAssignment(oep.Tags);
            // The path is built from the unescaped name, so it can differ from the name attribute
            // when the name contains '/'.
            CurrentFolderPath = EntryPath.Make(this.CurrentFolderPath, cep.Name);
            return newID;
        }
        /// <summary>
        /// Starts a new and empty folder at the next level with the specified properties.
        /// </summary>
        /// <param name="cep">The common entry properties.</param>
        /// <param name="oep">The optional entry properties.</param>
        /// <returns>The folder ID.</returns>
        /// <exception cref="System.ArgumentNullException" >The <paramref name="cep"/> or <paramref name="oep"/> parameter is a null.</exception>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartEntries"/> call without <see cref="VolumeMaker.EndEntries"/> call.</exception>
        public Guid StartEmptyFolder(CommonEntryProperties cep, OptionalEntryProperties oep)
        {
            Guid newID = StartFolder(cep, oep);
            EndFolder();

            return newID;
        }
        /// <summary>
        /// Ends the current folder.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartEntries"/> call without <see cref="VolumeMaker.EndEntries"/> call.</exception>
        public void EndFolder()
        {
            if (writer == null || writer.CurrentState != WriterState.Toc)
            {
                throw new InvalidOperationException("VolumeMaker is not in a valid state for the requested operation.");
            }
            writer.WriteEndElement();
            // Climbs one level up from the path built in StartFolder.
            CurrentFolderPath = EntryPath.GetFolderPath(CurrentFolderPath);
        }
        /// <summary>
        /// Adds a new shortcut to the current folder, pointing to a specific folder.
        /// </summary>
        /// <param name="cep">The common entry properties.</param>
        /// <param name="target">The ID of the target to which the shortcut points.</param>
        /// <returns>The shortcut ID.</returns>
        /// <exception cref="System.ArgumentNullException">The <paramref name="cep"/> parameter is a null.</exception>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartEntries"/> call without <see cref="VolumeMaker.EndEntries"/> call.</exception>
        public Guid AddShortcut(CommonEntryProperties cep, Guid target)
        {
            if (cep == null)
            {
                throw new ArgumentNullException("cep");
            }
            // Only allowed directly inside a folder or at the top level, not inside an open
            // document.
            if (writer == null || writer.CurrentState != WriterState.Toc)
            {
                throw new InvalidOperationException("VolumeMaker is not in a valid state for the requested operation.");
            }

            writer.WriteStartElement("LF", "shortcut", "http://obnevio.com/namespaces/cr/");
            WriteCommonEntryProperties(cep);
            writer.WriteAttributeString("linkto", XmlConvert.ToString(target));

            Guid newGUID = Guid.NewGuid();
            writer.WriteAttributeString("id", XmlConvert.ToString(newGUID));
            writer.WriteEndElement();

            return newGUID;
        }
        /// <summary>
        /// Starts a new document with the specified common entry properties.
        /// </summary>
        /// <param name="cep">The common entry properties.</param>
        /// <returns>The document ID</returns>
        /// <exception cref="System.ArgumentNullException" >The <paramref name="cep"/> parameter is a null.</exception>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartEntries"/> call without <see cref="VolumeMaker.EndEntries"/> call.</exception>
        public Guid StartDocument(CommonEntryProperties cep)
        {
            return StartDocument(cep, new OptionalEntryProperties());
        }
        /// <summary>
        /// Starts a new document with the specified common entry properties and language settings.
        /// </summary>
        /// <param name="cep">The common entry properties.</param>
        /// <param name="language">The document's language.</param>
        /// <returns>The document ID.</returns>
        /// <exception cref="System.ArgumentNullException" >The <paramref name="cep"/> parameter is a null.</exception>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartEntries"/> call without <see cref="VolumeMaker.EndEntries"/> call.</exception>
        public Guid StartDocument(CommonEntryProperties cep, string language)
        {
            return StartDocument(cep, new OptionalEntryProperties() { Language = language });
        }
        /// <summary>
        /// Starts a new document with the template attributed to it.
        /// </summary>
        /// <param name="cep">The common entry properties.</param>
        /// <param name="language">The document's language.</param>
        /// <param name="templateName">The template name.</param>
        /// <returns>The document ID.</returns>
        /// <exception cref="System.ArgumentNullException" >The <paramref name="cep"/> parameter is a null.</exception>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartEntries"/> call without <see cref="VolumeMaker.EndEntries"/> call.</exception>
        public Guid StartDocument(CommonEntryProperties cep, string language, string templateName)
        {
            return StartDocument(cep, new OptionalEntryProperties() { Language = language, Template = templateName });
        }
        /// <summary>
        /// Starts a new document with the template attributed to it with field values.
        /// </summary>
        /// <param name="cep">The common entry properties.</param>
        /// <param name="language">The document's language.</param>
        /// <param name="templateName">The template name.</param>
        /// <param name="fieldValues">The <see cref="Obnevio.RepositoryAccess.FieldValueCollection"/> assigned to the document.</param>
        /// <returns>The document ID.</returns>
        /// <exception cref="System.ArgumentNullException" >The <paramref name="cep"/> parameter is a null.</exception>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartEntries"/> call without <see cref="VolumeMaker.EndEntries"/> call.</exception>
        public Guid StartDocument(CommonEntryProperties cep, string language, string templateName, FieldValueCollection fieldValues)
        {
            return StartDocument(cep, new OptionalEntryProperties
            {
                Language = language,
                Template = templateName,
                Fields = fieldValues
            });
        }
        /// <summary>
        /// Starts a new docment with the specified properties.
        /// </summary>
        /// <param name="cep">The common entry properties.</param>
        /// <param name="oep">The optional entry properties.</param>
        /// <returns>The document ID.</returns>
        /// <exception cref="System.ArgumentNullException" >The <paramref name="cep"/> or <paramref name="oep"/> parameter is a null.</exception>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartEntries"/> call without <see cref="VolumeMaker.EndEntries"/> call.</exception>
        public Guid StartDocument(CommonEntryProperties cep, OptionalEntryProperties oep)
        {
            if (cep == null)
            {
                throw new ArgumentNullException("cep");
            }
            if (oep == null)
            {
                throw new ArgumentNullException("oep");
            }
            if (writer == null || (writer.CurrentState & WriterState.Toc) != WriterState.Toc)
            {
                throw new InvalidOperationException("VolumeMaker is not in a valid state for the requested operation.");
            }

            //end any open pages and documents
            if (writer.CurrentState == WriterState.Page)
            {
                EndPage();
            }
            if (writer.CurrentState == WriterState.Document)
            {
                EndDocument();
            }

            // The state is set before any attribute is written, so AddElecDocument and StartPage
            // become valid right after this call returns.
            writer.CurrentState = WriterState.Document;

            writer.WriteStartElement("LF", "doc", "http://obnevio.com/namespaces/cr/");
            // Empty template and language values are left out rather than written as empty
            // attributes.
            if (!string.IsNullOrEmpty(oep.Template))
            {
                writer.WriteAttributeString("pset", oep.Template);
            }
            if (!string.IsNullOrEmpty(oep.Language))
            {
                writer.WriteAttributeString("language", oep.Language);
            }
            Guid newID = Guid.NewGuid();
            writer.WriteAttributeString("id", XmlConvert.ToString(newID));
            WriteCommonEntryProperties(cep);

            //write the field values
            WriteFieldValues(oep.Fields);

            WriteTagAssignment(oep.Tags);

            return newID;
        }
        /// <summary>
        /// Add a new electronic document store node for the current document, and returns a file path to where the electronic document is to be written.
        /// </summary>
        /// <returns>The file path to where the EDoc file is to be written.</returns>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartDocument"/> call without <see cref="VolumeMaker.EndDocument"/> call.</exception>
        public string AddElecDocument()
        {
            return AddElecDocument(new ElecDocumentAttributes());
        }
        /// <summary>
        /// Add a new electronic document store node for the current document, and copies the specified file into the EDoc store.
        /// </summary>
        /// <param name="externalResource">The electronic document file to be added.</param>
        /// <exception cref="System.ArgumentException">The External resource file does not exist.</exception>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartDocument"/> call without <see cref="VolumeMaker.EndDocument"/> call.</exception>
        public void AddElecDocument(string externalResource)
        {
            AddElecDocument(new ElecDocumentAttributes(), externalResource);
        }
        /// <summary>
        /// Add a new electronic document store node for the current document, and returns a file path to where the electronic document is to be written.
        /// </summary>
        /// <param name="attributes">The <see cref="Obnevio.DocumentServices.ElecDocumentAttributes"/> for the electronic document.</param>
        /// <returns>The file path to where the EDoc file is to be written.</returns>
        /// <exception cref="System.ArgumentNullException" >The <paramref name="attributes"/> parameter is a null.</exception>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartDocument"/> call without <see cref="VolumeMaker.EndDocument"/> call.</exception>
        public string AddElecDocument(ElecDocumentAttributes attributes)
        {
            if (writer == null || writer.CurrentState != WriterState.Document)
            {
                throw new InvalidOperationException("VolumeMaker is not in a valid state for the requested operation.");
            }

            if (attributes == null)
            {
                throw new ArgumentNullException("attributes");
            }
            writer.WriteStartElement("LF", "edoc", "http://obnevio.com/namespaces/cr/");

            // The store ID comes from the counter shared with attachment annotations. The counter
            // advances only after the path below is built, so both use the same ID.
            writer.WriteAttributeString("storeid", XmlConvert.ToString(writer.Index2));

            // Null MIME type and extension are written as empty attributes instead of being left
            // out.
            writer.WriteAttributeString("contenttype", attributes.MimeType ?? "");
            writer.WriteAttributeString("ext", attributes.Extension ?? "");

            writer.WriteAttributeString("edoc_encrypted", "0");
            writer.WriteAttributeString("edoc_compressed", "0");

            writer.WriteEndElement();

            // Creates the store subdirectory for this ID, so the caller can write straight to the
            // returned path.
            // Store paths use '\\'; on disk it becomes the platform's directory separator.
            string edocDir = Path.Combine(RootDirectoryPath, DSUtil.GetEdocStoreDirectory(writer.Index2).Replace('\\', Path.DirectorySeparatorChar));
            if (!Directory.Exists(edocDir))
                Directory.CreateDirectory(edocDir);

            // Post-increment: the path uses the current store ID, and the next call gets the next
            // one.
            return Path.Combine(RootDirectoryPath, DSUtil.GetEdocStorePath(writer.Index2++).Replace('\\', Path.DirectorySeparatorChar));
        }
        /// <summary>
        /// Add a new electronic document store node for the current document, and copies the specified file into Edoc Store.
        /// </summary>
        /// <param name="attributes">Th <see cref="Obnevio.DocumentServices.ElecDocumentAttributes"/> for the electronic document</param>
        /// <param name="externalResource">The electronic document file to be added.</param>
        /// <exception cref="System.ArgumentException">The external resource file does not exist.</exception>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartDocument"/> call without <see cref="VolumeMaker.EndDocument"/> call.</exception>
        public void AddElecDocument(ElecDocumentAttributes attributes, string externalResource)
        {
            // The existence check comes first, so no edoc element is written for a missing file.
            if (externalResource == null || !File.Exists(externalResource))
            {
                throw new ArgumentException("External resource not found.");
            }
            // The edoc element is already written before the copy starts. If the copy fails, the
            // XML still refers to that store ID. An existing file at the destination is
            // overwritten.
            File.Copy(externalResource, AddElecDocument(attributes), true);
        }
        /// <summary>
        /// Starts a new page in the document.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartDocument"/> call without <see cref="VolumeMaker.EndDocument"/> call.</exception>
        public void StartPage()
        {
            // The mask check accepts both Document and Page.
            if (writer == null || (writer.CurrentState & WriterState.Document) != WriterState.Document)
            {
                throw new InvalidOperationException("VolumeMaker is not in a valid state for the requested operation.");
            }

            //close any open pages
            if (writer.CurrentState == WriterState.Page)
            {
                EndPage();
            }

            writer.CurrentState = WriterState.Page;

            writer.WriteStartElement("LF", "pg", "http://obnevio.com/namespaces/cr/");
            // The page's store ID is the volume-wide page counter, which EndPage advances.
            writer.WriteAttributeString("storeid", XmlConvert.ToString(writer.Index1));

            // Creates the page store directory now, so every later AddPagePart path for this page
            // points into an existing directory.
            string pageDir = Path.Combine(RootDirectoryPath, DSUtil.GetPageStoreDirectory(writer.Index1).Replace('\\', Path.DirectorySeparatorChar));
            if (!Directory.Exists(pageDir))
                Directory.CreateDirectory(pageDir);
        }
        /// <summary>
        /// Starts a new page in the document with the specified page properties.
        /// </summary>
        /// <param name="pageProp">The <see cref="Obnevio.DocumentServices.PageAttributes"/> for the page properties.</param>
        /// <exception cref="System.ArgumentNullException" >The <paramref name="pageProp"/> parameter is a null.</exception>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartDocument"/> call without <see cref="VolumeMaker.EndDocument"/> call.</exception>
        public void StartPage(PageAttributes pageProp)
        {
            StartPage();
            // The page attributes go onto the pg element just opened, so they must be written
            // before any annotation child element.
            AddPageAttributes(pageProp);
        }
        /// <summary>
        /// Adds the image, annotations, OCR, or thumbnail store for the current page, and returns a file path to where the page part file is to be written.
        /// </summary>
        /// <param name="pagePart">The page part to be added to the page.</param>
        /// <returns>The file path to where the page part file is to be written.</returns>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartPage"/> call without <see cref="VolumeMaker.EndPage"/> call.</exception>
        public string AddPagePart(PagePart pagePart)
        {

            if (writer == null || writer.CurrentState != WriterState.Page)
            {
                throw new InvalidOperationException("VolumeMaker is not in a valid state for the requested operation.");
            }

            return Path.Combine(RootDirectoryPath, DSUtil.GetPagePartStorePath(writer.Index1, pagePart).Replace('\\', Path.DirectorySeparatorChar));
        }
        /// <summary>
        /// Add the image, annotations, OCR, or thumbnail into the current page.
        /// </summary>
        /// <param name="pagePart">The page part to be added to the page.</param>
        /// <param name="externalResource">The page part file path.</param>
        /// <remarks>
        /// If <paramref name="pagePart"/> is <see cref="Obnevio.RepositoryAccess.PagePart.Locations"/>, the specified file will
        /// be converted from the UTF-16 format provided by <see cref="DSWordLocationQueue"/> to the server-compatible format if it
        /// is in that format. If the format is unsupported (or the file name extension is .lft and the data isn't), then the volume
        /// will not be valid in server-compatible format. If <paramref name="pagePart"/> is
        /// <see cref="Obnevio.RepositoryAccess.PagePart.Annotations"/> or
        /// <see cref="Obnevio.RepositoryAccess.PagePart.Thumbnail"/>, then the file will be simply copied.
        /// </remarks>
        /// <exception cref="System.ArgumentNullException" >The <paramref name="pagePart"/> parameter is a null.</exception>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartPage"/> call without <see cref="VolumeMaker.EndPage"/> call.</exception>
        public void AddPagePart(PagePart pagePart, string externalResource)
        {
            // The existence check comes before the path is built, so nothing is written for a
            // missing source file.
            if (externalResource == null || !File.Exists(externalResource))
            {
                throw new ArgumentException("External resource not found.");
            }
            switch (pagePart)
            {
                // Word locations and text are converted on the way into the store; every other
                // part is copied byte for byte, overwriting any existing file.
                case PagePart.Locations:
                    DSUtil.ConvertToServerCompatible(externalResource, AddPagePart(pagePart));
                    break;
                case PagePart.Text:
                    DSUtil.ConvertToUnicodeEncoding(externalResource, AddPagePart(pagePart), null);
                    break;
                default:
                    File.Copy(externalResource, AddPagePart(pagePart), true);
                    break;
            }
        }
        /// <summary>
        /// Add an annotation to the current page.
        /// </summary>
        /// <param name="annotation">The annotation to be added</param>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartPage"/> call without <see cref="VolumeMaker.EndPage"/> call.</exception>
        /// <returns>The file path of the attachment if the annotation is of the <see cref="Obnevio.RepositoryAccess.AttachmentAnnotation"/> type; otherwise, returns a null.</returns>
        public string AddAnnotation(AnnotationBase annotation)
        {
            return AddAnnotation(annotation, new OptionalAnnotationProperties
                        {
                            CreationTimeUtc = annotation.CreatedUtc,
                            LastModifiedTimeUtc = annotation.LastModifiedUtc,
                            Creator = annotation.Creator
                        });
        }
        /// <summary>
        /// Add an annotation to the current page.
        /// </summary>
        /// <param name="annotation">The <see cref="Obnevio.RepositoryAccess.AnnotationBase"/> of the annotation to be added.</param>
        /// <param name="prop">The <see cref="Obnevio.DocumentServices.OptionalAnnotationProperties"/> for the optional annotation properties.</param>
        /// <returns>The file path of the attachment if the annotation is of the <see cref="Obnevio.RepositoryAccess.AttachmentAnnotation"/> type; otherwise, returns a null.</returns>
        /// <exception cref="System.ArgumentNullException" >The <paramref name="prop"/> parameter is a null.</exception>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartPage"/> call without <see cref="VolumeMaker.EndPage"/> call.</exception>
        public string AddAnnotation(AnnotationBase annotation, OptionalAnnotationProperties prop)
        {
            if (writer == null || writer.CurrentState != WriterState.Page)
            {
                throw new InvalidOperationException("VolumeMaker is not in a valid state for the requested operation.");
            }

            if (prop == null)
            {
                throw new ArgumentNullException("prop");
            }

            //writing the common annotation attributes
            string attachPath = null;
            writer.WriteStartElement("LF", "ann", "http://obnevio.com/namespaces/cr/");
            // Annotation IDs restart at 1 on each page, so they are only unique within a page.
            writer.WriteAttributeString("id", XmlConvert.ToString(writer.Index3++));
            // The annotation type is written as its integer enum value.
            writer.WriteAttributeString("type", XmlConvert.ToString((int)annotation.AnnotationType));
            // The "s" format has no zone designator, so "Z" is appended and the value is taken to
            // be UTC.
            writer.WriteAttributeString("created", prop.CreationTimeUtc.ToString("s") + "Z");
            writer.WriteAttributeString("modified", prop.LastModifiedTimeUtc.ToString("s") + "Z");
            writer.WriteAttributeString("protected", annotation.IsProtected ? "1" : "0");
            writer.WriteAttributeString("private", annotation.IsPrivate ? "1" : "0");
            writer.WriteAttributeString("creator", prop.Creator == null ? "" : prop.Creator.ToString());
            writer.WriteAttributeString("comment", annotation.Comment ?? "");

            //writing the annotation specific attributes
            switch (annotation.AnnotationType)
            {
                case AnnotationType.Attachment:
                    AttachmentAnnotation attachbuf = (AttachmentAnnotation)annotation;
                    // The attachment's file goes into the edoc store under the shared counter. For
                    // example, if one edoc has already been added, the attachment gets store ID 2.
                    writer.WriteAttributeString("attach_mimetype", attachbuf.MimeType);
                    writer.WriteAttributeString("attach_filename", attachbuf.FileName);
                    writer.WriteAttributeString("pos1", XmlConvert.ToString(attachbuf.Position.X));
                    writer.WriteAttributeString("pos2", XmlConvert.ToString(attachbuf.Position.Y));

                    string encodeBuf = "";
                    if (attachbuf.Icon != null && attachbuf.Icon.Length > 0)
                    {
                        encodeBuf = BitConverter.ToString(attachbuf.Icon).Replace("-", "");
                    }
                    // The icon bytes are written as hex after "0x"; without an icon the value is
                    // just "0x".
                    writer.WriteAttributeString("icon", "0x" + encodeBuf);
                    writer.WriteAttributeString("attach_storeid", XmlConvert.ToString(writer.Index2));

                    // Post-increment reserves this store ID, so the next edoc or attachment gets a
                    // new one.
                    attachPath = Path.Combine(RootDirectoryPath, DSUtil.GetEdocStorePath(writer.Index2++).Replace('\\', Path.DirectorySeparatorChar));
                    break;

                case AnnotationType.Bitmap:
                    BitmapAnnotation bitmapbuf = (BitmapAnnotation)annotation;
                    // The bitmap's position and size are turned into a rectangle, so it is written
                    // as pos1..pos4 like the other box annotations.
                    WriteLfRectangle(new Obnevio.RepositoryAccess.Common.LfRectangle(bitmapbuf.Position, bitmapbuf.Size));
                    writer.WriteAttributeString("rotation", XmlConvert.ToString(bitmapbuf.Rotation));
                    writer.WriteAttributeString("opacity", XmlConvert.ToString(bitmapbuf.Opacity));

                    encodeBuf = "";
                    if (bitmapbuf.ImageData != null && bitmapbuf.ImageData.Length > 0)
                    {
                        encodeBuf = BitConverter.ToString(bitmapbuf.ImageData).Replace("-", "");
                    }
                    writer.WriteAttributeString("data", "0x" + encodeBuf);
                    break;

                case AnnotationType.Callout:
                    CalloutAnnotation calloueBuf = (CalloutAnnotation)annotation;
                    WriteLfRectangle(calloueBuf.BoxCoordinates);
                    writer.WriteAttributeString("pos5", XmlConvert.ToString(calloueBuf.FocusPosition.X));
                    writer.WriteAttributeString("pos6", XmlConvert.ToString(calloueBuf.FocusPosition.Y));
                    writer.WriteAttributeString("style1", XmlConvert.ToString((int)calloueBuf.BorderStyle));
                    writer.WriteAttributeString("style2", XmlConvert.ToString((int)calloueBuf.FocusStyle));
                    writer.WriteAttributeString("thickness", XmlConvert.ToString(calloueBuf.BorderThickness));
                    writer.WriteAttributeString("opacity", XmlConvert.ToString(calloueBuf.Opacity));
                    writer.WriteAttributeString("textsize", XmlConvert.ToString(calloueBuf.TextSize));
                    // A transparent fill is written as -1; other colors are written as their BGR
                    // integer value.
                    writer.WriteAttributeString("color1", calloueBuf.FillColor == Obnevio.RepositoryAccess.Common.LfColor.TRANSPARENT ? "-1" : XmlConvert.ToString(calloueBuf.FillColor.ToBgr()));
                    writer.WriteAttributeString("color2", XmlConvert.ToString(calloueBuf.BorderColor.ToBgr()));
                    // Text is written as a child element, after all attributes of the ann element.
                    writer.WriteElementString("text", "http://obnevio.com/namespaces/cr/", calloueBuf.Text ?? "");
                    break;

                case AnnotationType.Highlight:
                    HighlightAnnotation hlBuf = (HighlightAnnotation)annotation;
                    writer.WriteAttributeString("color1", XmlConvert.ToString(hlBuf.Color.ToBgr()));
                    WriteTextAnnotation(hlBuf);
                    break;

                case AnnotationType.Line:
                    LineAnnotation lineBuf = (LineAnnotation)annotation;
                    writer.WriteAttributeString("pos1", XmlConvert.ToString(lineBuf.BeginPosition.X));
                    writer.WriteAttributeString("pos2", XmlConvert.ToString(lineBuf.BeginPosition.Y));
                    writer.WriteAttributeString("pos3", XmlConvert.ToString(lineBuf.EndPosition.X));
                    writer.WriteAttributeString("pos4", XmlConvert.ToString(lineBuf.EndPosition.Y));
                    writer.WriteAttributeString("color1", XmlConvert.ToString(lineBuf.Color.ToBgr()));
                    writer.WriteAttributeString("color2", XmlConvert.ToString(lineBuf.EndColor.ToBgr()));
                    writer.WriteAttributeString("style1", XmlConvert.ToString((int)lineBuf.BeginStyle));
                    writer.WriteAttributeString("style2", XmlConvert.ToString((int)lineBuf.EndStyle));
                    writer.WriteAttributeString("style3", XmlConvert.ToString((int)lineBuf.Style));
                    writer.WriteAttributeString("thickness", XmlConvert.ToString(lineBuf.Thickness));
                    writer.WriteAttributeString("opacity", XmlConvert.ToString(lineBuf.Opacity));
                    break;

                case AnnotationType.Note:
                    NoteAnnotation noteBuf = (NoteAnnotation)annotation;
                    writer.WriteAttributeString("color1", XmlConvert.ToString(noteBuf.Color.ToBgr()));
                    writer.WriteAttributeString("pos1", XmlConvert.ToString(noteBuf.Position.X));
                    writer.WriteAttributeString("pos2", XmlConvert.ToString(noteBuf.Position.Y));
                    writer.WriteAttributeString("keephist", noteBuf.KeepHistory ? "1" : "0");
                    writer.WriteElementString("text", "http://obnevio.com/namespaces/cr/", noteBuf.Text ?? "");
                    break;

                case AnnotationType.Polyline:
                    PolylineAnnotation plineBuf = (PolylineAnnotation)annotation;
                    writer.WriteAttributeString("color1", XmlConvert.ToString(plineBuf.Color.ToBgr()));
                    writer.WriteAttributeString("thickness", XmlConvert.ToString(plineBuf.Thickness));
                    writer.WriteAttributeString("opacity", XmlConvert.ToString(plineBuf.Opacity));
                    writer.WriteAttributeString("style1", XmlConvert.ToString((int)plineBuf.Style));
                    WritePoints(plineBuf.Points);
                    break;

                case AnnotationType.Rectangle:
                    RectangleAnnotation rectBuf = (RectangleAnnotation)annotation;
                    WriteLfRectangle(rectBuf.Coordinates);
                    writer.WriteAttributeString("color1", (rectBuf.FillColor == Obnevio.RepositoryAccess.Common.LfColor.TRANSPARENT) ? "-1" : XmlConvert.ToString(rectBuf.FillColor.ToBgr()));
                    writer.WriteAttributeString("color2", XmlConvert.ToString(rectBuf.BorderColor.ToBgr()));
                    writer.WriteAttributeString("style1", XmlConvert.ToString((int)rectBuf.BorderStyle));
                    writer.WriteAttributeString("style2", XmlConvert.ToString((int)rectBuf.Style));
                    writer.WriteAttributeString("thickness", XmlConvert.ToString(rectBuf.BorderThickness));
                    writer.WriteAttributeString("opacity", XmlConvert.ToString(rectBuf.Opacity));
                    break;

                case AnnotationType.Redaction:
                    RedactionAnnotation rdacbuf = (RedactionAnnotation)annotation;
                    // A redaction writes one of two fixed color values, chosen by IsWhiteout, in
                    // place of a color property.
                    writer.WriteAttributeString("color1", rdacbuf.IsWhiteout ? "65535" : "0");
                    WriteTextAnnotation(rdacbuf);
                    break;

                case AnnotationType.Stamp:
                    // The stampid attribute refers to an ID returned by AddStamp.
                    Obnevio.RepositoryAccess.StampAnnotation stampbuf = (Obnevio.RepositoryAccess.StampAnnotation)annotation;
                    WriteLfRectangle(stampbuf.Coordinates);
                    writer.WriteAttributeString("color1", XmlConvert.ToString(stampbuf.Color.ToBgr()));
                    writer.WriteAttributeString("rotation", XmlConvert.ToString(stampbuf.Rotation));
                    writer.WriteAttributeString("opacity", XmlConvert.ToString(stampbuf.Opacity));
                    writer.WriteAttributeString("stampid", XmlConvert.ToString(stampbuf.StampId));
                    break;

                case AnnotationType.Strikeout:
                    StrikeoutAnnotation soutbuf = (StrikeoutAnnotation)annotation;
                    writer.WriteAttributeString("color1", XmlConvert.ToString(soutbuf.Color.ToBgr()));
                    WriteTextAnnotation(soutbuf);
                    break;

                case AnnotationType.TextBox:
                    TextBoxAnnotation textboxbuf = (TextBoxAnnotation)annotation;
                    WriteLfRectangle(textboxbuf.Coordinates);
                    writer.WriteAttributeString("color1", textboxbuf.FillColor == Obnevio.RepositoryAccess.Common.LfColor.TRANSPARENT ? "-1" : XmlConvert.ToString(textboxbuf.FillColor.ToBgr()));
                    writer.WriteAttributeString("color2", XmlConvert.ToString(textboxbuf.BorderColor.ToBgr()));
                    writer.WriteAttributeString("textsize", XmlConvert.ToString(textboxbuf.TextSize));
                    writer.WriteAttributeString("style1", XmlConvert.ToString((int)textboxbuf.BorderStyle));
                    writer.WriteAttributeString("thickness", XmlConvert.ToString(textboxbuf.BorderThickness));
                    writer.WriteAttributeString("opacity", XmlConvert.ToString(textboxbuf.Opacity));
                    writer.WriteElementString("text", "http://obnevio.com/namespaces/cr/", textboxbuf.Text ?? "");
                    break;

                case AnnotationType.Underline:
                    UnderlineAnnotation ulineBuf = (UnderlineAnnotation)annotation;
                    writer.WriteAttributeString("color1", XmlConvert.ToString(ulineBuf.Color.ToBgr()));
                    WriteTextAnnotation(ulineBuf);
                    break;
                case AnnotationType.FreeHand:
                    FreeHandAnnotation freehandbuf = (FreeHandAnnotation)annotation;
                    writer.WriteAttributeString("color1", XmlConvert.ToString(freehandbuf.Color.ToBgr()));
                    writer.WriteAttributeString("thickness", XmlConvert.ToString(freehandbuf.Thickness));
                    writer.WriteAttributeString("opacity", XmlConvert.ToString(freehandbuf.Opacity));
                    WritePoints(freehandbuf.Points);
                    break;
            }
            // Types not listed in the switch still get an ann element with just the common
            // attributes.
            writer.WriteEndElement();

            return attachPath;
        }
        /// <summary>
        /// Ends the current page
        /// </summary>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartPage"/> call without <see cref="VolumeMaker.EndPage"/> call.</exception>
        public void EndPage()
        {
            if (writer == null || writer.CurrentState != WriterState.Page)
            {
                throw new InvalidOperationException("VolumeMaker is not in a valid state for the requested operation.");
            }
            writer.WriteEndElement();
            writer.Index1++;
            writer.Index3 = 1;
            // Returns to the document state, so another page, an edoc, or EndDocument may follow.
            writer.CurrentState = WriterState.Document;
        }
        /// <summary>
        /// Ends the current document.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartDocument"/> call without <see cref="VolumeMaker.EndDocument"/> call.</exception>
        public void EndDocument()
        {
            if (writer == null || writer.CurrentState != WriterState.Document)
            {
                throw new InvalidOperationException("VolumeMaker is not in a valid state for the requested operation.");
            }
            writer.WriteEndElement();
            // Returns to the folder level, so the next call can be another entry, EndFolder, or
            // EndEntries.
            writer.CurrentState = WriterState.Toc;
        }
        /// <summary>
        /// Ends the entries.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">There is no <see cref="VolumeMaker.StartEntries"/> call without <see cref="VolumeMaker.EndEntries"/> call.</exception>
        public void EndEntries()
        {
            if (writer == null || writer.CurrentState != WriterState.Toc)
            {
                throw new InvalidOperationException("VolumeMaker is not in a valid state for the requested operation.");
            }

            writer.WriteEndElement();

            writer.Close();
            writer = null;

            // EndVolume needs the writer to be null, so toc.xml must be closed before this call.
            EndVolume();
        }

        #endregion

        /// <summary>
        /// Must be called right after the pg element is opened and before any child element,
        /// because it only writes attributes.
        /// </summary>
        private void AddPageAttributes(PageAttributes pageProp)
        {
            if (pageProp == null)
            {
                throw new ArgumentNullException("pageProp");
            }

            // Bit 1 of the rotation value sets rotated and bit 0 sets flipped. For example, 3
            // gives rotated="1" flipped="1", and 2 gives rotated="1" flipped="0".
            int rotation = (int)pageProp.Rotation;
            writer.WriteAttributeString("rotated", ((rotation & 0x2) == 0x2) ? "1" : "0");
            writer.WriteAttributeString("flipped", ((rotation & 0x1) == 0x1) ? "1" : "0");
            writer.WriteAttributeString("imgwidth", XmlConvert.ToString(pageProp.ImageWidth));
            writer.WriteAttributeString("imgheight", XmlConvert.ToString(pageProp.ImageHeight));
            writer.WriteAttributeString("imgxdpi", XmlConvert.ToString(pageProp.ImageXResolution));
            writer.WriteAttributeString("imgydpi", XmlConvert.ToString(pageProp.ImageYResolution));
            writer.WriteAttributeString("imgbpp", XmlConvert.ToString(pageProp.ImageDepth));
            writer.WriteAttributeString("hasimg", pageProp.HasImage ? "1" : "0");
            // The volume never writes encrypted page parts, so every encrypted flag is fixed at 0.
            writer.WriteAttributeString("img_encrypted", "0");
            writer.WriteAttributeString("hasloc", pageProp.HasWordLocations ? "1" : "0");
            writer.WriteAttributeString("loc_encrypted", "0");
            writer.WriteAttributeString("hastxt", pageProp.HasText ? "1" : "0");
            writer.WriteAttributeString("txt_encrypted", "0");
            writer.WriteAttributeString("haslft", pageProp.HasThumbnail ? "1" : "0");
            writer.WriteAttributeString("lft_encrypted", "0");
        }

        /// <summary>
        /// Private: callers cannot add version groups. This only runs from EndVolume to write an
        /// empty vergrp.xml.
        /// </summary>
        private void StartVersionGroups()
        {
            string filePath = Path.Combine(RootDirectoryPath, "vergrp.xml");
            if (writer != null || (startedSections & WriterState.VersionGroup) != 0)
            {
                throw new InvalidOperationException("VolumeMaker is not in a valid state for the requested operation.");
            }

            startedSections |= WriterState.VersionGroup;

            writer = new InternalXmlWriter(filePath);
            writer.CurrentState = WriterState.VersionGroup;
            writer.Index1 = 1; //version group ID

            writer.WriteStartDocument();
            WriteStartingXmlComment();
            writer.WriteStartElement("LF", "versiongroups", "http://obnevio.com/namespaces/cr/");
        }

        private void EndVersionGroups()
        {
            if (writer == null || writer.CurrentState != WriterState.VersionGroup)
            {
                throw new InvalidOperationException("VolumeMaker is not in a valid state for the requested operation.");
            }

            writer.WriteEndElement();

            writer.Close();
            writer = null;
        }

        /// <summary>
        /// Writes every section file that was never started as an empty section, so a finished
        /// volume contains all of them. Each Start* call sets its bit, so after this call every
        /// further Start* method throws.
        /// </summary>
        private void EndVolume()
        {
            if ((startedSections & WriterState.Prop) == 0)
            {
                StartTemplatesAndFields();
                EndTemplatesAndFields();
            }
            if ((startedSections & WriterState.Link) == 0)
            {
                StartEntryLinkTypes();
                EndEntryLinkTypes();
            }
            if ((startedSections & WriterState.Stamp) == 0)
            {
                StartStamps();
                EndStamps();
            }
            if ((startedSections & WriterState.Tag) == 0)
            {
                StartTags();
                EndTags();
            }
            if ((startedSections & WriterState.VersionGroup) == 0)
            {
                StartVersionGroups();
                EndVersionGroups();
            }
        }

        /// <summary>
        /// Escapes the name to be XML compliant
        /// </summary>
        /// <param name="xmlValue">the xml value to be escaped</param>
        /// <returns>escaped xml value</returns>
        private static string EscapeName(string xmlValue)
        {
            // do replace only if chars are present
            if (xmlValue.IndexOf('/') >= 0)
            {
                return xmlValue.Replace('/', '\\');
            }
            else
            {
                return xmlValue;
            }
        }

        private void WritePoints(IEnumerable<Obnevio.RepositoryAccess.Common.LfPoint> points)
        {
            writer.WriteStartElement("points", "http://obnevio.com/namespaces/cr/");
            // An empty point list still writes an empty points element.
            foreach (Obnevio.RepositoryAccess.Common.LfPoint item in points)
            {
                writer.WriteStartElement("point", "http://obnevio.com/namespaces/cr/");
                writer.WriteAttributeString("x", XmlConvert.ToString(item.X));
                writer.WriteAttributeString("y", XmlConvert.ToString(item.Y));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        private void WriteCommonEntryProperties(CommonEntryProperties cep)
        {
            writer.WriteAttributeString("name", EscapeName(cep.Name));
            // Creation and modification times are written in sortable form with "Z", so they are
            // expected to already be UTC.
            writer.WriteAttributeString("created", cep.CreationTimeUtc.ToString("s") + "Z");
            writer.WriteAttributeString("modified", cep.LastModifiedTimeUtc.ToString("s") + "Z");
            writer.WriteAttributeString("comment", cep.Comment ?? "");
            if (cep.Creator != null)
            {
                // The creator and color attributes are left out entirely when they are not set.
                writer.WriteAttributeString("creatorsid", cep.Creator.ToString());
            }
            if (cep.Color != null)
            {
                writer.WriteAttributeString("entrycolor", XmlConvert.ToString(cep.Color.Value.ToBgr()));
            }
        }

        /// <summary>
        /// Each value becomes one pv element per entry. A scalar is written at pos 0, and an array
        /// gets one pv per element at pos 0, 1, 2 and so on.
        /// </summary>
        private void WriteFieldValues(FieldValueCollection fieldValues)
        {
            if (fieldValues == null)
            {
                return;
            }
            if (fieldValues.Count > 0)
            {
                foreach (KeyValuePair<string, object> item in fieldValues)
                {
                    // normalize the value of the current field
                    Array normalizedFieldValue = item.Value as Array;
                    // A value that is not an Array is wrapped as a one-element array. A string is
                    // not an Array, so it stays a single value, while any array, including byte[],
                    // is written element by element.
                    if (normalizedFieldValue == null)
                    {
                        normalizedFieldValue = new object[] { item.Value };
                    }
                    else
                    {
                        // handle arrays
                        if (normalizedFieldValue.Rank > 1)
                        {
                            // Multi-dimensional arrays have no single position index, so they are
                            // rejected. Earlier pv elements for this entry may already have been
                            // written.
                            throw new ArgumentException("Field value arrays must be one dimensional.", "fieldValues");
                        }
                    }

                    // write out each field value (including itself for a single value)
                    int repeatingValueIndex;
                    for (repeatingValueIndex = 0; repeatingValueIndex < normalizedFieldValue.Length; repeatingValueIndex++)
                    {
                        writer.WriteStartElement("pv", "http://obnevio.com/namespaces/cr/");
                        writer.WriteAttributeString("name", item.Key);
                        writer.WriteAttributeString("pos", XmlConvert.ToString(repeatingValueIndex));
                        // A null element still writes a pv element with its name and pos but no
                        // text.
                        if (normalizedFieldValue.GetValue(repeatingValueIndex) != null)
                        {
                            // Values are written with ToString() under the current culture, not
                            // with XmlConvert.
                            writer.WriteString(normalizedFieldValue.GetValue(repeatingValueIndex).ToString());
                        }
                        writer.WriteEndElement();
                    }
                }
            }
        }

        private void WriteTagAssignment(IDictionary<int, string> tags)
        {
            if (tags == null)
            {
                return;
            }
            foreach (KeyValuePair<int, string> item in tags)
            {
                writer.WriteStartElement("ta", "http://obnevio.com/namespaces/cr/");
                // The key is the tag ID returned by AddTag; the value is the per-entry
                // description, written empty when null.
                writer.WriteAttributeString("id", XmlConvert.ToString(item.Key));
                writer.WriteAttributeString("et_descrip", item.Value ?? "");
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Writes the character range on the text as pos1 and pos2, and the image rectangles as
        /// child rect elements. These must come after all attributes the caller writes.
        /// </summary>
        private void WriteTextAnnotation(TextAnnotation textAnnotation)
        {
            writer.WriteAttributeString("pos1", XmlConvert.ToString(textAnnotation.TextStart));
            writer.WriteAttributeString("pos2", XmlConvert.ToString(textAnnotation.TextEnd));
            writer.WriteStartElement("rects", "http://obnevio.com/namespaces/cr/");
            for (int i = 0; i < textAnnotation.ImageRectangles.Count; i++)
            {
                writer.WriteStartElement("rect", "http://obnevio.com/namespaces/cr/");
                writer.WriteAttributeString("x1", XmlConvert.ToString(textAnnotation.ImageRectangles[i].Left));
                writer.WriteAttributeString("y1", XmlConvert.ToString(textAnnotation.ImageRectangles[i].Top));
                writer.WriteAttributeString("x2", XmlConvert.ToString(textAnnotation.ImageRectangles[i].Right));
                writer.WriteAttributeString("y2", XmlConvert.ToString(textAnnotation.ImageRectangles[i].Bottom));
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        private void WriteLfRectangle(Obnevio.RepositoryAccess.Common.LfRectangle rectangle)
        {
            // Left, top, right and bottom are written as pos1 to pos4, in that order.
            writer.WriteAttributeString("pos1", XmlConvert.ToString(rectangle.Left));
            writer.WriteAttributeString("pos2", XmlConvert.ToString(rectangle.Top));
            writer.WriteAttributeString("pos3", XmlConvert.ToString(rectangle.Right));
            writer.WriteAttributeString("pos4", XmlConvert.ToString(rectangle.Bottom));
        }

        private void WriteStartingXmlComment()
        {
            // Each section file starts with this comment holding the local creation time.
            writer.WriteComment(string.Format("Created by Obnevio.DocumentServices.VolumeMaker at {0:u}", DateTime.Now));
        }
    }
}
