/*
 * Imports a briefcase file into a repository folder through a pull-style state machine: each step
 * returns a BriefcaseRequest telling the caller to seek, report a position, supply bytes, wait,
 * give a password or match templates, and the caller answers by calling the matching step method.
 * New-style briefcases are uploaded over HTTP, either as one request sized to the whole file or,
 * in Stream mode, chunk by chunk, and are then tracked through a server long operation. Legacy
 * ones, recognised by their first bytes, are parsed by BriefCommands on a pool thread.
 * ProcessMethod answers every request against a Stream for the synchronous and asynchronous
 * wrappers, and failures are collected for GetLastException.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Globalization;
using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Properties;
using System.Xml;
using System.Security.Cryptography;
using System.Threading;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Represents an import object.
    /// </summary>
    public sealed class BriefcaseImporter : IDisposable
    {
        /// <summary>
        /// Size of each data chunk requested while importing.
        /// </summary>
        private const int IMPORT_BUFFER_SIZE = 32768; /* 32KB */

        /// <summary>
        /// Legacy-only command processor. FinishedSeek creates it once a legacy briefcase is
        /// recognised. WriteData feeds it raw bytes, and it is consulted for errors, template
        /// matching and progress until Close or CancelImport closes it and sets it to null.
        /// </summary>
        private BriefCommands inputCommands;

        /// <summary>
        /// Separates briefcases uploaded to the server as bytes (NewStyle) from those parsed
        /// locally through BriefCommands (Legacy). NewStyle is the first member, so an unassigned
        /// field reads as NewStyle.
        /// </summary>
        private enum BriefcaseFormatType
        {
            NewStyle,
            Legacy,
        }
        /// <summary>
        /// Assigned by WriteData in the DetermineType state. CancelImport,
        /// FinishedMatchingTemplates, SetProgress and the Importing branch of WriteData each choose
        /// their legacy or upload path from it.
        /// </summary>
        private BriefcaseFormatType briefcaseFormat;

        /// <summary>
        /// Position in the request/response handshake. Each public step switches on it to decide
        /// what the caller's answer means and which request comes next. For example, a WriteData
        /// call carries the 28-byte type probe in DetermineType but a 32 KB upload chunk in
        /// Importing.
        /// </summary>
        private enum BriefcaseState
        {
            Init,
            DetermineType,
            RetrievingSize,
            DoneRetrievingSize,
            RetrievingHeader,
            CheckingPassword,
            DoneCheckingPassword,
            BeginImport,
            Importing
        }
        /// <summary>
        /// Import() sets this to DetermineType or RetrievingSize at the start of each run; the step
        /// methods advance it from there.
        /// </summary>
        private BriefcaseState bcState;

        /// <summary>
        /// Set the name of the briefcase.
        /// </summary>
        public string BriefcaseName
        {
            get { return briefcaseName; }
            set
            {
                // Null or empty names are rejected, so Import(string) fails here when the path has
                // no file-name part, for example one ending in a directory separator.
                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException(Resources.EIC_INVALID_NAME, "value");
                }
                briefcaseName = value;
            }

        }
        /// <summary>
        /// Used when the caller never names the briefcase; BeginImportData and ContinueImportData
        /// send it as the X-LF-BriefcaseName header.
        /// </summary>
        private string briefcaseName = "Untitled";

        /// <summary>
        /// Set the password of the briefcase to import.
        /// </summary>
        public string Password
        {
            // Write-only. FinishedPassword tries it after an empty password fails, and
            // BeginImportData forwards a non-empty value in the X-LF-Password header.
            set
            { password = value; }
        }
        /// <summary>
        /// Null until the setter is used; every reader treats null and empty alike.
        /// </summary>
        private string password;

        /// <summary>
        /// Gets the session object associated with the repository.
        /// </summary>
        public Session Session { get; private set; }

        /// <summary>
        /// Gets or sets the destination the briefcase is imported into.
        /// </summary>
        public FolderInfo DestinationFolder { get; set; }

        /// <summary>
        /// Gets or sets whether to merge, rename, or fail when importing a folder that already exists.
        /// </summary>
        public FolderConflictStrategy OnFolderConflict { get; set; }

        /// <summary>
        /// Gets or sets whether to overwrite, skip, rename, or fail when importing a document that already exists.
        /// </summary>
        public DocumentConflictStrategy OnDocumentConflict { get; set; }

        /// <summary>
        /// Gets or sets the destination volume the briefcase is imported into.
        /// </summary>
        public VolumeInfo DestinationVolume { get; set; }

        /// <summary>
        /// Gets the current import request.
        /// </summary>
        public BriefcaseRequest CurrentRequest { get; private set; }

        /// <summary>
        /// Last percentage placed in BriefcaseRequest.Progress. SetProgress computes it and
        /// Import() resets it to 0.
        /// </summary>
        private int progress;
        /// <summary>
        /// Total briefcase length, learned from the End-seek and TellPosition handshake. It is not
        /// retrieved in Stream mode, where it keeps its earlier value (0 on a fresh instance).
        /// </summary>
        private long briefcaseSize;
        /// <summary>
        /// Estimated byte offset in the caller's stream. SetProgress advances it from each outgoing
        /// request by the requested amount, not the amount actually read, and WriteData adds the 28
        /// probe bytes when a new-style upload begins.
        /// </summary>
        private long dataPos;
        /// <summary>
        /// Filled by GetFromServer after the upload and handed read-only to the caller in a
        /// MatchTemplates request. The caller sets strategies and targets on these same objects,
        /// and FinishedMatchingTemplates then serialises them.
        /// </summary>
        private List<BriefcaseTemplateInfo> briefcaseTemplates = new List<BriefcaseTemplateInfo>();
        private List<BriefcaseFieldInfo> briefcaseFields = new List<BriefcaseFieldInfo>();

        /// <summary>
        /// Server-side operation built from the X-LF-OperationID response header once the upload is
        /// accepted. Its Uuid tags the later query, chunk and execute requests, and its Refresh and
        /// PercentComplete drive the Wait loop.
        /// </summary>
        private LongOperation longOperation;
        /// <summary>
        /// Gets the long operation object.
        /// </summary>
        public LongOperation LongOperation
        {
            get { return longOperation; }
        }

        /// <summary>
        /// Checks whether the template matching has been completed.
        /// </summary>
        public bool IsTemplateMatchingDone { get; private set; }

        /// <summary>
        /// Checks whether the current import is canceled.
        /// </summary>
        public bool Canceled
        {
            // Set by CancelImport and cleared by Import(); every step method throws while it is
            // set.
            get { return isCanceled; }
        }

        /// <summary>
        /// Gets or sets whether the briefcase is imported as a stream.
        /// </summary>
        public bool Stream { get; set; }

        /// <summary>
        /// Sets an instance of the BriefcaseImporter class.
        /// </summary>
        /// <param name="session">The Session the import request is made in.</param>
        public BriefcaseImporter(Session session)
        {
            // Only the session is required here. Import() and BeginImport reject a
            // DestinationFolder that is still null, so it must be assigned before starting.
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            this.Session = session;
            // Defaults are to merge into existing folders and give clashing documents unique
            // names; both become letter codes in the XLFBEXECUTE body.
            this.OnFolderConflict = FolderConflictStrategy.Merge;
            this.OnDocumentConflict = DocumentConflictStrategy.MakeUnique;
        }

        /// <summary>
        /// Sets an instance of the BriefcaseImporter class.
        /// </summary>
        /// <param name="destFolder">The folder the briefcase is imported into.</param>
        /// <param name="destVolume">The volume where the briefcase is imported into.</param>
        /// <param name="session">The Session the import request is made in.</param>
        public BriefcaseImporter(FolderInfo destFolder, VolumeInfo destVolume, Session session)
        {
            // This constructor also requires a volume. A later null assignment to
            // DestinationVolume is tolerated; the volume header and element are then left out.
            if (destFolder == null)
            {
                throw new ArgumentNullException("destFolder");
            }
            if (destVolume == null)
            {
                throw new ArgumentNullException("destVolume");
            }
            if (session == null)
            {
                throw new ArgumentNullException("session");
            }

            this.DestinationFolder = destFolder;
            this.DestinationVolume = destVolume;
            this.Session = session;
            this.OnFolderConflict = FolderConflictStrategy.Merge;
            this.OnDocumentConflict = DocumentConflictStrategy.MakeUnique;
        }

        /// <summary>
        /// Holds the keys loaded from an encrypted briefcase header. Import() clears it so keys
        /// from an earlier run are not reused.
        /// </summary>
        private CryptoKeyManager keyMgr = new CryptoKeyManager();

        #region ASYNCHRONOUS IMPORT API
        /// <summary>
        /// Starts the import process. Once started, call Import() to get the first request.
        /// </summary>
        /// <param name="briefcaseStream">Provides access to the briefcase to import.</param>
        /// <param name="callback">The method to call when the import is complete.</param>
        /// <param name="state">A user-provided object that distinguishes this particular asynchronous request from other requests.</param>
        /// <returns>An IAsyncResult object that represents this asynchronous operation.</returns>
        public IAsyncResult BeginImport(Stream briefcaseStream, AsyncCallback callback, object state)
        {
            // Checked before the worker starts, so these errors reach the caller directly instead
            // of being captured into importException.
            if (briefcaseStream == null)
            {
                throw new ArgumentNullException("briefcaseStream");
            }
            if (DestinationFolder == null)
            {
                throw new InvalidOperationException(Resources.EIC_BRIEFCASE_NO_INIT);
            }

            // Kept in a field because EndImport must call EndInvoke on the same delegate; a second
            // BeginImport before EndImport replaces it.
            dimporter = new ImporterDelegate(ProcessMethod);
            return dimporter.BeginInvoke(briefcaseStream, callback, state);
        }

        /// <summary>
        /// Ends the import process.
        /// </summary>
        /// <param name="asyncResult">An IAsyncResult that stores state information and any user defined data for this asynchronous operation.</param>
        public void EndImport(IAsyncResult asyncResult)
        {
            // Blocks until ProcessMethod returns. ProcessMethod catches everything itself, so
            // failures arrive through importException, which is rethrown here wrapped with
            // BriefcaseImportError.
            dimporter.EndInvoke(asyncResult);
            dimporter = null;

            if (importException != null)
            {
                throw new ObnevioRepositoryException(ErrorCodes.BriefcaseImportError, importException);
            }
        }

        /// <summary>
        /// Imports a briefcase specified by its Stream object.
        /// </summary>
        /// <param name="briefcaseStream">Provides access to the briefcase to import.</param>
        public void Import(Stream briefcaseStream)
        {
            if (briefcaseStream == null)
            {
                throw new ArgumentNullException("briefcaseStream");
            }

            // Runs on the calling thread. Exceptions raised in the loop are stored by
            // ProcessMethod rather than rethrown, so check GetLastException afterwards.
            ProcessMethod(briefcaseStream);
        }
        #endregion

        /// <summary>
        /// Imports a briefcase specified by its path.
        /// </summary>
        /// <param name="briefcasePath">The path of the briefcase to import.</param>
        public void Import(string briefcasePath)
        {
            // The file name becomes the X-LF-BriefcaseName header. It is assigned before the file
            // is opened, so an unusable name fails before any I/O.
            this.BriefcaseName = Path.GetFileName(briefcasePath);
            // Opened read-only with FileShare.Read so other readers can keep the file open. The
            // using block closes it once the handshake loop returns.
            using (FileStream briefcaseStream = File.Open(briefcasePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                this.Import(briefcaseStream);
            }
        }

        #region SYNCHONOUS IMPORT API

        /// <summary>
        /// Starts the import process. Once started, call Import() to get the first request.
        /// </summary>
        public BriefcaseRequest Import()
        {
            // Entry point of the state machine. The caller must answer the returned request and
            // every following one until a Finished request ends the run.
            if (DestinationFolder == null)
            {
                throw new InvalidOperationException(Resources.EIC_BRIEFCASE_NO_INIT);
            }

            // cancel the in-memory version of longOperation before it's reset below
            if (this.longOperation != null && !longOperation.IsCanceled)
            {
                // check isCanceled in longOperation, not in the importer.
                longOperation.Cancel();
                // Cleared so GetPercentComplete and CancelImport do not act on the previous run's
                // server operation.
                longOperation = null;
            }

            // reset previous variables
            isCanceled = false;
            // Progress restarts at 0 for the new run.
            progress = 0;

            BriefcaseRequest request;
            // Stream mode does not seek, so it skips the size probe and asks straight for the
            // header bytes. Otherwise the size is learned first: Seek End, FinishedSeek,
            // TellPosition, Seek Begin, FinishedSeek, and then 28 bytes.
            if (Stream)
            {
                this.bcState = BriefcaseState.DetermineType;
                request = new BriefcaseRequest(BriefcaseRequestType.WriteData);
                request.RequestType = BriefcaseRequestType.WriteData;
                // These 28 bytes feed both the legacy signature check and
                // EncryptedBriefcaseHeader.FromBytes in WriteData. When they start a new-style
                // upload, 28 is what WriteData adds to dataPos.
                request.DataRequested = 28;
            }
            else
            {
                this.bcState = BriefcaseState.RetrievingSize;
                request = new BriefcaseRequest(BriefcaseRequestType.Seek);
                request.SeekOrigin = SeekOrigin.End;    // request size
                request.SeekOffset = 0;
                request.Progress = this.progress;
            }
            request.Progress = this.progress;
            // Template matching restarts, so SetProgress maps legacy progress into its 0–10 band
            // again.
            this.IsTemplateMatchingDone = false;
            this.keyMgr.Clear();

            CurrentRequest = request;

            return request;
        }

        /// <summary>
        /// Cancels the current import operation. Call Close() to release all resources.
        /// </summary>
        public void CancelImport()
        {
            // A second call returns without touching resources that are already closed.
            if (isCanceled)
            {
                return;     // already canceled
            }

            // Set first so any step method called after this point throws instead of using the
            // closed stream or commands.
            isCanceled = true;

            // cancel BriefCommands
            if (briefcaseFormat == BriefcaseFormatType.Legacy)
            {
                // A legacy import only needs its BriefCommands stopped and closed; it has no
                // upload request of its own.
                if (inputCommands != null)
                {
                    inputCommands.Cancel();
                    inputCommands.Close();
                    inputCommands = null;
                }
            }
            else if (isRequestOpen)
            {
                // isRequestOpen is true from the moment BeginImportData or ContinueImportData
                // opens a body until its response is read, so only an in-flight upload is torn
                // down here.
                if (this.importStream != null)
                {
                    this.importStream.Close();
                }
                if (this.request != null)
                {
                    this.request.Close();
                }
                // Before the upload's response there is no server operation yet to cancel.
                if (longOperation != null)
                {
                    // In Stream mode the operation exists after the first chunk's response, so a
                    // cancel partway through also cancels the server-side import.
                    longOperation.Cancel();
                }
                this.isRequestOpen = false;
            }
        }

        /// <summary>
        /// Gets the completion percentage of sending the briefcase.
        /// </summary>
        /// <returns>A value from 0 to 100.</returns>
        public int GetPercentComplete()
        {
            // Only valid once the upload has produced an open long operation; before that, or
            // after Close, it throws.
            if (longOperation == null || !longOperation.IsOpen)
            {
                throw new BriefcaseException(Resources.EIC_BRIEFCASING_NOT_RUNNING);
            }

            // Refresh pulls the current server state. A non-zero error code is copied into
            // errorCode, where GetLastException finds it later.
            this.longOperation.Refresh();
            if (this.longOperation.ErrorCode != 0)
            {
                errorCode = this.longOperation.ErrorCode;
            }

            return this.longOperation.PercentComplete;
        }
        #endregion

        #region STATE PROCESSORS

        /// <summary>
        /// Notifies the importer that the requested data is available.
        /// </summary>
        /// <param name="data">The data retrieved.</param>
        /// <param name="dataLen">The total data retrieved.</param>
        /// <returns>The next request.</returns>
        public BriefcaseRequest WriteData(byte[] data, int dataLen)
        {
            // Every step method starts with this guard, so after CancelImport the caller gets an
            // exception instead of another request.
            if (isCanceled)
            {
                throw new BriefcaseException(Resources.EIC_BRIEFCASING_NOT_RUNNING);
            }
            // The default answer is another WriteData; the state branches below change its type or
            // size as needed.
            BriefcaseRequest request = new BriefcaseRequest(BriefcaseRequestType.WriteData);
            string s;

            switch (bcState)
            {
                case BriefcaseState.DetermineType:          // determines briefcase type
                    // Fewer than five bytes cannot hold the signature, so a truncated or empty
                    // stream fails here.
                    if (dataLen < 5)
                    {
                        throw new MalformedDataException();
                    }
                    // The first five bytes are compared case-insensitively; this is the only test
                    // that selects the legacy format.
                    s = Encoding.UTF8.GetString(data, 0, 5);
                    if (string.Equals(s, "LFWIN", StringComparison.OrdinalIgnoreCase))
                    {
                        // legacy version 6 briefcase
                        if (Stream)
                        {
                            // Legacy briefcases are read through seeks driven by BriefCommands,
                            // which Stream mode does not serve, so they are refused.
                            throw new BriefcaseException(Resources.EIC_STREAM_LF6_BCASE);
                        }
                        briefcaseFormat = BriefcaseFormatType.Legacy;
                        // reset stream position
                        request.RequestType = BriefcaseRequestType.Seek;
                        // Rewinds to byte 0 but leaves the state at DetermineType, so the next
                        // FinishedSeek recognises the legacy hand-off and starts BriefCommands.
                        request.SeekOffset = 0;
                        request.SeekOrigin = SeekOrigin.Begin;
                        request.Progress = this.progress;
                        break;
                    }

                    // Any non-legacy briefcase is parsed as an encrypted header; only the
                    // magic-number test below separates encrypted files from plain new-style ones.
                    EncryptedBriefcaseHeader header = EncryptedBriefcaseHeader.FromBytes(data, dataLen);
                    // A matching magic number selects the password path; any other value is
                    // treated as a plain new-style briefcase.
                    if (header.MagicNumber == 1111903326)
                    {
                        // encrypted required
                        if (Stream)
                        {
                            // An encrypted briefcase needs a rewind after its header is read,
                            // which Stream mode does not allow.
                            throw new BriefcaseException(Resources.EIC_STREAM_ENCRYPT_BCASE);
                        }
                        bcState = BriefcaseState.RetrievingHeader;
                        request.RequestType = BriefcaseRequestType.WriteData;
                        // The header's XmlLength sets how many bytes to read next; in
                        // RetrievingHeader those bytes are passed to keyMgr.Load.
                        request.DataRequested = header.XmlLength;
                        request.Progress = this.progress;
                        break;
                    }

                    // import right away
                    bcState = BriefcaseState.BeginImport;
                    // A plain new-style briefcase uploads at once. The 28 bytes already read
                    // become the first body bytes, so no rewind is needed.
                    briefcaseFormat = BriefcaseFormatType.NewStyle;
                    // Counts the bytes already consumed, so progress starts from offset 28 before
                    // the next chunk request is added.
                    dataPos += 28;
                    // Opens the upload and turns the request into a 32 KB WriteData; the break
                    // then runs SetProgress on that request.
                    BeginImportData(data, dataLen, request);
                    break;
                case BriefcaseState.RetrievingHeader:       // retrieves password
                    // The header bytes supply the keys. FinishedPassword then either rewinds for
                    // the upload or asks for a password.
                    this.keyMgr.Load(data, dataLen);
                    // Replaces the WriteData request built above with FinishedPassword's Seek or
                    // Password request.
                    request = FinishedPassword();
                    break;
                // Reached when the first chunk after the post-password rewind arrives. That chunk
                // starts at byte 0, so the upload includes the encrypted header.
                case BriefcaseState.DoneCheckingPassword:
                    bcState = BriefcaseState.BeginImport;
                    BeginImportData(data, dataLen, request);
                    break;
                case BriefcaseState.Importing:              // importing data
                    // Legacy bytes go to BriefCommands, which fills in the next request itself.
                    if (briefcaseFormat == BriefcaseFormatType.Legacy)
                    {
                        // legacy BriefCommands flow
                        if (inputCommands == null)
                        {
                            throw new BriefcaseException(Resources.EIC_BRIEFCASING_NOT_RUNNING);
                        }
                        inputCommands.Write(data, dataLen, request);
                        // bytesWritten counts the bytes passed on, whichever path takes them.
                        this.bytesWritten += dataLen;
                        break;
                    }

                    // A non-empty read is another chunk. An empty one, which ProcessMethod sends
                    // at end of stream, marks the end of the briefcase.
                    if (dataLen > 0)
                    {
                        if (Stream)
                        {
                            // In Stream mode each chunk is a separate HTTP request tagged with the
                            // operation ID.
                            ContinueImportData(data, dataLen);
                        }
                        else
                        {
                            // Otherwise the chunk goes into the single request body opened by
                            // BeginImportData, whose Content-Length was declared as the whole
                            // briefcase size.
                            this.importStream.Write(data, 0, dataLen);
                            this.bytesWritten += dataLen;
                        }
                        request.RequestType = BriefcaseRequestType.WriteData;
                        // Asks for another 32 KB however many bytes were just read; only a
                        // zero-length answer ends the upload.
                        request.DataRequested = IMPORT_BUFFER_SIZE;
                        break;
                    }

                    // import has been completed
                    if (Stream)
                    {
                        // send final 0 request
                        ContinueImportData(new byte[0], 0);
                    }
                    else if (this.isRequestOpen)
                    {
                        // Sending the body completes the single-request upload. The response must
                        // be 200 and must carry X-LF-OperationID, from which the server-side long
                        // operation is built.
                        string operationId = null;
                        this.importStream.Flush();
                        using (HttpResponse resp = Session.SendRequest(this.request))
                        {
                            if ((int)resp.StatusCode != 200)
                            {
                                throw ProtocolUtil.DecodeError(resp);
                            }
                            if (!resp.Headers.ContainsKey("X-LF-OperationID"))
                            {
                                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                            }
                            operationId = resp.Headers["X-LF-OperationID"];
                            this.longOperation = new Obnevio.RepositoryAccess.LongOperation(new Guid(operationId), this.Session);
                        }
                        // Marked closed so CancelImport no longer tries to abort this finished
                        // upload.
                        this.isRequestOpen = false;
                        this.request.Close();
                    }

                    // get list of templates from server
                    GetFromServer();
                    // GetFromServer stores its query in the request field; it is closed here after
                    // the template list has been parsed.
                    this.request.Close();

                    // are there templates or field mappings?
                    if (briefcaseFields.Count > 0 || briefcaseTemplates.Count > 0)
                    {
                        // The caller receives the server's template and field lists to set
                        // strategies on, and must then call FinishedMatchingTemplates.
                        request.RequestType = BriefcaseRequestType.MatchTemplates;
                        request.MatchTemplates = briefcaseTemplates.AsReadOnly();
                        request.MatchFields = briefcaseFields.AsReadOnly();
                        break;
                    }

                    // we're done
                    return FinishedMatchingTemplates();
            }

            // Every branch that breaks out of the switch recomputes Progress and records the
            // request here. The path that returns FinishedMatchingTemplates directly skips this.
            SetProgress(request);
            CurrentRequest = request;
            return request;
        }

        /// <summary>
        /// Notifies the importer that template mappings are set.
        /// </summary>
        /// <returns>The next request.</returns>
        public BriefcaseRequest FinishedMatchingTemplates()
        {
            if (isCanceled)
            {
                throw new BriefcaseException(Resources.EIC_BRIEFCASING_NOT_RUNNING);
            }

            // Set before either path so SetProgress moves legacy progress into its 10–100 band.
            this.IsTemplateMatchingDone = true;
            BriefcaseRequest request = new BriefcaseRequest(BriefcaseRequestType.MatchTemplates);
            if (briefcaseFormat == BriefcaseFormatType.Legacy)
            {
                // Legacy matching is applied locally by BriefCommands, which fills in the next
                // request.
                if (inputCommands == null)
                {
                    throw new BriefcaseException(Resources.EIC_BRIEFCASING_NOT_RUNNING);
                }
                inputCommands.SetMatchTemplates(request);
                SetProgress(request);
            }
            else
            {
                // package up the mappings and send it off to the server
                using (HttpRequest mapReq = Session.CreateRequest(new HttpUrl(@"/+LF/briefcase")))
                {
                    // create empty request
                    mapReq.Method = "XLFBEXECUTE";
                    // The execute request sends the destination, the conflict policies and all
                    // mappings as one XML document in the LF namespace. It is tagged with the
                    // operation ID from the upload response.
                    mapReq.ContentType = "application/xml; charset=\"utf-8\"";
                    ((IDictionary<string, object>)mapReq.Headers).Add("X-LF-OperationID", this.longOperation.Uuid);

                    // The writer targets the request stream directly and must be closed before
                    // SendRequest so all of the XML is written.
                    XmlWriter w = XmlWriter.Create(mapReq.GetRequestStream());
                    w.WriteStartElement("LF", "briefcaseexecute", XmlUtil.LfNamespace);
                    w.WriteAttributeString("xmlns", "D", null, "DAV:");
                    // The destination is addressed by entry ID in the invariant culture; for
                    // example, folder 42 becomes /+LF/entry/42.
                    string dest = "/+LF/entry/" + DestinationFolder.Id.ToString(CultureInfo.InvariantCulture);
                    w.WriteElementString("importpath", XmlUtil.LfNamespace, dest);
                    // A null volume simply leaves out the importvolume element.
                    if (DestinationVolume != null)
                    {
                        w.WriteElementString("importvolume", XmlUtil.LfNamespace, DestinationVolume.Name);
                    }
                    // Each folder policy maps to a one-letter code; a value outside these cases
                    // writes no onfoldconflict element.
                    switch (OnFolderConflict)
                    {
                        case FolderConflictStrategy.Merge:
                            w.WriteElementString("onfoldconflict", XmlUtil.LfNamespace, "M");
                            break;
                        case FolderConflictStrategy.MakeUnique:
                            w.WriteElementString("onfoldconflict", XmlUtil.LfNamespace, "U");
                            break;
                        case FolderConflictStrategy.Fail:
                            w.WriteElementString("onfoldconflict", XmlUtil.LfNamespace, "F");
                            break;
                    }
                    // Document policies map the same way; a value outside these cases writes no
                    // ondocconflict element.
                    switch (OnDocumentConflict)
                    {
                        case DocumentConflictStrategy.Fail:
                            w.WriteElementString("ondocconflict", XmlUtil.LfNamespace, "F");
                            break;
                        case DocumentConflictStrategy.Overwrite:
                            w.WriteElementString("ondocconflict", XmlUtil.LfNamespace, "O");
                            break;
                        case DocumentConflictStrategy.Skip:
                            w.WriteElementString("ondocconflict", XmlUtil.LfNamespace, "S");
                            break;
                        case DocumentConflictStrategy.MakeUnique:
                            w.WriteElementString("ondocconflict", XmlUtil.LfNamespace, "U");
                            break;
                    }
                    // propmap holds one mapping per briefcase field, keyed by the field's
                    // briefcase ID. propsetmap below does the same for templates.
                    w.WriteStartElement("propmap", XmlUtil.LfNamespace);
                    for (int i = 0; i < briefcaseFields.Count; i++)
                    {
                        w.WriteStartElement("mapping", XmlUtil.LfNamespace);
                        // write briefcase field ID
                        int briefcaseId = briefcaseFields[i].BriefcaseId;
                        w.WriteAttributeString("briefcaseid", briefcaseId.ToString(CultureInfo.InvariantCulture));
                        BriefcaseFieldMatchStrategy fieldStrategy = briefcaseFields[i].MatchStrategy;
                        // Each strategy becomes an action attribute. Match also writes the chosen
                        // repository field's ID as realid, and Create writes the field's own name
                        // as realname.
                        switch (fieldStrategy)
                        {
                            case BriefcaseFieldMatchStrategy.FollowTemplate:
                                w.WriteAttributeString("action", "followpropset");
                                break;
                            case BriefcaseFieldMatchStrategy.Match:
                                // A Match strategy with no chosen field throws before the request
                                // is sent.
                                if (briefcaseFields[i].MatchField != null)
                                {
                                    w.WriteAttributeString("action", "match");
                                    int id = briefcaseFields[i].MatchField.Id;
                                    w.WriteAttributeString("realid", id.ToString(CultureInfo.InvariantCulture));
                                }
                                else
                                {
                                    throw new BriefcaseException(Resources.EIC_BRIEFCASE_BAD_TEMPLATE_MATCH);
                                }
                                break;
                            case BriefcaseFieldMatchStrategy.Create:
                                w.WriteAttributeString("action", "createprop");
                                w.WriteAttributeString("realname", briefcaseFields[i].Name);
                                break;
                            case BriefcaseFieldMatchStrategy.IgnoreField:
                                w.WriteAttributeString("action", "ignoreprop");
                                break;
                            case BriefcaseFieldMatchStrategy.IgnoreEntry:
                                w.WriteAttributeString("action", "ignoredoc");
                                break;
                            case BriefcaseFieldMatchStrategy.IgnoreAllFieldData:
                                w.WriteAttributeString("action", "ignoreallfielddata");
                                break;
                            // An unknown strategy throws rather than writing a mapping without an
                            // action.
                            default:
                                throw new BriefcaseException(Resources.EIC_BRIEFCASE_BAD_TEMPLATE_MATCH);
                        }
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                    w.WriteStartElement("propsetmap", XmlUtil.LfNamespace);
                    // Template mappings mirror the field mappings, taking realid from
                    // MatchTemplate for Match.
                    for (int i = 0; i < briefcaseTemplates.Count; i++)
                    {
                        w.WriteStartElement("mapping", XmlUtil.LfNamespace);
                        // write briefcase template ID
                        int briefcaseId = briefcaseTemplates[i].BriefcaseId;
                        w.WriteAttributeString("briefcaseid", briefcaseId.ToString(CultureInfo.InvariantCulture));
                        BriefcaseFieldMatchStrategy fieldStrategy = briefcaseTemplates[i].MatchStrategy;
                        switch (fieldStrategy)
                        {
                            case BriefcaseFieldMatchStrategy.FollowTemplate:
                                w.WriteAttributeString("action", "followpropset");
                                break;
                            case BriefcaseFieldMatchStrategy.Match:
                                if (briefcaseTemplates[i].MatchTemplate != null)
                                {
                                    w.WriteAttributeString("action", "match");
                                    w.WriteAttributeString("realid", briefcaseTemplates[i].MatchTemplate.Id.ToString(CultureInfo.InvariantCulture));
                                }
                                else
                                {
                                    throw new BriefcaseException(Resources.EIC_BRIEFCASE_BAD_TEMPLATE_MATCH);
                                }
                                break;
                            case BriefcaseFieldMatchStrategy.Create:
                                // Create for a template writes the same createprop action as for a
                                // field, with the template's name as realname.
                                w.WriteAttributeString("action", "createprop");
                                w.WriteAttributeString("realname", briefcaseTemplates[i].Name);
                                break;
                            case BriefcaseFieldMatchStrategy.IgnoreField:
                                w.WriteAttributeString("action", "ignoreprop");
                                break;
                            case BriefcaseFieldMatchStrategy.IgnoreEntry:
                                w.WriteAttributeString("action", "ignoredoc");
                                break;
                            case BriefcaseFieldMatchStrategy.IgnoreAllFieldData:
                                w.WriteAttributeString("action", "ignoreallfielddata");
                                break;
                            default:
                                throw new BriefcaseException(Resources.EIC_BRIEFCASE_BAD_TEMPLATE_MATCH);
                        }
                        w.WriteEndElement();
                    }
                    // Closes propsetmap and then the root element.
                    w.WriteEndElement();
                    w.WriteEndElement();
                    // Closing the writer flushes the XML into the request body before it is sent.
                    w.Close();

                    // Any status other than 200 is turned into an exception by
                    // ProtocolUtil.DecodeError.
                    using (HttpResponse resp = Session.SendRequest(mapReq))
                    {
                        if ((int)resp.StatusCode != 200)
                        {
                            throw ProtocolUtil.DecodeError(resp);
                        }
                    }
                }

                // One immediate poll decides whether the caller must wait or is already finished.
                this.longOperation.Refresh();
                if (this.longOperation.ErrorCode != 0)
                {
                    this.errorCode = this.longOperation.ErrorCode;
                }

                int percentComplete = this.longOperation.PercentComplete;
                // A value from 0 to 99 yields a Wait request; the caller pauses and calls
                // FinishedWait to poll again.
                if (percentComplete >= 0 && percentComplete < 100)
                {
                    request.RequestType = BriefcaseRequestType.Wait;
                    request.Progress = percentComplete;
                    SetProgress(request);
                }
                else if (percentComplete == 100)
                {
                    // At 100 the server reports the import complete.
                    request.RequestType = BriefcaseRequestType.Finished;
                    request.Progress = 100;
                }
                else
                {
                    // not possible
                    throw new BriefcaseException(Resources.EIC_BRIEFCASE_BAD_TEMPLATE_MATCH);
                }
            }
            CurrentRequest = request;
            return request;
        }

        /// <summary>
        /// Notifies the importer that a seek request has completed.
        /// </summary>
        /// <returns>The next request.</returns>
        public BriefcaseRequest FinishedSeek()
        {
            if (isCanceled)
            {
                throw new BriefcaseException(Resources.EIC_BRIEFCASING_NOT_RUNNING);
            }

            // A non-zero result from BriefCommands.ReturnFromSeek is raised as a repository error
            // code.
            int rtn = 0;
            BriefcaseRequest request = new BriefcaseRequest(BriefcaseRequestType.Finished);
            switch (bcState)
            {
                // After the seek to End, the caller must report the position, which equals the
                // briefcase size.
                case BriefcaseState.RetrievingSize:
                    request.RequestType = BriefcaseRequestType.TellPosition;
                    request.Progress = this.progress;
                    break;
                // After the rewind that follows TellPosition, the 28 probe bytes are read from
                // byte 0.
                case BriefcaseState.DoneRetrievingSize:
                    bcState = BriefcaseState.DetermineType;
                    request.RequestType = BriefcaseRequestType.WriteData;
                    request.DataRequested = 28;     // determines briefcase type
                    request.Progress = this.progress;
                    break;
                // After the rewind that follows a successful password check, the upload reads from
                // byte 0 in 32 KB chunks. The state stays DoneCheckingPassword until the first
                // chunk arrives in WriteData.
                case BriefcaseState.DoneCheckingPassword:
                    request.RequestType = BriefcaseRequestType.WriteData;
                    request.DataRequested = IMPORT_BUFFER_SIZE;
                    request.Progress = this.progress;
                    break;
                // Only the legacy branch of WriteData leaves the state at DetermineType with a
                // Seek request, so this case is the legacy hand-off.
                case BriefcaseState.DetermineType: // load briefcase structure
                    bcState = BriefcaseState.Importing;
                    // BriefCommands receives the destination and sits between the caller's stream
                    // and the parser on the pool thread.
                    inputCommands = new BriefCommands();
                    inputCommands.SetVolume(DestinationVolume);
                    inputCommands.SetFolder(DestinationFolder);
                    // process operations in threadpool
                    OperationHandlerDelegate workerThread = new OperationHandlerDelegate(ProcessOperation);
                    BriefcaseOperations operations = new BriefcaseOperations();
                    // Runs ProcessOperation on a thread-pool thread while this thread keeps
                    // serving requests through BriefCommands.
                    workerThread.BeginInvoke(operations, inputCommands, null, null);
                    // BriefCommands fills in the first request the parser needs.
                    inputCommands.GetNextCommand(request);
                    SetProgress(request);
                    break;
                default:         // bcState == BriefcaseState.Importing
                    // In the Importing state, seek completions go to BriefCommands, which chooses
                    // the next request.
                    if (inputCommands == null)
                    {
                        throw new BriefcaseException(Resources.EIC_BRIEFCASE_NO_INIT);
                    }
                    if ((rtn = inputCommands.ReturnFromSeek(request)) != 0)
                    {
                        throw new ObnevioRepositoryException(rtn);
                    }
                    SetProgress(request);
                    break;
            }

            CurrentRequest = request;
            return request;
        }


        /// <summary>
        /// Notifies the importer that the file position has been set.
        /// </summary>
        /// <param name="position">The Stream position.</param>
        /// <returns>The next request.</returns>
        public BriefcaseRequest TellPosition(long position)
        {
            if (isCanceled)
            {
                throw new BriefcaseException(Resources.EIC_BRIEFCASING_NOT_RUNNING);
            }

            BriefcaseRequest request = new BriefcaseRequest(BriefcaseRequestType.TellPosition);
            switch (bcState)
            {
                case BriefcaseState.RetrievingSize:         // retrieves briefcase size
                    // The End-seek position equals the stream length, for example 1,048,576 for a
                    // 1 MB file. It is the denominator in SetProgress and the Content-Length of a
                    // non-stream upload.
                    briefcaseSize = position;
                    bcState = BriefcaseState.DoneRetrievingSize;
                    // Rewinds so the type probe reads from byte 0.
                    request.RequestType = BriefcaseRequestType.Seek;
                    request.SeekOffset = 0;
                    request.SeekOrigin = SeekOrigin.Begin;
                    break;
                default:        // bcState == BriefcaseState.Importing
                    if (inputCommands == null)
                    {
                        throw new BriefcaseException(Resources.EIC_BRIEFCASE_NO_INIT);
                    }
                    // Legacy position reports go to BriefCommands.
                    inputCommands.SetPosition(position, request);
                    SetProgress(request);
                    break;
            }

            CurrentRequest = request;
            return request;
        }

        /// <summary>
        /// Notifies the importer that the requested amount of time has passed.
        /// </summary>
        /// <returns>The next request.</returns>
        public BriefcaseRequest FinishedWait()
        {
            if (isCanceled)
            {
                throw new BriefcaseException(Resources.EIC_BRIEFCASING_NOT_RUNNING);
            }
            BriefcaseRequest request = new BriefcaseRequest(BriefcaseRequestType.Wait);

            // Each poll refreshes the server operation and copies any non-zero error code into
            // errorCode.
            longOperation.Refresh();
            if (this.longOperation.ErrorCode != 0)
            {
                this.errorCode = this.longOperation.ErrorCode;
            }

            int percentComplete = this.longOperation.PercentComplete;
            // Uses the same rule as FinishedMatchingTemplates: 0–99 keeps waiting, 100 finishes,
            // and anything else throws.
            if (percentComplete >= 0 && percentComplete < 100)
            {
                request.Progress = percentComplete;
                request.RequestType = BriefcaseRequestType.Wait;
                SetProgress(request);
            }
            else if (percentComplete == 100)
            {
                request.RequestType = BriefcaseRequestType.Finished;
                request.Progress = 100;
            }
            else
            {
                // not possible
                throw new BriefcaseException(Resources.EIC_GENERAL);
            }

            CurrentRequest = request;
            return request;
        }

        /// <summary>
        /// Notifies the importer that the password check has been completed.
        /// </summary>
        /// <returns>The next request.</returns>
        public BriefcaseRequest FinishedPassword()
        {
            if (isCanceled)
            {
                throw new BriefcaseException(Resources.EIC_BRIEFCASING_NOT_RUNNING);
            }

            BriefcaseRequest request = new BriefcaseRequest(BriefcaseRequestType.Password);
            // The encrypted header must supply a key under this exact name; otherwise the import
            // fails with repository error 6396.
            if (!this.keyMgr.ContainsKey("Obnevio Encrypted Briefcase"))
            {
                throw new ObnevioRepositoryException(6396);
            }
            CryptoKey key = this.keyMgr["Obnevio Encrypted Briefcase"];
            // An empty password is tried first, so a briefcase encrypted without one passes even
            // when no password was set. The caller's password is tried only when it is non-empty.
            if (key.Decrypt(String.Empty) || (!string.IsNullOrEmpty(this.password) && key.Decrypt(this.password)))
            {
                // write first seek request
                this.bcState = BriefcaseState.DoneCheckingPassword;
                // Rewinds so the upload starts from byte 0, header included.
                request.RequestType = BriefcaseRequestType.Seek;
                request.SeekOffset = 0;
                request.SeekOrigin = SeekOrigin.Begin;
                request.Progress = this.progress;    // no progress changes
            }
            else
            {
                // re-request password
                this.bcState = BriefcaseState.CheckingPassword;
                // The caller can set Password and call FinishedPassword again; ProcessMethod
                // instead treats this answer as a wrong password.
                request.RequestType = BriefcaseRequestType.Password;
                request.Progress = this.progress;    // no progress changes
            }
            // Unlike the other steps, this one does not update CurrentRequest.
            return request;
        }
        #endregion

        #region SYNCHRONOUS CLEAN-UP API
        /// <summary>
        /// Closes the input stream from the user. Does not cancel the operation.
        /// </summary>
        public void Close()
        {
            // Releases the upload stream, the HTTP request, the server operation handle and the
            // legacy processor. It does not cancel the import, unlike CancelImport.
            if (this.importStream != null)
            {
                this.importStream.Close();
            }
            if (this.request != null)
            {
                this.request.Close();
            }
            // Only an open operation is closed; the reference is dropped so GetPercentComplete
            // throws afterwards.
            if (longOperation != null && longOperation.IsOpen)
            {
                longOperation.Close();
                longOperation = null;
            }
            if (this.inputCommands != null)
            {
                // Closed, disposed and cleared so CancelImport and the step methods no longer
                // reach it.
                inputCommands.Close();
                inputCommands.Dispose();
                this.inputCommands = null;
            }
        }
        #endregion

        #region ERROR STUFF

        /// <summary>
        /// Returns the last error occurred during the current importing process. If no error occurred, null is returned.
        /// </summary>
        /// <returns>The last error occurred during the current importing process.</returns>
        public Exception GetLastException()
        {
            // Priority order: a stored server error code, then a BriefCommands error code, then
            // the captured exception. The code-based results carry importException as their inner
            // exception.
            if (this.errorCode != 0)
            {
                return new ObnevioRepositoryException(this.errorCode, this.importException);
            }
            if (this.inputCommands != null)
            {
                // The BriefCommands code is kept in errorCode, so later calls still return it
                // after Close clears inputCommands.
                this.errorCode = this.inputCommands.GetLastError();
                if (this.errorCode != 0)
                {
                    return new ObnevioRepositoryException(this.errorCode, this.importException);
                }
            }
            if (this.importException != null)
            {
                return this.importException;
            }
            return null;
        }

        /// <summary>
        /// Returns all errors occurred during the current importing process. If no errors occurred, an empty collections is returned.
        /// </summary>
        /// <returns>All the errors occurred during the current importing process.</returns>
        public ICollection<ObnevioRepositoryException> GetAllExceptions()
        {
            // Only legacy imports collect a list of errors. Otherwise, and after Close, the result
            // is an empty list.
            if (this.inputCommands == null)
            {
                return new List<ObnevioRepositoryException>();
            }
            return this.inputCommands.GetExceptions();
        }
        #endregion

        #region HELPER FUNCTIONS

        /// <summary>
        /// Explicit implementation, reachable through a cast to IDisposable or a using block; it
        /// does the same as Close.
        /// </summary>
        void IDisposable.Dispose()
        {
            Close();
        }
        private delegate void OperationHandlerDelegate(BriefcaseOperations operations, BriefCommands commands);
        /// <summary>
        /// Pool-thread body for legacy imports; the same BriefCommands instance is passed for all
        /// three parameters.
        /// </summary>
        private void ProcessOperation(BriefcaseOperations operations, BriefCommands commands)
        {
            operations.ImportBriefcase(commands, commands, commands);
        }

        private delegate void ImporterDelegate(Stream briefcaseStream);
        private ImporterDelegate dimporter;
        private int errorCode;
        private Exception importException;
        /// <summary>
        /// Answers every request against briefcaseStream until none is left; both Import(Stream)
        /// and the BeginImport worker use it.
        /// </summary>
        private void ProcessMethod(Stream briefcaseStream)
        {
            try
            {
                // Import() throws when DestinationFolder is null; here that exception lands in
                // importException.
                BriefcaseRequest request = Import();
                while (request != null)
                {
                    switch (request.RequestType)
                    {
                        case BriefcaseRequestType.WriteData:
                            // A fresh buffer is made for each request. Read may return fewer bytes
                            // than asked, and a return of 0 at end of stream is what tells
                            // WriteData the briefcase is complete.
                            byte[] data = new byte[request.DataRequested];
                            int dataRead = briefcaseStream.Read(data, 0, data.Length);
                            request = WriteData(data, dataRead);
                            break;
                        case BriefcaseRequestType.Seek:
                            // Seek requests arise on the size-probe, legacy and encrypted paths,
                            // so the stream must support seeking for them.
                            briefcaseStream.Seek(request.SeekOffset, request.SeekOrigin);
                            request = FinishedSeek();
                            break;
                        case BriefcaseRequestType.Wait:
                            // Polls the server once per second until FinishedWait reports 100.
                            Thread.Sleep(1000);     // waiting for 1 second
                            request = FinishedWait();
                            break;
                        case BriefcaseRequestType.MatchTemplates:
                            // Automatic matching: anything the server offered a match for is
                            // mapped to it, and everything else is created.
                            IList<BriefcaseTemplateInfo> templates = request.MatchTemplates;
                            for (int i = 0; i < templates.Count; ++i)
                            {
                                BriefcaseTemplateInfo info = templates[i];
                                // For example, a template with MatchTemplate set becomes Match
                                // with that template's ID, and one without becomes Create under
                                // its own name.
                                info.MatchStrategy = (info.MatchTemplate != null) ? BriefcaseFieldMatchStrategy.Match : BriefcaseFieldMatchStrategy.Create;
                            }
                            IList<BriefcaseFieldInfo> fields = request.MatchFields;
                            for (int i = 0; i < fields.Count; ++i)
                            {
                                BriefcaseFieldInfo info = fields[i];
                                info.MatchStrategy = (info.MatchField != null) ? BriefcaseFieldMatchStrategy.Match : BriefcaseFieldMatchStrategy.Create;
                            }
                            request = FinishedMatchingTemplates();
                            break;
                        case BriefcaseRequestType.TellPosition:
                            // The stream's current offset is reported; right after the initial
                            // End-seek, this is its length.
                            request = TellPosition(briefcaseStream.Position);
                            break;
                        case BriefcaseRequestType.Password:
                            request = FinishedPassword();
                            // No new password is obtained in this loop, so a password rejected by
                            // FinishedPassword ends the import with LFCR_E_INVALID_PASSWORD.
                            if (request.RequestType == BriefcaseRequestType.Password && this.bcState == BriefcaseState.CheckingPassword)
                            {
                                // bad password
                                throw new ObnevioRepositoryException(ObnevioResource.LFCR_E_INVALID_PASSWORD);
                            }
                            break;
                        default:
                            // Finished, and any other type without a case here, ends the loop.
                            request = null;
                            break;
                    }
                }
            }
            catch (Exception x)
            {
                // Captured rather than rethrown. EndImport wraps it, while Import(Stream) leaves
                // it for GetLastException.
                importException = x;
            }
        }
        #endregion

        /// <summary>
        /// True from opening a request body until its response has been read; CancelImport uses it
        /// to decide whether there is an upload to abort.
        /// </summary>
        private bool isRequestOpen;
        private bool isCanceled;
        /// <summary>
        /// Shared by the upload, the streaming chunk requests and the template query; whichever was
        /// created last is the one Close and CancelImport close.
        /// </summary>
        private HttpRequest request;
        /// <summary>
        /// Body stream of the open upload request; in non-stream mode WriteData writes each chunk
        /// into it.
        /// </summary>
        private Stream importStream;
        /// <summary>
        /// Running total of bytes passed on from the caller.
        /// </summary>
        private long bytesWritten;

        private void SetProgress(BriefcaseRequest nextRequst)
        {
            // First updates dataPos from the request being issued, then derives progress from it.
            // Request types with no position effect keep the current progress unchanged.
            switch (nextRequst.RequestType)
            {
                case BriefcaseRequestType.WriteData:
                    // Advances by the requested amount before the caller reads, so dataPos can run
                    // ahead of the bytes actually received.
                    dataPos += nextRequst.DataRequested;
                    break;
                case BriefcaseRequestType.Seek:
                    switch (nextRequst.SeekOrigin)
                    {
                        case SeekOrigin.Begin:
                            dataPos = nextRequst.SeekOffset;
                            break;
                        case SeekOrigin.Current:
                            dataPos += nextRequst.SeekOffset;
                            break;
                        case SeekOrigin.End:
                            // End seeks are measured from briefcaseSize.
                            dataPos = briefcaseSize + nextRequst.SeekOffset;
                            break;
                    }
                    break;
                case BriefcaseRequestType.Wait:
                    double progBase = nextRequst.Progress;
                    // This expression evaluates to 100 whatever Progress holds; the position-based
                    // computation below then runs for Wait requests too.
                    progress = (int)(progBase * 0) + 100;
                    break;
                default:
                    // Any other type just carries the current progress without recomputing it.
                    nextRequst.Progress = progress;
                    return;
            }

            float posFloat = dataPos;
            float sizeFloat = briefcaseSize;
            float percent;
            // Capped at 100% when the position reaches or passes the size, or when the size is 0,
            // which avoids a division by zero.
            if (posFloat < sizeFloat && sizeFloat > 0)
            {
                percent = posFloat / sizeFloat;
            }
            else
            {
                percent = 1.0f;
            }
            // Legacy imports spend 0–10% before template matching and 10–100% after. For example,
            // dataPos 16,384 of 65,536 gives 0.25, so 2 before matching and 32 after, against 25
            // for a new-style import.
            if (briefcaseFormat == BriefcaseFormatType.Legacy)
            {
                if (IsTemplateMatchingDone)
                {
                    progress = (int)(percent * 0.9f * 100) + 10;
                }
                else
                {
                    progress = (int)(percent * 0.1f * 100);
                }
            }
            else
            {
                progress = (int)(percent * 1.0f * 100);
            }
            nextRequst.Progress = progress;
        }

        /// <summary>
        /// Retrieves the template list from the server.
        /// </summary>
        private void GetFromServer()
        {
            // get template list from server
            request = Session.CreateRequest(new HttpUrl(@"/+LF/briefcase"));
            // The query carries the operation ID from the upload, and its response is parsed for
            // the briefcase's fields and templates.
            request.Method = "XLFBIMPQUERY";
            request.ContentType = "application/xml; charset=\"utf-8\"";
            ((IDictionary<string, object>)request.Headers).Add("X-LF-OperationID", longOperation.Uuid);
            // Both lists are emptied so a second run does not accumulate entries.
            if (briefcaseTemplates != null)
            {
                briefcaseTemplates.Clear();
            }
            if (briefcaseFields != null)
            {
                briefcaseFields.Clear();
            }
            using (HttpResponse resp = Session.SendRequest(request))
            {
                if ((int)resp.StatusCode != 200)
                {
                    resp.Close();
                    throw ProtocolUtil.DecodeError(resp);
                }

                briefcaseFields.Clear();
                briefcaseTemplates.Clear();
                // Maps each field's briefcase ID to its object so the templates below share the
                // same instances. A repeated ID keeps the last object in the map while both stay
                // in briefcaseFields.
                IDictionary<int, BriefcaseFieldInfo> familyTree = new SortedList<int, BriefcaseFieldInfo>();
                using (XmlReader reader = XmlUtil.GetStdReader(resp.GetResponseStream()))
                {
                    // Adding the namespace to the reader's name table returns the atomised string,
                    // so the ReferenceEquals checks below compare namespaces by reference.
                    string cr_namespace = reader.NameTable.Add(XmlUtil.LfNamespace);
                    // get all template fields
                    if (reader.ReadToFollowing("properties", XmlUtil.LfNamespace) && !reader.IsEmptyElement)
                    {
                        // Steps into the properties element. Each lf:prop child is parsed by
                        // BriefcaseFieldInfo.FromXml, and the loop stops at the closing properties
                        // tag.
                        reader.Read();
                        while (!reader.EOF)
                        {
                            if (reader.NodeType == XmlNodeType.Element && ReferenceEquals(cr_namespace, reader.NamespaceURI) && reader.LocalName == "prop")
                            {
                                // field
                                BriefcaseFieldInfo prop = new BriefcaseFieldInfo(String.Empty, Session);
                                prop.FromXml(reader);
                                familyTree[prop.BriefcaseId] = prop;
                                briefcaseFields.Add(prop);
                            }
                            else if (reader.NodeType == XmlNodeType.EndElement && ReferenceEquals(cr_namespace, reader.NamespaceURI) && reader.LocalName == "properties")
                            {
                                break;
                            }
                            reader.Read();
                        }
                    }

                    // get all templates
                    if (reader.ReadToFollowing("psets", XmlUtil.LfNamespace) &&
                    reader.ReadToDescendant("pset", XmlUtil.LfNamespace))
                    {
                        do
                        {
                            // One BriefcaseTemplateInfo is built per lf:pset, named from its name
                            // attribute; it starts as Create with no matching template.
                            BriefcaseTemplateInfo templInfo = new BriefcaseTemplateInfo(reader.GetAttribute("name"), Session);
                            int defaultTemplateId = 0;
                            List<TemplateInfo> matchingTemplates = new List<TemplateInfo>();
                            BriefcaseFieldMatchStrategy defaultAction = BriefcaseFieldMatchStrategy.Create;
                            TemplateInfo matchTemplate = null;
                            // A missing briefcaseid counts as 0; a non-numeric one throws
                            // FormatException.
                            templInfo.BriefcaseId = Int32.Parse(reader.GetAttribute("briefcaseid") ?? "0", NumberStyles.Integer, CultureInfo.InvariantCulture);

                            // move to child element
                            reader.MoveToElement();
                            // Moves from the pset start tag into its children, which are scanned
                            // until the matching end tag.
                            reader.Read();
                            List<BriefcaseFieldInfo> matchFields = new List<BriefcaseFieldInfo>();
                            while (!reader.EOF)
                            {
                                if (reader.NodeType == XmlNodeType.Element && ReferenceEquals(reader.NamespaceURI, cr_namespace) && reader.LocalName == "properties")
                                {
                                    // get list of fields belonging to template
                                    if (!reader.IsEmptyElement)
                                    {
                                        reader.Read();
                                        while (!reader.EOF)
                                        {
                                            if (reader.NodeType == XmlNodeType.Element && ReferenceEquals(reader.NamespaceURI, cr_namespace) && reader.LocalName == "prop")
                                            {
                                                // Only IDs already seen in the top-level properties
                                                // list are linked; unknown IDs are skipped.
                                                int id = Int32.Parse(reader.GetAttribute("briefcaseid") ?? "0", NumberStyles.Integer, CultureInfo.InvariantCulture);
                                                if (familyTree.Keys.Contains(id))
                                                {
                                                    matchFields.Add(familyTree[id]);        // add object references, not copies
                                                }
                                            }
                                            else if ((reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "properties"))
                                            {
                                                break;
                                            }
                                            reader.Read();
                                        }
                                    }
                                }
                                else if (reader.NodeType == XmlNodeType.Element && ReferenceEquals(reader.NamespaceURI, cr_namespace) && reader.LocalName == "defaultmapping")
                                {
                                    // GetPropMapping returns the default template ID and sets
                                    // defaultAction through ref. An ID of 0 or less means no
                                    // default template, so the action falls back to Create.
                                    defaultTemplateId = BriefcaseFieldInfo.GetPropMapping(reader, ref defaultAction);
                                    if (defaultTemplateId > 0)
                                    {
                                        // Template details are fetched from the repository, with
                                        // one lookup for each positive ID.
                                        matchTemplate = Template.GetInfo(defaultTemplateId, Session);
                                    }
                                    else
                                    {
                                        defaultAction = BriefcaseFieldMatchStrategy.Create;
                                    }
                                }
                                else if (reader.NodeType == XmlNodeType.Element && ReferenceEquals(reader.NamespaceURI, cr_namespace) && reader.LocalName == "matchingpsets")
                                {
                                    // Each child pset with a positive id becomes a candidate
                                    // template offered to the caller; ids of 0 or less are
                                    // ignored.
                                    if (reader.ReadToDescendant("pset", XmlUtil.LfNamespace))
                                    {
                                        do
                                        {
                                            int templId = Int32.Parse(reader.GetAttribute("id") ?? "0", NumberStyles.Integer, CultureInfo.InvariantCulture);
                                            if (templId > 0)
                                            {
                                                TemplateInfo templ = Template.GetInfo(templId, Session);
                                                matchingTemplates.Add(templ);
                                            }
                                        } while (reader.ReadToNextSibling("pset", XmlUtil.LfNamespace));
                                    }
                                }
                                else if (reader.NodeType == XmlNodeType.EndElement && ReferenceEquals(reader.NamespaceURI, cr_namespace) && reader.LocalName == "pset")
                                {
                                    // End of this pset; the collected data is stored below before
                                    // moving on to the next sibling.
                                    break;
                                }
                                reader.Read();
                            }
                            templInfo.SetMatchFields(matchFields);
                            templInfo.SetMatchTemplates(matchingTemplates, false);
                            if (matchTemplate != null)
                            {
                                templInfo.MatchTemplate = matchTemplate;
                            }
                            // The server's default action becomes the starting strategy; matching,
                            // including ProcessMethod's automatic pass, may overwrite it.
                            templInfo.MatchStrategy = defaultAction;
                            briefcaseTemplates.Add(templInfo);
                        } while (reader.ReadToNextSibling("pset", XmlUtil.LfNamespace));
                    }
                }
            }
        }

        /// <summary>
        /// Begins to require briefcase data.
        /// </summary>
        /// <param name="data">Data for the new briefcase request.</param>
        /// <param name="length">Length of new data.</param>
        /// <param name="nextRequest">The next request.</param>
        private void BeginImportData(byte[] data, int length, BriefcaseRequest nextRequest)
        {
            // Opens the single upload request, or the first chunk in Stream mode, and writes the
            // bytes already read into it.
            request = Session.CreateRequest(new HttpUrl(@"/+LF/briefcase"));
            request.Method = "XLFBIMPORT";
            // Write buffering is turned off, and the body length is declared below before any
            // bytes are written.
            request.AllowWriteStreamBuffering = false;
            request.ContentType = "application/octet-stream";
            if (!string.IsNullOrEmpty(BriefcaseName))
            {
                ((IDictionary<string, object>)request.Headers).Add("X-LF-BriefcaseName", BriefcaseName);
            }
            // Stream mode sends just this first chunk, marked as the start of a long operation.
            // Otherwise the declared length is the whole briefcase, for example 1,048,576 bytes
            // for a 1 MB file, and these first bytes are part of it.
            if (Stream)
            {
                ((IDictionary<string, object>)request.Headers).Add("X-LF-LongOperation", "T");  // must mark as a streaming file
                ((IDictionary<string, object>)request.Headers).Add("Content-Length", length.ToString(CultureInfo.InvariantCulture));
                request.ContentLength = length;
            }
            else
            {
                ((IDictionary<string, object>)request.Headers).Add("Content-Length", briefcaseSize.ToString(CultureInfo.InvariantCulture));
                request.ContentLength = briefcaseSize;
            }
            if (DestinationVolume != null)
            {
                ((IDictionary<string, object>)request.Headers).Add("X-LF-Volume", DestinationVolume.Name);
            }
            // A non-empty password is forwarded in the X-LF-Password header.
            if (!string.IsNullOrEmpty(password))
            {
                ((IDictionary<string, object>)request.Headers).Add("X-LF-Password", password);
            }

            // From here until the response is read, isRequestOpen marks the upload as one
            // CancelImport can abort.
            importStream = request.GetRequestStream();
            isRequestOpen = true;
            importStream.Write(data, 0, length);
            // In Stream mode the first chunk is sent at once. Its response must be 200 and must
            // carry the X-LF-OperationID that every later chunk and the query repeat.
            if (Stream)
            {
                string operationId = null;
                importStream.Flush();
                using (HttpResponse resp = Session.SendRequest(request))
                {
                    if ((int)resp.StatusCode != 200)
                    {
                        throw ProtocolUtil.DecodeError(resp);
                    }
                    if (!resp.Headers.ContainsKey("X-LF-OperationID"))
                    {
                        throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);
                    }
                    operationId = resp.Headers["X-LF-OperationID"];
                    this.longOperation = new Obnevio.RepositoryAccess.LongOperation(new Guid(operationId), this.Session);
                }
                this.isRequestOpen = false;
                request.Close();
            }
            // Counts the bytes already passed on, either the 28 probe bytes or the first 32 KB
            // chunk.
            bytesWritten += length;
            // The next request is a 32 KB read, and the state switches to Importing so WriteData
            // treats later answers as body data.
            nextRequest.RequestType = BriefcaseRequestType.WriteData;
            nextRequest.DataRequested = IMPORT_BUFFER_SIZE;
            SetProgress(nextRequest);
            bcState = BriefcaseState.Importing;
        }

        /// <summary>
        /// Continues streaming import.
        /// </summary>
        /// <param name="data">Data for the new briefcase request.</param>
        /// <param name="length">Length of new data.</param>
        private void ContinueImportData(byte[] data, int length)
        {
            // Only valid in Stream mode, where each chunk is a request of its own.
            if (!this.Stream)
            {
                throw new BriefcaseException(Resources.EIC_BRIEFCASE_NEED_STREAMING);
            }

            request = Session.CreateRequest(new HttpUrl(@"/+LF/briefcase"));
            request.Method = "XLFBIMPORT";
            request.AllowWriteStreamBuffering = false;
            request.ContentType = "application/octet-stream";

            if (!string.IsNullOrEmpty(BriefcaseName))
            {
                ((IDictionary<string, object>)request.Headers).Add("X-LF-BriefcaseName", BriefcaseName);
            }
            ((IDictionary<string, object>)request.Headers).Add("X-LF-OperationID", this.longOperation.Uuid);
            ((IDictionary<string, object>)request.Headers).Add("Content-Length", length.ToString(CultureInfo.InvariantCulture));
            // Each chunk request carries the operation ID from the first chunk's response and its
            // own length; a zero-length request marks the end of the briefcase.
            request.ContentLength = length;

            this.importStream = request.GetRequestStream();
            isRequestOpen = true;
            this.importStream.Write(data, 0, length);
            this.importStream.Flush();
            // Each chunk is confirmed before the next is requested, so a reply other than 200
            // stops the import at that chunk.
            using (HttpResponse resp = Session.SendRequest(request))
            {
                if ((int)resp.StatusCode != 200)
                {
                    throw ProtocolUtil.DecodeError(resp);
                }
            }
            request.Close();
            this.bytesWritten += length;
        }
    }
}
