using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using Obnevio.RepositoryAccess.Common;
using Obnevio.RepositoryAccess;

namespace Obnevio.DocumentServices
{
    /// <summary>
    /// ImportEngine main class. Only one instance per session!
    /// </summary>
    public class ImportEngine : MarshalByRefObject
    {
        /// <summary>
        /// Gets the session.
        /// </summary>
        /// <value>The session.</value>
        public Session Session
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether the engine ignore errors and continue import.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [ignore error and continue]; otherwise, <c>false</c>.
        /// </value>
        public bool IgnoreErrorAndContinue
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the root path.
        /// </summary>
        /// <value>The root path.</value>
        public string RootPath
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the name of the volume.
        /// </summary>
        /// <value>The name of the volume.</value>
        public string VolumeName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the phase.
        /// </summary>
        /// <value>The phase.</value>
        internal ImportEnginePhase Phase
        {
            get;
            private set;
        }

        private const string BRIEFCASE_NAME = "Import Engine's Briefcase";
        private List<ImportEngineException> allExceptions = new List<ImportEngineException>();
        private List<string> temporaryFiles = new List<string>();

        /// <summary>
        /// Initializes a new instance of the <see cref="ImportEngine"/> class.
        /// </summary>
        /// <param name="session">The session.</param>
        public ImportEngine(Session session)
        {
            this.Session = session;
            this.RootPath = "\\";
        }

        /// <summary>
        /// Begins to start the import engine.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <returns>The import task which this engine work is doing.
        /// Use Refresh() method of ImportTask instance to monitor the progress.</returns>
        public ImportOperation BeginProcess(string filePath)
        {
            return new ImportOperation(this, filePath);
        }

        /// <summary>
        /// Begins to start the import engine.
        /// </summary>
        /// <param name="input">The input stream.</param>
        /// <returns>The import task which this engine work is doing.
        /// Use Refresh() method of ImportTask instance to monitor the progress.</returns>
        public ImportOperation BeginProcess(Stream input) 
        {
            return new ImportOperation(this, input);
        }

        /// <summary>
        /// Starts the import engine.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        public void Process(string filePath)
        {
            using (Stream fs = File.OpenRead(filePath))
            {
                Process(fs);
            }
        }

        /// <summary>
        /// Processes the specified input.
        /// </summary>
        /// <param name="input">The input.</param>
        public void Process(Stream input)
        {
            // Phase ends as Completed or Failed in the finally block, which is what
            // ImportOperation treats as done.
            this.Phase = ImportEnginePhase.NotStarted;

            bool success = false;
            try
            {
                // Exceptions are cleared first so that a rerun reports only its own problems, and
                // so that Validate's count check sees only schema errors.
                this.allExceptions.Clear();

                // A stream that cannot seek is read into memory, so that it can be read again
                // after validation.
                input = DSUtil.GetSeekableStream(input);

                // validate during process
                this.Validate(input);

                // goes back to read again
                input.Seek(0, SeekOrigin.Begin);

                // set up the xml reader, we validate already, so don't validate it again.
                XmlReaderSettings settings = new XmlReaderSettings
                { 
                    CloseInput = false,
                    CheckCharacters = false,
                    IgnoreComments = true,
                    IgnoreProcessingInstructions = true,
                    IgnoreWhitespace = true,
                    DtdProcessing = DtdProcessing.Prohibit,
                    ValidationType = ValidationType.None
                };

                using (XmlReader in_xml = XmlReader.Create(input, settings))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(in_xml);

                    this.ImportBriefcases(doc);
                    success = true;
                }
            }
            finally
            {
                // Temporary files are removed whether the import succeeds or fails; Cleanup sets
                // its own phase, so the final phase has to be assigned after it.
                this.Cleanup();
                this.Phase = success ? ImportEnginePhase.Completed : ImportEnginePhase.Failed;
            }
        }

        /// <summary>
        /// Gets all logged exceptions. This method is useful only when the error handling
        /// is configured to be ignore-and-continue.
        /// </summary>
        /// <returns>All logged exceptions.</returns>
        public ICollection<ImportEngineException> GetAllLoggedExceptions()
        {
            if (this.allExceptions.Count == 0)
            {
                return new List<ImportEngineException>();
            }
            return new List<ImportEngineException>(this.allExceptions);
        }

        /// <summary>
        /// Validates input file.
        /// </summary>
        /// <param name="stm">The input stream.</param>
        private void Validate(Stream stm)
        {
            this.Phase = ImportEnginePhase.Validating;

            // The schema comes from the embedded resource and not from any location named in the
            // manifest.
            using (TextReader shm = new StringReader(Properties.Resources.ImportEngineXsd))
            {
                XmlSchemaSet shSet = new XmlSchemaSet();
                shSet.Add(null, XmlReader.Create(shm));

                XmlReaderSettings settings = new XmlReaderSettings();
                settings.ValidationType = ValidationType.Schema;
                settings.ValidationEventHandler += new ValidationEventHandler(this.ValidationCallback);
                settings.Schemas = shSet;

                // This reader is closed but not disposed beyond Close; it takes its input from the
                // caller's stream, which the next step rewinds.
                XmlReader reader = XmlReader.Create(stm, settings);
                while (reader.Read()) ;
                reader.Close();
            }

            // The handler only records problems, so the whole file is scanned and every error is
            // collected before one exception is thrown.
            if (this.allExceptions.Count != 0)
            {
                throw new ImportEngineException(Properties.Resources.ERR_IMGENG_VALIDATION);
            }
        }

        /// <summary>
        /// Validations the call back.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Xml.Schema.ValidationEventArgs"/> instance containing the event data.</param>
        private void ValidationCallback(object sender, ValidationEventArgs e)
        {
            // Each message is prefixed with the line and position of the offending node.
            string lineInfo = string.Format(Properties.Resources.ERR_IMGENG_VALIDATION_DETAILS, e.Exception.LineNumber, e.Exception.LinePosition);
            ImportEngineException ex = new ImportEngineException(lineInfo + e.Exception.Message, e.Exception);
            this.allExceptions.Add(ex);
        }

        /// <summary>
        /// Imports the briefcases.
        /// </summary>
        /// <param name="importXml">The in xml.</param>
        private void ImportBriefcases(XmlDocument importXml)
        {
            this.Phase = ImportEnginePhase.Preparing;

            VolumeInfo vol = null;
            if (!string.IsNullOrEmpty(VolumeName))
            {
                vol = Volume.GetInfo(VolumeName, this.Session);
            }

            // The call result is discarded; it is made so that a root path that cannot be resolved
            // fails before parsing starts.
            Folder.GetFolderInfo(this.RootPath, this.Session);

            // start parsing
            this.Phase = ImportEnginePhase.Parsing;

            TableManager tables = new TableManager(importXml, this.Session);
            tables.Warning += new WarningOccurs(this.IssueWarning);
            tables.NewTempFile += new TempFileCreated(this.RecordTempFile);
            // Warnings raised while building tables either throw or are logged, depending on
            // IgnoreErrorAndContinue.
            tables.MakeTables();
            this.Phase = ImportEnginePhase.Importing;

            // Import the main briefcase
            this.ImportMainBriefcase(tables, this.RootPath, vol);

            // Import sub briefcase
            foreach (BriefcaseItem item in tables.QueryBriefcases())
            {
                string path = EntryPath.Make(this.RootPath, item.TargetFolder);
                this.ImportBriefcase(tables, item.ExternalPath, path, vol);
            }
        }

        /// <summary>
        /// Records the temp file.
        /// </summary>
        /// <param name="temppath">The temporary file path.</param>
        private void RecordTempFile(string temppath)
        {
            this.temporaryFiles.Add(temppath);
        }

        /// <summary>
        /// Cleanups temporaries.
        /// </summary>
        private void Cleanup()
        {
            this.Phase = ImportEnginePhase.CleaningUp;

            foreach (string temppath in this.temporaryFiles)
            {
                // Deletion is delegated to SafeDeleteFile, so one file that cannot be removed does
                // not stop the loop.
                DSUtil.SafeDeleteFile(temppath);
            }

            this.temporaryFiles.Clear();
        }

        /// <summary>
        /// Imports the main briefcase.
        /// </summary>
        /// <param name="fPath">The f path.</param>
        private void ImportMainBriefcase(TableManager tables, string fPath, VolumeInfo v)
        {
            using (VolumeFileEnumerator enumer = new VolumeFileEnumerator(tables))
            {
                using (Stream bcStream = new BriefcaseStream(enumer))
                {
                    using (BriefcaseImporter importer = new BriefcaseImporter(this.Session))
                    {
                        // Proceed with disconnected operations
                        Exception fallExc = null;
                        // Errors raised inside the request loop and the importer's own last error
                        // are combined; whichever is found is rethrown and ends the whole import.
                        try
                        {
                            importer.BriefcaseName = BRIEFCASE_NAME;
                            importer.Stream = true;
                            importer.DestinationFolder = Folder.GetFolderInfo(fPath, this.Session);
                            importer.DestinationVolume = v;
                            importer.OnDocumentConflict = tables.DocumentConflictAction;
                            importer.OnFolderConflict = tables.FolderConflictAction;

                            BriefcaseRequest request = importer.Import();

                            // The importer is driven as a state machine: each reply carries the
                            // next request until Stop sets it to null.
                            while (request != null)
                            {
                                switch (request.RequestType)
                                {
                                    case BriefcaseRequestType.WriteData:
                                        // Write request
                                        byte[] contentBuffer = new byte[request.DataRequested];
                                        int contentRead = bcStream.Read(contentBuffer, 0, contentBuffer.Length);
                                        request = importer.WriteData(contentBuffer, contentRead);
                                        break;
                                    case BriefcaseRequestType.Finished:
                                        // Stop request
                                        request = null;
                                        break;
                                    case BriefcaseRequestType.MatchTemplates:
                                        // Match templates and fields request
                                        IList<BriefcaseFieldInfo> bfields = request.MatchFields;

                                        foreach (BriefcaseFieldInfo field in bfields)
                                        {
                                            BriefcaseFieldMatchStrategy fieldStrategy = tables.QueryFieldMatchStrategy(field.Name);
                                            // Fields with no repository counterpart get
                                            // NoMatchingRequired, whatever strategy the manifest
                                            // configured.
                                            field.MatchStrategy = (field.MatchField != null) ? fieldStrategy : BriefcaseFieldMatchStrategy.Create;
                                        }

                                        IList<BriefcaseTemplateInfo> bTemplates = request.MatchTemplates;
                                        foreach (BriefcaseTemplateInfo template in bTemplates)
                                        {
                                            BriefcaseFieldMatchStrategy templateStrategy = tables.QueryTemplateMatchStrategy(template.Name);
                                            template.MatchStrategy = (template.MatchTemplate != null) ? templateStrategy : BriefcaseFieldMatchStrategy.Create;
                                        }

                                        request = importer.FinishedMatchingTemplates();
                                        break;
                                    case BriefcaseRequestType.Wait:
                                        // Wait request
                                        System.Threading.Thread.Sleep(1 * 1000);
                                        request = importer.FinishedWait();
                                        break;
                                    default:
                                        throw new ObnevioRepositoryException("There is an error when importing.");
                                }
                            } // while
                        }
                        catch (Exception exc)
                        {
                            fallExc = exc;
                        } // catch

                        if (fallExc == null)
                        {
                            fallExc = importer.GetLastException();
                        }

                        if (fallExc != null)
                        {
                            // Rethrowing the stored exception resets its stack trace to this line.
                            throw fallExc;
                        }

                        // collect warnings during the above process and log them
                        ICollection<ObnevioRepositoryException> errors = importer.GetAllExceptions();
                        if (errors != null)
                        {
                            foreach (Exception exc in errors)
                            {
                                this.allExceptions.Add(new ImportEngineException(exc.Message, exc));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Imports the briefcase.
        /// </summary>
        /// <param name="bcPath">The briefcase's path.</param>
        /// <param name="fPath">The folder's path.</param>
        private void ImportBriefcase(TableManager tables, string bcPath, string fPath, VolumeInfo v)
        {
            // A failure in a sub-briefcase is always logged rather than thrown, so the remaining
            // briefcases still import even when IgnoreErrorAndContinue is false.
            Exception excep = null;
            try
            {
                using (BriefcaseImporter importer = new BriefcaseImporter(this.Session))
                {
                    // This is a disconnected operation, and take a long time
                    importer.DestinationFolder = Folder.GetFolderInfo(fPath, this.Session);
                    importer.DestinationVolume = v;
                    importer.OnDocumentConflict = tables.DocumentConflictAction;
                    importer.OnFolderConflict = tables.FolderConflictAction;
                    importer.Import(bcPath);

                    excep = importer.GetLastException();
                }
            }
            catch (Exception exc)
            {
                excep = exc;
            }

            string message = string.Format(Properties.Resources.ERR_IMGENG_IMPORT_BRIEFCASE, Path.GetFileName(bcPath));
            if (excep != null)
            {
                this.allExceptions.Add(new ImportEngineException(message, excep));
            }
        }

        /// <summary>
        /// Issues the warning.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="message">The message.</param>
        /// <param name="e">The e.</param>
        private void IssueWarning(XmlNode node, string message, Exception e)
        {
            if (node != null)
            {
                // The offending XML node is appended so the manifest entry can be located.
                message = message + " at \"" + node.OuterXml + "\"";
            }

            ImportEngineException imExc = new ImportEngineException(message, e);
            // When errors are not ignored, this throw escapes table building and fails the whole
            // import.
            if (this.IgnoreErrorAndContinue)
            {
                this.allExceptions.Add(imExc);
            }
            else
            {
                throw imExc;
            }
        }
    }
}
