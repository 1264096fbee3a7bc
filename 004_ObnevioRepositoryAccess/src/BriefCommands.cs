using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;
using Obnevio.RepositoryAccess.Common;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// This class holds information about each briefcase functional command and provides
    /// functions for briefcasing engine to get command information and return command result.
    /// </summary>
    internal class BriefCommands : IBriefcaseStream, IBriefcaseOperation, ITemplateMatcher, IDisposable
    {
        #region member variables
        /// <summary>
        /// Filled by Write on the subsystem side and read by Read on the engine side once
        /// commandComplEvent wakes it.
        /// </summary>
        private byte[] bfdata;
        /// <summary>
        /// Byte count the subsystem says it supplied. Read returns it and rejects it when it
        /// exceeds dataRequired.
        /// </summary>
        private int dataSupplied;
        private long curPosition;
        /// <summary>
        /// Set by Close or by ReturnError with a nonzero error. Once set, the wait methods throw
        /// after waking, Cancel returns 0 at once, and GetNextCommand skips all repository
        /// commands.
        /// </summary>
        private bool isCancel;
        /// <summary>
        /// Tells the subsystem what the engine wants next. It stays Finished until Read,
        /// TellPosition, Seek or MatchTemplates replaces it.
        /// </summary>
        private BriefcaseRequestType nextCommandType = BriefcaseRequestType.Finished;
        /// <summary>
        /// Repository command waiting to run on the subsystem thread. None ends the dispatch loop
        /// in GetNextCommand.
        /// </summary>
        private BriefcaseCommandType internalBriefCmd = BriefcaseCommandType.None;
        private int dataRequired;
        private long seekOffset;
        private SeekOrigin seekOrigin;
        private int errorCode;
        private string newEntryName;
        private int newEntryId;
        private byte newEntryType;
        private int shortcutTargetId;
        private BrTemplate bTemplate;
        private int entryToDel;
        private int entryToAssign;
        private IList<object> fieldsToAssign;
        private bool isIgnoreDoc;
        private int entryToOpen;
        private DocumentInfo openDocInfo;
        private int pageNum;
        private bool isTextEmpty;
        private IList<LfRectangle> rectsToAdd;
        private int entryToMove;
        private int destFolder;
        private string newNameForMoveEntry;
        private string extension;
        private string mimeType;
        private Stream openStream;
        private TextWriter openTextStream;
        private byte[] streamData;
        private int pageFlags;
        private PageInfo annotationPage;
        private AnnotationHeader annotationHeader;
        private byte[] annoData;
        private bool addedBlackout;
        /// <summary>
        /// -1 means no size is pending. Each open command sets it and the Br handlers set it back
        /// to -1 after use.
        /// </summary>
        private long size = -1;
        private bool isTextStream;
        private VolumeInfo volumeInfo;
        private FolderInfo folderInfo;
        private Session session;
        /// <summary>
        /// Used only as a set of template names already taken into templates. The values are always
        /// null.
        /// </summary>
        private SortedList<string, object> briefcaseTemplateNames = new SortedList<string, object>();
        private List<TemplateInfo> dbTemplateInfos = new List<TemplateInfo>();
        private List<BriefcaseTemplateInfo> templates = new List<BriefcaseTemplateInfo>();
        private List<BriefcaseFieldInfo> fieldInfos = new List<BriefcaseFieldInfo>();
        /// <summary>
        /// Raised by the engine side when a command or request has been posted. Each interface
        /// method sets its fields before calling Set, because the subsystem thread reads them as
        /// soon as it wakes.
        /// </summary>
        private AutoResetEvent commandAvailEvent;
        /// <summary>
        /// Raised by the subsystem side when a command has run or a request has been answered. This
        /// releases the engine thread blocked in WaitOne.
        /// </summary>
        private AutoResetEvent commandComplEvent;
        private List<ObnevioRepositoryException> briefcaseExceptions = new List<ObnevioRepositoryException>();
        #endregion

        #region public methods
        /// <summary>
        /// Create a BriefCommands instance.
        /// </summary>
        public BriefCommands()
        {
            // Both events start unsignalled. GetNextCommand blocks until the engine posts its
            // first command.
            commandAvailEvent = new AutoResetEvent(false);
            commandComplEvent = new AutoResetEvent(false);
        }
        #endregion

        #region IBriefcaseStream Methods

        /// <summary>
        /// Read from the briefcasing stream.  It is called by Briefcasing engine.
        /// </summary>
        /// <param name="data">Byte array data to be read.</param>
        /// <param name="index">Starting byte offset of data.</param>
        /// <param name="count">Count of byte to be read.</param>
        /// <returns>Number of bytes read from data source.</returns>
        public int Read(byte[] data,
                        int index,
                        int count)
        {
            // argument checking
            if (index < 0 || index > data.Length)
            {
                throw new ArgumentOutOfRangeException("index");
            }
            if (count < 0 || (index + count) > data.Length)
            {
                throw new ArgumentOutOfRangeException("count");
            }

            // Clear any repository command so that the dispatch loop in GetNextCommand ends and
            // answers with nextCommandType.
            this.internalBriefCmd = BriefcaseCommandType.None;
            this.nextCommandType = BriefcaseRequestType.WriteData;
            this.dataRequired = count;
            // Post the request and block until the subsystem answers through Write. The answer
            // sets bfdata and dataSupplied before it sets commandComplEvent.
            commandAvailEvent.Set();
            commandComplEvent.WaitOne();
            // Cancel and ReturnError can also wake this wait. The data fields are then unset, so
            // the flag has to be checked first.
            if (this.isCancel == true)
            {
                throw new BriefcaseException(Properties.Resources.EIC_BRIEFCASING_NOT_RUNNING);
            }
            // The subsystem may supply fewer bytes than asked for, never more.
            if (this.dataSupplied > this.dataRequired)
            {
                throw new BriefcaseException(Properties.Resources.EIC_TOO_MUCH_BRIEFCASE_DATA);
            }
            // Copy supplied data to the output buffer
            Array.Copy(this.bfdata, 0, data, index, this.dataSupplied);
            // Returns the count the subsystem supplied, which can be less than count.
            return this.dataSupplied;
        }

        /// <summary>
        /// Get current position from briefcasing stream.
        /// It is called by briefcasing engine.
        /// </summary>
        /// <returns>Current offset from the beginning of the stream.</returns>
        public long TellPosition()
        {
            this.internalBriefCmd = BriefcaseCommandType.None;
            // The subsystem answers through SetPosition, which stores curPosition before releasing
            // this wait.
            this.nextCommandType = BriefcaseRequestType.TellPosition;
            commandAvailEvent.Set();
            commandComplEvent.WaitOne();
            if (this.isCancel == true)
            {
                throw new BriefcaseException(Properties.Resources.EIC_BRIEFCASING_NOT_RUNNING);
            }
            return this.curPosition;
        }

        /// <summary>
        /// Seek according to the describe offset provided from original data source.
        /// It is called by briefcasing engine.
        /// </summary>
        /// <param name="offset">Offset provided by briefcasing engine.</param>
        /// <param name="origin">From where to calculate the offset.</param>
        /// <returns>Byte position after seek.</returns>
        public int Seek(long offset,
                        SeekOrigin origin)
        {
            this.internalBriefCmd = BriefcaseCommandType.None;
            this.nextCommandType = BriefcaseRequestType.Seek;
            // The offset and origin must be stored before the Set below, because GetNextCommand
            // copies them into the request.
            seekOffset = offset;
            // Copies only the three defined origins. Any other value leaves the origin from the
            // previous seek.
            switch (origin)
            {
                case SeekOrigin.Current:
                {
                    seekOrigin = SeekOrigin.Current;
                    break;
                }
                case SeekOrigin.End:
                {
                    seekOrigin = SeekOrigin.End;
                    break;
                }
                case SeekOrigin.Begin:
                {
                    seekOrigin = SeekOrigin.Begin;
                    break;
                }
            }
            commandAvailEvent.Set();
            commandComplEvent.WaitOne();
            if (this.isCancel == true)
            {
                throw new BriefcaseException(Properties.Resources.EIC_BRIEFCASING_NOT_RUNNING);
            }
            // Always 0. The position after the seek is not passed back here.
            return 0;
        }

        /// <summary>
        /// Close existing data source.
        /// It is called by briefcasing engine.
        /// </summary>
        public void Close()
        {
            // Ends the session. Only commandAvailEvent is set and nothing waits for completion, so
            // GetNextCommand, now seeing isCancel, returns errorCode (0 here) to the subsystem.
            this.internalBriefCmd = BriefcaseCommandType.None;
            this.nextCommandType = BriefcaseRequestType.Finished;
            this.isCancel = true;
            this.errorCode = 0;
            commandAvailEvent.Set();
        }
        #endregion

        #region ITemplateMatcher Methods
        /// <summary>
        /// Method called by the interface adapter when the form completion was triggered.
        /// This method is never expected to be interrupted.
        /// </summary>
        public void MatchTemplates()
        {
            this.internalBriefCmd = BriefcaseCommandType.None;
            // The subsystem answers through SetMatchTemplates. GetNextCommand gives it read-only
            // views of templates and fieldInfos to use for matching.
            this.nextCommandType = BriefcaseRequestType.MatchTemplates;
            commandAvailEvent.Set();
            commandComplEvent.WaitOne();
            if (this.isCancel == true)
            {
                throw new BriefcaseException(Properties.Resources.EIC_BRIEFCASING_NOT_RUNNING);
            }

        }
        #endregion

        #region IBriefcaseOperation Methods
        /// <summary>
        /// Method called by the interface adapter when an entry is about to be created.
        /// This method is never expected to be interrupted.  It must either fail
        /// or return without being interrupted.
        /// </summary>
        public int CreateEntry(ref string entryName, byte type)
        {
            // The repository may trim or auto-rename the name, so the final name is passed back
            // through the ref parameter.
            internalBriefCmd = BriefcaseCommandType.CreateEntry;
            this.newEntryName = entryName;
            this.newEntryType = type;
            commandAvailEvent.Set();
            commandComplEvent.WaitOne();
            // After a failed create, newEntryName and newEntryId still hold the trimmed request
            // name and the previous id. The error is in errorCode and GetExceptions.
            entryName = this.newEntryName;
            return newEntryId;
        }
        /// <summary>
        /// Method called by the interface adapter when a shortcut is about to be created.
        /// This method is never expected to be interrupted.  It must either fail
        /// or return without being interrupted.
        /// </summary>
        public int CreateShortcut(int targetId)
        {
            internalBriefCmd = BriefcaseCommandType.CreateShortcut;
            this.shortcutTargetId = targetId;
            commandAvailEvent.Set();
            commandComplEvent.WaitOne();
            return newEntryId;
        }
        /// <summary>
        /// Method called by the interface adapter when the template information must be
        /// added in to the repository.  This method is never expected to be interrupted.
        /// It must either fail or return without being interrupted.
        /// </summary>
        public void AddTemplates()
        {
            // Resolves the match strategies of all instantiated templates and creates any
            // templates and fields that are missing. See BrAddTemplates.
            this.internalBriefCmd = BriefcaseCommandType.AddTemplates;
            commandAvailEvent.Set();
            commandComplEvent.WaitOne();

        }
        /// <summary>
        /// Method called by the interface adapter when an instantiation of a briefcase template
        /// must occur.  This method instantiates a briefcase template object that is to be used
        /// for template matching.
        /// </summary>
        public void InstantiateBriefcaseTemplate(BrTemplate template)
        {
            this.internalBriefCmd = BriefcaseCommandType.InstantiateBriefTemplate;
            this.bTemplate = template;
            commandAvailEvent.Set();
            commandComplEvent.WaitOne();
        }
        /// <summary>
        /// Method called by the interface adapter when prior templates must be loaded into the
        /// briefcase subsystem for template matching and other operations.
        /// </summary>
        public void LoadTemplateStructures()
        {
            // Must run before InstantiateBriefcaseTemplate, because each new briefcase template is
            // offered dbTemplateInfos as its match candidates.
            this.internalBriefCmd = BriefcaseCommandType.LoadTemplates;
            commandAvailEvent.Set();
            commandComplEvent.WaitOne();

        }
        /// <summary>
        /// Method called by the interface adapter when a delete operation must occur.
        /// This method is never expected to be interrupted.
        /// It must either fail or return without being interrupted.
        /// </summary>
        public void DeleteEntry(int entryId)
        {
            this.internalBriefCmd = BriefcaseCommandType.DeleteEntry;
            this.entryToDel = entryId;
            commandAvailEvent.Set();
            commandComplEvent.WaitOne();
        }
        /// <summary>
        /// Assigns the matching fields from the fieldsToAssign list to the designated entry
        /// </summary>
        public bool AssignFields(int entryId, BrTemplate template, IList<object> fields, bool ignoreDoc)
        {
            // fields is indexed by the same positions as the template's briefcase fields.
            this.internalBriefCmd = BriefcaseCommandType.AssignFields;
            this.entryToAssign = entryId;
            this.bTemplate = template;
            this.fieldsToAssign = fields;
            this.isIgnoreDoc = ignoreDoc;
            commandAvailEvent.Set();
            commandComplEvent.WaitOne();
            // Becomes true when the template resolved to IgnoreEntry. Otherwise the caller's
            // ignoreDoc comes back unchanged.
            return this.isIgnoreDoc;
        }
        /// <summary>
        /// Opens the designated document for TIFF changes
        /// </summary>
        public void OpenDocument(int entryId)
        {
            // Locks the document exclusively. The page, text, location and annotation commands do
            // nothing until a document is open, and CloseDocument releases it.
            this.internalBriefCmd = BriefcaseCommandType.OpenDocument;
            this.entryToOpen = entryId;
            commandAvailEvent.Set();
            commandComplEvent.WaitOne();
        }
        /// <summary>
        /// Releases the document opened with OpenDocument call, and allows downstream activities
        /// </summary>
        public void CloseDocument()
        {
            this.internalBriefCmd = BriefcaseCommandType.CloseDocument;
            commandAvailEvent.Set();
            commandComplEvent.WaitOne();
        }
        /// <summary>
        /// Return TRUE if the text of the designated page of the open document is empty
        /// </summary>
        public bool IsTextEmpty(int pageNum)
        {
            this.internalBriefCmd = BriefcaseCommandType.IsTextEmpty;
            this.pageNum = pageNum;
            commandAvailEvent.Set();
            commandComplEvent.WaitOne();
            // Also true when no document is open.
            return this.isTextEmpty;
        }
        /// <summary>
        /// Adds the specified rectangles for the specified page to the designated documentId
        /// </summary>
        public void AddLocations(IList<LfRectangle> rects, int pageNum)
        {
            this.internalBriefCmd = BriefcaseCommandType.AddLocations;
            this.pageNum = pageNum;
            this.rectsToAdd = rects;
            commandAvailEvent.Set();
            commandComplEvent.WaitOne();
        }
        /// <summary>
        /// Get the number of briefcase templates instantiated so far
        /// </summary>
        public int GetBriefcaseTemplateCount()
        {
            // Runs on the calling thread without the handshake, so it reads templates directly.
            return this.templates.Count;
        }
        /// <summary>
        /// Moves the designated entry to the target folder, with an optional new name
        /// </summary>
        public void MoveEntry(int toMove, int destFolderId, string newName)
        {
            this.internalBriefCmd = BriefcaseCommandType.MoveEntry;
            this.entryToMove = toMove;
            this.destFolder = destFolderId;
            this.newNameForMoveEntry = newName;
            commandAvailEvent.Set();
            commandComplEvent.WaitOne();
        }
        /// <summary>
        /// Opens an electronic (non-paginated) file with the specified extension
        /// and MIME type, expected to be of the specified size.
        /// </summary>
        public void OpenElectFile(int entryId, string extension, string mimeType, long size)
        {
            // size is used once by BrOpenEFile and then reset to -1.
            this.internalBriefCmd = BriefcaseCommandType.OpenEFile;
            this.entryToOpen = entryId;
            this.extension = extension;
            this.mimeType = mimeType;
            this.size = size;
            commandAvailEvent.Set();
            commandComplEvent.WaitOne();

        }
        /// <summary>
        /// Closes any open document stream (electronic file version, image, or text)
        /// </summary>
        public void CloseStream()
        {
            // Closes whichever of the binary and text streams is open and clears the text mode
            // flag.
            this.internalBriefCmd = BriefcaseCommandType.CloseStream;
            commandAvailEvent.Set();
            commandComplEvent.WaitOne();
        }

        /// <summary>
        /// Writes the specified binary array to any open document stream (electronic file, image, or text).
        /// If an image stream is open, only TIFF data is supported, and it the byte array is passed unchanged
        /// to the intended recipient.
        /// </summary>
        public void WriteStreamData(byte[] streamData)
        {
            // The data is written as-is to an image or electronic file stream. For a text stream
            // it is first read as ASCII.
            this.internalBriefCmd = BriefcaseCommandType.WriteToStream;
            this.streamData = streamData;
            commandAvailEvent.Set();
            commandComplEvent.WaitOne();
        }

        /// <summary>
        /// Adds a page at the designated page position in the current document.
        /// </summary>
        public void AddPage(int pageNum)
        {
            this.internalBriefCmd = BriefcaseCommandType.AddPage;
            this.pageNum = pageNum;
            commandAvailEvent.Set();
            commandComplEvent.WaitOne();
        }

        /// <summary>
        /// Sets the flags for the indicated page
        /// </summary>
        public void SetPageFlags(int pageNum, int flags)
        {
            this.internalBriefCmd = BriefcaseCommandType.SetPageFlags;
            this.pageNum = pageNum;
            this.pageFlags = flags;
            commandAvailEvent.Set();
            commandComplEvent.WaitOne();
        }

        /// <summary>
        /// Opens an image stream on the designated page with the specified buffer size
        /// </summary>
        public void OpenImageStream(int pageNum, int size)
        {
            this.internalBriefCmd = BriefcaseCommandType.OpenImage;
            this.pageNum = pageNum;
            this.size = size;
            commandAvailEvent.Set();
            commandComplEvent.WaitOne();
        }

        /// <summary>
        /// Opens a text stream on the designated page with the specified buffer size
        /// </summary>
        public void OpenTextStream(int pageNum, int size)
        {
            this.internalBriefCmd = BriefcaseCommandType.OpenText;
            this.pageNum = pageNum;
            this.size = size;
            commandAvailEvent.Set();
            commandComplEvent.WaitOne();
        }
        /// <summary>
        /// Prepare to receive annotation(s) on the indicated page
        /// </summary>
        public void OpenAnnotationStream(int pageNum)
        {
            this.internalBriefCmd = BriefcaseCommandType.OpenAnnotation;
            this.pageNum = pageNum;
            commandAvailEvent.Set();
            commandComplEvent.WaitOne();
        }
        /// <summary>
        /// Complete the most recent annotation add operation
        /// </summary>
        public void CloseAnnotationStream()
        {
            this.internalBriefCmd = BriefcaseCommandType.CloseAnnotation;
            commandAvailEvent.Set();
            commandComplEvent.WaitOne();
        }
        /// <summary>
        /// Add the designated annotation (and its data) to the designated document or page
        /// </summary>
        public void AddAnnotation(AnnotationHeader annoHeader, byte[] annoData)
        {
            this.internalBriefCmd = BriefcaseCommandType.AddAnnotation;
            this.annotationHeader = annoHeader;
            this.annoData = annoData;
            commandAvailEvent.Set();
            commandComplEvent.WaitOne();
        }

        /// <summary>
        /// Allow references later on during this briefcasing operation to the destination VolumeInfo
        /// </summary>
        public void SetVolume(VolumeInfo volumeInfo)
        {
            // Stored only. No command in this class reads volumeInfo.
            this.volumeInfo = volumeInfo;
        }

        /// <summary>
        /// Allow references later on during this briefcasing operation to the destination FolderInfo
        /// </summary>
        public void SetFolder(FolderInfo folderInfo)
        {
            // Must be called before any command. The session and the target folder for new entries
            // and shortcuts come from here.
            this.folderInfo = folderInfo;
            this.session = folderInfo.Session;
        }


        /// <summary>
        /// Method called when a fatal error occurs during briefcasing.
        /// It is called by briefcasing engine.
        /// </summary>
        /// <param name="error">Defined error from BriefcaseError class.</param>
        public void ReturnError(int error)
        {
            // 0 only records the error code. Any other value also cancels the session, and every
            // later wait throws.
            this.errorCode = error;
            if (error != 0)
            {
                this.isCancel = true;
            }
            this.internalBriefCmd = BriefcaseCommandType.None;
            this.nextCommandType = BriefcaseRequestType.Finished;
            // Releases GetNextCommand with Finished. Nothing waits for completion here.
            commandAvailEvent.Set();
        }
        #endregion

        #region public methods called by subsystem
        /// <summary>
        /// Return data got from briefcasing stream.  It is called by briefcasing subsystem.
        /// </summary>
        /// <param name="data">Byte array data.</param>
        /// <param name="size">Count of byte to be requested.</param>
        /// <param name="nexteRequest">Object for next function request.</param>
        /// <returns>Command result defined by BriefcaseCommandResult(>0 is normal).</returns>
        public int Write(byte[] data,
                          int size,
                          BriefcaseRequest nexteRequest)
        {
            // Check current command type to see if supplied data is expected.
            if (this.nextCommandType != BriefcaseRequestType.WriteData)
            {
                throw new BriefcaseException(Properties.Resources.EIC_BRIEFCASE_WRONG_REQUEST_TYPE);
            }
            // Only the reference is kept. The caller must not reuse the array until Read has
            // copied from it.
            this.bfdata = data;
            this.dataSupplied = size;
            // Wake Read first, then block in GetNextCommand until the engine posts its next
            // request.
            commandComplEvent.Set();
            return this.GetNextCommand(nexteRequest);
        }

        /// <summary>
        /// Return current position of the briefcasing stream.
        /// It is called by briefcasing subsystem.
        /// </summary>
        /// <param name="position">Offset from the beginning of the stream.</param>
        /// <param name="nextRequest">Object for next function request.</param>
        /// <returns>Command result defined by BriefcaseCommandResult(>0 is normal).</returns>
        public int SetPosition(long position,
                                BriefcaseRequest nextRequest)
        {
            // A position is accepted only while a TellPosition request is pending. Otherwise the
            // two sides are out of step.
            if (this.nextCommandType != BriefcaseRequestType.TellPosition)
            {
                throw new BriefcaseException(Properties.Resources.EIC_BRIEFCASE_WRONG_REQUEST_TYPE);
            }

            this.curPosition = position;
            commandComplEvent.Set();
            return this.GetNextCommand(nextRequest);
        }

        /// <summary>
        /// Set match templates to briefcase.
        /// </summary>
        /// <param name="nextRequest">Object for next function request.</param>
        /// <returns>Command result defined by BriefcaseCommandResult(>0 is normal).</returns>
        public int SetMatchTemplates(BriefcaseRequest nextRequest)
        {
            // Check current command type to see if it is a match templates request.
            if (this.nextCommandType != BriefcaseRequestType.MatchTemplates)
            {
                throw new BriefcaseException(Properties.Resources.EIC_BRIEFCASE_WRONG_REQUEST_TYPE);
            }

            // Releases MatchTemplates. The match results are already in the shared template
            // objects.
            commandComplEvent.Set();
            return this.GetNextCommand(nextRequest);
        }

        /// <summary>
        /// Seek according to the describe offset provided from original data source.
        /// It is called by briefcasing subsystem.
        /// </summary>
        /// <param name="nextRequest">Object for next function request.</param>
        /// <returns>Command result defined by BriefcaseCommandResult(>0 is normal).</returns>
        public int ReturnFromSeek(BriefcaseRequest nextRequest)
        {
            // Check current command type to see if it is a seek request.
            if (this.nextCommandType != BriefcaseRequestType.Seek)
            {
                throw new BriefcaseException(Properties.Resources.EIC_BRIEFCASE_WRONG_REQUEST_TYPE);
            }
            commandComplEvent.Set();
            return this.GetNextCommand(nextRequest);
        }

        /// <summary>
        /// Notify briefcasing stream that cancel action due to briefcasing problem.
        /// It is called by briefcasing engine and subsystem.
        /// </summary>
        /// <returns>Error message id if any problem according to function call from briefcasing subsystem,
        /// otherwise 0.</returns>
        public int Cancel()
        {
            // Already cancelled: the engine thread is no longer waiting, so no event is raised and
            // 0 is returned.
            if (this.isCancel == true)
            {
                return 0;
            }
            // Release an engine thread blocked on commandComplEvent.
            this.isCancel = true;
            commandComplEvent.Set();
            // according to protocol, return errorCode from cancel after briefcasing engine exits.
            if (this.nextCommandType == BriefcaseRequestType.Finished ||
                this.errorCode != 0)
            {
                return this.errorCode;
            }
            // A null request still blocks for the next command but gets nothing filled in and runs
            // no repository command.
            return this.GetNextCommand( null );
        }

        /// <summary>
        /// First command to start whole briefcasing process.
        /// </summary>
        /// <param name="firstReqeust">Object for next function request</param>
        /// <returns>error id if any exception back to briefcasing subsystem.</returns>
        public int Init(BriefcaseRequest firstReqeust)
        {
            // Blocks until the engine posts its first command, runs any repository commands, and
            // fills firstReqeust with the first stream request.
            return this.GetNextCommand(firstReqeust);
        }

        /// <summary>
        /// Get Exceptions encountered during launch of Briefcasing actions
        /// </summary>
        public List<ObnevioRepositoryException> GetExceptions()
        {
            // Returns a snapshot and clears the list, so each exception is reported only once.
            List<ObnevioRepositoryException> retList = new List<ObnevioRepositoryException>(this.briefcaseExceptions);
            this.briefcaseExceptions.Clear();
            return retList;
        }

        /// <summary>
        /// Get LastError encountered by the BriefcaseCommands background thread
        /// </summary>
        public int GetLastError()
        {
            // Read-and-clear. A second call returns 0 unless a new error has occurred.
            int retError = this.errorCode;
            this.errorCode = 0;
            return retError;
        }
        #endregion

        #region private methods

        /// <summary>
        /// Get next command from user request.
        /// </summary>
        /// <param name="request">Object holding next desired command.</param>
        /// <returns>Error id if any problem occurs during process the next request.</returns>
        internal int GetNextCommand(BriefcaseRequest request)
        {
            // Blocks until the engine thread posts a command or request. Everything after this
            // runs on the subsystem thread while the engine thread waits.
            commandAvailEvent.WaitOne();
            if (request != null)
            {
                // After a cancel, pending repository commands are skipped. Their engine-side
                // callers have already been released or will throw.
                if (!this.isCancel)
                {
                    // Each loop pass runs one repository command, releases the engine thread, and
                    // waits for the next post. The loop ends when the engine posts a stream
                    // request or finishes, which clear internalBriefCmd.
                    while (this.internalBriefCmd != BriefcaseCommandType.None)
                    {
                        switch (this.internalBriefCmd)
                        {
                            case BriefcaseCommandType.CreateEntry:
                            {
                                this.BrCreateEntry();
                                break;
                            }
                            case BriefcaseCommandType.CreateShortcut:
                            {
                                this.BrCreateShortcut();
                                break;
                            }
                            case BriefcaseCommandType.AddTemplates:
                            {
                                this.BrAddTemplates();
                                break;
                            }
                            case BriefcaseCommandType.InstantiateBriefTemplate:
                            {
                                this.BrInstantiateBrTemplate();
                                break;
                            }
                            case BriefcaseCommandType.LoadTemplates:
                            {
                                this.BrLoadTemplates();
                                break;
                            }
                            case BriefcaseCommandType.DeleteEntry:
                            {
                                this.BrDeleteEntry();
                                break;
                            }
                            case BriefcaseCommandType.AssignFields:
                            {
                                this.BrAssignFields();
                                break;
                            }
                            case BriefcaseCommandType.OpenDocument:
                            {
                                this.BrOpenDocument();
                                break;
                            }
                            case BriefcaseCommandType.CloseDocument:
                            {
                                this.BrCloseDocument();
                                break;
                            }
                            case BriefcaseCommandType.IsTextEmpty:
                            {
                                this.BrGetIsTextEmpty();
                                break;
                            }
                            case BriefcaseCommandType.AddLocations:
                            {
                                this.BrAddLocations();
                                break;
                            }
                            case BriefcaseCommandType.MoveEntry:
                            {
                                this.BrMoveEntry();
                                break;
                            }
                            case BriefcaseCommandType.OpenEFile:
                            {
                                this.BrOpenEFile();
                                break;
                            }
                            case BriefcaseCommandType.WriteToStream:
                            {
                                this.BrWriteToStream();
                                break;
                            }
                            case BriefcaseCommandType.AddPage:
                            {
                                this.BrAddPage();
                                break;
                            }
                            case BriefcaseCommandType.SetPageFlags:
                            {
                                this.BrSetPageFlags();
                                break;
                            }
                            case BriefcaseCommandType.OpenImage:
                            {
                                this.BrOpenImage();
                                break;
                            }
                            case BriefcaseCommandType.OpenText:
                            {
                                this.BrOpenText();
                                break;
                            }
                            case BriefcaseCommandType.OpenAnnotation:
                            {
                                this.BrOpenAnnots();
                                break;
                            }
                            case BriefcaseCommandType.CloseStream:
                            {
                                this.BrCloseStream();
                                break;
                            }
                            case BriefcaseCommandType.CloseAnnotation:
                            {
                                this.BrCloseAnnots();
                                break;
                            }
                            case BriefcaseCommandType.AddAnnotation:
                            {
                                this.BrAddAnnot();
                                break;
                            }
                        }
                        // Always raised, even when the command failed. Failures are reported only
                        // through errorCode and briefcaseExceptions, never to the waiting caller.
                        commandComplEvent.Set();
                        commandAvailEvent.WaitOne();
                    }
                }
                // With no request fields to fill, Finished sets only the type.
                request.RequestType = this.nextCommandType;
                switch (this.nextCommandType)
                {
                    case BriefcaseRequestType.Finished:
                    {
                        break;
                    }
                    case BriefcaseRequestType.WriteData:
                    {
                        request.DataRequested = this.dataRequired;
                        break;
                    }
                    case BriefcaseRequestType.Seek:
                    {
                        request.SeekOffset = this.seekOffset;
                        request.SeekOrigin = this.seekOrigin;
                        break;
                    }
                    case BriefcaseRequestType.MatchTemplates:
                    {
                        // Read-only views of the lists themselves. The subsystem can change the
                        // template and field objects but cannot add or remove entries.
                        request.MatchTemplates = this.templates.AsReadOnly();
                        request.MatchFields = this.fieldInfos.AsReadOnly();
                        break;
                    }
                }
            }
            // A nonzero result tells the subsystem to stop. Without a cancel, errors from
            // repository commands stay in errorCode and are not returned here.
            if (this.isCancel)
            {
                return this.errorCode;
            }
            return 0;
        }

        #region individual command functions
        /// <summary>
        /// Create a FolderInfo or DocumentInfo, based on the desired type
        /// </summary>
        private void BrCreateEntry()
        {
            try
            {
                EntryInfo newEntryInfo = null;
                // A null trim set removes trailing white space of every kind, not only spaces.
                this.newEntryName = this.newEntryName.TrimEnd(null); // strip trailing spaces
                if (this.newEntryType == 65) // folder entry type
                {
                    // create a folder
                    newEntryInfo = new FolderInfo(this.session);
                    // AutoRename lets a duplicate name succeed under a new name. The actual name
                    // is read back below.
                    newEntryInfo.Create(this.folderInfo, this.newEntryName, EntryNameOption.AutoRename);
                    // Releases the lock taken by Create, so later commands such as OpenDocument
                    // can lock the entry again.
                    newEntryInfo.Unlock();
                }
                else
                {
                    // create a document
                    newEntryInfo = new DocumentInfo(this.session);
                    newEntryInfo.Create(this.folderInfo, this.newEntryName, EntryNameOption.AutoRename);
                    newEntryInfo.Unlock();
                }
                this.newEntryId = newEntryInfo.Id;
                this.newEntryName = newEntryInfo.Name;
            }
            catch (ObnevioRepositoryException lex)
            {
                this.errorCode = lex.ErrorCode;
                this.briefcaseExceptions.Add(lex);
            }
        }
        /// <summary>
        /// Create a shortcut pointing to the target (which can be an ENTRY_SHORTCUT as well, since we normalize it on shortcuts)
        /// </summary>
        private void BrCreateShortcut()
        {
            try
            {
                // Shortcut targets are normalized, so a shortcut to a shortcut points at the final
                // entry. The new shortcut takes that entry's name.
                EntryInfo shortcutTarget = Entry.GetShortcutTarget(this.shortcutTargetId, this.session);
                string newShortcutName = shortcutTarget.Name;
                ShortcutInfo newShortcut = new ShortcutInfo(this.session);
                newShortcut.Create(this.folderInfo, newShortcutName, shortcutTarget, EntryNameOption.AutoRename);
                newShortcut.Dispose();
                // Id is read after Dispose. The entry has already been created.
                this.newEntryId = newShortcut.Id;
            }
            catch (ObnevioRepositoryException lex)
            {
                this.errorCode = lex.ErrorCode;
                this.briefcaseExceptions.Add(lex);
            }
        }
        /// <summary>
        /// Prepare all the internal template structures to be added to the repository
        /// </summary>
        private void BrAddTemplates()
        {
            try
            {
                // Each template goes through four steps: check its own strategy, resolve per-field
                // strategies, create the fields marked Create, then create the template when the
                // template itself is Create.
                for (int i = 0; i < this.templates.Count; i++)
                {
                    BriefcaseTemplateInfo iTemplate = this.templates[i];
                    // assign to local copy to avoid the dereferencing overhead
                    BriefcaseFieldMatchStrategy fwdCopy = iTemplate.MatchStrategy;
                    TemplateInfo matchingTemplate = null;

                    // convert from an UNDEFINED match strategy
                    switch (fwdCopy)
                    {
                        // A template may not defer to another level. Only fields may use
                        // FollowTemplate.
                        case BriefcaseFieldMatchStrategy.FollowTemplate:
                        {
                            throw new BriefcaseException(Properties.Resources.EIC_BRIEFCASE_BAD_TEMPLATE_MATCH);
                        }
                        case BriefcaseFieldMatchStrategy.Match:
                        {
                            // Match needs a chosen repository template. The fields that follow the
                            // template are mapped by position into it.
                            matchingTemplate = iTemplate.MatchTemplate;
                            if (matchingTemplate == null)
                            {
                                throw new BriefcaseException(Properties.Resources.EIC_BRIEFCASE_BAD_TEMPLATE_MATCH);
                            }
                            break;
                        }
                        case BriefcaseFieldMatchStrategy.IgnoreField:
                        {
                            // do nothing
                            break;
                        }
                        case BriefcaseFieldMatchStrategy.Create:
                        {
                            // do nothing here, handle it after MatchedTemplate is assigned
                            break;
                        }
                        case BriefcaseFieldMatchStrategy.IgnoreEntry:
                        {
                            // do nothing here, since we don't need any more info
                            break;
                        }
                        case BriefcaseFieldMatchStrategy.IgnoreAllFieldData:
                        {
                            // do nothing here, since we don't need any more info
                            break;
                        }
                        default:
                        {
                            throw new BriefcaseException(Properties.Resources.EIC_BRIEFCASE_BAD_TEMPLATE_MATCH);
                        }
                    }

                    // Captured once. The loops below index BriefcaseFields by position, and those
                    // positions line up with fieldsToAssign in BrAssignFields.
                    int cFields = iTemplate.BriefcaseFields.Count;

                    // if action is "ignore entry", we have no fields to not match, we're done
                    if (fwdCopy != BriefcaseFieldMatchStrategy.IgnoreEntry)
                    {
                        // convert till the last undefined
                        for (int count = 0;
                            count < cFields && (fwdCopy != BriefcaseFieldMatchStrategy.IgnoreEntry);
                            count++)
                        {
                            BriefcaseFieldInfo iField = iTemplate.BriefcaseFields[count];
                            // assign to local copy to avoid dereference overhead 
                            BriefcaseFieldMatchStrategy fldCopy = iField.MatchStrategy;

                            switch (fldCopy)
                            {
                                case BriefcaseFieldMatchStrategy.FollowTemplate:
                                {
                                    // resolve to template's value (template's known to not be FollowTemplate)
                                    fldCopy = fwdCopy; // resolve to template's value since we have an actual target now
                                    // The resolved strategy is written back, so later passes and
                                    // BrAssignFields never see FollowTemplate.
                                    iField.MatchStrategy = fldCopy;
                                    if (fldCopy == BriefcaseFieldMatchStrategy.Match)
                                    {
                                        if (matchingTemplate == null)
                                        {
                                            throw new BriefcaseException(Properties.Resources.EIC_BRIEFCASE_BAD_TEMPLATE_MATCH);
                                        }
                                        // Repository template fields are numbered from 1.
                                        // Briefcase field 0 matches template field 1, field 2
                                        // matches template field 3.
                                        FieldInfo fi = matchingTemplate[count + 1];
                                        iField.MatchField = fi;
                                    }
                                    break;
                                }
                                case BriefcaseFieldMatchStrategy.Match:
                                {
                                    // ensure we know what field to match to
                                    FieldInfo fieldToMatch = iField.MatchField;
                                    if (fieldToMatch == null)
                                    {
                                        throw new BriefcaseException(Properties.Resources.EIC_BRIEFCASE_BAD_TEMPLATE_MATCH);
                                    }
                                    break;
                                }
                                case BriefcaseFieldMatchStrategy.IgnoreEntry:
                                {
                                    // propagate to template
                                    fwdCopy = BriefcaseFieldMatchStrategy.IgnoreEntry;
                                    // Any field marked IgnoreEntry or IgnoreAllFieldData overrides
                                    // the whole template's strategy.
                                    iTemplate.MatchStrategy = fwdCopy;
                                    break;
                                }
                                case BriefcaseFieldMatchStrategy.IgnoreAllFieldData:
                                {
                                    // propagate to template
                                    fwdCopy = BriefcaseFieldMatchStrategy.IgnoreAllFieldData;
                                    iTemplate.MatchStrategy = fwdCopy;
                                    break;
                                }
                                case BriefcaseFieldMatchStrategy.IgnoreField:
                                {
                                    // do nothing
                                    break;
                                }
                                case BriefcaseFieldMatchStrategy.Create:
                                {
                                    // do nothing, it is handled after the target template is chosen (or created)
                                    break;
                                }
                                default:
                                {
                                    // we must be receiving an invalid action
                                    throw new BriefcaseException(Properties.Resources.EIC_BRIEFCASE_BAD_TEMPLATE_MATCH);
                                }

                            } // end switch on field action
                        } // end attempt to resolve undefined fields
                    } // end of resolve undefined's code

                    // now handle any fields that need to be created, before the entire template is
                    // created so we can point MatchedField to THIS field
                    for (int i2 = 0;
                        i2 < cFields && fwdCopy != BriefcaseFieldMatchStrategy.IgnoreEntry
                        && fwdCopy != BriefcaseFieldMatchStrategy.IgnoreAllFieldData;
                        i2++)
                    {
                        BriefcaseFieldInfo iField = iTemplate.BriefcaseFields[i2];
                        BriefcaseFieldMatchStrategy fieldStrategy = iField.MatchStrategy;
                        if (fieldStrategy == BriefcaseFieldMatchStrategy.Create)
                        {
                            // Creates and saves a repository field from the briefcase field at
                            // this position.
                            FieldInfo fi = this.BrCreateFieldInfo(iTemplate, i2);
                            iField.MatchStrategy = BriefcaseFieldMatchStrategy.Match;
                            iField.MatchField = fi;
                        }
                    } // end handle create fields

                    // now handle creating the template, and assigning the match objects to it
                    if (fwdCopy == BriefcaseFieldMatchStrategy.Create)
                    {
                        // A template marked Create gets a new repository template with every Match
                        // field, in briefcase order.
                        TemplateInfo newTemplate = this.BrCreateTemplateInfo(iTemplate.Name);
                        int actualTmplNo = 0;
                        for (int i2 = 0; i2 < cFields; i2++)
                        {
                            BriefcaseFieldInfo iField = iTemplate.BriefcaseFields[i2];
                            BriefcaseFieldMatchStrategy fieldStrategy = iField.MatchStrategy;
                            if (fieldStrategy == BriefcaseFieldMatchStrategy.Match)
                            {
                                FieldInfo fi = iField.MatchField;
                                if (fi == null)
                                {
                                    // if we couldn't figure out to which field we're matching, EXIT
                                    throw new BriefcaseException(Properties.Resources.EIC_BRIEFCASE_BAD_TEMPLATE_MATCH);
                                }
                                // Template positions count only the attached fields. If briefcase
                                // fields 0 and 2 match, they become template fields 1 and 2.
                                newTemplate.InsertField(++actualTmplNo, fi.Name);
                            }
                        } // end of attach fields to template
                        newTemplate.Save();
                        // point template to match to at the new template object
                        iTemplate.MatchTemplate = newTemplate;
                        matchingTemplate = newTemplate;
                        // tell the template that it should match to this new template
                        fwdCopy = BriefcaseFieldMatchStrategy.Match;
                        // After creation the template counts as Match, so BrAssignFields applies
                        // the new template to each document.
                        iTemplate.MatchStrategy = fwdCopy;

                    }

                } // end of process templates
            }
            catch (ObnevioRepositoryException lex)
            {
                this.errorCode = lex.ErrorCode;
                this.briefcaseExceptions.Add(lex);
            }
        }

        /// <summary>
        /// Creates and saves a repository template under the name with trailing white space
        /// removed. Repository errors go to the caller.
        /// </summary>
        private TemplateInfo BrCreateTemplateInfo(string templateName)
        {
            string newName = templateName.TrimEnd(null); // trim trailing spaces during creation
            TemplateInfo newTemplate = new TemplateInfo();
            newTemplate.Name = newName;
            newTemplate = Template.Create(newTemplate, true, this.session);
            return newTemplate;
        }

        /// <summary>
        /// Builds a repository field from the briefcase field at fieldIndex. Length is set only for
        /// String, List and Blob types.
        /// </summary>
        private FieldInfo BrCreateFieldInfo(BriefcaseTemplateInfo sourceSchema, int fieldIndex)
        {
            BriefcaseFieldInfo iField = sourceSchema.BriefcaseFields[fieldIndex];
            string fName = iField.Name;
            FieldType fType = iField.FieldType;
            int fLength = iField.Length;

            FieldInfo returnField = new FieldInfo();
            returnField.Name = fName.TrimEnd(null);  // strip trailing spaces during creation
            returnField.FieldType = fType;
            if (fType == FieldType.String ||
                fType == FieldType.List ||
                fType == FieldType.Blob)
            { 
                returnField.Length = fLength; 
            }

            returnField = Field.Create(returnField, true, this.session);
            // The item list is set after Create, then saved separately.
            returnField.SetItemList(iField.GetItemList());
            returnField.Save();

            return returnField;
        }

        /// <summary>
        /// Instantiate a BriefcaseTemplateInfo. and add it to our MRU cache
        /// </summary>
        private void BrInstantiateBrTemplate()
        {
            try
            {
                // Converts the engine's template into a BriefcaseTemplateInfo with one
                // BriefcaseFieldInfo per field, in the same order.
                List<BriefcaseFieldInfo> fieldList = new List<BriefcaseFieldInfo>();
                BriefcaseTemplateInfo newBriefcaseTemplateInfo = new BriefcaseTemplateInfo(this.bTemplate.Name, this.session);
                newBriefcaseTemplateInfo.Id = this.bTemplate.Id;
                // only write Match Fields for template fields
                for (int i = 0; i < this.bTemplate.Fields.Count; i++)
                {
                    BriefcaseFieldInfo newField = new BriefcaseFieldInfo(this.bTemplate.Fields[i].Name, this.session);
                    // map field type onto it
                    String tType = "";
                    // Legacy types map to type codes for Field.ParseType. String and any unknown
                    // type become "S".
                    switch (this.bTemplate.Fields[i].Type)
                    {
                        case LegacyFieldType.Long:
                        {
                            tType = "I";
                            break;
                        }
                        case LegacyFieldType.Short:
                        {
                            tType = "H";
                            break;
                        }
                        case LegacyFieldType.Date:
                        {
                            tType = "D";
                            break;
                        }
                        case LegacyFieldType.DateTime:
                        {
                            tType = "A";
                            break;
                        }
                        case LegacyFieldType.CharList:
                        {
                            tType = "L";
                            break;
                        }
                        case LegacyFieldType.String:
                        default:
                        {
                            tType = "S";
                            break;
                        }
                    }
                    newField.FieldType = Field.ParseType(tType);
                    int tLen = this.bTemplate.Fields[i].Length;
                    // compensate for bad DoProxy implementation: all values below are 1 char off
                    if (tType.Equals("S") || tType.Equals("L") )
                    {
                        if (tLen > 0)
                        {
                            tLen--;
                            newField.Length = tLen;
                        }
                    }
                    // List types always get an item list, which may be null. Other types get one
                    // only when the legacy field has items.
                    if (tType.Equals("L") ||
                        (this.bTemplate.Fields[i].ListItems != null && this.bTemplate.Fields[i].ListItems.Count != 0))
                    {
                        newField.SetItemList(this.bTemplate.Fields[i].ListItems);
                    }
                    if (this.bTemplate.Fields[i].DefaultValue != null)
                    {
                        newField.DefaultValue = this.bTemplate.Fields[i].DefaultValue;
                    }
                    fieldList.Add(newField);
                }
                // Now store the match fields
                newBriefcaseTemplateInfo.SetMatchFields(fieldList);
                // Load all the template names
                newBriefcaseTemplateInfo.SetMatchTemplates(this.dbTemplateInfos, true);

                string briefTmplName = newBriefcaseTemplateInfo.Name;
                // Names are unique. A second template with the same name is built but dropped, and
                // its fields are not added to fieldInfos.
                if (!this.briefcaseTemplateNames.ContainsKey(briefTmplName))
                {
                    this.templates.Add(newBriefcaseTemplateInfo);
                    this.briefcaseTemplateNames.Add(briefTmplName, null);
                    // also add field info to global field info list
                    for (int i = 0; i < newBriefcaseTemplateInfo.BriefcaseFields.Count; i++)
                    {
                        this.fieldInfos.Add(newBriefcaseTemplateInfo.BriefcaseFields[i]);
                    }
                }
            }
            catch (ObnevioRepositoryException lex)
            {
                this.errorCode = lex.ErrorCode;
                this.briefcaseExceptions.Add(lex);
            }
        }
        /// <summary>
        /// Load cummulative list of templates from the source database repository
        /// </summary>
        private void BrLoadTemplates()
        {
            try
            {
                // Appends to dbTemplateInfos. Loading twice gives duplicates.
                TemplateInfoReader tReader = Template.EnumAll(this.session);
                foreach (TemplateInfo tmpInfo in tReader)
                {
                    this.dbTemplateInfos.Add(tmpInfo);
                }
                tReader.Close();
            }
            catch (ObnevioRepositoryException lex)
            {
                this.errorCode = lex.ErrorCode;
                this.briefcaseExceptions.Add(lex);
            }
        }
        /// <summary>
        /// Delete the designated entry, as an FolderInfo.Delete operation
        /// </summary>
        private void BrDeleteEntry()
        {
            try
            {
                EntryInfo EntryToBeDeleted = Entry.GetEntryInfo(this.entryToDel, this.session);
                // lock pessimistically
                EntryToBeDeleted.Lock(LockType.Exclusive);
                EntryToBeDeleted.Delete();
                EntryToBeDeleted.Save();
            }
            catch (ObnevioRepositoryException lex)
            {
                this.errorCode = lex.ErrorCode;
                this.briefcaseExceptions.Add(lex);
            }
        }
        /// <summary>
        /// Match fields, and assign them to the entry
        /// </summary>
        private void BrAssignFields()
        {
            try
            {
                // get instructions on how to assign the fields
                // 1) determine template
                BriefcaseTemplateInfo matchTemplate = null;
                // The template is found by Id. Names are used only to drop duplicates when
                // templates are instantiated.
                for (int i = 0; i < this.templates.Count; i++)
                {
                    if (this.templates[i].Id == this.bTemplate.Id)
                    {
                        matchTemplate = this.templates[i];
                        break;
                    }
                }
                if (matchTemplate == null)
                {
                    throw new BriefcaseException(Properties.Resources.EIC_BRIEFCASE_BAD_TEMPLATE_MATCH);
                }
                BriefcaseFieldMatchStrategy brTmplStrategy = matchTemplate.MatchStrategy;
                // Sets the out flag only. The document is left unchanged.
                if (brTmplStrategy == BriefcaseFieldMatchStrategy.IgnoreEntry)
                {
                    this.isIgnoreDoc = true;
                    return;
                }

                // The entry is kept, but the template and field values are not written.
                if (brTmplStrategy == BriefcaseFieldMatchStrategy.IgnoreAllFieldData)
                {
                    return;
                }
                // 2) get entryinfo - if this fails, stream is FUBAR, so don't bother cancelling it

                // assume we have an appropriate legacy DOCDSC...
                DocumentInfo matchedDoc = Document.GetDocumentInfo(this.entryToAssign, this.session);
                // Existing values are kept. The briefcase values are added to this collection and
                // all are written back together.
                FieldValueCollection oldFieldValues = matchedDoc.GetFieldValues();

                // determine if we are supposed to match the template, and if so, do it, or error
                if (brTmplStrategy == BriefcaseFieldMatchStrategy.Match)
                {
                    TemplateInfo docTemplate = matchTemplate.MatchTemplate;

                    // A Match template with no repository template leaves the document's template
                    // as it was, but fields are still assigned.
                    if (docTemplate != null)
                    {
                        matchedDoc.SetTemplate(docTemplate.Name);
                        // The template is saved before the field values, so the template's fields
                        // exist on the document when the values are set.
                        matchedDoc.Save();
                    }
                }

                // 3) assign the fields, as appropriate
                int nBriefcaseFields = matchTemplate.BriefcaseFields.Count;
                for (int j = 0; j < nBriefcaseFields; j++)
                {
                    BriefcaseFieldInfo fieldDescr = matchTemplate.BriefcaseFields[j];
                    BriefcaseFieldMatchStrategy fieldStrategy = fieldDescr.MatchStrategy;
                    if (fieldStrategy == BriefcaseFieldMatchStrategy.Match)
                    {
                        if (fieldDescr.MatchField == null)
                        {
                            throw new BriefcaseException(Properties.Resources.EIC_BRIEFCASE_BAD_TEMPLATE_MATCH);
                        }
                        string fieldName = (fieldDescr.MatchField).Name;
                        // set the field (we must have a field->val mapping from our inserter)
                        oldFieldValues.Add(fieldName, this.fieldsToAssign[j]);
                    }
                } // end assign fields

                // resave template and fields
                matchedDoc.SetFieldValues(oldFieldValues);
            }
            catch (ObnevioRepositoryException lex)
            {
                this.errorCode = lex.ErrorCode;
                this.briefcaseExceptions.Add(lex);
            }
        }
        /// <summary>
        /// Open a document for update
        /// </summary>
        private void BrOpenDocument()
        {
            try
            {
                this.openDocInfo = Document.GetDocumentInfo(this.entryToOpen, this.session);
                // The lock lasts until CloseDocument disposes this object. Page commands rely on
                // this open document.
                this.openDocInfo.Lock(LockType.Exclusive);
            }
            catch (ObnevioRepositoryException lex)
            {
                this.errorCode = lex.ErrorCode;
                this.briefcaseExceptions.Add(lex);
            }
        }
        /// <summary>
        /// Close an open document for update
        /// </summary>
        private void BrCloseDocument()
        {
            // Without an open document this does nothing, so it can be called more than once.
            if (this.openDocInfo != null)
            {
                this.openDocInfo.Dispose();
                this.openDocInfo = null;
            }
        }
        /// <summary>
        /// Determine if no text is in the open document.
        /// </summary>
        private void BrGetIsTextEmpty()
        {
            try
            {
                if (this.openDocInfo != null)
                {
                    PageInfo pageInfo = this.openDocInfo.GetPageInfo(this.pageNum);
                    TextReader pageTextReader = pageInfo.ReadTextPagePart();
                    String foundText = pageTextReader.ReadToEnd();
                    // Only an empty string counts as empty. White space counts as text.
                    this.isTextEmpty = foundText.Length == 0; // if we have no text, return TRUE
                }
                else
                {
                    // With no open document, this returns true without checking any page.
                    this.isTextEmpty = true;
                }
            }
            catch (ObnevioRepositoryException lex)
            {
                this.errorCode = lex.ErrorCode;
                this.briefcaseExceptions.Add(lex);
            }
        }
        /// <summary>
        /// Sequentially add the desired locations to the designated page of the designated document
        /// </summary>
        private void BrAddLocations()
        {
            try {
                if (this.openDocInfo != null)
                {
                    PageInfo pageInfo = this.openDocInfo.GetPageInfo(this.pageNum);
                    // The buffer size is the last size stored. After an open command it has been
                    // reset to -1.
                    WordLocationsWriter wordLocationsWriter = pageInfo.WriteLocationsPagePart((int)this.size);
                    for (int rI = 0; rI < this.rectsToAdd.Count; rI++)
                    {
                        // Copies each rectangle before writing, so the caller's list is not handed
                        // to the writer.
                        LfRectangle newRect = new LfRectangle((this.rectsToAdd[rI]).X,
                                                              (this.rectsToAdd[rI]).Y,
                                                              (this.rectsToAdd[rI]).Width,
                                                              (this.rectsToAdd[rI]).Height);

                        wordLocationsWriter.Write(newRect);
                    }
                    wordLocationsWriter.Close();
                }
            }
            catch (ObnevioRepositoryException lex)
            {
                this.errorCode = lex.ErrorCode;
                this.briefcaseExceptions.Add(lex);
            }
        }

        /// <summary>
        /// Move the designated entry to the folder specified, and rename it if specified
        /// </summary>
        private void BrMoveEntry()
        {
            try
            {
                FolderInfo destFolder = Folder.GetFolderInfo(this.destFolder, this.session);
                EntryInfo entryInfo = Entry.GetEntryInfo(this.entryToMove, this.session);
                // A null or empty name keeps the current name. AutoRename may still change it at
                // the destination.
                if (!string.IsNullOrEmpty(this.newNameForMoveEntry))
                {
                    entryInfo.Name = this.newNameForMoveEntry;
                }
                entryInfo.MoveTo(destFolder, EntryNameOption.AutoRename);
            }
            catch (ObnevioRepositoryException lex)
            {
                this.errorCode = lex.ErrorCode;
                this.briefcaseExceptions.Add(lex);
            }
        }
        /// <summary>
        /// Open an electronic file stream in preparation for upload to the underlying repository
        /// </summary>
        private void BrOpenEFile()
        {
            try
            {
                DocumentInfo brDocInfo = Document.GetDocumentInfo(this.entryToOpen, this.session);
                // lock it pessimistically
                brDocInfo.Lock(LockType.Exclusive);
                brDocInfo.Extension = this.extension;
                brDocInfo.MimeType = this.mimeType;
                // commit the pending changes, since all the further edits
                // will be on a different object than this DocumentInfo
                brDocInfo.Save();

                // open stream to indicated document
                this.openStream = brDocInfo.WriteEdoc(this.mimeType, this.size);
                this.size = -1; // reset size for element stored on BrCommand in preparation for next iteration
            }
            catch (ObnevioRepositoryException lex)
            {
                this.errorCode = lex.ErrorCode;
                this.briefcaseExceptions.Add(lex);
            }
        }
        /// <summary>
        /// Upload the contents of the array provided to the designated Stream
        /// </summary>
        private void BrWriteToStream()
        {
            try
            {
                // Writes go to openStream unless a text stream was opened. isTextStream picks the
                // target.
                if (this.openStream != null || this.openTextStream != null)
                {
                    if (!this.isTextStream)
                    {
                        // Send the data (supplied from the paged briefcaser request) onto the server
                        openStream.Write(streamData, 0, streamData.Length);
                    }
                    else
                    {
                        // If this is Text (versus image) convert it from ASCII to Unicode
                        byte[] AsciiBytes = Encoding.Convert(Encoding.ASCII, Encoding.Unicode, streamData);
                        UnicodeEncoding uniEncoding = new UnicodeEncoding();
                        String textStr = uniEncoding.GetString(AsciiBytes);
                        openTextStream.Write(textStr);
                    }
                }
            }
            catch (ObnevioRepositoryException lex)
            {
                this.errorCode = lex.ErrorCode;
                this.briefcaseExceptions.Add(lex);
            }
        }
        /// <summary>
        /// Add a page at the designated page position
        /// </summary>
        private void BrAddPage()
        {
            try
            {
                if (this.openDocInfo != null)
                {
                    this.openDocInfo.InsertPage(this.pageNum);
                }
            }
            catch (ObnevioRepositoryException lex)
            {
                this.errorCode = lex.ErrorCode;
                this.briefcaseExceptions.Add(lex);
            }
        }

        private void BrSetPageFlags()
        {
            try
            {
                if (this.openDocInfo != null)
                {
                    int newRot = 0;
                    // PF_VERTIMAGE
                    int pageOrient = pageFlags & 3;
                    if (pageOrient == 3)
                    {
                        newRot = 90;
                    }
                    else if (pageOrient == 2)
                    {
                        newRot = 180;
                    }
                    else if (pageOrient == 1)
                    {
                        newRot = 270;
                    }
                    if (newRot != 0)
                    {
                        PageInfo brPageInfo = (this.openDocInfo).GetPageInfo(pageNum);
                        if (newRot == 90)
                        {
                            brPageInfo.ImageRotation = PageRotation.Clockwise;
                        }
                        else if (newRot == 180)
                        {
                            brPageInfo.ImageRotation = PageRotation.UpsideDown;
                        }
                        else if (newRot == 270)
                        {
                            brPageInfo.ImageRotation = PageRotation.Counterclockwise;
                        }
                        brPageInfo.Save();
                    }
                }
            }
            catch (ObnevioRepositoryException lex)
            {
                this.errorCode = lex.ErrorCode;
                this.briefcaseExceptions.Add(lex);
            }
        }

        private void BrOpenImage()
        {
            try
            {
                if (this.openDocInfo != null)
                {
                    PageInfo brPageInfo = this.openDocInfo.GetPageInfo(pageNum);
                    // The stored size is read once, then cleared for the next open.
                    this.openStream = brPageInfo.WritePagePart(PagePart.Image, (int)size);
                    this.size = -1; // reset size for element stored on BrCommand in preparation for next iteration
                }
            }
            catch (ObnevioRepositoryException lex)
            {
                this.errorCode = lex.ErrorCode;
                this.briefcaseExceptions.Add(lex);
            }
        }
        private void BrOpenText()
        {
            try {
                if (this.openDocInfo != null)
                {
                    PageInfo brPageInfo = this.openDocInfo.GetPageInfo(this.pageNum);
                    // The text stream opens without a size. size is only reset.
                    this.openTextStream = brPageInfo.WriteTextPagePart();
                    this.isTextStream = true;
                    this.size = -1; // reset size for element stored on BrCommand in preparation for next iteration
                }
            }
            catch (ObnevioRepositoryException lex)
            {
                this.errorCode = lex.ErrorCode;
                this.briefcaseExceptions.Add(lex);
            }
        }
        private void BrOpenAnnots()
        {
            try
            {
                // get the designated page
                if (this.openDocInfo != null)
                {
                    // Stores the page for the AddAnnotation calls that follow. Without an open
                    // document, annotationPage stays null and AddAnnotation does nothing.
                    this.annotationPage = this.openDocInfo.GetPageInfo(pageNum);
                }
            }
            catch (ObnevioRepositoryException lex)
            {
                this.errorCode = lex.ErrorCode;
                this.briefcaseExceptions.Add(lex);
            }
        }
        private void BrCloseStream()
        {
            if (this.openStream != null)
            {
                // Closing the stream saves the document changes made through it, so it must be
                // closed before the document is released.
                this.openStream.Close(); // note: the close method is responsible for savings dirty DocumentInfo objects
                this.openStream = null;
            }
            if (this.openTextStream != null)
            {
                this.openTextStream.Close();
                this.openTextStream = null;
            }

            // Reset even when nothing was open, so the next binary stream is not treated as text.
            this.isTextStream = false;
        }
        private void BrCloseAnnots()
        {
            try
            {
                if (this.annotationPage != null)
                {
                    // Saving the page commits all annotations added since OpenAnnotationStream.
                    this.annotationPage.Save();
                }
            }
            catch (ObnevioRepositoryException lex)
            {
                // for an active redaction, if anything goes wrong, we need to
                // pull it back out
                if ( this.addedBlackout )
                {
                    this.openDocInfo.Delete();
                    this.openDocInfo.Save();
                    this.openDocInfo = null;
                }
                this.errorCode = lex.ErrorCode;
                this.briefcaseExceptions.Add(lex);
            }
            // Reset on every path, so the next batch starts with no page and no redaction flag.
            this.addedBlackout = false;
            this.annotationPage = null;
        }
        private void BrAddAnnot()
        {
            try
            {
                // get the designated page
                if (this.annotationPage != null)
                {
                    // annoData is parsed field by field. Its layout depends on the header type,
                    // and reading past its end throws EndOfStreamException, which is not caught
                    // here.
                    switch (annotationHeader.Type)
                    {
                        case StampAnnotType.Stamp:
                        {
                            // unknown type - so do nothing
                            break;
                        }
                        case StampAnnotType.Highlight:
                        case StampAnnotType.BlackoutImage:
                        {
                            // for each annotation, write the relevant press, then serialize it over.
                            AnnotationBase newAnno = null;
                            if (annotationHeader.Type == StampAnnotType.Highlight)
                            {
                                newAnno = new HighlightAnnotation(this.openDocInfo.Id, this.annotationPage.PageId, this.openDocInfo.Session);
                            }
                            else
                            {
                                newAnno = new RedactionAnnotation(this.openDocInfo.Id, this.annotationPage.PageId, this.openDocInfo.Session);
                                this.addedBlackout = true;
                            }
                            // get ready to create it - first decode it
                            using (MemoryStream memStr = new MemoryStream(this.annoData))
                            using (BinaryReader binRead = new BinaryReader(memStr))
                            {
                                // Layout: a 4-byte color, a 2-byte value that is skipped, a 2-byte
                                // rectangle count, then four 2-byte edges for each rectangle.
                                LfColor.FromRgb(binRead.ReadInt32()); // color - ignored
                                binRead.ReadUInt16();
                                ushort rectangleCount = binRead.ReadUInt16();
                                bool foundValidPoints = false;
                                for (ushort i = 0; i < rectangleCount; i++)
                                {
                                    UInt16 Left = binRead.ReadUInt16();
                                    UInt16 Top = binRead.ReadUInt16();
                                    UInt16 Right = binRead.ReadUInt16();
                                    UInt16 Bottom = binRead.ReadUInt16();
                                    // Could have reversed coordinates
                                    if (Left > 32767)
                                    {
                                        Left = 0;
                                    }
                                    if (Top > 32767)
                                    {
                                        Top = 0;
                                    }
                                    // The extents are never negative, so a reversed
                                    // edge gives a zero-size extent instead of a negative one.
                                    LfRectangle rectToAdd = new LfRectangle(Left,
                                                                            Top,
                                                                            (Right > Left) ? Right - Left : 0,
                                                                            (Bottom > Top) ? Bottom - Top : 0);
                                    if (newAnno.AnnotationType == AnnotationType.Highlight)
                                    {
                                        ((HighlightAnnotation)newAnno).ImageRectangles.Add(rectToAdd);
                                    }
                                    else
                                    {
                                        ((RedactionAnnotation)newAnno).ImageRectangles.Add(rectToAdd);
                                    }
                                    foundValidPoints = true;
                                }
                                // With no rectangles, the annotation is dropped instead of saved.
                                // The redaction flag stays set.
                                if (!foundValidPoints)
                                {
                                    newAnno = null;
                                }
                                if (newAnno != null)
                                {
                                    newAnno.Save();
                                }
                            }
                            break;
                        }
                        case StampAnnotType.StickyNote:
                        {
                            // for each annotation, write the relevant press, then serialize it over.
                            // also write relevant pressing to the corresponding Index.
                            NoteAnnotation newNote = new NoteAnnotation(this.openDocInfo.Id, this.annotationPage.PageId, this.openDocInfo.Session);
                            // get ready to create it - first decode it
                            using (MemoryStream memStr = new MemoryStream(this.annoData))
                            using (BinaryReader binRead = new BinaryReader(memStr))
                            {
                                // These two integers are the note's bounds, which we ignore since we
                                // calculate it on demand, thus always keeping it accurate
                                binRead.ReadUInt16();
                                binRead.ReadUInt16();
                                // remaining bytes are encoded in UTF-8
                                List<Byte> utf8Vector = new List<Byte>(16);
                                Byte currChar;
                                // The note text is read up to a zero byte. Without a terminator,
                                // reading stops with an end-of-stream error.
                                while( (currChar = binRead.ReadByte())!= 0)
                                {
                                    utf8Vector.Add(currChar);
                                }
                                // copy back into a byte array
                                Byte[] utf8Chars = utf8Vector.ToArray();
                                // Unicode-ify, then write
                                String noteText = Encoding.UTF8.GetString(utf8Chars);
                                newNote.Text = noteText;
                            }
                            newNote.Save();
                            break;
                        }
                        case StampAnnotType.HighlightText:
                        case StampAnnotType.BlackoutText:
                        {
                            // for each annotation, write the relevant press, then serialize it over.
                            AnnotationBase newAnno = null;
                            if (annotationHeader.Type == StampAnnotType.HighlightText)
                            {
                                newAnno = new HighlightAnnotation(this.openDocInfo.Id, this.annotationPage.PageId, this.openDocInfo.Session);
                            }
                            else
                            {
                                newAnno = new RedactionAnnotation(this.openDocInfo.Id, this.annotationPage.PageId, this.openDocInfo.Session);
                                this.addedBlackout = true;
                            }
                            using (MemoryStream memStr = new MemoryStream(this.annoData))
                            using (BinaryReader binRead = new BinaryReader(memStr))
                            {
                                // read key structures
                                LfColor.FromRgb(binRead.ReadInt32()); // first color from MTOC_TEXTMARK - ignored
                                UInt16 leftTextIdx = binRead.ReadUInt16();  // left bounds of text range
                                UInt16 rightTextIdx = binRead.ReadUInt16(); // right bounds of text range
                                binRead.ReadUInt16();
                                binRead.ReadUInt16();

                                LfColor.FromRgb(binRead.ReadInt32()); // second, unknown ignored color from MTOC_TEXTMARK
                                LfColor strikeThruColor = LfColor.FromRgb(binRead.ReadInt32()); // third, interpreted color

                                if (newAnno.AnnotationType == AnnotationType.Highlight)
                                {
                                    ((HighlightAnnotation)newAnno).TextStart = leftTextIdx;
                                    ((HighlightAnnotation)newAnno).TextEnd = rightTextIdx;
                                    ((HighlightAnnotation)newAnno).Color = strikeThruColor;
                                }
                                else
                                {
                                    // for redactionAnnotation,
                                    ((RedactionAnnotation)newAnno).TextStart = leftTextIdx;
                                    ((RedactionAnnotation)newAnno).TextEnd = rightTextIdx;
                                    ((RedactionAnnotation)newAnno).IsWhiteout = (LfColor.WHITE == strikeThruColor);
                                }
                            }
                            newAnno.Save();
                            break;
                        }
                        case StampAnnotType.StampUnique:
                        case StampAnnotType.StampPublic:
                        {
                            // for each annotation, write the relevant press, then serialize it over.
                            StampAnnotation newAnno = new StampAnnotation(this.openDocInfo.Id, this.annotationPage.PageId, this.openDocInfo.Session);
                            using (MemoryStream memStr = new MemoryStream(this.annoData))
                            using (BinaryReader binRead = new BinaryReader(memStr))
                            {
                                // Note: Bounds is taken into account when setting point below
                                UInt16 stampLeft = binRead.ReadUInt16();
                                UInt16 stampTop = binRead.ReadUInt16();
                                int colorRef = binRead.ReadInt32();
                                byte stampRotation = binRead.ReadByte();
                                int bframeLeft = binRead.ReadInt32();
                                int bframeTop = binRead.ReadInt32();
                                int bframeRight = binRead.ReadInt32();
                                UInt16 rOrigin = binRead.ReadUInt16();
                                UInt16 cOrigin = binRead.ReadUInt16();
                                int fillArgb = binRead.ReadInt32();
                                int textArgb = binRead.ReadInt32();
                                int unknownNo1 = binRead.ReadInt32();
                                int unknownNo2 = binRead.ReadInt32();
                                int unknownNo3 = binRead.ReadInt32();
                                int unknownNo4 = binRead.ReadInt32();
                                int unknownNo5 = binRead.ReadInt32();
                                int[] magicValues = { binRead.ReadInt32(), binRead.ReadInt32() };
                                Int16 stampTextLen = binRead.ReadInt16();
                                // The length prefix is signed 16-bit. ReadBytes returns fewer
                                // bytes if the data runs out first.
                                byte[] stampText = binRead.ReadBytes(stampTextLen);
                                // Write values into StampAnnotation object
                                // 1. position it
                                newAnno.Position = new LfPoint(stampLeft, stampTop);
                                newAnno.Color = LfColor.FromRgb(colorRef);
                                newAnno.Rotation = stampRotation;
                                // The annotation is saved before the extra block is written to the
                                // page.
                                newAnno.Save();
                                // the remaining stamp data is written to a separate chunk
                                using (MemoryStream bigBlock = new MemoryStream(1024))
                                using (BinaryWriter binWrite = new BinaryWriter(bigBlock))
                                {
                                    // The block is written in the same field order and widths as
                                    // read above, without the position, color, rotation and length
                                    // prefix.
                                    binWrite.Write(bframeLeft);
                                    binWrite.Write(bframeTop);
                                    binWrite.Write(bframeRight);
                                    binWrite.Write(rOrigin);
                                    binWrite.Write(cOrigin);
                                    binWrite.Write(fillArgb);
                                    binWrite.Write(textArgb);
                                    binWrite.Write(unknownNo1);
                                    binWrite.Write(unknownNo2);
                                    binWrite.Write(unknownNo3);
                                    binWrite.Write(unknownNo4);
                                    binWrite.Write(unknownNo5);
                                    binWrite.Write(magicValues[0]);
                                    binWrite.Write(magicValues[1]);
                                    binWrite.Write(stampText);
                                    // Position after the writes equals the bytes written. It is
                                    // rewound to copy them into bigBlockData.
                                    Byte[] bigBlockData = new Byte[binWrite.BaseStream.Position];
                                    binWrite.BaseStream.Position = 0;
                                    binWrite.BaseStream.Read(bigBlockData, 0, bigBlockData.Length);
                                    Stream writeStream = this.annotationPage.WritePagePart(PagePart.Image, bigBlockData.Length);

                                    writeStream.Write(bigBlockData, 0, bigBlockData.Length);
                                    writeStream.Close();
                                }
                            }
                            break;
                        }
                    }
                }
            }
            catch (ObnevioRepositoryException lex)
            {
                this.errorCode = lex.ErrorCode;
                this.briefcaseExceptions.Add(lex);
            }
        }
        #endregion

        /// <summary>
        /// Release briefcasing resources
        /// </summary>
        public void Dispose()
        {
            // Closing the events while a thread waits on them makes that wait fail. Dispose
            // belongs after the session has finished.
            if (commandAvailEvent != null)
            {
                commandAvailEvent.Close();
            }
            if (commandComplEvent != null)
            {
                commandComplEvent.Close();
            }
        }

        #endregion
    }
}
