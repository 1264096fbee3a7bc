/*
 * Declares the managed view of a COM document-processing component: dual interfaces for export,
 * import, list import, OCR, text extraction and watermark setup; creatable classes bound to them
 * by CLSID; integer enums passed as arguments; and dispatch-only event interfaces with matching
 * delegates. No method has a managed body, so the runtime forwards each call through COM to the
 * native object. Strings are marshaled as BSTR, objects as IDispatch pointers and object results
 * as VARIANT. Callers create a class such as TextExtractorClass, call its methods, and may handle
 * progress events that report a page number, a total page count and a Cancel flag.
 */
namespace DocumentProcessor82
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The Guid is the IID used for QueryInterface, and TypeLibType 0x10C0 combines the dual,
    /// nonextensible and dispatchable flags, so the member order below fixes the vtable layout and
    /// must not be changed, while the DispIds serve late-bound callers.
    /// </summary>
    [ComImport, Guid("3C5B630D-A1E8-4918-A380-41C6EE1471A4"), TypeLibType((short) 0x10C0)]
    public interface IDocumentExporter
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
        void AddSourcePages([In, MarshalAs(UnmanagedType.IDispatch)] object MarkedPages);
        /// <summary>
        /// The VARIANT result arrives as a boxed managed object whose runtime type is whatever the
        /// native side places in it, so callers must check or cast it.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(9)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object Export();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(10)]
        void ExportToFile([In, MarshalAs(UnmanagedType.BStr)] string FileName);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x11)]
        void ClearCache();
        /// <summary>
        /// SpecialName marks this and the two resolution members as getters of parameterized
        /// properties keyed by a page; C# cannot use them as properties, so callers invoke them as
        /// methods and pass the page as an IDispatch object.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), SpecialName, DispId(0x13)]
        int get_ImageHeight([In, MarshalAs(UnmanagedType.IDispatch)] object Page);
        [MethodImpl(MethodImplOptions.InternalCall), SpecialName, DispId(0x19)]
        int get_ImageXResolution([In, MarshalAs(UnmanagedType.IDispatch)] object Page);
        [MethodImpl(MethodImplOptions.InternalCall), SpecialName, DispId(0x1a)]
        int get_ImageYResolution([In, MarshalAs(UnmanagedType.IDispatch)] object Page);
        /// <summary>
        /// The argument is marshaled as an interface pointer, and WatermarkSpecificationClass
        /// implements WatermarkSpecification, so an instance of that class can be passed here.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x1b)]
        void AddWatermark([In, MarshalAs(UnmanagedType.Interface)] WatermarkSpecification Watermark);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(0x1c)]
        void ClearWatermarks();
    }

    [ComImport, Guid("BD6895A5-C881-43E1-92D2-D32B3367BFCC"), TypeLibType((short) 0x10C0)]
    public interface IImportEngine
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
        void ImportFromFile([In, MarshalAs(UnmanagedType.BStr)] string FileName, [In, MarshalAs(UnmanagedType.IDispatch)] object TargetFolder);
    }

    /// <summary>
    /// Both GetAllReferencedFiles and AllReferencedFilesExist take no arguments, so whatever list
    /// they work on is held as state inside the native object.
    /// </summary>
    [ComImport, Guid("8921BD89-7756-4BC7-9BEE-ABED9860813D"), TypeLibType((short) 0x10C0)]
    public interface IListImporter
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(3)]
        bool AllReferencedFilesExist();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(4)]
        void ImportListFile();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(13)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object GetAllReferencedFiles();
        /// <summary>
        /// This is an ordinary COM method with DispId 15; calling it does not release the runtime
        /// callable wrapper, which stays alive until the runtime or Marshal.ReleaseComObject frees
        /// it.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(15)]
        void Dispose();
    }

    [ComImport, Guid("CFEA7C15-B099-46EA-80DF-BB3F8A32751B"), TypeLibType((short) 0x10C0)]
    public interface IOCREngine
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(3)]
        void OCRMarkedPages([In, MarshalAs(UnmanagedType.IDispatch)] object DocumentPages);
    }

    [ComImport, Guid("BB6AF26D-B131-4336-BD8E-F3E45A3D1985"), TypeLibType((short) 0x10C0)]
    public interface ITextExtractor
    {
        /// <summary>
        /// PageIndex and PageAction cross as plain integers, so the numeric values of
        /// Import_Page_Action, not their names, decide what the native side does.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
        void ExtractText([In, MarshalAs(UnmanagedType.IDispatch)] object Document, [In] int PageIndex, [In] Import_Page_Action PageAction);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
        void ExtractTextFromFile([In, MarshalAs(UnmanagedType.BStr)] string FileName, [In, MarshalAs(UnmanagedType.IDispatch)] object Document, [In] int PageIndex, [In] Import_Page_Action PageAction);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(3)]
        Document_Type_Support CanExtractText([In, MarshalAs(UnmanagedType.BStr)] string Extension);
    }

    [ComImport, Guid("ADADB211-08FC-4661-B38E-3A0934009CC8"), TypeLibType((short) 0x10C0)]
    public interface IWatermarkSpecification
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(10)]
        void InitializeFromTag([In, MarshalAs(UnmanagedType.IDispatch)] object Tag);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(11)]
        void InitializeFromGroupWatermark([In, MarshalAs(UnmanagedType.BStr)] string Text, [In, MarshalAs(UnmanagedType.IDispatch)] object Database);
    }

    /// <summary>
    /// Each value equals its angle in degrees, for example ROTATION_DEGREES_270 is 270, so the
    /// value can be used as the angle.
    /// </summary>
    public enum Image_Rotation_Amount
    {
        ROTATION_DEGREES_0 = 0,
        ROTATION_DEGREES_180 = 180,
        ROTATION_DEGREES_270 = 270,
        ROTATION_DEGREES_90 = 90
    }

    /// <summary>
    /// ComImport with this Guid makes new ImportEngineClass() create the native object by CLSID;
    /// ClassInterface None means no class interface is generated, and TypeLibType 2 marks the class
    /// as creatable.
    /// </summary>
    [ComImport, ClassInterface(ClassInterfaceType.None), Guid("1CD9B570-D03E-40E7-A7E1-43651FD8024B"), TypeLibType((short) 2)]
    public class ImportEngineClass : IImportEngine, ImportEngine
    {
        // Methods
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
        public virtual extern void ImportFromFile([In, MarshalAs(UnmanagedType.BStr)] string FileName, [In, MarshalAs(UnmanagedType.IDispatch)] object TargetFolder);
    }

    /// <summary>
    /// Members are listed by name, not by value; the values run 0 to 3, and since INSERT is 0, an
    /// unset or default Import_Page_Action means insert.
    /// </summary>
    public enum Import_Page_Action
    {
        IMPORT_PAGE_ACTION_APPEND = 2,
        IMPORT_PAGE_ACTION_INSERT = 0,
        IMPORT_PAGE_ACTION_MERGE = 3,
        IMPORT_PAGE_ACTION_OVERWRITE = 1
    }

    /// <summary>
    /// The methods are listed alphabetically; each one is bound to the native method through its
    /// DispId and interface, not through its position in the class.
    /// </summary>
    [ComImport, TypeLibType((short) 2), Guid("CE54786F-6C71-4E90-8927-3E6824BF327C"), ClassInterface(ClassInterfaceType.None)]
    public class ListImporterClass : IListImporter, ListImporter
    {
        // Methods
        [MethodImpl(MethodImplOptions.InternalCall), DispId(3)]
        public virtual extern bool AllReferencedFilesExist();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(15)]
        public virtual extern void Dispose();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(13)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object GetAllReferencedFiles();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(4)]
        public virtual extern void ImportListFile();
    }

    /// <summary>
    /// The values are sparse, and default(Log_Level) is 0, which names no member, so a field left
    /// unset holds a value the component may not expect.
    /// </summary>
    public enum Log_Level
    {
        LOGLEVEL_CRITICAL = 1,
        LOGLEVEL_DEBUG = 100,
        LOGLEVEL_IMPORTANT = 5,
        LOGLEVEL_INFORMATIONAL = 10
    }

    /// <summary>
    /// The ComSourceInterfaces string is a null-separated, double-null-terminated list that names
    /// _IOCREngineEvents as the interface this class raises events through.
    /// </summary>
    [ComImport, Guid("1328A97F-2D53-4AED-B55D-DA10787534D0"), ClassInterface(ClassInterfaceType.None), ComSourceInterfaces("DocumentProcessor82._IOCREngineEvents\0\0"), TypeLibType((short) 2)]
    public class OCREngineClass : IOCREngine, OCREngine, _IOCREngineEvents_Event
    {
        // Methods
        [MethodImpl(MethodImplOptions.InternalCall), DispId(3)]
        public virtual extern void OCRMarkedPages([In, MarshalAs(UnmanagedType.IDispatch)] object DocumentPages);
    }

    /// <summary>
    /// No member has the value 0, so a default OCR_Optimization_Mode names no mode and should be
    /// set explicitly.
    /// </summary>
    public enum OCR_Optimization_Mode
    {
        OCR_OPTIMIZATION_ACCURACY = 3,
        OCR_OPTIMIZATION_BALANCED = 2,
        OCR_OPTIMIZATION_SPEED = 1
    }

    /// <summary>
    /// Events are raised through _ITextExtractorEvents, and their handlers use the
    /// PageTextExtracted delegate signature.
    /// </summary>
    [ComImport, Guid("CD208FF0-F212-4D5D-AB75-86211A5A34A1"), ComSourceInterfaces("DocumentProcessor82._ITextExtractorEvents\0\0"), TypeLibType((short) 2), ClassInterface(ClassInterfaceType.None)]
    public class TextExtractorClass : ITextExtractor, TextExtractor, _ITextExtractorEvents_Event
    {
        // Methods
        [MethodImpl(MethodImplOptions.InternalCall), DispId(3)]
        public virtual extern Document_Type_Support CanExtractText([In, MarshalAs(UnmanagedType.BStr)] string Extension);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
        public virtual extern void ExtractText([In, MarshalAs(UnmanagedType.IDispatch)] object Document, [In] int PageIndex, [In] Import_Page_Action PageAction);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
        public virtual extern void ExtractTextFromFile([In, MarshalAs(UnmanagedType.BStr)] string FileName, [In, MarshalAs(UnmanagedType.IDispatch)] object Document, [In] int PageIndex, [In] Import_Page_Action PageAction);
    }

    /// <summary>
    /// AUTO_DETECT is 0, so a default or unset Text_Encoding asks for auto-detection.
    /// </summary>
    public enum Text_Encoding
    {
        TEXT_ENCODING_ANSI = 1,
        TEXT_ENCODING_AUTO_DETECT = 0,
        TEXT_ENCODING_UNICODE = 2,
        TEXT_ENCODING_UTF16BE = 3,
        TEXT_ENCODING_UTF8 = 4
    }

    [ComImport, Guid("FD3E0D94-056E-4480-B204-FF39FDCAE376"), TypeLibType((short) 2), ClassInterface(ClassInterfaceType.None)]
    public class WatermarkSpecificationClass : IWatermarkSpecification, WatermarkSpecification
    {
        // Methods
        [MethodImpl(MethodImplOptions.InternalCall), DispId(11)]
        public virtual extern void InitializeFromGroupWatermark([In, MarshalAs(UnmanagedType.BStr)] string Text, [In, MarshalAs(UnmanagedType.IDispatch)] object Database);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(10)]
        public virtual extern void InitializeFromTag([In, MarshalAs(UnmanagedType.IDispatch)] object Tag);
    }

    /// <summary>
    /// InterfaceIsIDispatch makes this a dispatch-only event interface, so the native side calls
    /// handlers by DispId through IDispatch::Invoke rather than through a vtable.
    /// </summary>
    [ComImport, Guid("5D781A18-4A5A-4A8F-9B54-FA1B4836846C"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeLibType((short) 0x1000)]
    public interface _IDocumentExporterEvents
    {
        /// <summary>
        /// The handler receives the current page number, the total page count and a Cancel flag
        /// passed by reference.
        /// </summary>
        [DispId(1), MethodImpl(MethodImplOptions.InternalCall)]
        void PageExported([In] int PageNumber, [In] int TotalPages, [In] ref bool Cancel);
        [DispId(2), MethodImpl(MethodImplOptions.InternalCall)]
        void InvalidChecksum([In] ref bool Cancel);
    }

    /// <summary>
    /// ComVisible false keeps these delegates out of COM; each one mirrors the parameter list of
    /// its event method so handlers match the native callback.
    /// </summary>
    [ComVisible(false)]
    public delegate void _IDocumentExporterEvents_InvalidChecksumEventHandler([In] ref bool Cancel);

    [ComVisible(false)]
    public delegate void _IDocumentExporterEvents_PageExportedEventHandler([In] int PageNumber, [In] int TotalPages, [In] ref bool Cancel);

    [ComImport, Guid("9DA89CC0-6887-4DEB-B1F5-516008647475"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeLibType((short) 0x1000)]
    public interface _IDocumentImporterEvents
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
        void PageImported([In] int PageNumber, [In] int TotalPages, [In] ref bool Cancel);
    }

    [ComVisible(false)]
    public delegate void _IDocumentImporterEvents_PageImportedEventHandler([In] int PageNumber, [In] int TotalPages, [In] ref bool Cancel);

    /// <summary>
    /// OCREngineClass names this interface as its event source, so PageCompleted reports OCR
    /// progress one page at a time.
    /// </summary>
    [ComImport, TypeLibType((short) 0x1000), Guid("675D5E0F-CC11-4024-B9B1-D240CF42E3F3"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _IOCREngineEvents
    {
        [DispId(1), MethodImpl(MethodImplOptions.InternalCall)]
        void PageCompleted([In] int PageNumber, [In] int TotalPages, [In] ref bool Cancel);
    }

    [ComVisible(false)]
    public delegate void _IOCREngineEvents_PageCompletedEventHandler([In] int PageNumber, [In] int TotalPages, [In] ref bool Cancel);

    /// <summary>
    /// TextExtractorClass names this interface as its event source, and its single
    /// PageTextExtracted callback carries the same page, total and Cancel arguments as the other
    /// events.
    /// </summary>
    [ComImport, TypeLibType((short) 0x1000), Guid("735A2E96-AD68-4B7C-9C2B-51CA899BA2A5"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _ITextExtractorEvents
    {
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
        void PageTextExtracted([In] int PageNumber, [In] int TotalPages, [In] ref bool Cancel);
    }

    [ComVisible(false)]
    public delegate void _ITextExtractorEvents_PageTextExtractedEventHandler([In] int PageNumber, [In] int TotalPages, [In] ref bool Cancel);
}
