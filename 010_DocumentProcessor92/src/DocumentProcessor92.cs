/*
 * Declares the managed COM interop bindings for a document-processing component. These are
 * dispatchable interfaces named by GUIDs, classes whose extern members forward to a COM object,
 * and the integer enums that cross the boundary. Code creates one of the *Class types with new,
 * which the runtime turns into COM activation using that class's GUID, and then calls through the
 * matching interface. Marshalling attributes convert each argument: strings become BSTRs, object
 * arguments become IDispatch pointers, and object results arrive as VARIANTs. No member here has a
 * managed body, so all behaviour, state and any required order of calls lie in the COM server.
 */
namespace DocumentProcessor92 {
    /// <summary>
    /// These numbers are the integers the COM side receives through IDocumentExporter.Format, so
    /// members must not be renumbered. Because TIFF is 0, default(Document_Format) and any unset
    /// field of this type mean DOCUMENT_FORMAT_TIFF.
    /// </summary>
    public enum Document_Format : int {
        DOCUMENT_FORMAT_TIFF = 0,
        DOCUMENT_FORMAT_PNG = 1,
        DOCUMENT_FORMAT_TWO_COLOR_PNG = 2,
        /// <summary>
        /// The numbering jumps from 2 to 4. Casting 3 to Document_Format still compiles, but yields
        /// a value with no name, for which Enum.IsDefined returns false.
        /// </summary>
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
        DOCUMENT_FORMAT_EMBED_FAVOR_PDFA = 18,
    }
    
    /// <summary>
    /// This is the result type of ITextExtractor.CanExtractText. Numbering starts at 1, so 0, the
    /// default of the type, matches no member. A switch over the result should handle unnamed
    /// values on its own path rather than assume one of the three.
    /// </summary>
    public enum Document_Type_Support : int {
        DOCUMENT_TYPE_SUPPORTED = 1,
        DOCUMENT_TYPE_NOT_SUPPORTED = 2,
        DOCUMENT_TYPE_SUPPORTED_NO_APP = 3,
    }
    
    /// <summary>
    /// Because the interface is ComImport with a GUID, casting a COM object to it makes the runtime
    /// ask that object for this interface ID; a refusal surfaces as InvalidCastException. With no
    /// InterfaceType attribute the interface is treated as dual. Early-bound calls therefore use
    /// vtable slots in declaration order, while the DispIds serve late-bound IDispatch calls, so
    /// inserting or reordering members shifts every later slot.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("2414C58E-ADFB-4CA3-AF99-F97DAEFE5480")]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(((short)(4288)))]
    public interface IDocumentExporter {
        /// <summary>
        /// The argument is marshalled as an IDispatch pointer, so it has to be a COM object that
        /// exposes IDispatch; a plain managed value does not satisfy this.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void AddSourcePages([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object MarkedPages);
        
        /// <summary>
        /// The result comes back as a VARIANT converted to object, so its managed type depends on
        /// what the server puts in it and the caller must test or cast it.
        /// </summary>
        [System.Runtime.InteropServices.DispId(9)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        object Export();
        
        /// <summary>
        /// The file name is converted to a BSTR; any checks on the path are left to the COM side.
        /// </summary>
        [System.Runtime.InteropServices.DispId(10)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void ExportToFile([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string FileName);
        
        [System.Runtime.InteropServices.DispId(17)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void ClearCache();
        
        /// <summary>
        /// This is a property getter that takes an argument, exposed as a method because C#
        /// properties other than indexers cannot have parameters. Callers write
        /// get_ImageHeight(page) instead of reading a property.
        /// </summary>
        [System.Runtime.InteropServices.DispId(19)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        int get_ImageHeight([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object Page);
        
        /// <summary>
        /// Like get_ImageHeight, the page goes in as IDispatch. The X and Y resolutions are
        /// separate calls, so a caller needing both crosses the COM boundary twice.
        /// </summary>
        [System.Runtime.InteropServices.DispId(25)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        int get_ImageXResolution([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object Page);
        
        [System.Runtime.InteropServices.DispId(26)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        int get_ImageYResolution([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object Page);
        
        /// <summary>
        /// The watermark is marshalled as an interface pointer (UnmanagedType.Interface), unlike
        /// the page and folder arguments, which go as IDispatch.
        /// </summary>
        [System.Runtime.InteropServices.DispId(27)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void AddWatermark([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] WatermarkSpecification Watermark);
        
        [System.Runtime.InteropServices.DispId(28)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void ClearWatermarks();
        
        /// <summary>
        /// The properties below are the ones PdfExporter92 sets. They come after the members above
        /// so those keep their slots; their DispIds are numbered on from ClearWatermarks, not taken
        /// from the type library.
        /// </summary>
        [System.Runtime.InteropServices.DispId(29)]
        Document_Format Format { [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] get; [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] set; }
        
        /// <summary>
        /// Each accessor of these properties is an InternalCall, so every get and every set is its
        /// own call into the COM object; nothing is held on the managed side.
        /// </summary>
        [System.Runtime.InteropServices.DispId(30)]
        bool Annotate { [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] get; [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] set; }
        
        [System.Runtime.InteropServices.DispId(31)]
        bool BlackoutRedactions { [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] get; [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] set; }
        
        /// <summary>
        /// No range is enforced here: any int written to OutputBitDepth is passed straight to the
        /// COM object, which decides what it accepts.
        /// </summary>
        [System.Runtime.InteropServices.DispId(32)]
        int OutputBitDepth { [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] get; [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] set; }
        
        /// <summary>
        /// The folder is passed as IDispatch; PdfExporter92 hands in the document's parent folder.
        /// </summary>
        [System.Runtime.InteropServices.DispId(33)]
        object ParentFolder { [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] get; [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] [param: System.Runtime.InteropServices.In()] [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] set; }
        
        /// <summary>
        /// When set, an image whose stored checksum does not match raises InvalidChecksum.
        /// </summary>
        [System.Runtime.InteropServices.DispId(34)]
        bool VerifyImageChecksum { [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] get; [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] set; }
    }
    
    /// <summary>
    /// This interface has a single method. Its GUID is the ID requested when an object is cast to
    /// IImportEngine.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("EC78323B-E181-4AC5-B5ED-8153B64DD522")]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(((short)(4288)))]
    public interface IImportEngine {
        
        [System.Runtime.InteropServices.DispId(1)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void ImportFromFile([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string FileName, [System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object TargetFolder);
    }
    
    /// <summary>
    /// This interface has no InterfaceType attribute, so its four methods occupy vtable slots in
    /// the order written, whatever their DispIds.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("626681EF-F1CE-4E76-AC8B-2136AF86F02F")]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(((short)(4288)))]
    public interface IListImporter {
        
        [System.Runtime.InteropServices.DispId(3)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        bool AllReferencedFilesExist();
        
        [System.Runtime.InteropServices.DispId(4)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void ImportListFile();
        
        /// <summary>
        /// The VARIANT result becomes an object. When the server returns an array in it, the caller
        /// receives a managed array and must cast before indexing.
        /// </summary>
        [System.Runtime.InteropServices.DispId(13)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        object GetAllReferencedFiles();
        
        /// <summary>
        /// This is a COM method that happens to be named Dispose. IListImporter itself does not
        /// derive from IDisposable, so a using statement over a variable of this interface type
        /// will not call it, and it has to be invoked explicitly.
        /// </summary>
        [System.Runtime.InteropServices.DispId(15)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void Dispose();
    }
    
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("7A494BE6-FF02-46BA-9CE9-6C6DCF985573")]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(((short)(4288)))]
    public interface IOCREngine {
        
        /// <summary>
        /// The pages argument is marshalled as IDispatch, the same way
        /// IDocumentExporter.AddSourcePages takes its pages.
        /// </summary>
        [System.Runtime.InteropServices.DispId(3)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void OCRMarkedPages([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object DocumentPages);
        
        /// <summary>
        /// The engine IDs come back inside a VARIANT typed as object, so the caller inspects the
        /// runtime type before use.
        /// </summary>
        [System.Runtime.InteropServices.DispId(9)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        object GetOCREngineIDs();
    }
    
    /// <summary>
    /// These eleven methods map to DispIds 1 through 11 in declaration order, and
    /// SnapshotDriverClass mirrors them one for one.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("0DFCB65C-AADC-43EA-A191-B5BB201927E0")]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(((short)(4288)))]
    public interface ISnapshotDriver {
        
        [System.Runtime.InteropServices.DispId(1)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void AttachToPrinter([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string printerName);
        
        /// <summary>
        /// The returned BSTR is converted by the marshaller into a managed string.
        /// </summary>
        [System.Runtime.InteropServices.DispId(2)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        string GetPrinterName();
        
        /// <summary>
        /// The result is typed as System.Array rather than a typed array, so callers read elements
        /// through GetValue or cast the array.
        /// </summary>
        [System.Runtime.InteropServices.DispId(3)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        System.Array GetLocalMachineProfiles();
        
        [System.Runtime.InteropServices.DispId(4)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        System.Array GetCurrentUserProfiles();
        
        /// <summary>
        /// The settings object is marshalled as an interface pointer. PrepareBatch and
        /// CompleteBatch are independent calls in this declaration, so any pairing or ordering rule
        /// between them is kept by the COM server, not here.
        /// </summary>
        [System.Runtime.InteropServices.DispId(5)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void PrepareBatch([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] SnapshotDriverSettings newVal);
        
        [System.Runtime.InteropServices.DispId(6)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void CompleteBatch();
        
        /// <summary>
        /// Two results come back through out parameters, so callers must supply out variables for
        /// both. The output directory BSTR is turned into a managed string, and the timeout is
        /// passed as a plain int whose unit this declaration does not fix.
        /// </summary>
        [System.Runtime.InteropServices.DispId(7)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void WaitForJob([System.Runtime.InteropServices.In()] int timeout, out int pEntryId, [System.Runtime.InteropServices.Out()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] out string pOutputDirectory);
        
        /// <summary>
        /// The message and the numeric code are both returned through out parameters rather than a
        /// return value, so one call yields both.
        /// </summary>
        [System.Runtime.InteropServices.DispId(8)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void GetErrorInfo([System.Runtime.InteropServices.Out()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] out string pErrorMsg, out int pErrorCode);
        
        [System.Runtime.InteropServices.DispId(9)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void SetTemplate([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string templatename);
        
        /// <summary>
        /// The value is marshalled as a VARIANT, so any type convertible to one can be passed. For
        /// example, 42 goes across as VT_I4 and a string as VT_BSTR, and the server sees that type
        /// tag along with the value.
        /// </summary>
        [System.Runtime.InteropServices.DispId(10)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void AddFieldValue([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Field, [System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object newVal);
        
        [System.Runtime.InteropServices.DispId(11)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void AddTag([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Field);
    }
    
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("6A81F54B-51D9-4004-B9A7-98BCF0183917")]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(((short)(4288)))]
    public interface ITextExtractor {
        
        /// <summary>
        /// The page action crosses as its underlying int; for example, IMPORT_PAGE_ACTION_APPEND
        /// arrives as 2. The document must expose IDispatch.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void ExtractText([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object Document, [System.Runtime.InteropServices.In()] int PageIndex, [System.Runtime.InteropServices.In()] Import_Page_Action PageAction);
        
        /// <summary>
        /// This takes the same trailing arguments as ExtractText, preceded by a file name passed as
        /// a BSTR.
        /// </summary>
        [System.Runtime.InteropServices.DispId(2)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void ExtractTextFromFile([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string FileName, [System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object Document, [System.Runtime.InteropServices.In()] int PageIndex, [System.Runtime.InteropServices.In()] Import_Page_Action PageAction);
        
        /// <summary>
        /// The extension goes in as a BSTR. The answer is a Document_Type_Support read straight
        /// from the returned int, so values outside 1 to 3 survive unchanged as unnamed enum
        /// values.
        /// </summary>
        [System.Runtime.InteropServices.DispId(3)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        Document_Type_Support CanExtractText([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Extension);
    }
    
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("7FE75CCF-2EC4-4E1D-A382-2A41A7998098")]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(((short)(4288)))]
    public interface IWatermarkSpecification {
        
        /// <summary>
        /// The tag is taken as IDispatch, so it must be a COM object the server can call back into.
        /// </summary>
        [System.Runtime.InteropServices.DispId(10)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void InitializeFromTag([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object Tag);
        
        /// <summary>
        /// The text is sent as a BSTR and the database as an IDispatch pointer.
        /// </summary>
        [System.Runtime.InteropServices.DispId(11)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void InitializeFromGroupWatermark([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Text, [System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object Database);
    }
    
    /// <summary>
    /// Each value equals its angle in degrees, so (int)ROTATION_DEGREES_270 is 270. Casting an
    /// angle such as 45 produces an unnamed value rather than a rounded one.
    /// </summary>
    public enum Image_Rotation_Amount : int {
        ROTATION_DEGREES_0 = 0,
        ROTATION_DEGREES_90 = 90,
        ROTATION_DEGREES_180 = 180,
        ROTATION_DEGREES_270 = 270,
    }
    
    /// <summary>
    /// Because the class is ComImport, its GUID is used as the class ID: new ImportEngineClass()
    /// asks COM to create that object and returns a runtime wrapper around it. ComSourceInterfaces
    /// lists event interfaces as names separated by a null character and ended by a double null;
    /// here there is one name. ClassInterfaceType.None means no class interface is generated, so
    /// the object is reached through the interfaces listed.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.ComSourceInterfacesAttribute("DocumentProcessor92._IImportEngineEvents\0\0")]
    [System.Runtime.InteropServices.GuidAttribute("77092DF8-C25B-47C7-9E2D-89E7EBE1E48B")]
    [System.Runtime.InteropServices.ClassInterfaceAttribute(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(((short)(2)))]
    public class ImportEngineClass : IImportEngine, ImportEngine, _IImportEngineEvents_Event {
        /// <summary>
        /// Being extern and InternalCall, this has no managed body; the runtime routes the call to
        /// the COM object. Its DispId and signature have to stay identical to
        /// IImportEngine.ImportFromFile, which it implements.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void ImportFromFile([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string FileName, [System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object TargetFolder);
    }
    
    /// <summary>
    /// INSERT is 0, so an unset Import_Page_Action means insert. The values are passed as ints to
    /// ITextExtractor, so they must not be renumbered.
    /// </summary>
    public enum Import_Page_Action : int {
        IMPORT_PAGE_ACTION_INSERT = 0,
        IMPORT_PAGE_ACTION_OVERWRITE = 1,
        IMPORT_PAGE_ACTION_APPEND = 2,
        IMPORT_PAGE_ACTION_MERGE = 3,
    }
    
    /// <summary>
    /// This is created the same way as ImportEngineClass, but it names no event source interface,
    /// so it exposes no COM events.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("314C1F05-EC92-4285-8368-01AFE68F040E")]
    [System.Runtime.InteropServices.ClassInterfaceAttribute(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(((short)(2)))]
    public class ListImporterClass : IListImporter, ListImporter {
        /// <summary>
        /// Each extern member repeats the DispId of its IListImporter counterpart (3, 4, 13 and
        /// 15); changing one side without the other breaks the match.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(3)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern bool AllReferencedFilesExist();
        
        [System.Runtime.InteropServices.DispIdAttribute(4)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void ImportListFile();
        
        [System.Runtime.InteropServices.DispIdAttribute(13)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern object GetAllReferencedFiles();
        
        /// <summary>
        /// As on the interface, this is a COM call. The class's own declaration lists no
        /// IDisposable, so callers invoke it explicitly.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(15)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void Dispose();
    }
    
    /// <summary>
    /// The values rise from 1 for critical to 100 for debug, with gaps between them. Arithmetic
    /// such as adding one to a member does not land on another member.
    /// </summary>
    public enum Log_Level : int {
        LOGLEVEL_CRITICAL = 1,
        LOGLEVEL_IMPORTANT = 5,
        LOGLEVEL_INFORMATIONAL = 10,
        LOGLEVEL_DEBUG = 100,
    }
    
    /// <summary>
    /// The GUID serves as the class ID for new OCREngineClass(). The single event interface is
    /// named in the null-separated ComSourceInterfaces string.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.ComSourceInterfacesAttribute("DocumentProcessor92._IOCREngineEvents\0\0")]
    [System.Runtime.InteropServices.GuidAttribute("D2E0FDD0-8047-4476-8802-F9176DDA4429")]
    [System.Runtime.InteropServices.ClassInterfaceAttribute(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(((short)(2)))]
    public class OCREngineClass : IOCREngine, OCREngine, _IOCREngineEvents_Event {
        /// <summary>
        /// The DispIds 3 and 9 match IOCREngine; both members forward to the COM object without a
        /// managed body.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(3)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void OCRMarkedPages([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object DocumentPages);
        
        [System.Runtime.InteropServices.DispIdAttribute(9)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern object GetOCREngineIDs();
    }
    
    /// <summary>
    /// The numbering starts at 1, so the type's default of 0 is not a named mode and has to be set
    /// explicitly.
    /// </summary>
    public enum OCR_Optimization_Mode : int {
        OCR_OPTIMIZATION_SPEED = 1,
        OCR_OPTIMIZATION_BALANCED = 2,
        OCR_OPTIMIZATION_ACCURACY = 3,
    }
    
    /// <summary>
    /// The numbering starts at 1, so default(Profile_Registry) is 0 and names neither registry.
    /// </summary>
    public enum Profile_Registry : int {
        SNAPSHOT_CURRENT_USER = 1,
        SNAPSHOT_LOCAL_MACHINE = 2,
    }
    
    /// <summary>
    /// No ComSourceInterfaces attribute is present, so SnapshotDriverClass exposes no events. Its
    /// creation goes through its GUID as with the other classes.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("E0540886-B3D2-49DF-96F3-CC81F3F4AD00")]
    [System.Runtime.InteropServices.ClassInterfaceAttribute(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(((short)(2)))]
    public class SnapshotDriverClass : ISnapshotDriver, SnapshotDriver {
        /// <summary>
        /// From here on, each extern member repeats the DispId and signature of its ISnapshotDriver
        /// counterpart, in the same order, 1 through 11.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void AttachToPrinter([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string printerName);
        
        [System.Runtime.InteropServices.DispIdAttribute(2)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern string GetPrinterName();
        
        [System.Runtime.InteropServices.DispIdAttribute(3)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern System.Array GetLocalMachineProfiles();
        
        [System.Runtime.InteropServices.DispIdAttribute(4)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern System.Array GetCurrentUserProfiles();
        
        [System.Runtime.InteropServices.DispIdAttribute(5)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void PrepareBatch([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] SnapshotDriverSettings newVal);
        
        [System.Runtime.InteropServices.DispIdAttribute(6)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void CompleteBatch();
        
        /// <summary>
        /// The out parameters behave as on ISnapshotDriver.WaitForJob, since this member is that
        /// method's implementation.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(7)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void WaitForJob([System.Runtime.InteropServices.In()] int timeout, out int pEntryId, [System.Runtime.InteropServices.Out()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] out string pOutputDirectory);
        
        [System.Runtime.InteropServices.DispIdAttribute(8)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void GetErrorInfo([System.Runtime.InteropServices.Out()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] out string pErrorMsg, out int pErrorCode);
        
        [System.Runtime.InteropServices.DispIdAttribute(9)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void SetTemplate([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string templatename);
        
        /// <summary>
        /// As on the interface, newVal is sent as a VARIANT, so its managed type decides the
        /// variant type the server receives.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(10)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void AddFieldValue([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Field, [System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object newVal);
        
        [System.Runtime.InteropServices.DispIdAttribute(11)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void AddTag([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Field);
    }
    
    /// <summary>
    /// The four values pair a UI or batch mode with a server or directory mode. The numbering
    /// starts at 1, leaving 0 unnamed.
    /// </summary>
    public enum Snapshot_Mode : int {
        SNAPSHOTDRIVER_UI_SERVER = 1,
        SNAPSHOTDRIVER_UI_DIRECTORY = 2,
        SNAPSHOTDRIVER_BATCH_SERVER = 3,
        SNAPSHOTDRIVER_BATCH_DIRECTORY = 4,
    }
    
    /// <summary>
    /// The GUID serves as the class ID for new TextExtractorClass(), and one event interface is
    /// listed in the ComSourceInterfaces string.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.ComSourceInterfacesAttribute("DocumentProcessor92._ITextExtractorEvents\0\0")]
    [System.Runtime.InteropServices.GuidAttribute("CFBD0391-2A52-4DD6-B022-D29386A24C9E")]
    [System.Runtime.InteropServices.ClassInterfaceAttribute(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(((short)(2)))]
    public class TextExtractorClass : ITextExtractor, TextExtractor, _ITextExtractorEvents_Event {
        [System.Runtime.InteropServices.DispIdAttribute(1)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void ExtractText([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object Document, [System.Runtime.InteropServices.In()] int PageIndex, [System.Runtime.InteropServices.In()] Import_Page_Action PageAction);
        
        [System.Runtime.InteropServices.DispIdAttribute(2)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern void ExtractTextFromFile([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string FileName, [System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object Document, [System.Runtime.InteropServices.In()] int PageIndex, [System.Runtime.InteropServices.In()] Import_Page_Action PageAction);
        
        /// <summary>
        /// CanExtractText keeps DispId 3 as on ITextExtractor, and its result goes through the same
        /// int-to-enum conversion.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(3)]
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public virtual extern Document_Type_Support CanExtractText([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Extension);
    }
}
