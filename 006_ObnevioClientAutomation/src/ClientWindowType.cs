namespace Obnevio.ClientAutomation
{
  using System;
  using System.Runtime.InteropServices;

  /// <summary>
  /// ToolbarManager rejects Unknown when it builds its toolbar commands.
  /// </summary>
  public enum ClientWindowType
  {
    Unknown,
    Main,
    DocumentViewer
  }

  /// <summary>
  /// What type of object was clicked on
  /// </summary>
  public enum ContextHitType
  {
    Unknown,
    Document,
    StickyNote,
    Callout,
    Textbox,
    Edoc,
    Field
  }

  /// <summary>
  /// Document viewer panes
  /// </summary>
  [FlagsAttribute]
  public enum DocViewerPane
  {
    /// <summary>
    /// Image pane
    /// </summary>
    ImagePane = 0x0001,

    /// <summary>
    /// Text pane
    /// </summary>
    TextPane = 0x0002,

    /// <summary>
    /// Metadata pane
    /// </summary>
    MetadataPane = 0x0004,

    /// <summary>
    /// Thumbnail pane
    /// </summary>
    ThumbnailPane = 0x0008,

    /// <summary>
    /// Annotations pane
    /// </summary>
    AnnotationPane = 0x0010,

    /// <summary>
    /// E-document pane
    /// </summary>
    EdocPane = 0x0020,

    /// <summary>
    /// Business process pane
    /// </summary>
    BusinessProcessPane = 0x0040
  };

  /// <summary>
  /// Constants that define the way a document is opened.
  /// </summary>
  public enum DocumentOpenType
  {
    /// <summary>
    /// Default location for an entry type.
    /// </summary>
    Default = 0,

    /// <summary>
    /// Document Viewer.
    /// </summary>
    DocumentViewer = 1,

    /// <summary>
    /// E-document editor.
    /// </summary>
    Edoc = 2,

    /// <summary>
    /// E-document editor in read-only mode.
    /// </summary>
    EdocReadOnly = 3,

    /// <summary>
    /// Metadata dialog.
    /// </summary>
    Metadata = 4,

    /// <summary>
    /// Preview in Windows
    /// </summary>
    Preview = 5
  };

  /// <summary>
  /// How to deal with inserting two export parts (image, e-doc, or text) to the same path
  /// </summary>
  public enum ExportConflictOption
  {
    /// <summary>
    /// Export sends these as "ask", "rename", "overwrite" and "skip".
    /// </summary>
    Prompt,
    Rename,
    Overwrite,
    Skip
  };

  /// <summary>
  /// Constants that define a document part.
  /// </summary>
  public enum ExportType
  {
    /// <summary>
    /// Image.
    /// </summary>
    Images = 0,

    /// <summary>
    /// Text.
    /// </summary>
    Text = 1,

    /// <summary>
    /// E-Document.
    /// </summary>
    Edoc = 2,
  };

  /// <summary>
  /// Supported file formats for image export.
  /// </summary>
  public enum ImageType
  {
    /// <summary>
    /// Default leaves ImageFormat out of the export command. The other values are sent as their
    /// integer value.
    /// </summary>
    Default = -1,
    TiffG4 = 28,
    TiffJpeg = 30,
    TiffLzw = 29,
    Jpeg = 14,
    Png = 21,
    Pdf = 35,
    Bmp = 1,
  };

  /// <summary>
  /// The negative values are sentinels rather than page positions.
  /// </summary>
  public enum InsertAt
  {
    Start = 0,
    End = -1,
    Ask = -2,
    Default = -3  // The default is to ask when inserting individual pages and to insert at the end when inserting whole documents,
  };

  /// <summary>
  /// Search sends this as its integer value in LeftPane.
  /// </summary>
  public enum LeftPane
  {
    None = 0x0000,
    Search = 0x0001,
    FolderTree = 0x0002
  };

  /// <summary>
  /// Constants that define the tab that is displayed in the Metadata Properties page control.
  /// </summary>
  [FlagsAttribute]
  public enum MetadataTab
  {
    /// <summary>
    /// Metadata fields tab.
    /// </summary>
    Fields = 0x0002,

    /// <summary>
    /// Tags tab.
    /// </summary>
    Tags = 0x0010,

    /// <summary>
    /// Links tab.
    /// </summary>
    Links = 0x0020,

    /// <summary>
    /// Versions tab.
    /// </summary>
    Versions = 0x0080,

    /// <summary>
    /// Signatures tab.
    /// </summary>
    Signatures = 0x0200,
  };

  /// <summary>
  /// Methods imported from ole32.dll and user32.dll.
  /// </summary>
  static class NativeMethods
  {
    [DllImport("ole32.dll")]
    public static extern int CreateBindCtx(
        uint reserved,
        out System.Runtime.InteropServices.ComTypes.IBindCtx ppbc);

    /// <summary>
    /// Returns an HRESULT, where 0 means success. With delete set to true, the memory is freed when
    /// the stream is released.
    /// </summary>
    [DllImport("ole32.dll")]
    public static extern int CreateStreamOnHGlobal(
        IntPtr ptr,
        bool delete,
        out System.Runtime.InteropServices.ComTypes.IStream pOutStm);

    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", EntryPoint = "SendMessageW")]
    public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
  };

  public enum PrintType
  {
    Default,
    Edoc,
    Images,
    ImagesAndText,
    All,
  };

  public enum ScanMode
  {
    Default,
    Basic,
    Standard
  };

  public enum SortDirection
  {
    Ascending,
    Descending
  };

  /// <summary>
  /// AddToolbar sends this as its integer value, so Top is "0".
  /// </summary>
  public enum ToolbarPosition
  {
    Top,
    Bottom,
    Left,
    Right,
    Floating
  };

}
