/*
 * Imports a chain of briefcase archives from a stream into a repository through
 * IBriefcaseOperation callbacks, with template matching done by ITemplateMatcher. ImportBriefcase
 * validates the first header. SetupTemplateInfo then walks every chained briefcase to load
 * templates and rewinds to the first object section. ImportFiles reads objects, folder relations
 * and then page or location blocks for each briefcase, following the next-briefcase offset until
 * it is zero. Reads made through BrRead feed a running checksum in Sum: Hash(null, 0) returns and
 * clears it, and from version 3 each section ends with a stored Int32 compared against it. Objects
 * are kept in maps keyed by LFB so later sections can find the entry value in DB, and any framing,
 * length or checksum mismatch raises MalformedDataException.
 */
namespace Obnevio.RepositoryAccess
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.IO;
    using Obnevio.RepositoryAccess.Common;
    using Resources = Obnevio.RepositoryAccess.Properties.Resources;
    using System.Runtime.InteropServices;
    
    /// <summary>
    /// Each import leaves its state in the instance fields: the current version, the chained
    /// offset, the running checksum and four maps that later sections look up by key.
    /// ImportVersion4OrLess is the only place that clears the object maps, and bTemplates is never
    /// cleared.
    /// </summary>
    internal class BriefcaseOperations
    {
        
        /// <summary>
        /// Section marks consumed by ScanForMark. From version 3 the objects, relations, document
        /// and page sections each start with one, and version 8 location blocks start with LOC.
        /// DONE is instead compared against four bytes read directly, and it ends the document and
        /// location loops.
        /// </summary>
        private const string OBJECTS_MARK = "OBJECTS";
        
        private const string RELATIONS_MARK = "RELATIONS";
        
        private const string DONE_MARK = "DONE";
        
        private const string DOC_MARK = "DOC";
        
        private const string PAGE_MARK = "PAGE";
        
        private const string LOCATIONS_MARK = "LOC";
        /// <summary>
        /// Compared with the 48 bytes that follow the version in headers of version 3 and above.
        /// Its length must stay 48 to match the buffer in ValidateBriefcaseHeader.
        /// </summary>
        public const string CLEAN_MESSAGE = "UNENCRYPTEDUNENCRYPTEDUNENCRYPTEDUNENCRYPTEDUNEN";
        /// <summary>
        /// Compared, after UTF-8 decoding, with the first five bytes of every briefcase header.
        /// </summary>
        public const string BRIEFCASE_HEADER = "LFWIN";
        /// <summary>
        /// Fixed buffer sizes. ReadElectDoc bounds extension and MIME lengths by the first two.
        /// Version 3 template and field names are read as exactly 31 and 64 bytes, and object names
        /// as 32 bytes (SIZE_OBJECT_NAME + 1).
        /// </summary>
        private const int MAX_EXTENSION = 16;
        private const int MAX_MIMETYPE = 64;
        private const int SIZE_TEMPLATE_NAME = 31;
        private const int SIZE_OBJECT_NAME = 31;
        private const int MAX_FIELDNAMELENGTH = 64;
        /// <summary>
        /// Upper bound in bytes (10000) for one annotation payload; CopyAnnotationsFromStream
        /// rejects larger records before reading them.
        /// </summary>
        private const int ANNOTATION_BUFFER = 0x2710;
        /// <summary>
        /// Chunk size (2000 bytes) used by CopyImageFromStream when forwarding stream data.
        /// </summary>
        private const int BUFFER_SIZE = 0x7d0;
        /// <summary>
        /// Object type codes read into BrObject.Type. ReadBrPages compares against FOLDER and
        /// DOCUMENT to decide whether a document block carries a template Id and field values.
        /// </summary>
        public const byte FOLDER = 65;
        public const byte DOCUMENT = 66;
        public const byte BATCH = 69;
        public const byte LOC = 76;
        public const byte SEARCH = 83;
        public const byte REF = 82;
        
        /// <summary>
        /// Constant that CrcInit shifts right by 0 to 6 bits and XORs together to fill the
        /// 128-entry table.
        /// </summary>
        private const int POLY = 1207959552;
        /// <summary>
        /// Running checksum of the bytes passed to Hash; Hash(null, 0) returns it and sets it back
        /// to zero.
        /// </summary>
        private int Sum;
        /// <summary>
        /// Has 128 entries, indexed by the low 7 bits of Sum XOR the next byte, and is filled once
        /// by the static constructor.
        /// </summary>
        private static readonly int[] CrcTable;
        /// <summary>
        /// Reader over the caller's stream, created by ImportBriefcase and closed when the import
        /// returns.
        /// </summary>
        private BriefcaseStreamReader inputStream;
        private IBriefcaseOperation iBrOperations;
        private ITemplateMatcher iTempMatcher;
        /// <summary>
        /// Version of the briefcase currently being read. GoToNextBriefcase overwrites it as the
        /// chain is followed, and every section reader branches on it.
        /// </summary>
        private short version;
        /// <summary>
        /// Offset of the next chained briefcase, taken from the current header; zero ends the
        /// chain. For the first briefcase, a header below version 3 has no offset field and leaves
        /// it at its initial zero.
        /// </summary>
        private long nextBriefcaseOffset;
        /// <summary>
        /// Templates from every briefcase in the chain, keyed by template Id; ReadBrPages looks
        /// document templates up here.
        /// </summary>
        private SortedList<int, BrTemplate> bTemplates;
        /// <summary>
        /// Names of objects that are links, or whose name CreateEntry changed, keyed by LFB;
        /// ReadBrRelations passes them to MoveEntry.
        /// </summary>
        private SortedList<int, BrObjName> objNames;
        /// <summary>
        /// Every object record read, keyed by LFB. DB holds the value returned by CreateEntry or
        /// CreateShortcut, or -1 once AssignFields led to deletion.
        /// </summary>
        private SortedList<int, BrObject> objects;
        /// <summary>
        /// LFB keys of objects whose page or location block has already been seen. The values are
        /// always null; only membership matters.
        /// </summary>
        private SortedList<int, object> treatedObjects;
        /// <summary>
        /// Builds the checksum table once, before any instance hashes data.
        /// </summary>
        static BriefcaseOperations()
        {
            CrcTable = new int[128];
            CrcInit();
        }
        public BriefcaseOperations()
        {
            bTemplates = new SortedList<int, BrTemplate>();
            objNames = new SortedList<int, BrObjName>();
            objects = new SortedList<int, BrObject>();
            treatedObjects = new SortedList<int, object>();
        }
        
        /// <summary>
        /// Runs the import in a fixed order. The first header must be validated before templates
        /// are gathered, and templates must be matched and added before objects or pages refer to
        /// them. SetupTemplateInfo leaves the stream at the first object section, where ImportFiles
        /// begins.
        /// </summary>
        public void ImportBriefcase(IBriefcaseStream iStream, ITemplateMatcher iTempMatcher, IBriefcaseOperation iBrOperation)
        {
            this.inputStream = new BriefcaseStreamReader(iStream);
            this.iBrOperations = iBrOperation;
            this.iTempMatcher = iTempMatcher;
            this.OpenBriefcaseFile();
            this.SetupTemplateInfo();
            this.ImportFiles();
            if (this.inputStream != null)
            {
                this.inputStream.Close();
            }
        }
        /// <summary>
        /// Checks the header at the current position: five header bytes, an Int16 version in
        /// 1..maxVersion, and from version 3 the 48-byte message and an Int32 next-briefcase
        /// offset. The header bytes and version are read directly from the stream and are not
        /// hashed, while the message and offset go through BrRead into Sum. version is written
        /// before the range check, so an out-of-range value is already stored when the exception is
        /// thrown. Below version 3, nextOffset is left untouched.
        /// </summary>
        private void ValidateBriefcaseHeader(ref short version, ref long nextOffset, short maxVersion)
        {
            byte[] header = new byte[5];
            byte[] cleanMessage = new byte[48];
            if (inputStream.Read(header, 0, 5) != 5)
            {
                throw (new MalformedDataException(Resources.EIC_BAD_RESPONSE));
            }
            string sHeader = Encoding.UTF8.GetString(header);
            if (sHeader != BriefcaseOperations.BRIEFCASE_HEADER)
            {
                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
            }
            short ver = inputStream.ReadInt16();
            version = ver;
            if (ver < 1 || ver > maxVersion)
            {
                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
            }
            if (ver >= 3)
            {
                if (BrRead(cleanMessage, 0, cleanMessage.Length) != cleanMessage.Length)
                {
                    throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                }
                string sCleanupMsg = Encoding.UTF8.GetString(cleanMessage);
                if (sCleanupMsg != BriefcaseOperations.CLEAN_MESSAGE)
                {
                    throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                }
                // Stored as an Int32 and widened to long; zero means no further briefcase follows.
                nextOffset = BrReadInt32();
            }
        }
        /// <summary>
        /// Reads the annotation block of one page (pageNum is 1-based) and hands each record to
        /// AddAnnotation unless isIgnore is set. The annotation stream is opened even when
        /// ignoring. The finally block closes it on every exit, including exceptions from malformed
        /// records.
        /// </summary>
        private void CopyAnnotationsFromStream(int pageNum, bool isIgnore)
        {
            
            try
            {
                byte[] data = new byte[ANNOTATION_BUFFER];
                this.iBrOperations.OpenAnnotationStream(pageNum);
                
                // Below version 3 the block starts with a total byte count, so an ignored block is
                // skipped by seeking. The seek bypasses the checksum, which these versions do not
                // verify.
                if (this.version < 3)
                {
                    int sizeLeft = 0;
                    int size = BrReadInt32();
                    if (isIgnore)
                    {
                        BrSeek(size, SeekOrigin.Current);
                        return;
                    }
                    int sizeRead = 0;
                    int currSize = 0;
                    AnnotationHeader annoHeader;
                    annoHeader = default(AnnotationHeader);
                    // Each record's size counts the 4-byte id, the 4-byte size and the three
                    // header bytes, so the payload is currSize - 11; a record size of 111 leaves
                    // 100 payload bytes. The loop stops once the summed record sizes reach the
                    // block total.
                    while (sizeRead < size)
                    {
                        BrReadInt32(); // id
                        currSize = BrReadInt32();
                        annoHeader.Version = BrReadByte();
                        annoHeader.Layer = BrReadByte();
                        annoHeader.Type = ((StampAnnotType)(BrReadByte()));
                        sizeLeft = currSize - 11;
                        if (sizeLeft < 0 || sizeLeft > data.Length)
                        {
                            throw(new MalformedDataException(Resources.EIC_BAD_RESPONSE));
                        }
                        if (BrRead(data, 0, sizeLeft) != sizeLeft)
                        {
                            throw(new MalformedDataException(Resources.EIC_BAD_RESPONSE));
                        }
                        sizeRead = (sizeRead + currSize);
                        // add annotation
                        iBrOperations.AddAnnotation(annoHeader, data);
                    }
                    
                    return;
                }
                // From version 3, records follow one another until a size of zero or less. The
                // size covers the 4-byte index and three header bytes but not itself, so the
                // payload is anoSize - 7; 57 gives 50 bytes. Ignored records are still read
                // through BrRead, so their bytes enter the running checksum that ReadBrPages
                // verifies.
                for (int anoSize = BrReadInt32(); anoSize > 0; anoSize = BrReadInt32())
                {

                    
                    BrReadInt32(); //read the annotation index
                    AnnotationHeader annoHeader;
                    annoHeader = default(AnnotationHeader);
                    annoHeader.Version = BrReadByte();
                    annoHeader.Layer = BrReadByte();
                    annoHeader.Type = ((StampAnnotType)(BrReadByte()));
                    // Rejects sizes too small for the header, or whose payload exceeds the
                    // 10000-byte buffer, before anything is read into it.
                    if (anoSize < 7 || (anoSize - 7) > data.Length)
                    {
                        throw(new MalformedDataException(Resources.EIC_BAD_RESPONSE));
                    }
                    if (BrRead(data, 0, (anoSize - 7)) != (anoSize - 7))
                    {
                        throw(new MalformedDataException(Resources.EIC_BAD_RESPONSE));
                    }
                    if (!isIgnore)
                    {
                        // add annotation
                        iBrOperations.AddAnnotation(annoHeader, data);
                    }
                }
            }
            finally
            {
                iBrOperations.CloseAnnotationStream();
            }
        }
        /// <summary>
        /// Reads numPages page records for one document, creating 1-based pages through AddPage and
        /// copying image and text data into streams, or only consuming them when isIgnore is set.
        /// From version 3 a page has a PAGE mark, a zero-based index and an Int32 stamp value. Then
        /// come the image size and bytes, the text size and bytes, and an annotation block.
        /// OpenDocument and CloseDocument bracket the work only when the document is not ignored.
        /// </summary>
        private void ReadPages(int docId, bool isIgnore, int numPages)
        {
            
            try
            {
                if (!isIgnore)
                {
                    iBrOperations.OpenDocument(docId);
                }
                int stampAnnSize = 0;
                int imageSize = 0;

                bool pageAdded = false;
                short tempPageCount = 0;
                
                for (int pageCount = 0; pageCount < numPages; pageCount++)
                {
                    if (version >= 3 && !ScanForMark(PAGE_MARK))
                    {
                        throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                    }
                    pageAdded = false;
                    if (version >= 3)
                    {
                        // The stored index must equal the loop counter. On a mismatch the reader
                        // scans ahead to the next PAGE mark and moves on to the next counter value
                        // without adding a page.
                        tempPageCount = BrReadInt16();
                        if (tempPageCount != pageCount)
                        {
                            ScanForMark(PAGE_MARK);
                            continue;
                        }
                    }
                    if (version >= 3)
                    {
                        stampAnnSize = BrReadInt32();
                        if (!isIgnore)
                        {
                            iBrOperations.AddPage(pageCount + 1);
                            pageAdded = true;
                        }
                    }
                    // In the stored path below version 3, the Int32 stamp value is read after the
                    // size, and only for a non-empty image; the ignore path skips 4 extra bytes
                    // for it at those versions.
                    imageSize = BrReadInt32();
                    if (isIgnore)
                    {
                        BrSeek((imageSize + (version <= 2 ? 4 : 0)), SeekOrigin.Current);
                    }
                    else
                    {
                        // add the page before reading annotations
                        if (!pageAdded)
                        {
                            iBrOperations.AddPage(pageCount + 1);
                            pageAdded = true;
                        }
                        
                        ///////////////////////
                        //Read the image stream
                        ///////////////////////
                        if (imageSize != 0)
                        {
                            // The image stream is opened with the 1-based page number and its full
                            // size before CopyImageFromStream forwards the bytes in chunks.
                            // CloseStream follows before the text stream of the same page is
                            // opened.
                            iBrOperations.OpenImageStream((pageCount + 1), imageSize);
                            if (version <= 2)
                            {
                                stampAnnSize = BrReadInt32();
                            }
                            CopyImageFromStream(true, imageSize);
                            iBrOperations.CloseStream();
                        }
                        // Page flags are set from stampAnnSize whether or not an image was
                        // present; the variable starts at zero before the first page.
                        iBrOperations.SetPageFlags((pageCount + 1), stampAnnSize);
                    }

                    // Version 2 pages carry an annotation block between the image and the text
                    // data, in addition to the one after the text.
                    if (version == 2)
                    {
                        CopyAnnotationsFromStream((pageCount + 1), isIgnore);
                    }

                    // Text data has the same layout as the image: a size, then below version 3 an
                    // extra Int32 before non-empty data, then the bytes.
                    imageSize = BrReadInt32();
                    if (isIgnore)
                    {
                        BrSeek((imageSize + (version <= 2 ? 4 : 0)), SeekOrigin.Current);
                    }
                    else
                    {
                        // add the page before reading annotations
                        if (!pageAdded)
                        {
                            iBrOperations.AddPage(pageCount + 1);
                            pageAdded = true;
                        }
                        
                        ///////////////////////
                        //Read the text stream
                        ///////////////////////
                        if (imageSize != 0)
                        {
                            iBrOperations.OpenTextStream((pageCount + 1), imageSize);
                            if (version <= 2)
                            {
                                stampAnnSize = BrReadInt32();
                            }
                            CopyImageFromStream(true, imageSize);
                            iBrOperations.CloseStream();
                        }   
                    }
                    // Versions 2 and above end each page with an annotation block; version 1 pages
                    // have none.
                    if (version >= 2)
                    {
                        CopyAnnotationsFromStream((pageCount + 1), isIgnore);
                    }
                    if (!isIgnore && !pageAdded)
                    {
                        iBrOperations.AddPage(pageCount + 1);
                    }
                }
            }
            finally
            {
                // Closed in finally, so a malformed page still closes the document opened above.
                if (!isIgnore)
                {  
                    iBrOperations.CloseDocument();
                }
            }
        }
        /// <summary>
        /// Forwards size bytes from the briefcase to the currently open stream in 2000-byte chunks,
        /// or only consumes them when isCopyToDb is false. For size 4500 it reads two full chunks,
        /// then a 500-byte remainder into a buffer of exactly that size, so WriteStreamData always
        /// receives an array whose length is the byte count. Zero or negative sizes read nothing,
        /// and every byte read passes through BrRead into the checksum.
        /// </summary>
        private void CopyImageFromStream(bool isCopyToDb, int size)
        {
            // call iBrOperation accordingly
            byte[] buffer = new byte[BUFFER_SIZE];
            for (; size >= BUFFER_SIZE; size -= BUFFER_SIZE)
            {
                if (BrRead(buffer, 0, BUFFER_SIZE) != BUFFER_SIZE)
                {
                    throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                }
                if (isCopyToDb)
                {
                    iBrOperations.WriteStreamData(buffer);
                }
            }
            if (size > 0)
            {
                int restSize = size;
                byte[] restBuffer = new byte[restSize];
                if (BrRead(restBuffer, 0, restSize) != restSize)
                {
                    throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                }
                if (isCopyToDb)
                {
                    iBrOperations.WriteStreamData(restBuffer);
                }
            }
        }
        /// <summary>
        /// Reads the electronic document record that ReadBrPages selects for a page count of
        /// 0xFFFF. The record holds a length-prefixed extension of at most 16 bytes, a
        /// length-prefixed MIME type of at most 64 bytes, then a size and that many content bytes.
        /// Below version 3 nothing is read.
        /// </summary>
        private void ReadElectDoc(int entryId, bool isIgnore)
        {
            if (version >= 3) // don't even read it in the old version
            {
                byte[] extension = new byte[MAX_EXTENSION];
                byte[] mimeType = new byte[MAX_MIMETYPE];
                int imSize = BrReadInt32();
                // Each length is checked against its buffer before reading, so a negative or
                // oversized value raises MalformedDataException.
                if (imSize < 0 || imSize > extension.Length)
                {
                    throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                }
                if (BrRead(extension, 0, imSize) != imSize)
                {
                    throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                }
                imSize = BrReadInt32();
                if (imSize < 0 || imSize > mimeType.Length)
                {
                    throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                }
                if (BrRead(mimeType, 0, imSize) != imSize)
                {
                    throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                }
                imSize = BrReadInt32();
                if(isIgnore)
                {
                    // skip the elec stream
                    BrSeek(imSize + (version <= 2 ? 4 : 0), SeekOrigin.Current);
                    return;
                }
                // else copy the elec stream
                string sExtension = Encoding.UTF8.GetString(extension).TrimEnd('\0');
                string sMimeType = Encoding.UTF8.GetString(mimeType).TrimEnd('\0');
                // OpenElectFile is called even for empty content, and CloseStream pairs with it in
                // both cases.
                iBrOperations.OpenElectFile(entryId, sExtension, sMimeType, imSize);
                if (imSize != 0)
                {
                    CopyImageFromStream(true, imSize);
                }
                iBrOperations.CloseStream();
            }
        }
        /// <summary>
        /// Reads one template: an Int16 Id, a name (exactly 31 bytes from version 3, otherwise
        /// null-terminated) and a field-count byte. Each field then has a name (64 bytes or
        /// null-terminated), an Int16 length, a type byte, and for CharList a value list. The
        /// template is stored in bTemplates, whose Add throws on a repeated Id, and passed to
        /// InstantiateBriefcaseTemplate.
        /// </summary>
        private void ReadTemplateFromStream()
        {
            // assuming the template returned in this method is done correctly
            BrTemplate bTemplate;
            bTemplate = default(BrTemplate);
            bTemplate.Fields = new List<BrField>();
            bTemplate.Id = BrReadInt16();
            byte[] name = new byte[SIZE_TEMPLATE_NAME];
            if (version >= 3)
            {
                if (BrRead(name, 0, SIZE_TEMPLATE_NAME) != SIZE_TEMPLATE_NAME)
                {
                    throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                }
            }
            else
            {
                if (ReadString(name))
                {
                    throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                }
            }

            // Assuming the name is in null terminated
            int nameLength = GetValidValueLen(name);
            // Decodes up to the first zero byte. A name filling all 31 bytes without a zero
            // decodes as empty, because GetValidValueLen returns 0 in that case.
            bTemplate.Name = Encoding.UTF8.GetString(name, 0, nameLength);

            // A single byte holds the count, so a template has at most 255 fields; zero leaves
            // Fields empty.
            byte fieldCount = BrReadByte();
            for (short fieldC = 0; fieldC < fieldCount; ++fieldC)
            {
                BrField brField;

                brField = default(BrField);
                brField.ListItems = new List<string>();
                byte[] fieldName = new byte[MAX_FIELDNAMELENGTH];
                if (version >= 3)
                {
                    if (BrRead(fieldName, 0, MAX_FIELDNAMELENGTH) != MAX_FIELDNAMELENGTH)
                    {
                        throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                    }
                }
                else
                {
                    ReadString(fieldName);
                }

                // assuming the string is in null terminated
                int valueLen = GetValidValueLen(fieldName);
                brField.Name = Encoding.UTF8.GetString(fieldName, 0, valueLen);
                brField.Length = BrReadInt16();

                brField.Type = (LegacyFieldType)BrReadByte();
                // CharList fields carry an Int16 byte count and that many bytes of list values,
                // separated by a newline followed by a carriage return.
                if (brField.Type == LegacyFieldType.CharList)
                {
                    string defaultValue = null;
                    short listSize = BrReadInt16();
                    byte[] cList = new byte[listSize];
                    if (BrRead(cList, 0, listSize) != listSize)
                    {
                        throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                    }
                    string newlist = Encoding.UTF8.GetString(cList);
                    string[] newlists = newlist.Split(
                            new string[] { "\n\r" }, StringSplitOptions.None);
                    bool nextDefault = false;
                    foreach (string listValue in newlists)
                    {
                        // A ### entry is not a value: it marks the entry after it as the default,
                        // which also stays in the list. For A, ###, B, C the list is A, B, C and
                        // the default is B. If several markers appear, the last marked value wins.
                        if ("###" == listValue)
                        {
                            nextDefault = true;
                        }
                        else
                        {
                            if (nextDefault == true)
                            {
                                nextDefault = false;
                                defaultValue = listValue;
                            }
                            brField.ListItems.Add(listValue);
                        }
                    }
                    if (defaultValue != null)
                    {
                        brField.DefaultValue = defaultValue;
                    }
                }
                bTemplate.Fields.Add(brField);
            }
            
            this.bTemplates.Add(bTemplate.Id, bTemplate);
            this.iBrOperations.InstantiateBriefcaseTemplate(bTemplate);
        }
        
        
        /// <summary>
        /// Versions 1 to 4 clear the object maps first, so LFB keys from an earlier briefcase in
        /// the chain do not collide with this one's. Entries are then created, moved and filled
        /// with pages.
        /// </summary>
        private void ImportVersion4OrLess()
        {
            this.objects.Clear();
            this.objNames.Clear();
            this.treatedObjects.Clear();
            this.ReadBrObjects(false);
            this.ReadBrRelations(false);
            this.ReadBrPages(false);
        }

        /// <summary>
        /// Reads the same sections as older versions but keeps the object maps from the previous
        /// briefcase.
        /// </summary>
        private void ImportVersion5()
        {
            this.ReadBrObjects(false);
            this.ReadBrRelations(false);
            this.ReadBrPages(false);
        }
        
        /// <summary>
        /// Passes true to every reader: objects and relations are read without creating or moving
        /// entries. Pages are read even for documents already seen, and template values are not
        /// assigned.
        /// </summary>
        private void ImportVersion7()
        {
            this.ReadBrObjects(true);
            this.ReadBrRelations(true);
            this.ReadBrPages(true);
        }

        /// <summary>
        /// Replaces the page blocks with location blocks, read by ReadBrLocations.
        /// </summary>
        private void ImportVersion8()
        {
            this.ReadBrObjects(true);
            this.ReadBrRelations(true);
            this.ReadBrLocations();
        }

        
        /// <summary>
        /// Seeks to the absolute offset of a chained briefcase and validates its header, accepting
        /// versions up to 8. nextNextOffset is zeroed first, so a header below version 3, which
        /// stores no offset, ends the chain.
        /// </summary>
        private void GoToNextBriefcase(long nextOffset, ref long nextNextOffset, ref short nextVersion)
        {
            BrSeek(nextOffset, SeekOrigin.Begin);
            nextNextOffset = 0;
            this.ValidateBriefcaseHeader(ref nextVersion, ref nextNextOffset, (short) 8);
        }

        /// <summary>
        /// Resets the checksum, then reads an Int32 template count and that many templates. From
        /// version 3, the stored Int32 after them is compared with the hash of exactly this
        /// section.
        /// </summary>
        private void ReadBriefcaseTemplates()
        {
            Hash(null, 0);
            if (iBrOperations.GetBriefcaseTemplateCount() == 0)
            {
                int templateCount = BrReadInt32();
                for (int tempCount = 0; tempCount < templateCount; ++tempCount)
                {
                    ReadTemplateFromStream();
                }
            }
            else
            {
                int templateCount = BrReadInt32();
                for (int tempCount = 0; tempCount < templateCount; ++tempCount)
                {
                    ReadTemplateFromStream();
                }
            }

            if (version >= 3)
            {
                int bytesHashed, hashValue;
                
                bytesHashed = Hash(null, 0);
                hashValue = BrReadInt32();
                if (bytesHashed != hashValue)
                {
                    throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                }
            }
        }
        /// <summary>
        /// Imports the current briefcase, then follows the chain. The local nextOffset holds the
        /// offset read from the header just processed and is copied into the field before the jump.
        /// After GoToNextBriefcase, a briefcase of version 4 or lower has its template section read
        /// again, which advances the stream to its object section. Version 6 matches no branch, so
        /// none of its sections are read. A first header holding 900 and a second holding 0 import
        /// two briefcases and stop.
        /// </summary>
        private void ImportFiles()
        {
            long nextOffset = nextBriefcaseOffset;
            do
            {
                if (version <= 4)
                {
                    ImportVersion4OrLess();
                }
                else if (version == 5)
                {
                    ImportVersion5();
                }
                else if (version == 7)
                {
                    ImportVersion7();
                }
                else if (version == 8)
                {
                    ImportVersion8();
                }
                this.nextBriefcaseOffset = nextOffset;
                if (nextBriefcaseOffset != 0)
                {
                    GoToNextBriefcase(this.nextBriefcaseOffset, ref nextOffset, ref this.version);
                    if (version <= 4)
                    {
                        ReadBriefcaseTemplates();
                    }
                }
            }
            while (nextBriefcaseOffset != 0);
        }
        /// <summary>
        /// Gathers templates from every briefcase in the chain before any object is imported,
        /// reading the template section of each briefcase of version 4 or lower while following the
        /// offsets. OpenBriefcaseFile accepts at most version 4, so the first pass always reads
        /// templates and records the position just after them. Afterwards version is restored to
        /// the first briefcase's value, the matcher and AddTemplates run, and the stream returns to
        /// that position so ImportFiles starts at the first object section.
        /// </summary>
        private void SetupTemplateInfo()
        {
            long nextOffset = 0;
            long currOffset = 0;
            long nextBrOffset = nextBriefcaseOffset;
            short currVer = version;
            this.iBrOperations.LoadTemplateStructures();
            do
            {
                if (version <= 4)
                {
                    ReadBriefcaseTemplates();
                    if (currOffset == 0)
                    {
                        currOffset = inputStream.Position;
                    }
                }
                nextOffset = nextBrOffset;
                if (nextOffset != 0)
                {
                    GoToNextBriefcase(nextOffset, ref nextBrOffset, ref version);
                }
            }
            while (nextBrOffset != 0);
            
            version = currVer;
            this.iTempMatcher.MatchTemplates();
            this.iBrOperations.AddTemplates();
            BrSeek(currOffset, SeekOrigin.Begin);
        }
        /// <summary>
        /// Reads the object section: an Int32 count, then per object an Int32 LFB, a name (32 bytes
        /// from version 3, otherwise null-terminated) with backslashes replaced, a type byte, and
        /// from version 3 Int32 Link and DataPos. Objects whose Link equals their LFB, and every
        /// object below version 3, become entries through CreateEntry unless isGetExistingEdocs is
        /// set. brObj is one struct reused for all records, so a field not assigned in an
        /// iteration, such as DB when no entry is created, keeps the previous record's value.
        /// </summary>
        private void ReadBrObjects(bool isGetExistingEdocs)
        {
            BrObject brObj;
            brObj = default(BrObject);

            BrObjName brObjName;
            brObjName = default(BrObjName);
            byte[] nameBuffer = new byte[32];

            string currDocName = null;
            string currVersionName = null;
            
            Hash(null, 0);
            if (version >= 3 && !ScanForMark(OBJECTS_MARK))
            {
                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
            }
            
            for (int existingCount = BrReadInt32(), objCount = 0; objCount < existingCount; ++objCount)
            {

                brObj.LFB = BrReadInt32();
                if (version >= 3)
                {
                    if (BrRead(nameBuffer, 0, SIZE_OBJECT_NAME + 1) != SIZE_OBJECT_NAME + 1)
                    {
                        throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                    }

                    // assuming the string is in null terminated
                    int validLen = GetValidValueLen(nameBuffer);
                    currDocName = Encoding.UTF8.GetString(nameBuffer, 0, validLen);
                }
                else
                {
                    if (ReadString(nameBuffer))
                    {
                        throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                    }
                    currDocName = Encoding.UTF8.GetString(nameBuffer, 0, GetValidValueLen(nameBuffer));
                }
                currDocName = BriefcaseOperations.ValidateDocName(currDocName);
                currVersionName = currDocName;
                brObj.Type = BrReadByte(); 
                if (version >= 3)
                {
                    brObj.Link = BrReadInt32();
                    brObj.DataPos = BrReadInt32();
                }
                // CreateEntry receives the name by ref and may change it. currVersionName then
                // holds the changed name, while currDocName keeps the name from the briefcase.
                if (brObj.Link == brObj.LFB || version <= 2)
                {
                    if (!isGetExistingEdocs)
                    {
                        // If we are getting a list of existing Eids
                        // we don't create the entry because we don't have a parent
                        // for it yet.
                        brObj.DB = this.iBrOperations.CreateEntry(
                            ref currVersionName, brObj.Type);
                    }
                }
                // The briefcase name is saved when the object is a link or when CreateEntry
                // renamed it, so ReadBrRelations can hand the original name to MoveEntry.
                // SortedList.Add throws on a repeated LFB, here and for objects below.
                if ((version >= 3 && brObj.Link != brObj.LFB) || currDocName != currVersionName)
                {
                    // save the object name;
                    brObjName.LFB = brObj.LFB;
                    brObjName.Name = currDocName;
                    objNames.Add(brObjName.LFB, brObjName);
                }
                // move in relations first;
                objects.Add(brObj.LFB, brObj);
            }
            if (version >= 3)
            {
                int bytesHashed, hashValue;
                
                bytesHashed = Hash(null, 0);
                hashValue = BrReadInt32();
                if (bytesHashed != hashValue)
                {
                    throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                }
            }
            // go through the object list again if it is of version 3 and up
            // to make all the shortcut and save it into the objects
            if (version >= 3 && !isGetExistingEdocs)
            {
                BrObject obj;
                int origLFB;
                // Links are resolved only after all records are read, because a target may come
                // later in the list. The loop enumerates a copy, since assigning objects[key]
                // while enumerating the SortedList itself would invalidate its enumerator. A link
                // whose target LFB is absent is written back with its DB unchanged.
                foreach (KeyValuePair<int,BrObject> element in new List<KeyValuePair<int,BrObject>>(this.objects))
                {
                    if (element.Value.LFB != element.Value.Link)
                    {
                        obj = element.Value;
                        origLFB = element.Value.Link;
                        if (objects.ContainsKey(origLFB))
                        {
                            obj.DB = this.iBrOperations.CreateShortcut(
                                    objects[origLFB].DB);
                        }
                        objects[element.Key] = obj;
                    }
                }
            }
        }
        /// <summary>
        /// Reads the relations section: an Int32 pair count, the Int32 LFB of the briefcase's own
        /// folder, then parent and child LFB pairs. For each pair whose child is not that folder,
        /// MoveEntry moves the child's entry under the parent's, using the name saved in objNames
        /// or an empty string. With isGetExistingEDocIds set, pairs are only checked and consumed,
        /// which still feeds the checksum.
        /// </summary>
        private void ReadBrRelations(bool isGetExistingEDocIds)
        {
            int folderLFB = 0;
            int childLFB = 0;
            Hash(null, 0);
            if (version >= 3 && !ScanForMark(RELATIONS_MARK))
            {
                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
            }
            BrObject parentObject;
            BrObject childObject;
            int tempParent;
            int tempChild;
            int relateCount = BrReadInt32();
            int thisFolder = BrReadInt32();
            string oldEntryName;
            childObject = default(BrObject);
            parentObject = default(BrObject);
            BrObjName objName = default(BrObjName);
            for (int i = 0; i < relateCount; ++i)
            {

                folderLFB = BrReadInt32();
                childLFB = BrReadInt32();
                if (childLFB != thisFolder)
                {

                    childObject.LFB = childLFB;
                    parentObject.LFB = folderLFB;

                    // Both ends must already be in objects, including objects kept from an earlier
                    // briefcase; an unknown LFB aborts the import.
                    if (!objects.ContainsKey(childObject.LFB) 
                        || !objects.ContainsKey(parentObject.LFB))
                    {
                        throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                    }

                    oldEntryName = "";
                    objName.LFB = childObject.LFB;
                    if (objNames.ContainsKey(childObject.LFB))
                    {
                        oldEntryName = objNames[objName.LFB].Name;
                    }
                    
                    if (!isGetExistingEDocIds)
                    {
                        this.iBrOperations.MoveEntry(
                            objects[childObject.LFB].DB,
                            objects[parentObject.LFB].DB,
                            oldEntryName);
                    
                    }
                }
            }

            if (version >= 3)
            {
                int bytesHashed, hashValue;
                bytesHashed = Hash(null, 0);
                hashValue = BrReadInt32();
                if (bytesHashed != hashValue)
                {
                    throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                }
            }
        }
        /// <summary>
        /// Reads document blocks until a DONE mark. A block has a DOC mark from version 3, an Int32
        /// LFB and a UInt16 page count. Non-folder objects add a template Id with packed field
        /// values, followed by an electronic document or pages, and from version 3 a checksum. A
        /// repeated LFB without isAppendEdocPages, an unknown template Id, or a deletion after
        /// AssignFields makes the rest of the block be consumed without storing.
        /// </summary>
        private void ReadBrPages(bool isAppendEdocPages)
        {
            BrObject bObj;
            BrObject keyObj;
            keyObj = default(BrObject);
            BrTemplate bTemp;
            bTemp = default(BrTemplate);
            BrTemplate newTemp;
            newTemp = default(BrTemplate);
            bool ignoreDoc = false;
            ushort pageCount;
            bool done = false;

            short len;
            byte[] donebuff = new byte[4];
            // Peeks at four bytes: DONE means an empty section, anything else is stepped back
            // over. These bytes enter Sum, but the Hash reset at the start of each block discards
            // them.
            BrRead(donebuff, 0, 4);
            string doneStr = Encoding.UTF8.GetString(donebuff);
            if (doneStr == DONE_MARK)
            {
                done = true;
            }
            else
            {
                BrSeek(-4, SeekOrigin.Current);
            }
            while (!done)
            {
                Hash(null, 0);
                if (version >= 3 && !ScanForMark(DOC_MARK))
                {
                    throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                }
                keyObj.LFB = BrReadInt32();
                pageCount = BrReadUInt16();
                if (!objects.ContainsKey(keyObj.LFB))
                {
                    throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                }
                bObj = objects[keyObj.LFB];
                ignoreDoc = false;
                // Records each LFB the first time its block appears, so a later block for the same
                // object is detected.
                if (!treatedObjects.ContainsKey(keyObj.LFB))
                {
                    // adding it to the list of treated objects
                    treatedObjects.Add(keyObj.LFB, null);
                }
                else if (!isAppendEdocPages)
                {
                    // if if client don't add the page to the existing page count.
                    ignoreDoc = true;
                }
                // set the new doc in Briefcase if we need to
                if ((version >= 3 && bObj.Type != FOLDER) 
                    || (version <= 2 && bObj.Type == DOCUMENT))
                {
                    // A template Id of zero means the block carries no field values.
                    newTemp.Id = BrReadInt16();                
                    if (newTemp.Id != 0) 
                    {
                        if (bTemplates.ContainsKey(newTemp.Id))
                        {
                            bTemp = bTemplates[newTemp.Id];
                        }
                        else
                        {
                            ignoreDoc = true;
                        }
                        // Field values exist only from version 3; a nonzero template Id in an
                        // older briefcase is rejected.
                        if (version >= 3)
                        {
                            len = BrReadInt16();
                        }
                        else
                        {
                            throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                        }
                        // The packed values are read even when the document is ignored, since the
                        // page data that follows must start after them.
                        byte[] values = new byte[len];
                        BrRead(values, 0, len);
                        if (!ignoreDoc && !isAppendEdocPages)
                        {
                            object field;
                            bool fromClient = false;
                            // assign fields
                            List<object> fieldValues = new List<object>();
                            if (bTemp.Fields == null)
                            {
                                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                            }
                            // Values are decoded from the packed buffer in template field order,
                            // and each field consumes as many bytes as its type requires.
                            using (BinaryReader reader = new BinaryReader(new MemoryStream(values)))
                            {
                                for (int fieldNo = 0; fieldNo < bTemp.Fields.Count; ++fieldNo)
                                {
                                    if (reader.BaseStream.Position > len)
                                    {
                                        throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                                    }
                                    field = null;
                                    switch (bTemp.Fields[fieldNo].Type)
                                    {
                                        case LegacyFieldType.String:
                                        case LegacyFieldType.Char:
                                        case LegacyFieldType.CharList:
                                            byte[] data;
                                            int tempLen;
                                            
                                            // String, Char and CharList values occupy exactly the
                                            // field's declared Length and are cut at the first
                                            // zero byte. With no zero byte, GetValidValueLen
                                            // returns 0 and the value is empty.
                                            data = new byte[bTemp.Fields[fieldNo].Length];
                                            if (reader.Read(data, 0, data.Length) != data.Length)
                                            {
                                                throw new MalformedDataException(
                                                        Resources.EIC_BAD_RESPONSE);
                                            }
                                            tempLen = GetValidValueLen(data);
                                            // assuming the value in UTF8 format
                                            field = Encoding.UTF8.GetString(data, 0, tempLen);
                                            break;

                                        case LegacyFieldType.Long:
                                            field = reader.ReadInt32();
                                            break;

                                        case LegacyFieldType.Short:
                                            field = reader.ReadInt16();
                                            break;

                                        // Dates are a day byte, a month byte and an Int16 year,
                                        // and any zero part yields no date. A nonzero but
                                        // impossible combination, such as month 13, makes the
                                        // DateTime constructor throw ArgumentOutOfRangeException.
                                        case LegacyFieldType.Date:
                                            int day, month, year;
                                            
                                            day = reader.ReadByte();
                                            month = reader.ReadByte();
                                            year = reader.ReadInt16();
                                            if (day != 0 && month != 0&& year != 0)
                                            {
                                                field = new DateTime(year, month, day);
                                            }
                                            else
                                            {
                                                field = null;
                                            }

                                            break;

                                        default:
                                            throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                                    }
                                    // A null value is passed as an empty string, so the list keeps
                                    // one item per template field.
                                    fieldValues.Add(field == null ? "" : field);
                                }
                                // When AssignFields returns true, the entry is deleted and the
                                // rest of the block is consumed without storing. The object is
                                // replaced under the same LFB by a struct carrying only LFB and DB
                                // = -1, which ReadLocations treats as a document to ignore.
                                if (this.iBrOperations.AssignFields(bObj.DB, bTemp, fieldValues, fromClient))
                                {
                                    ignoreDoc = true;
                                    this.iBrOperations.DeleteEntry(bObj.DB);
                                    keyObj.DB = -1;
                                    objects[keyObj.LFB] = keyObj;
                                }
                            }
                        }
                    }
                    // read the Electronic page if the pageCount = WID EP otherwise
                    // read it normal.
                    if (pageCount == 0xFFFF && !isAppendEdocPages)
                    {
                        // A page count of 0xFFFF selects an electronic document unless pages are
                        // being appended, in which case it is used as a plain page count.
                        ReadElectDoc(bObj.DB, ignoreDoc);
                    }
                    else
                    {
                        ReadPages(bObj.DB, ignoreDoc, pageCount);
                    }
                    // read the object again if it is of version >= 3
                    if (version >= 3)
                    {
                        int bytesHashed, hashValue;
                        
                        // Compares the checksum of everything read since the reset at the top of
                        // the block, from the DOC mark through the page data, with the stored
                        // Int32.
                        bytesHashed = Hash(null, 0);
                        hashValue = BrReadInt32();
                        if (bytesHashed != hashValue)
                        {
                            throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                        }
                    }
                    // These four bytes decide whether the section ends; otherwise the stream steps
                    // back so ScanForMark finds the next DOC mark.
                    if (BrRead(donebuff, 0, 4) != 4)
                    {
                        throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                    }
                    doneStr = Encoding.UTF8.GetString(donebuff);
                    if (doneStr == DONE_MARK)
                    {
                        done = true;
                    }
                    else
                    {
                        BrSeek(-4, SeekOrigin.Current);
                    }
                }
             }
        }
        /// <summary>
        /// Reads version 8 location blocks until DONE. Each block has a LOC mark, an Int32 LFB, a
        /// UInt16 page count, the page records handled by ReadLocations, and an Int32 checksum. The
        /// checksum is always verified because only version 8 reaches here. The LFB must be known
        /// from the object section, and its DB is passed as is, so -1 makes ReadLocations consume
        /// the block without storing it.
        /// </summary>
        private void ReadBrLocations()
        {
            BrObject bObj;
            BrObject brObj = default(BrObject);
            ushort pageCount = 0;
            bool done = false;
            byte[] donebuff = new byte[4];
            if (BrRead(donebuff, 0, 4) != 4)
            {
                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
            }
            string doneStr = Encoding.UTF8.GetString(donebuff);
            if (doneStr == DONE_MARK)
            {
                done = true;
            }
            else
            {
                BrSeek(-4, SeekOrigin.Current);
            }
            while (!done)
            {
                Hash(null, 0);
                if (!ScanForMark(LOCATIONS_MARK))
                {
                    throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                }
                brObj.LFB = BrReadInt32();
                pageCount = BrReadUInt16();
                if (!objects.ContainsKey(brObj.LFB))
                {
                    throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                }
                if (!treatedObjects.ContainsKey(brObj.LFB))
                {
                    // adding it to the list of treated objects
                    treatedObjects.Add(brObj.LFB, null);
                }
                // even the document doesn't exist correct 
                // needs to read through the location block
                bObj = objects[brObj.LFB];
                ReadLocations(bObj.DB, pageCount);
                
                int bytesHashed, hashValue;
                bytesHashed = Hash(null, 0);
                hashValue = BrReadInt32();
                if (bytesHashed != hashValue)
                {
                    throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                }
                if (BrRead(donebuff, 0, donebuff.Length) != donebuff.Length)
                {
                    throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                }
                doneStr = Encoding.UTF8.GetString(donebuff);
                if (doneStr == DONE_MARK)
                {
                    done = true;
                }
                else
                {
                    BrSeek(-4, SeekOrigin.Current);
                }
            }
        }

        /// <summary>
        /// The first briefcase of a stream must be version 1 to 4; later ones reached through
        /// offsets may be up to version 8.
        /// </summary>
        private void OpenBriefcaseFile()
        {
            this.ValidateBriefcaseHeader(ref version, ref nextBriefcaseOffset, (short) 4);
        }
        
        /// <summary>
        /// Reads location rectangles for up to numPages pages of one document. Each page record has
        /// a PAGE mark, an Int16 zero-based page index, an Int16 record count, and eight bytes per
        /// record as four Int16 values x1, y1, x2, y2. Three records take 24 bytes and add three
        /// rectangles to page index + 1. The loop can end early when the next block or DONE
        /// follows, or after the page whose index + 1 equals numPages.
        /// </summary>
        private void ReadLocations(int entryId, int numPages)
        {
            short stampAnnIndex = 0;
            short numOfLocRec = 0;
            int locationBytes = 0;
            bool ignoreLocFile = false;
            byte[] doneBuff = new byte[4];
            string doneStr = "";
            // An entryId of -1 marks an object deleted during page import; its records are
            // consumed but not stored.
            if (entryId == -1)
            {
                ignoreLocFile = true;
            }

            try
            {
                if (!ignoreLocFile)
                {
                    this.iBrOperations.OpenDocument(entryId);
                }
                for (int pageCount = 0; pageCount < numPages; ++pageCount)
                {
                    // Peeks from the second page on. ReadBrLocations expects the Int32 checksum
                    // right after the last page record, so the four bytes beyond it are checked
                    // for the next LOC mark or DONE. Those bytes are read directly, outside the
                    // checksum, and the stream moves back eight bytes so they are read again
                    // normally.
                    if (pageCount > 0)
                    {
                        // perform some tricky read to see if done is seeing.
                        BrSeek(4, SeekOrigin.Current);
                        inputStream.Read(doneBuff, 0, 4);
                        doneStr = Encoding.UTF8.GetString(doneBuff);
                        BrSeek(-8, SeekOrigin.Current);
                        // Only a prefix is compared for LOC, because the peek reads four bytes and
                        // that mark is three bytes long.
                        if (doneStr.StartsWith(LOCATIONS_MARK, StringComparison.Ordinal)
                            || doneStr == DONE_MARK)
                        {
                            break;
                        }
                    }
                    if (!ScanForMark(PAGE_MARK))
                    {
                        throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                    }
                    stampAnnIndex = BrReadInt16();
                    numOfLocRec = BrReadInt16();
                    locationBytes = numOfLocRec * 8;
                    if (locationBytes == 0)
                    {
                        ignoreLocFile = true;
                    }
                    else
                    {
                        ignoreLocFile = (entryId == -1);
                    }
                    // A page is processed when it has records or its text is not empty. With zero
                    // records ignoreLocFile is true, and CopyImageFromStream is given zero bytes.
                    if (locationBytes != 0
                        || !this.iBrOperations.IsTextEmpty(stampAnnIndex + 1))
                    {
                        // read the loc file from Briefcase
                        if (!ignoreLocFile)
                        {
                            List<LfRectangle> locs = new List<LfRectangle>(locationBytes / 8);
                            for (int i = 0; i < locationBytes / 8; ++i)
                            {
                                short x1 = BrReadInt16();
                                short y1 = BrReadInt16();
                                short x2 = BrReadInt16();
                                short y2 = BrReadInt16();
                                LfRectangle locRec = new LfRectangle(x1, y1, x2, y2);
                                locs.Add(locRec);
                            }
                            this.iBrOperations.AddLocations (locs, (stampAnnIndex + 1));
                        }
                        else // otherwise just copy them from the stream
                        {
                            // Ignored records are read in chunks and discarded, so they still
                            // enter the checksum that ReadBrLocations verifies.
                            CopyImageFromStream(false, locationBytes);
                        }
                    }
                    // Stops once the record for page numPages has been read, even if fewer page
                    // records came before it.
                    if (stampAnnIndex + 1 == numPages)
                    {
                        break;
                    }
                }
            }
            finally
            {
                // Runs on every exit from the loop, normal or by exception.
                this.iBrOperations.CloseDocument();
            }
        }
        
        /// <summary>
        /// Copies bytes into loc one at a time until a zero byte or the end of the stream, then
        /// writes a terminating zero. The bytes are read directly from the stream, outside the
        /// checksum. At most loc.Length - 1 bytes are stored: with a 32-byte buffer the 31st stored
        /// byte must be followed by the terminator, or the next pass throws. Returns true when the
        /// stream ran out, which the object and template name readers treat as malformed.
        /// </summary>
        private bool ReadString(byte[] loc)
        {
            byte[] c = new byte[1];
            int cs = 0;
            int i = 0;
            int j = 0;
            cs = this.inputStream.Read(c, 0, 1);
            do
            {
                if (j >= loc.Length - 1)
                {
                    throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                }
                loc[j++] = c[0];
                i++;
                cs = this.inputStream.Read(c, 0, 1);
            }
            while (c[0] != 0 && cs != 0);
            loc[j] = 0;
            return (cs == 0);
        }
        /// <summary>
        /// Consumes bytes until the mark's UTF-8 bytes appear consecutively, discarding anything
        /// before them. After a partial match, a mismatching byte is retried as the possible start
        /// of a new match. For PAGE and input PAPAGE, P and A match, the second P fails against G
        /// and restarts the match, then A, G and E complete it. Only the mark itself is fed to
        /// Hash, since ReadByte bypasses BrRead, so skipped bytes stay out of the checksum.
        /// </summary>
        private bool ScanForMark(string markStr)
        {
            try
            {
                byte[] mark = Encoding.UTF8.GetBytes(markStr);
                byte[] read = new byte[mark.Length];
                int check = 0;
                while (check != mark.Length)
                {
                    read[check] = (byte)inputStream.ReadByte();
                    if (check != 0 && read[check] != mark[check])
                    {
                        read[0] = read[check];
                        check = 0;
                    }
                    if (read[check] == mark[check])
                    {
                        check++;
                    }
                }
                Hash(read, check);
                return true;
            }
            catch (System.Text.EncoderFallbackException)
            {
                return false;
            }
        }
        /// <summary>
        /// Backslashes become underscores before names reach CreateEntry, so a\b becomes a_b.
        /// </summary>
        private static string ValidateDocName(string docName)
        {
            return docName.Replace('\\', '_');
        }
        /// <summary>
        /// Returns the index of the first zero byte, which is the length of a null-terminated
        /// value. A buffer without any zero gives 0, not its full length. For bytes 7, 9, 0, 4 it
        /// returns 2.
        /// </summary>
        private static int GetValidValueLen(byte[] value)
        {
            int len = 0;
            for (int i = 0; i < value.Length; ++i)
            {
                if (value[i] == 0)
                {
                    len = i;
                    break;
                }
            }
            return len;
        }
        // dealling with streams
        private int BrRead(byte[] data, int index, int count)
        {
            int retVal;

            // Any short read is treated as malformed, so a call that returns always returns count.
            retVal = inputStream.Read(data, index, count);
            if (retVal != count)
            {
                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
            }
            // Hashes count bytes starting at index 0. These are the bytes just read, because every
            // caller passes index 0.
            Hash(data, count);
            return retVal;
        }
        private byte BrReadByte()
        {
            byte[] ch;

            ch = new byte[1];
            BrRead(ch, 0, 1);
            return(ch[0]);
        }
        /// <summary>
        /// BitConverter uses the machine's byte order, little-endian on the usual .NET platforms,
        /// so bytes 1, 0, 0, 0 give 1. The 16-bit readers below behave the same way.
        /// </summary>
        private int BrReadInt32()
        {
            byte[] v;

            v = new byte[4];
            BrRead(v, 0, 4);
            return BitConverter.ToInt32(v, 0);
        }
        private short BrReadInt16()
        {
            byte[] v;

            v = new byte[2];
            BrRead(v, 0, 2);
            return BitConverter.ToInt16(v, 0);
        }
        private ushort BrReadUInt16()
        {
            byte[] v;

            v = new byte[2];
            BrRead(v, 0, 2);
            return BitConverter.ToUInt16(v, 0);
        }
        /// <summary>
        /// Moves the stream without reading, so skipped bytes never reach Hash.
        /// </summary>
        private int BrSeek(long offset, SeekOrigin origin)
        {
            return inputStream.Seek(offset, origin);
        }
        /// <summary>
        /// Builds each of the 128 entries by XORing POLY shifted right by the position of every set
        /// bit in the 7-bit index. Index 1 gets POLY, index 2 gets POLY &gt;&gt; 1, and index 3
        /// gets POLY ^ (POLY &gt;&gt; 1). With the table, Hash uses seven bits of Sum XOR the byte
        /// per step in a single lookup.
        /// </summary>
        private static void CrcInit()
        {
            int crc;
            int index;
            int bit;

            for (index = 0; index < 128; index++)
            {
                crc = 0;
                for (bit = 6; bit >= 0; bit--)
                {
                    if ((index & (1 << bit)) != 0)
                    {
                        crc ^= (POLY >> bit);
                    }
                }
                CrcTable[index] = crc;
            }
        }
        /// <summary>
        /// Works in two modes. With data, each byte updates Sum as (Sum &gt;&gt; 7) XOR
        /// CrcTable[(Sum XOR byte) &amp; 127], and the new Sum is returned. With null data or size
        /// zero, the accumulated Sum is returned and reset to zero. The same reset both starts a
        /// section and yields its checksum, so it must run before any of the section's bytes are
        /// read. Sum is an int, so &gt;&gt; is an arithmetic shift that copies the sign bit.
        /// </summary>
        private int Hash(byte[] name, int size)
        {
            int i;

            i = 0;
            if (name != null && size != 0)
            {
                while (size-- > 0)
                {
                    Sum = ((Sum >> 7) ^ CrcTable[(Sum ^ name[i++]) & 127]);
                }
            }
            else
            {
                long l;

                l = Sum;
                Sum = 0;
                return((int)l);
            }
            return Sum;
        }
    }
}
