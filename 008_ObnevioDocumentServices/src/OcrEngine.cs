/*
 * Drives a COM OCR engine. It obtains an engine instance by trying a licensed class factory first
 * and plain activation second, with each path retrying the default ProgID. It caches and forwards
 * engine settings, and runs OCR page by page. For repository documents, each page image is copied
 * to a temporary file and OCRed; the resulting text and word-location files are copied into the
 * page and used to relink text annotations, then the temporaries are deleted and OcrPageEvent
 * fires. A volatile flag lets another thread stop the page loop between pages, and Close releases
 * the engine, after which Run refuses to work.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Obnevio.RepositoryAccess;
using BPIClientLib;
using System.IO;
using Obnevio.RepositoryAccess.Common;

namespace Obnevio.DocumentServices
{
    [System.Security.SecurityCritical]
    public sealed class OcrEngine : MarshalByRefObject, IDisposable
    {
        #region Constants

        private const string DEFAULT_OCR_ENGINE_PROGID = "OmniOCRWrapper82.BPProcessEx.1";

        #endregion Constants

        #region Fields

        private static readonly Guid CLSID_BPImageFile =
            new Guid(0x46918080, 0x746B, 0x40A4, 0x82, 0x4B, 0x85, 0xD9, 0x1B, 0x1F, 0x3D, 0x68);
        private static readonly Guid CLSID_BPPageEx =
            new Guid(0xCA34AC01, 0xCB97, 0x4ECA, 0x90, 0xCB, 0x6E, 0x16, 0xB1, 0xA8, 0xC9, 0x6B);
        private static readonly Guid IID_IClassFactory2 =
            new Guid(0xB196B28F, 0xBAB4, 0x101A, 0xB6, 0x9C, 0x00, 0xAA, 0x00, 0x34, 0x1D, 0x07);
        private static readonly Guid IID_IBPProcessEx =
            new Guid(0x5F93EACA, 0xA983, 0x45C9, 0xA7, 0xC5, 0xB7, 0x53, 0x3F, 0x04, 0xB5, 0x54);

        private Type bpImageFileType;
        private Type bpPageExType;

        private IBPProcessEx ocrEngine;
        private volatile bool cancel;

        private bool autoOrient;
        private bool decolumnize;
        private OcrOptimizationMode optimizationMode;
        private string language;

        #endregion Fields

        #region Events

        public delegate void OcrPageEventHandler(object sender, OcrPageEventArgs e);
        public event OcrPageEventHandler OcrPageEvent;

        #endregion Events

        #region Native Methods

        /// <summary>
        /// Context flags for CoGetClassObject; the combined values are bit unions, e.g. INPROC =
        /// 1|2 = 3, SERVER = 1|4|16 = 21, ALL = 21|2 = 23.
        /// </summary>
        [Flags]
        private enum CLSCTX : uint
        {
            INPROC_SERVER = 1u,
            INPROC_HANDLER = 2u,
            LOCAL_SERVER = 4u,
            REMOTE_SERVER = 16u,
            INPROC = 3u,
            SERVER = 21u,
            ALL = 23u,
        }

        [DllImport("ole32.dll", EntryPoint = "CLSIDFromProgID", ExactSpelling = true)]
        private static extern int CLSIDFromProgID([In, MarshalAs(UnmanagedType.LPWStr)] string lpszProgID, out Guid pclsid);

        /// <summary>
        /// PreserveSig = false turns a failing HRESULT into an exception instead of a return code,
        /// so a failed lookup surfaces as a COMException.
        /// </summary>
        [DllImport("ole32.dll", EntryPoint = "CoGetClassObject", ExactSpelling = true, CharSet = CharSet.Unicode, PreserveSig = false)]
        [return: MarshalAs(UnmanagedType.Interface)]
        private static extern object CoGetClassObject([In, MarshalAs(UnmanagedType.LPStruct)] Guid rclsid, CLSCTX dwClsContext, IntPtr pServerInfo, [In, MarshalAs(UnmanagedType.LPStruct)] Guid riid);

        #endregion Native Methods


        #region Methods

        /// <summary>
        /// True when the given ProgID is registered or, failing that, when the default ProgID is;
        /// an unregistered custom ProgID still yields true if the default resolves.
        /// </summary>
        public static bool IsOcrEngineAvailable(string progId)
        {
            if (Type.GetTypeFromProgID(progId) != null)
                return true;

            if (progId != DEFAULT_OCR_ENGINE_PROGID && Type.GetTypeFromProgID(DEFAULT_OCR_ENGINE_PROGID) != null)
                return true;

            return false;
        }

        public static bool IsOcrEngineAvailable()
        {
            return IsOcrEngineAvailable(DEFAULT_OCR_ENGINE_PROGID);
        }

        public static OcrEngine LoadEngine(string progID)
        {
            IBPProcessEx engine = null;

            // First, try IClassFactory2.
            Guid clsid;
            // && binds tighter than ||, so this reads: the given ProgID resolves, or it differs
            // from the default and the default resolves, in which case clsid holds the default's
            // CLSID; CLSIDFromProgID returns 0 on success.
            if (CLSIDFromProgID(progID, out clsid) == 0 || progID != DEFAULT_OCR_ENGINE_PROGID && CLSIDFromProgID(DEFAULT_OCR_ENGINE_PROGID, out clsid) == 0)
            {
                IClassFactory2 factory = null;
                factory = (IClassFactory2)CoGetClassObject(clsid, CLSCTX.ALL, IntPtr.Zero, IID_IClassFactory2);
                if (factory != null)
                {
                    try
                    {
                        // Requests the engine interface through the licensed creation path with a
                        // fixed license key; the factory is released in the finally block whether
                        // this succeeds or throws.
                        engine = (IBPProcessEx)factory.CreateInstanceLic(null, null, IID_IBPProcessEx, "Copyright (c) 2006 Torrivel Management Center, Inc");
                    }
                    finally
                    {
                        Marshal.ReleaseComObject(factory);
                        factory = null;
                    }
                }
            }

            // If we couldn't get the licensed version via IClassFactory2,
            // then just create an instance the normal way.
            if (engine == null)
            {
                // Plain activation follows the same fallback order as the licensed path: the
                // requested ProgID, then the default if they differ.
                Type type = Type.GetTypeFromProgID(progID);
                if (type == null)
                {
                    if(progID != DEFAULT_OCR_ENGINE_PROGID)
                        type = Type.GetTypeFromProgID(DEFAULT_OCR_ENGINE_PROGID);
                }
                if (type != null)
                {
                    engine = (IBPProcessEx)Activator.CreateInstance(type);
                }
            }

            // A missing engine is reported as null rather than an exception, so callers must check
            // the result.
            if (engine == null)
                return null;

            return new OcrEngine(engine);
        }

        public static OcrEngine LoadEngine()
        {
            return LoadEngine(DEFAULT_OCR_ENGINE_PROGID);
        }

        /// <summary>
        /// Seeds the cached fields from the engine's current AUTOORIENTATION, DECOLUMNIZE and
        /// LANGUAGE values so the property getters never call into COM, and forces OPTIMIZATION to
        /// 2, the value the OptimizationMode setter uses for Balanced.
        /// </summary>
        private OcrEngine(IBPProcessEx ocrEngine)
        {
           this.ocrEngine = ocrEngine;

            this.autoOrient = (bool)this.ocrEngine.Properties["AUTOORIENTATION"];
            this.decolumnize = (bool)this.ocrEngine.Properties["DECOLUMNIZE"];
            this.language = (string)this.ocrEngine.Properties["LANGUAGE"];
            // Stored upper-cased to match how the Language setter normalizes values before
            // comparing.
            if (!String.IsNullOrEmpty(this.language))
                this.language = this.language.ToUpperInvariant();

            this.ocrEngine.Properties["OPTIMIZATION"] = 2;
        }

        /// <summary>
        /// Only sets a flag; the page loop checks it before each page, so a page already being
        /// OCRed runs to completion.
        /// </summary>
        public void Cancel()
        {
            cancel = true;
        }

        public bool AutoOrient
        {
            get { return autoOrient; }
            set
            {
                // Writes to the engine only when the value differs from the cache, keeping both in
                // step and skipping redundant COM calls; Decolumnize follows the same pattern.
                if (value != this.autoOrient)
                {
                    ocrEngine.Properties["AUTOORIENTATION"] = value;
                    this.autoOrient = value;
                }
            }
        }

        public bool Decolumnize
        {
            get { return decolumnize; }
            set
            {
                if (value != this.decolumnize)
                {
                    ocrEngine.Properties["DECOLUMNIZE"] = value;
                    this.decolumnize = value;
                }
            }
        }

        public OcrOptimizationMode OptimizationMode
        {
            get { return optimizationMode; }
            set
            {
                if (value != this.optimizationMode)
                {
                    // Maps the enum onto the engine's numeric scale: Speed 1, Balanced 2, Accuracy
                    // 3. Any other value throws before the engine or the cache is touched.
                    int ocrValue;
                    switch (value)
                    {
                        case OcrOptimizationMode.Speed:
                            ocrValue = 1;
                            break;
                        case OcrOptimizationMode.Balanced:
                            ocrValue = 2;
                            break;
                        case OcrOptimizationMode.Accuracy:
                            ocrValue = 3;
                            break;
                        default:
                            throw new ArgumentOutOfRangeException("value");
                    }
                    ocrEngine.Properties["OPTIMIZATION"] = ocrValue;
                    this.optimizationMode = value;
                }
            }
        }

        public string Language
        {
            get { return language; }
            set
            {
                // Converting to uppercase allows us to avoid unnecessary
                // strange things that we don't want to mess with
                // because it cost ~100ms per call to Process if we set
                // an invalid language to the OCR engine.

                if (string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("Language cannot be null or empty.", "value");
                }

                // Upper-casing happens before the comparison, so "abc" and "ABC" count as the same
                // language and do not cause a second engine write.
                value = value.ToUpperInvariant();

                if (this.language != value)
                {
                    ocrEngine.Properties["LANGUAGE"] = value;
                    this.language = value;
                }
            }
        }

        public string[] GetSupportedLanguages()
        {
            // The engine returns an object array; Array.Copy casts each element into the string
            // array, which fails if an element is not a string.
            object[] temp = (object[])ocrEngine.Properties["LanguagesSupported"];
            string[] returnLanguages = new string[temp.Length];
            Array.Copy(temp, returnLanguages, temp.Length);

            return returnLanguages;
        }
        
        /// <summary>
        /// Checks the arguments and then delegates to the page-set overload for all pages, which
        /// repeats the checks and resets the cancel flag.
        /// </summary>
        public void Run(DocumentInfo document)
        {
            if(this.ocrEngine == null)
                throw new InvalidOperationException("The OCR engine has already been closed.");

            if (document == null)
                throw new ArgumentNullException("document");

            if (document.IsNew || !document.IsConnected)
                throw new ArgumentException("DocumentInfo object is new or not connected.", "document");
            
            this.cancel = false;
            this.Run(document, document.AllPages);
        }

        public void Run(DocumentInfo document, PageSet pages)
        {
            if (this.ocrEngine == null)
                throw new InvalidOperationException("The OCR engine has already been closed.");

            if (document == null)
                throw new ArgumentNullException("document");

            if (document.IsNew || !document.IsConnected)
                throw new ArgumentException("DocumentInfo object is new or not connected.", "document");

            if (pages == null)
                throw new ArgumentNullException("pages");

            // Cleared at the start of every run, so a Cancel left over from a previous run does
            // not stop this one.
            this.cancel = false;
            PageSetEnumerator pageNumbers = new PageSetEnumerator(pages);
            foreach (int pageNumber in pageNumbers) 
            {
                PageInfo page = document.GetPageInfo(pageNumber);
                // Cancellation returns without raising a page event for the page just fetched;
                // pages already processed keep their OCR results.
                if (cancel)
                    return;

                ProcessPage(document, page);
            }
        }

        /// <summary>
        /// Path-based entry point: OCRs an image file and hands back the engine's result file
        /// paths, leaving those files for the caller.
        /// </summary>
        internal bool Run(string imagePath, out string outLocationsPath, out string outTextPath)
        {
            return ProcessImage(imagePath, out outLocationsPath, out outTextPath);
        }

        /// <summary>
        /// Builds an image object and a page object for the file, lets the engine process the page,
        /// and reads the result file names. The COM types are resolved once per instance and then
        /// reused. Unlike the document overload, it neither sets ORIENTATION nor deletes the result
        /// files on success.
        /// </summary>
        bool ProcessImage(string imagePath, out string outLocationsPath, out string outTextPath)
        {
            IBPPageEx bpPageEx = null;
            IBPImageFile bpImageFile = null;
            IBPTextFile bpTextFile = null;
            IBPLocFile bpLocFile = null;

            try
            {
                // Create an image file object to OCR.
                if (bpImageFileType == null)
                    bpImageFileType = Type.GetTypeFromCLSID(CLSID_BPImageFile);
                bpImageFile = (IBPImageFile)Activator.CreateInstance(bpImageFileType);
                bpImageFile.Filename = imagePath;

                // Create a page object containing the image.
                if (bpPageExType == null)
                    bpPageExType = Type.GetTypeFromCLSID(CLSID_BPPageEx);
                bpPageEx = (IBPPageEx)Activator.CreateInstance(bpPageExType);
                bpPageEx.Image = bpImageFile;

                try
                {
                    // Perform the OCR. The results will be returned in a temporary
                    // text file, as well as a file containing word locations.
                    ocrEngine.Process(bpPageEx);
                }
                catch (Exception exception)
                {
                    // Since the CPI object isn't disposable, the Cleanup method will
                    // never be called because, in C#, a CCW object isn't released when
                    // it goes out of scope. So, we must release our COM interfaces
                    // explicitly to close the file handles in the CPI object.
                    if (bpPageEx != null)
                        Marshal.ReleaseComObject(bpPageEx);
                    if (bpImageFile != null)
                        Marshal.ReleaseComObject(bpImageFile);
                    if (bpTextFile != null)
                        Marshal.ReleaseComObject(bpTextFile);
                    if (bpLocFile != null)
                        Marshal.ReleaseComObject(bpLocFile);

                    // Clean out any files that the OCR may have left around.
                    string baseOcrName = Path.GetFileNameWithoutExtension(imagePath);
                    string ocrDir = Path.GetDirectoryName(imagePath);
                    DSUtil.SafeDeleteFile(Path.Combine(ocrDir, baseOcrName + ".txt"));
                    DSUtil.SafeDeleteFile(Path.Combine(ocrDir, baseOcrName + ".loc"));

                    // The OCR is now unusable. Before STA work and whatnot,
                    // the OCR would throw an exception and then, when the Cleanup
                    // method was called, it would display a messagebox saying
                    // the OCR was unusable. With the new server framework and other
                    // changes, having an OCR that is always messageboxed when an exception
                    // occurs looks silly. In this case, we perform equivalent cleanup
                    // of the OCR and then rethrow the exception.
                    Close();

                    // After Close the engine field is null, so later Run calls fail with the
                    // already-closed error.
                    throw exception;
                }

                // Get the results from the OCR scanning. We only get the text
                // file and location file names if the OCR generated them.
                bpTextFile = bpPageEx.Text;
                if (bpTextFile != null)
                    outTextPath = bpTextFile.Filename;
                else
                    outTextPath = null;
                bpLocFile = bpPageEx.Locations;
                if (bpLocFile != null)
                    outLocationsPath = bpLocFile.Filename;
                else
                    outLocationsPath = null;

                // Success is signalled only by true; failures surface as the rethrown exception.
                return true;
            }
            finally
            {
                if (bpLocFile != null)
                    Marshal.ReleaseComObject(bpLocFile);
                if (bpTextFile != null)
                    Marshal.ReleaseComObject(bpTextFile);
                if (bpPageEx != null)
                    Marshal.ReleaseComObject(bpPageEx);
                if (bpImageFile != null)
                    Marshal.ReleaseComObject(bpImageFile);
            }
        }

        /// <summary>
        /// Runs OCR on one page image and stores the results in the page: text goes to the text
        /// part, word rectangles go to the locations part, and text annotations are relinked from
        /// the new results. A null path skips OCR but still raises the page event.
        /// </summary>
        internal void ProcessImage(string imagePath, DocumentInfo document, PageInfo page)
        {
            IBPPageEx bpPageEx = null;
            IBPImageFile bpImageFile = null;
            IBPTextFile bpTextFile = null;
            IBPLocFile bpLocFile = null;
            string textPath = null, locationsPath = null;

            try
            {
                if (imagePath == null)
                {
                    RaiseOcrPageEvent(document, page.PageNumber);
                    return;
                }

                // Create an image file object to OCR.
                if (bpImageFileType == null)
                    bpImageFileType = Type.GetTypeFromCLSID(CLSID_BPImageFile);
                bpImageFile = (IBPImageFile)Activator.CreateInstance(bpImageFileType);
                bpImageFile.Filename = imagePath;

                // Create a page object containing the image.
                if (bpPageExType == null)
                    bpPageExType = Type.GetTypeFromCLSID(CLSID_BPPageEx);
                bpPageEx = (IBPPageEx)Activator.CreateInstance(bpPageExType);
                bpPageEx.Image = bpImageFile;

                // Adding support for rotation of the image.
                // To OCR with a given orientation, we set the ORIENTATION engine property
                // to the appropriate value for the image rotation. When set correctly,
                // the engine can OCR non-upright images without setting AUTOORIENTATION to true.

                int ocrAngle = 0;

                // Any rotation other than the three listed leaves the angle at 0; the property is
                // written on every call, so a previous page's orientation never carries over.
                switch (page.ImageRotation)
                {
                    case Obnevio.RepositoryAccess.PageRotation.UpsideDown:
                        ocrAngle = 1;
                        break;
                    case Obnevio.RepositoryAccess.PageRotation.Counterclockwise:
                        ocrAngle = 2;
                        break;
                    case Obnevio.RepositoryAccess.PageRotation.Clockwise:
                        ocrAngle = 3;
                        break;
                }

                // Clockwise Angle of rotation; 0 - 0, 1 - 180, 2 - 90 ccw, 3 - 90 cw

                // Eliminates the need to autoorient, thus adds to ocr accuracy
                ocrEngine.Properties["ORIENTATION"] = ocrAngle;

                // Perform the OCR. The results will be returned in a temporary
                // text file, as well as a file containing word locations.
                ocrEngine.Process(bpPageEx);

                // Get the results from the OCR scanning.
                bpLocFile = bpPageEx.Locations;
                bpTextFile = bpPageEx.Text;
                if (bpTextFile != null)
                    textPath = bpTextFile.Filename;
                if (bpLocFile != null)
                    locationsPath = bpLocFile.Filename;

                // The updater reads the new result files and relinks annotations before the new
                // text is written to the page, so the page's earlier text state decides which
                // annotations are relinked.
                AnnotationUpdater updater = new AnnotationUpdater(textPath, locationsPath);

                updater.ProcessPage(page);

                // Read in the OCR text results.
                if (textPath != null)
                {
                    const int bufferSize = 32 * 1024;

                    // The reader detects the encoding from a byte order mark, and the text is
                    // copied in 32K-character chunks rather than loaded whole.
                    using (StreamReader reader = new StreamReader(File.OpenRead(textPath), true))
                    using (TextWriter writer = page.WriteTextPagePart())
                    {
                        char[] buffer = new char[bufferSize];
                        int read;
                        while (true)
                        {
                            read = reader.Read(buffer, 0, buffer.Length);
                            if (read == 0)
                                break;
                            writer.Write(buffer, 0, read);
                        }
                    }
                }

                // Read in the OCR location results.
                if (locationsPath != null)
                {
                    using (FileStream stream = File.OpenRead(locationsPath))
                    using (BinaryReader reader = new BinaryReader(stream))
                    {
                        // Each word location is an 8-byte record of four little-endian UInt16
                        // values (left, top, width, height). Trailing bytes short of a full record
                        // are ignored, e.g. a 20-byte file gives 2 records and a 16-byte part.
                        int locCount = (int)(stream.Length / 8);
                        using (WordLocationsWriter writer = page.WriteLocationsPagePart(locCount * 8))
                        {
                            for (int i = 0; i < locCount; i++)
                            {
                                ushort left = reader.ReadUInt16();
                                ushort top = reader.ReadUInt16();
                                ushort width = reader.ReadUInt16();
                                ushort height = reader.ReadUInt16();

                                writer.Write(new LfRectangle(left, top, width, height));

                            }
                        }
                    }
                }
            }
            finally
            {
                // Runs on success and failure alike; each result file is deleted before its COM
                // object is released, because the file name is read from that object.
                if (bpLocFile != null)
                {
                    DSUtil.SafeDeleteFile(bpLocFile.Filename);
                    Marshal.ReleaseComObject(bpLocFile);
                }

                if (bpTextFile != null)
                {
                    DSUtil.SafeDeleteFile(bpTextFile.Filename);
                    Marshal.ReleaseComObject(bpTextFile);
                }

                if (bpPageEx != null)
                    Marshal.ReleaseComObject(bpPageEx);

                if (bpImageFile != null)
                    Marshal.ReleaseComObject(bpImageFile);

                // Also deletes any .txt and .loc files named after the image in the image's
                // folder, whether or not the engine returned them.
                string baseOcrName = Path.GetFileNameWithoutExtension(imagePath);
                string ocrDir = Path.GetDirectoryName(imagePath);
                DSUtil.SafeDeleteFile(Path.Combine(ocrDir, baseOcrName + ".txt"));
                DSUtil.SafeDeleteFile(Path.Combine(ocrDir, baseOcrName + ".loc"));
            }

            // Raised only after processing completes; an exception skips the event.
            RaiseOcrPageEvent(document, page.PageNumber);
        }

        /// <summary>
        /// Uses a TextLinker built from the new text and location files to reconnect text
        /// annotations to the OCRed words.
        /// </summary>
        private class AnnotationUpdater
        {
            TextLinker linker;

            public AnnotationUpdater(string textPath, string locationPath)
            {
                if (!(string.IsNullOrEmpty(textPath)) && !(string.IsNullOrEmpty(locationPath))
                    && File.Exists(textPath) && File.Exists(locationPath))
                {
                    // Both streams are closed as soon as the TextLinker is constructed. If either
                    // path is empty or either file is missing, no linker is created and
                    // ProcessPage does nothing.
                    using (FileStream textStream = File.OpenRead(textPath), locStream = File.OpenRead(locationPath))
                    {
                        linker = new TextLinker(new WordsReader(textStream), new WordLocationsReader(locStream));
                    }
                }
            }

            public void ProcessPage(PageInfo page)
            {
                if (page == null)
                    return;

                if (this.linker == null)
                    return;

                // allTextAnns is true when the page had no text before this run (HasText false or
                // zero text size). Every text annotation with image rectangles is then linked, not
                // only those already linked.
                foreach(AnnotationBase ann in page.GetAnnotations())
                    LinkText(ann, !page.HasText || page.TextDataSize == 0);
            }

            void LinkText(AnnotationBase ann, bool allTextAnns)
            {
                if (ann == null)
                    return;

                if (!(ann is TextAnnotation))
                    return;

                TextAnnotation textAnn = (TextAnnotation)ann;
                // Annotations without image rectangles have nothing to map onto OCR words and are
                // skipped.
                if (textAnn.ImageRectangles.Count == 0)
                    return;

                if (textAnn.IsLinked || allTextAnns)
                {
                    textAnn.LinkImageToText(this.linker);
                    // Each relinked annotation is saved immediately.
                    textAnn.Save();
                }
            }
        }

        /// <summary>
        /// Copies the page's image part into a temporary file in 128 KB blocks, OCRs it through
        /// ProcessImage and always deletes the temporary file afterwards. Pages with no image data
        /// return before OCR, so no page event is raised for them.
        /// </summary>
        void ProcessPage(DocumentInfo document, PageInfo page)
        {
            string imagePath = null;

            try
            {
                // If the page has no image to process, there's nothing to do.
                if (page.ImageDataSize <= 0)
                    return;

                byte[] buffer = new byte[128 * 1024];
                imagePath = DSUtil.GetTempFile();
                using (Stream ocrSource = page.ReadPagePart(PagePart.Image))
                using (FileStream dest = File.Open(imagePath, FileMode.OpenOrCreate))
                {
                    int read;
                    while (true)
                    {
                        read = ocrSource.Read(buffer, 0, buffer.Length);
                        if (read == 0)
                            break;
                        dest.Write(buffer, 0, read);
                    }
                }

                ProcessImage(imagePath, document, page);
            }
            finally
            {
                DSUtil.SafeDeleteFile(imagePath);
            }
        }

        #endregion Methods


        #region IDisposable Members

        /// <summary>
        /// Releases the COM engine once and nulls the field, so repeated calls do nothing; Run
        /// checks this field to refuse work after Close.
        /// </summary>
        public void Close()
        {
            if (ocrEngine != null)
            {
                Marshal.ReleaseComObject(ocrEngine);
                ocrEngine = null;
            }
        }
        
        void RaiseOcrPageEvent(DocumentInfo document, int pageNumber)
        {
            // Handlers receive the document and the page number; with no subscribers, no event
            // arguments are created.
            if (OcrPageEvent != null)
            {
                OcrPageEventArgs e = new OcrPageEventArgs(document, pageNumber);
                OcrPageEvent(this, e);
            }
        }

        /// <summary>
        /// Explicit implementation, so using blocks and IDisposable callers release the engine
        /// through Close.
        /// </summary>
        void IDisposable.Dispose()
        {
            this.Close();
        }

        #endregion

    }
}
