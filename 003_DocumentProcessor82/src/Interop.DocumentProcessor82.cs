/*
 * Declares COM interop types for a document-processing component: two enums of numeric codes, a
 * COM coclass whose extern methods forward each call to the COM object by dispatch ID, and a sink
 * helper plus an event provider for each of four event source interfaces. The providers connect
 * .NET delegates to COM events. On the first subscription a provider finds the connection point on
 * the container given to its constructor. Each add creates one sink helper, advises it to that
 * point and stores it in a list, and each remove unadvises the matching helper. When the last
 * helper is removed, the connection point is released and the list dropped, so the next add starts
 * again from Init.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace DocumentProcessor82
{ 
    // Enumeration
    public enum Document_Format
    {
        /// <summary>
        /// Values are explicit and no member is given 3, so (Document_Format)3 is a legal but
        /// unnamed value whose ToString is "3".
        /// </summary>
        DOCUMENT_FORMAT_TIFF = 0,
        DOCUMENT_FORMAT_PNG = 1,
        DOCUMENT_FORMAT_TWO_COLOR_PNG = 2,
        DOCUMENT_FORMAT_TEXT = 4,
        DOCUMENT_FORMAT_DIB = 5,
        DOCUMENT_FORMAT_JPEG = 6,
        DOCUMENT_FORMAT_TIFFG4 = 7,
        DOCUMENT_FORMAT_TIFFLZW = 8,
        DOCUMENT_FORMAT_TIFFJPEG = 9,
        DOCUMENT_FORMAT_GIF = 10,
        DOCUMENT_FORMAT_ELECTRONICFILE = 11,
        DOCUMENT_FORMAT_RAW = 12,
        DOCUMENT_FORMAT_BMP = 13,
        DOCUMENT_FORMAT_PCX = 14,
        DOCUMENT_FORMAT_JPEGXR = 15,
        DOCUMENT_FORMAT_EMBED_FAVOR_QUALITY = 16,
        DOCUMENT_FORMAT_EMBED_FAVOR_SIZE = 17,
        DOCUMENT_FORMAT_EMBED_FAVOR_PDFA = 18
    }

    // Enumeration
    public enum Document_Type_Support
    {
        /// <summary>
        /// Numbering starts at 1, so default(Document_Type_Support) is 0 and matches none of the
        /// three names.
        /// </summary>
        DOCUMENT_TYPE_SUPPORTED = 1,
        DOCUMENT_TYPE_NOT_SUPPORTED = 2,
        DOCUMENT_TYPE_SUPPORTED_NO_APP = 3
    }

   

    // CoClass: DocumentExporterClass
    [ComImport]
    [Guid("2D50AA3B-6EBA-46C4-86A1-DADB842E87D1")]
    [TypeLibType((short)2)]
    [ClassInterface((short)0)]
    [ComSourceInterfaces("DocumentProcessor82._IDocumentExporterEvents\0\0")]
    public class DocumentExporterClass : IDocumentExporter, DocumentExporter, _IDocumentExporterEvents_Event
    {
        /// <summary>
        /// The runtime routes calls on these extern InternalCall members to the underlying COM
        /// object, and DispId names the member on the dispatch side. The argument is marshaled as
        /// an IDispatch pointer, so the object passed must be marshalable that way.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1)]
        public virtual extern void AddSourcePages([In, MarshalAs(UnmanagedType.IDispatch)] object MarkedPages);

        /// <summary>
        /// The result crosses as a VARIANT (UnmanagedType.Struct on object) and is unwrapped into
        /// whatever .NET type matches its contents, so callers must test or cast the returned
        /// object.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(9)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object Export();

        /// <summary>
        /// The file name is marshaled as a BSTR.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(10)]
        public virtual extern void ExportToFile([In, MarshalAs(UnmanagedType.BStr)] string FileName);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(17)]
        public virtual extern void ClearCache();

        /// <summary>
        /// SpecialName with the get_ prefix makes this the getter of an indexed property keyed by a
        /// page object, and the value is computed on the COM side.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [SpecialName]
        [DispId(19)]
        public virtual extern int get_ImageHeight([In, MarshalAs(UnmanagedType.IDispatch)] object Page);

        /// <summary>
        /// The X and Y resolutions come from two separate calls across the COM boundary, one per
        /// axis.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [SpecialName]
        [DispId(25)]
        public virtual extern int get_ImageXResolution([In, MarshalAs(UnmanagedType.IDispatch)] object Page);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [SpecialName]
        [DispId(26)]
        public virtual extern int get_ImageYResolution([In, MarshalAs(UnmanagedType.IDispatch)] object Page);

        /// <summary>
        /// Unlike the page arguments, the watermark is passed as an interface pointer
        /// (UnmanagedType.Interface) rather than as IDispatch.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(27)]
        public virtual extern void AddWatermark([In, MarshalAs(UnmanagedType.Interface)] WatermarkSpecification Watermark);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(28)]
        public virtual extern void ClearWatermarks();

      
    }

    // Event sink helper class for _IDocumentExporterEvents
    [ClassInterface(ClassInterfaceType.None)]
    [TypeLibType(TypeLibTypeFlags.FHidden)]
    public sealed class _IDocumentExporterEvents_SinkHelper : _IDocumentExporterEvents
    {
        /// <summary>
        /// A provider sets only one of these two delegates on any helper it creates, so the other
        /// stays null and its event is dropped by the null checks below.
        /// </summary>
        public _IDocumentExporterEvents_PageExportedEventHandler m_PageExportedDelegate;
        public _IDocumentExporterEvents_InvalidChecksumEventHandler m_InvalidChecksumDelegate;

        /// <summary>
        /// Holds the cookie returned by IConnectionPoint.Advise. Unadvise needs the same value to
        /// detach this helper, and it stays 0 until Advise returns.
        /// </summary>
        public int m_dwCookie;

        /// <summary>
        /// Called by the COM event source. Cancel is passed by reference, so a handler can set it
        /// and the new value flows back to the caller.
        /// </summary>
        public void PageExported(int ExportedPage, int TotalExportedPages, ref bool Cancel)
        {
            // Copying the field to a local means a concurrent change to null between the test and
            // the call cannot throw. The provider also advises before assigning the delegate, so
            // an event arriving in that window finds null and is ignored.
            _IDocumentExporterEvents_PageExportedEventHandler tmp1 = m_PageExportedDelegate;
            if (tmp1 != null) {
                tmp1(ExportedPage, TotalExportedPages, ref Cancel);
            }
        }

        /// <summary>
        /// Works like PageExported: the handler is invoked only if one was stored, and Cancel goes
        /// back by reference.
        /// </summary>
        public void InvalidChecksum(ref bool Cancel)
        {
            _IDocumentExporterEvents_InvalidChecksumEventHandler tmp1 = m_InvalidChecksumDelegate;
            if (tmp1 != null) {
                tmp1(ref Cancel);
            }
        }

        /// <summary>
        /// Helpers can be created only inside this assembly. Cookie and delegates start empty, and
        /// the provider fills them in after Advise.
        /// </summary>
        internal _IDocumentExporterEvents_SinkHelper()
        {
            m_dwCookie = 0;
            m_PageExportedDelegate = null;
            m_InvalidChecksumDelegate = null;
        }
    }

    // Event provider class for _IDocumentExporterEvents
    internal sealed class _IDocumentExporterEvents_EventProvider : _IDocumentExporterEvents_Event, IDisposable
    {
        /// <summary>
        /// Set by the constructor and used only by Init to look up the connection point.
        /// </summary>
        private System.Runtime.InteropServices.ComTypes.IConnectionPointContainer m_ConnectionPointContainer;

        /// <summary>
        /// Holds one helper per add call. It is null before the first add and after the last
        /// remove, and the remove methods test for that.
        /// </summary>
        private System.Collections.ArrayList m_aEventSinkHelpers;

        /// <summary>
        /// A null value here serves as the "not connected" signal that the add methods check before
        /// calling Init.
        /// </summary>
        private System.Runtime.InteropServices.ComTypes.IConnectionPoint m_ConnectionPoint;

        // Initializes the connection with the connection point container
        // and gets the appropriate connecition point from it
        private void Init()
        {
            System.Runtime.InteropServices.ComTypes.IConnectionPoint tmp1 = null;
            // The GUID built from these bytes identifies the event source interface whose
            // connection point is requested. If the lookup throws, m_ConnectionPoint stays null
            // and the list is not created, so a later add runs Init again.
            Guid tmpGuid = new Guid(new byte[] { 24, 26, 120, 93, 90, 74, 143, 74, 155, 84, 250, 27, 72, 54, 132, 108 });
            m_ConnectionPointContainer.FindConnectionPoint(ref tmpGuid, out tmp1);
            m_ConnectionPoint = (System.Runtime.InteropServices.ComTypes.IConnectionPoint)((object)(tmp1));
            // The list is created together with the connection point, so after Init both are
            // non-null.
            m_aEventSinkHelpers = new System.Collections.ArrayList();
        }

        // Adds the given delegate to the list of event sinks to notify when the 
        // PageExported event gets fired.
        public void add_PageExported(_IDocumentExporterEvents_PageExportedEventHandler pHandler)
        {
            // Locking on the provider instance serializes every add and remove. The finally block
            // releases the lock even when Init or Advise throws.
            System.Threading.Monitor.Enter((object)(this));
            try {
                if (m_ConnectionPoint == null) {
                    Init();
                }
                // A new helper is made for every call, even for a delegate already added. Adding
                // the same handler twice gives two sinks, two cookies and two deliveries per
                // event, and one remove detaches only one of them.
                _IDocumentExporterEvents_SinkHelper tmp1 = new _IDocumentExporterEvents_SinkHelper();
                int tmpCookie = 0;
                // If Advise throws, the helper is never stored, so the list holds only advised
                // helpers.
                m_ConnectionPoint.Advise(tmp1, out tmpCookie);
                tmp1.m_dwCookie = tmpCookie;
                tmp1.m_PageExportedDelegate = pHandler;
                // The list keeps the helper reachable while it is advised and lets remove find its
                // cookie.
                m_aEventSinkHelpers.Add(tmp1);
            }
            finally {
                System.Threading.Monitor.Exit((object)(this));
            }
        }

        // Removes the given delegate from the list of event sinks to notify when
        // the PageExported event gets fired.
        public void remove_PageExported(_IDocumentExporterEvents_PageExportedEventHandler pHandler)
        {
            System.Threading.Monitor.Enter((object)(this));
            try {
                // A null list means nothing is subscribed, so the remove is a no-op. A handler
                // that was never added is also ignored.
                if (m_aEventSinkHelpers != null) {
                    // count is the size before removal. Example: for helpers [A, B], removing B
                    // misses at i=0, matches at i=1, removes index 1 and unadvises B's cookie, and
                    // because count is 2 the connection is kept.
                    int count = m_aEventSinkHelpers.Count;
                    int i = 0;
                    if (i < count) {
                        do {
                            _IDocumentExporterEvents_SinkHelper tmp1 = (_IDocumentExporterEvents_SinkHelper)(m_aEventSinkHelpers[i]);
                            // Delegate Equals compares target and method, so an equivalent
                            // delegate instance matches. Helpers created for InvalidChecksum have
                            // null here and are skipped.
                            if ((tmp1.m_PageExportedDelegate != null) && tmp1.m_PageExportedDelegate.Equals(pHandler)) {
                                m_aEventSinkHelpers.RemoveAt(i);
                                m_ConnectionPoint.Unadvise(tmp1.m_dwCookie);
                                // Because count was read before RemoveAt, count <= 1 means the
                                // list is now empty. The connection point is released and both
                                // fields are nulled, so the next add goes through Init again.
                                if (count <= 1) {
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject((object)(m_ConnectionPoint));
                                    m_ConnectionPoint = null;
                                    m_aEventSinkHelpers = null;
                                }
                                // The loop stops at the first match, so the indices shifted by
                                // RemoveAt are never read.
                                break;
                            }
                            i = (i + 1);
                        } while (i < count);
                    }
                }
            }
            finally {
                System.Threading.Monitor.Exit((object)(this));
            }
        }

        // Adds the given delegate to the list of event sinks to notify when the 
        // InvalidChecksum event gets fired.
        public void add_InvalidChecksum(_IDocumentExporterEvents_InvalidChecksumEventHandler pHandler)
        {
            // Same steps as add_PageExported, except the helper carries the InvalidChecksum
            // delegate. Helpers for both events share one list and one connection point.
            System.Threading.Monitor.Enter((object)(this));
            try {
                if (m_ConnectionPoint == null) {
                    Init();
                }
                _IDocumentExporterEvents_SinkHelper tmp1 = new _IDocumentExporterEvents_SinkHelper();
                int tmpCookie = 0;
                m_ConnectionPoint.Advise(tmp1, out tmpCookie);
                tmp1.m_dwCookie = tmpCookie;
                tmp1.m_InvalidChecksumDelegate = pHandler;
                m_aEventSinkHelpers.Add(tmp1);
            }
            finally {
                System.Threading.Monitor.Exit((object)(this));
            }
        }

        // Removes the given delegate from the list of event sinks to notify when
        // the InvalidChecksum event gets fired.
        public void remove_InvalidChecksum(_IDocumentExporterEvents_InvalidChecksumEventHandler pHandler)
        {
            System.Threading.Monitor.Enter((object)(this));
            try {
                if (m_aEventSinkHelpers != null) {
                    int count = m_aEventSinkHelpers.Count;
                    int i = 0;
                    if (i < count) {
                        do {
                            _IDocumentExporterEvents_SinkHelper tmp1 = (_IDocumentExporterEvents_SinkHelper)(m_aEventSinkHelpers[i]);
                            // Helpers created for PageExported have a null InvalidChecksum
                            // delegate and are skipped here.
                            if ((tmp1.m_InvalidChecksumDelegate != null) && tmp1.m_InvalidChecksumDelegate.Equals(pHandler)) {
                                m_aEventSinkHelpers.RemoveAt(i);
                                m_ConnectionPoint.Unadvise(tmp1.m_dwCookie);
                                // The list holds helpers for both events, so the connection point
                                // is released only when the removed helper was the last one of
                                // either kind.
                                if (count <= 1) {
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject((object)(m_ConnectionPoint));
                                    m_ConnectionPoint = null;
                                    m_aEventSinkHelpers = null;
                                }
                                break;
                            }
                            i = (i + 1);
                        } while (i < count);
                    }
                }
            }
            finally {
                System.Threading.Monitor.Exit((object)(this));
            }
        }

        // Creates a new instance of the event provider class.
        public _IDocumentExporterEvents_EventProvider(object container)
        {
            // The cast throws InvalidCastException if the container does not implement
            // IConnectionPointContainer. Nothing is connected until the first add.
            m_ConnectionPointContainer = (System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)(container);
        }

        // Implements the Dispose pattern
        public void Dispose()
        {
            // Only finalization is suppressed. Advised sinks and the connection point are left as
            // they are and are detached only through the remove methods.
            GC.SuppressFinalize(this);
        }
    }

    // Event sink helper class for _IDocumentImporterEvents
    [ClassInterface(ClassInterfaceType.None)]
    [TypeLibType(TypeLibTypeFlags.FHidden)]
    public sealed class _IDocumentImporterEvents_SinkHelper : _IDocumentImporterEvents
    {
        /// <summary>
        /// This is the only delegate slot on this helper, so each importer helper serves exactly
        /// one handler.
        /// </summary>
        public _IDocumentImporterEvents_PageImportedEventHandler m_PageImportedDelegate;

        /// <summary>
        /// Holds the Advise cookie, which remove_PageImported passes to Unadvise. It is 0 until
        /// set.
        /// </summary>
        public int m_dwCookie;

        public void PageImported(int ImportedPage, int TotalImportedPages, ref bool Cancel)
        {
            // The local copy guards the invoke against a concurrent reset of the field. A null
            // delegate, as in the moment between Advise and assignment, drops the event.
            _IDocumentImporterEvents_PageImportedEventHandler tmp1 = m_PageImportedDelegate;
            if (tmp1 != null) {
                tmp1(ImportedPage, TotalImportedPages, ref Cancel);
            }
        }

        internal _IDocumentImporterEvents_SinkHelper()
        {
            m_dwCookie = 0;
            m_PageImportedDelegate = null;
        }
    }

    // Event provider class for _IDocumentImporterEvents
    internal sealed class _IDocumentImporterEvents_EventProvider : _IDocumentImporterEvents_Event, IDisposable
    {
        private System.Runtime.InteropServices.ComTypes.IConnectionPointContainer m_ConnectionPointContainer;

        private System.Collections.ArrayList m_aEventSinkHelpers;

        private System.Runtime.InteropServices.ComTypes.IConnectionPoint m_ConnectionPoint;

        // Initializes the connection with the connection point container
        // and gets the appropriate connecition point from it
        private void Init()
        {
            System.Runtime.InteropServices.ComTypes.IConnectionPoint tmp1 = null;
            // Asks the container for the connection point of the importer event interface
            // identified by these bytes. It runs only when m_ConnectionPoint is null.
            Guid tmpGuid = new Guid(new byte[] { 192, 156, 168, 157, 135, 104, 235, 77, 177, 245, 81, 96, 8, 100, 116, 117 });
            m_ConnectionPointContainer.FindConnectionPoint(ref tmpGuid, out tmp1);
            m_ConnectionPoint = (System.Runtime.InteropServices.ComTypes.IConnectionPoint)((object)(tmp1));
            m_aEventSinkHelpers = new System.Collections.ArrayList();
        }

        // Adds the given delegate to the list of event sinks to notify when the 
        // PageImported event gets fired.
        public void add_PageImported(_IDocumentImporterEvents_PageImportedEventHandler pHandler)
        {
            // Add and remove lock the same instance, so the list and the connection point never
            // change under another thread's add or remove.
            System.Threading.Monitor.Enter((object)(this));
            try {
                if (m_ConnectionPoint == null) {
                    Init();
                }
                _IDocumentImporterEvents_SinkHelper tmp1 = new _IDocumentImporterEvents_SinkHelper();
                int tmpCookie = 0;
                // The cookie is stored on the helper right after Advise, because remove needs it
                // to Unadvise this specific sink.
                m_ConnectionPoint.Advise(tmp1, out tmpCookie);
                tmp1.m_dwCookie = tmpCookie;
                tmp1.m_PageImportedDelegate = pHandler;
                m_aEventSinkHelpers.Add(tmp1);
            }
            finally {
                System.Threading.Monitor.Exit((object)(this));
            }
        }

        // Removes the given delegate from the list of event sinks to notify when
        // the PageImported event gets fired.
        public void remove_PageImported(_IDocumentImporterEvents_PageImportedEventHandler pHandler)
        {
            System.Threading.Monitor.Enter((object)(this));
            try {
                // If the list is null, the provider is disconnected and there is nothing to
                // remove.
                if (m_aEventSinkHelpers != null) {
                    int count = m_aEventSinkHelpers.Count;
                    int i = 0;
                    if (i < count) {
                        do {
                            _IDocumentImporterEvents_SinkHelper tmp1 = (_IDocumentImporterEvents_SinkHelper)(m_aEventSinkHelpers[i]);
                            // Only the first helper whose delegate equals pHandler is removed and
                            // unadvised.
                            if ((tmp1.m_PageImportedDelegate != null) && tmp1.m_PageImportedDelegate.Equals(pHandler)) {
                                m_aEventSinkHelpers.RemoveAt(i);
                                m_ConnectionPoint.Unadvise(tmp1.m_dwCookie);
                                // When the removed helper was the only one (count 1 before
                                // removal), the connection point is released and the list nulled.
                                if (count <= 1) {
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject((object)(m_ConnectionPoint));
                                    m_ConnectionPoint = null;
                                    m_aEventSinkHelpers = null;
                                }
                                break;
                            }
                            i = (i + 1);
                        } while (i < count);
                    }
                }
            }
            finally {
                System.Threading.Monitor.Exit((object)(this));
            }
        }

        // Creates a new instance of the event provider class.
        public _IDocumentImporterEvents_EventProvider(object container)
        {
            // The constructor only stores the container. The connection point is looked up lazily
            // on the first add.
            m_ConnectionPointContainer = (System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)(container);
        }

        // Implements the Dispose pattern
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }

    // Event sink helper class for _IOCREngineEvents
    [ClassInterface(ClassInterfaceType.None)]
    [TypeLibType(TypeLibTypeFlags.FHidden)]
    public sealed class _IOCREngineEvents_SinkHelper : _IOCREngineEvents
    {
        /// <summary>
        /// The single delegate forwarded by PageCompleted. It is null until the provider assigns it
        /// after Advise.
        /// </summary>
        public _IOCREngineEvents_PageCompletedEventHandler m_PageCompletedDelegate;

        public int m_dwCookie;

        /// <summary>
        /// Receives per-page completion from the COM source with the page and running total.
        /// Setting Cancel in the handler passes the value back through the ref parameter.
        /// </summary>
        public void PageCompleted(int CompletedPage, int TotalCompletedPages, ref bool Cancel)
        {
            _IOCREngineEvents_PageCompletedEventHandler tmp1 = m_PageCompletedDelegate;
            if (tmp1 != null) {
                tmp1(CompletedPage, TotalCompletedPages, ref Cancel);
            }
        }

        internal _IOCREngineEvents_SinkHelper()
        {
            m_dwCookie = 0;
            m_PageCompletedDelegate = null;
        }
    }

    // Event provider class for _IOCREngineEvents
    internal sealed class _IOCREngineEvents_EventProvider : _IOCREngineEvents_Event, IDisposable
    {
        private System.Runtime.InteropServices.ComTypes.IConnectionPointContainer m_ConnectionPointContainer;

        private System.Collections.ArrayList m_aEventSinkHelpers;

        private System.Runtime.InteropServices.ComTypes.IConnectionPoint m_ConnectionPoint;

        // Initializes the connection with the connection point container
        // and gets the appropriate connecition point from it
        private void Init()
        {
            System.Runtime.InteropServices.ComTypes.IConnectionPoint tmp1 = null;
            // Looks up the connection point for the OCR engine event interface named by these
            // bytes.
            Guid tmpGuid = new Guid(new byte[] { 15, 94, 93, 103, 17, 204, 36, 64, 185, 177, 210, 64, 207, 66, 227, 243 });
            m_ConnectionPointContainer.FindConnectionPoint(ref tmpGuid, out tmp1);
            m_ConnectionPoint = (System.Runtime.InteropServices.ComTypes.IConnectionPoint)((object)(tmp1));
            m_aEventSinkHelpers = new System.Collections.ArrayList();
        }

        // Adds the given delegate to the list of event sinks to notify when the 
        // PageCompleted event gets fired.
        public void add_PageCompleted(_IOCREngineEvents_PageCompletedEventHandler pHandler)
        {
            // The first add after construction, or after the last remove, re-runs Init and gets a
            // fresh connection point.
            System.Threading.Monitor.Enter((object)(this));
            try {
                if (m_ConnectionPoint == null) {
                    Init();
                }
                // Each subscription gets its own sink and cookie, so one handler added twice
                // receives each event twice.
                _IOCREngineEvents_SinkHelper tmp1 = new _IOCREngineEvents_SinkHelper();
                int tmpCookie = 0;
                m_ConnectionPoint.Advise(tmp1, out tmpCookie);
                tmp1.m_dwCookie = tmpCookie;
                tmp1.m_PageCompletedDelegate = pHandler;
                m_aEventSinkHelpers.Add(tmp1);
            }
            finally {
                System.Threading.Monitor.Exit((object)(this));
            }
        }

        // Removes the given delegate from the list of event sinks to notify when
        // the PageCompleted event gets fired.
        public void remove_PageCompleted(_IOCREngineEvents_PageCompletedEventHandler pHandler)
        {
            System.Threading.Monitor.Enter((object)(this));
            try {
                if (m_aEventSinkHelpers != null) {
                    int count = m_aEventSinkHelpers.Count;
                    int i = 0;
                    if (i < count) {
                        do {
                            _IOCREngineEvents_SinkHelper tmp1 = (_IOCREngineEvents_SinkHelper)(m_aEventSinkHelpers[i]);
                            // Matching uses delegate equality, so a new delegate built from the
                            // same method and target removes an earlier subscription.
                            if ((tmp1.m_PageCompletedDelegate != null) && tmp1.m_PageCompletedDelegate.Equals(pHandler)) {
                                m_aEventSinkHelpers.RemoveAt(i);
                                m_ConnectionPoint.Unadvise(tmp1.m_dwCookie);
                                // A count of 1 read before removal means this was the last sink,
                                // so the shared connection point is released.
                                if (count <= 1) {
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject((object)(m_ConnectionPoint));
                                    m_ConnectionPoint = null;
                                    m_aEventSinkHelpers = null;
                                }
                                break;
                            }
                            i = (i + 1);
                        } while (i < count);
                    }
                }
            }
            finally {
                System.Threading.Monitor.Exit((object)(this));
            }
        }

        // Creates a new instance of the event provider class.
        public _IOCREngineEvents_EventProvider(object container)
        {
            // The constructor casts the container and does nothing more. An object without
            // IConnectionPointContainer fails here rather than on the first add.
            m_ConnectionPointContainer = (System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)(container);
        }

        // Implements the Dispose pattern
        public void Dispose()
        {
            // Suppresses finalization and nothing else. Subscriptions remain until removed.
            GC.SuppressFinalize(this);
        }
    }

    // Event sink helper class for _ITextExtractorEvents
    [ClassInterface(ClassInterfaceType.None)]
    [TypeLibType(TypeLibTypeFlags.FHidden)]
    public sealed class _ITextExtractorEvents_SinkHelper : _ITextExtractorEvents
    {
        /// <summary>
        /// Holds the handler for PageTextExtracted, and each helper serves one subscription.
        /// </summary>
        public _ITextExtractorEvents_PageTextExtractedEventHandler m_PageTextExtractedDelegate;

        public int m_dwCookie;

        /// <summary>
        /// Passes the extracted page, the running total and Cancel by reference to the stored
        /// handler, and does nothing if none is set.
        /// </summary>
        public void PageTextExtracted(int TextExtractedPage, int TotalTextExtractedPages, ref bool Cancel)
        {
            _ITextExtractorEvents_PageTextExtractedEventHandler tmp1 = m_PageTextExtractedDelegate;
            if (tmp1 != null) {
                tmp1(TextExtractedPage, TotalTextExtractedPages, ref Cancel);
            }
        }

        internal _ITextExtractorEvents_SinkHelper()
        {
            m_dwCookie = 0;
            m_PageTextExtractedDelegate = null;
        }
    }

    // Event provider class for _ITextExtractorEvents
    internal sealed class _ITextExtractorEvents_EventProvider : _ITextExtractorEvents_Event, IDisposable
    {
        private System.Runtime.InteropServices.ComTypes.IConnectionPointContainer m_ConnectionPointContainer;

        private System.Collections.ArrayList m_aEventSinkHelpers;

        private System.Runtime.InteropServices.ComTypes.IConnectionPoint m_ConnectionPoint;

        // Initializes the connection with the connection point container
        // and gets the appropriate connecition point from it
        private void Init()
        {
            System.Runtime.InteropServices.ComTypes.IConnectionPoint tmp1 = null;
            // Requests the connection point for the text extractor event interface identified by
            // these bytes.
            Guid tmpGuid = new Guid(new byte[] { 150, 46, 90, 115, 104, 173, 124, 75, 156, 43, 81, 202, 137, 155, 162, 165 });
            m_ConnectionPointContainer.FindConnectionPoint(ref tmpGuid, out tmp1);
            m_ConnectionPoint = (System.Runtime.InteropServices.ComTypes.IConnectionPoint)((object)(tmp1));
            m_aEventSinkHelpers = new System.Collections.ArrayList();
        }

        // Adds the given delegate to the list of event sinks to notify when the 
        // PageTextExtracted event gets fired.
        public void add_PageTextExtracted(_ITextExtractorEvents_PageTextExtractedEventHandler pHandler)
        {
            // The lock makes Init, Advise and the list update one step with respect to other adds
            // and removes on this provider.
            System.Threading.Monitor.Enter((object)(this));
            try {
                if (m_ConnectionPoint == null) {
                    Init();
                }
                _ITextExtractorEvents_SinkHelper tmp1 = new _ITextExtractorEvents_SinkHelper();
                int tmpCookie = 0;
                m_ConnectionPoint.Advise(tmp1, out tmpCookie);
                tmp1.m_dwCookie = tmpCookie;
                // The delegate is assigned after Advise, so callbacks arriving before this line
                // find null and are dropped.
                tmp1.m_PageTextExtractedDelegate = pHandler;
                m_aEventSinkHelpers.Add(tmp1);
            }
            finally {
                System.Threading.Monitor.Exit((object)(this));
            }
        }

        // Removes the given delegate from the list of event sinks to notify when
        // the PageTextExtracted event gets fired.
        public void remove_PageTextExtracted(_ITextExtractorEvents_PageTextExtractedEventHandler pHandler)
        {
            System.Threading.Monitor.Enter((object)(this));
            try {
                // Skips the search when no helper has been added or all have been removed.
                if (m_aEventSinkHelpers != null) {
                    int count = m_aEventSinkHelpers.Count;
                    int i = 0;
                    if (i < count) {
                        do {
                            _ITextExtractorEvents_SinkHelper tmp1 = (_ITextExtractorEvents_SinkHelper)(m_aEventSinkHelpers[i]);
                            // Helpers are tested in the order they were added, and the search
                            // stops at the first equal delegate.
                            if ((tmp1.m_PageTextExtractedDelegate != null) && tmp1.m_PageTextExtractedDelegate.Equals(pHandler)) {
                                m_aEventSinkHelpers.RemoveAt(i);
                                m_ConnectionPoint.Unadvise(tmp1.m_dwCookie);
                                // Because count is the pre-removal size, this branch runs only
                                // when the list became empty. It releases the connection point so
                                // the next add reconnects through Init.
                                if (count <= 1) {
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject((object)(m_ConnectionPoint));
                                    m_ConnectionPoint = null;
                                    m_aEventSinkHelpers = null;
                                }
                                break;
                            }
                            i = (i + 1);
                        } while (i < count);
                    }
                }
            }
            finally {
                System.Threading.Monitor.Exit((object)(this));
            }
        }

        // Creates a new instance of the event provider class.
        public _ITextExtractorEvents_EventProvider(object container)
        {
            // Stores the container for Init. No COM calls are made until a handler is added.
            m_ConnectionPointContainer = (System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)(container);
        }

        // Implements the Dispose pattern
        public void Dispose()
        {
            // Only suppresses finalization. Remove handlers to unadvise their sinks.
            GC.SuppressFinalize(this);
        }
    }
   
}
