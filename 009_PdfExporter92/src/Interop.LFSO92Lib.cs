using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace LFSO92Lib
{
	// COM interop of the repository server objects (LFSO 9.2), written from the callers in this
	// assembly: only the members PdfExporter92 uses are declared. The interface ids, class ids,
	// dispatch ids and member order are not taken from the server's type library, so a host that
	// hands in its own objects needs that library's interop assembly in place of this file.
	// Objects implemented in managed code work through these interfaces as they stand. Enum values
	// that no caller fixes are numbered in declaration order.

	/// <summary>
	/// Annotation types. The values of the page annotation types are bit indexes:
	/// LfAnnotationPropertyMap turns a type n into the flag 1 &lt;&lt; n. HYPERLINK, ALL and GENERAL
	/// have no flag of their own there, so their values are placeholders; ALL and GENERAL only
	/// select annotations to count or fetch.
	/// </summary>
	public enum Annotation_Type
	{
		ANNOTATION_TYPE_HIGHLIGHT = 0,
		ANNOTATION_TYPE_REDACTION = 2,
		ANNOTATION_TYPE_STRIKEOUT = 4,
		ANNOTATION_TYPE_UNDERLINE = 6,
		ANNOTATION_TYPE_STICKY_NOTE = 8,
		ANNOTATION_TYPE_ATTACHMENT = 9,
		ANNOTATION_TYPE_TEXTBOX = 10,
		ANNOTATION_TYPE_BITMAP = 11,
		ANNOTATION_TYPE_LINE = 12,
		ANNOTATION_TYPE_RECTANGLE = 13,
		ANNOTATION_TYPE_VECTOR = 14,
		ANNOTATION_TYPE_CALLOUT = 15,
		ANNOTATION_TYPE_STAMP = 16,
		ANNOTATION_TYPE_INK = 17,
		ANNOTATION_TYPE_HYPERLINK = 18,
		ANNOTATION_TYPE_ALL = 19,
		ANNOTATION_TYPE_GENERAL = 20
	}

	/// <summary>
	/// Each value is the rotation in degrees, clockwise.
	/// </summary>
	public enum Rotation_Amount
	{
		Rot_0 = 0,
		Rot_90 = 90,
		Rot_180 = 180,
		Rot_270 = 270
	}

	public enum Line_Ending
	{
		LFSO_LEND_NONE,
		LFSO_LEND_BUTT,
		LFSO_LEND_ROUND,
		LFSO_LEND_SQUARE,
		LFSO_LEND_DIAMOND,
		LFSO_LEND_SLASH,
		LFSO_LEND_OPEN_ARROW,
		LFSO_LEND_CLOSED_ARROW,
		LFSO_LEND_REVERSED_CIRCLE,
		LFSO_LEND_REVERSED_CLOSED_ARROW
	}

	/// <summary>
	/// SOLID is 0 (GetDashDictionary writes no dash for it); DASHED to INSIDE_FRAME are in the
	/// order of the dash pattern index read back from a PDF.
	/// </summary>
	public enum Line_Style
	{
		LFSO_LSTYLE_SOLID = 0,
		LFSO_LSTYLE_DASHED = 1,
		LFSO_LSTYLE_DOTTED = 2,
		LFSO_LSTYLE_DASH_DOT = 3,
		LFSO_LSTYLE_DASH_DOT_DOT = 4,
		LFSO_LSTYLE_NULL = 5,
		LFSO_LSTYLE_INSIDE_FRAME = 6,
		LFSO_LSTYLE_CLOUD = 7,
		LFSO_LSTYLE_CLOUD_THIN = 8
	}

	public enum Box_Style
	{
		LFSO_BSTYLE_STRAIGHT,
		LFSO_BSTYLE_EXTRUDED,
		LFSO_BSTYLE_ELLIPSE
	}

	public enum Fill_Style
	{
		LFSO_FSTYLE_NONE
	}

	/// <summary>
	/// Text direction; 0 is left to right, the direction ToQuadPoints takes for a plain cast of 0.
	/// </summary>
	public enum Direction
	{
		LFSO_DIRECTION_0,
		LFSO_DIRECTION_90,
		LFSO_DIRECTION_180,
		LFSO_DIRECTION_270
	}

	[ComImport]
	[Guid("D283B62A-4CE3-4B27-865B-5D903D5D7E71")]
	[TypeLibType((short)4288)]
	public interface ILFObject
	{
	}

	[ComImport]
	[Guid("2B45351D-CC31-4F2A-A96D-F5584FB7EA86")]
	[TypeLibType((short)4288)]
	public interface ILFFolder
	{
	}

	[ComImport]
	[Guid("C392DDB2-4D9B-4A11-8CE7-E569E434EA65")]
	public interface LFFolder : ILFFolder
	{
	}

	[ComImport]
	[Guid("E0D280ED-B935-484B-8BC5-A0D20C5968B4")]
	[TypeLibType((short)4288)]
	public interface LFVolume
	{
	}

	[ComImport]
	[Guid("48390453-DD80-4B1B-B2A6-DEE57DA6AC42")]
	[TypeLibType((short)4288)]
	public interface ILFDocument
	{
		ILFDocumentPages Pages { get; }

		ILFFieldData FieldData { get; }

		ILFFolder ParentFolder { get; }

		string Name { get; }

		DateTime CreateDate { get; }

		/// <summary>
		/// Opens a creation context for a new document in the folder and volume given; Dispose
		/// closes it.
		/// </summary>
		void Create([In][MarshalAs(UnmanagedType.BStr)] string Name, [In][MarshalAs(UnmanagedType.IDispatch)] object ParentFolder, [In][MarshalAs(UnmanagedType.IDispatch)] object Volume, [In] bool AutoRename);

		void Dispose();
	}

	[ComImport]
	[Guid("3588D680-33EE-457F-81D5-67A2D74AFAE4")]
	[CoClass(typeof(LFDocumentClass))]
	public interface LFDocument : ILFDocument
	{
	}

	[ComImport]
	[Guid("330EE200-3EFD-4F37-9A56-1884332DEB11")]
	[ClassInterface(ClassInterfaceType.None)]
	[TypeLibType(TypeLibTypeFlags.FCanCreate)]
	public class LFDocumentClass : ILFDocument, LFDocument
	{
		public virtual extern ILFDocumentPages Pages { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; }

		public virtual extern ILFFieldData FieldData { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; }

		public virtual extern ILFFolder ParentFolder { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; }

		public virtual extern string Name { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; }

		public virtual extern DateTime CreateDate { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; }

		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		public virtual extern void Create([In][MarshalAs(UnmanagedType.BStr)] string Name, [In][MarshalAs(UnmanagedType.IDispatch)] object ParentFolder, [In][MarshalAs(UnmanagedType.IDispatch)] object Volume, [In] bool AutoRename);

		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		public virtual extern void Dispose();
	}

	[ComImport]
	[Guid("6AA10E6E-7DE7-4060-879E-5E3DCA816AFB")]
	[TypeLibType((short)4288)]
	public interface ILFDocumentVersion
	{
		ILFDocumentPages Pages { get; }

		/// <summary>
		/// An ILFVersionHistory.
		/// </summary>
		object VersionHistory { [return: MarshalAs(UnmanagedType.IDispatch)] get; }
	}

	[ComImport]
	[Guid("502EB28A-5B54-47C6-877A-81E3476FFF7F")]
	[TypeLibType((short)4288)]
	public interface ILFVersionHistory
	{
		/// <summary>
		/// An ILFVersionControlInfo.
		/// </summary>
		object VersionControlInfo { [return: MarshalAs(UnmanagedType.IDispatch)] get; }
	}

	[ComImport]
	[Guid("3CCF9917-8E7D-4111-BA98-B8B9CBE47F78")]
	[TypeLibType((short)4288)]
	public interface ILFVersionControlInfo
	{
		/// <summary>
		/// The ILFDocument the versions belong to.
		/// </summary>
		object Document { [return: MarshalAs(UnmanagedType.IDispatch)] get; }
	}

	/// <summary>
	/// Pages are numbered from 1.
	/// </summary>
	[ComImport]
	[Guid("3662B165-E0D6-4F4A-A463-4A37E006D617")]
	[TypeLibType((short)4288)]
	public interface ILFDocumentPages
	{
		int Count { get; }

		[DispId(0)]
		ILFPage this[int Index] { get; }

		void UnmarkAllPages();

		void MarkPageByIndex([In] int Index);
	}

	[ComImport]
	[Guid("011C9B4D-074B-4117-8479-ABC79F67F34A")]
	[TypeLibType((short)4288)]
	public interface ILFPage
	{
		ILFImage Image { get; }

		ILFText Text { get; }

		int TextSize { get; }

		ILFWordLocations WordLocations { get; }

		/// <summary>
		/// Annotations of one type are numbered from 1 to this count.
		/// </summary>
		int get_AnnotationCount([In] Annotation_Type Type);

		[return: MarshalAs(UnmanagedType.IDispatch)]
		object get_Annotation([In] Annotation_Type Type, [In] int Index);

		[return: MarshalAs(UnmanagedType.IDispatch)]
		object AddAnnotation([In] Annotation_Type Type);

		void Update();
	}

	[ComImport]
	[Guid("43E4FAFA-E24D-46C1-B5E2-29705763C52E")]
	[TypeLibType((short)4288)]
	public interface ILFImage
	{
		int Width { get; }

		int Height { get; }

		int XDotsPerInch { get; }

		int YDotsPerInch { get; }

		int BitsPerPixel { get; }

		Rotation_Amount Rotation { get; }

		bool IsEmpty { get; }
	}

	/// <summary>
	/// Words are numbered from 1.
	/// </summary>
	[ComImport]
	[Guid("6126B854-6DFB-40DB-8060-478DF75E9861")]
	[TypeLibType((short)4288)]
	public interface ILFText
	{
		ILFTextReadStream ReadStream { get; }

		string Text { get; }

		int WordCount { get; }

		ILFWord get_Word([In] int Index);

		void AppendWord([In] ILFWord Word);

		void Update();
	}

	[ComImport]
	[Guid("7BC1C9A4-42A6-4D79-9C53-CB57261E782D")]
	[TypeLibType((short)4288)]
	public interface ILFTextReadStream
	{
		/// <summary>
		/// The ILFText holding the whole text of the stream.
		/// </summary>
		object Text { [return: MarshalAs(UnmanagedType.IDispatch)] get; }
	}

	[ComImport]
	[Guid("D9497469-9417-497F-A51B-2FF0899C391D")]
	[TypeLibType((short)4288)]
	public interface ILFWord
	{
		string Text { get; set; }

		string TrailingDelimiters { get; }

		ILFRectangle Dimensions { get; }
	}

	[ComImport]
	[Guid("8171D7F5-90D7-4ACF-9442-9564ACEC5B3F")]
	[CoClass(typeof(LFWordClass))]
	public interface LFWord : ILFWord
	{
	}

	[ComImport]
	[Guid("5B6F5474-25DB-4467-8DE8-79B3669A69C5")]
	[ClassInterface(ClassInterfaceType.None)]
	[TypeLibType(TypeLibTypeFlags.FCanCreate)]
	public class LFWordClass : ILFWord, LFWord
	{
		public virtual extern string Text { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] set; }

		public virtual extern string TrailingDelimiters { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; }

		public virtual extern ILFRectangle Dimensions { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; }
	}

	[ComImport]
	[Guid("F29F2C95-7185-4453-B653-823B7C48E867")]
	[TypeLibType((short)4288)]
	public interface ILFWordLocations
	{
		void AppendLocation([In] ILFRectangle Location);

		void Update();
	}

	/// <summary>
	/// Fields are numbered from 1.
	/// </summary>
	[ComImport]
	[Guid("A4FE5672-09EE-490F-9AFD-27D9F35DB1F9")]
	[TypeLibType((short)4288)]
	public interface ILFFieldData
	{
		int FieldCount { get; }

		string get_FieldName([In] int Index);

		string get_FieldByIndexAsString([In] int Index);

		void set_Field([In][MarshalAs(UnmanagedType.BStr)] string Name, [In][MarshalAs(UnmanagedType.Struct)] object Value);
	}

	[ComImport]
	[Guid("6D0C42DE-CC1C-4204-840D-93D0F3D8416C")]
	[TypeLibType((short)4288)]
	public interface ILFRectangle
	{
		int Left { get; set; }

		int Top { get; set; }

		int Right { get; set; }

		int Bottom { get; set; }
	}

	[ComImport]
	[Guid("6D0A0690-8710-4A7D-8853-049030BF4D75")]
	[CoClass(typeof(LFRectangleClass))]
	public interface LFRectangle : ILFRectangle
	{
	}

	[ComImport]
	[Guid("0A957682-1E2B-4879-8AAC-E7079ED83465")]
	[ClassInterface(ClassInterfaceType.None)]
	[TypeLibType(TypeLibTypeFlags.FCanCreate)]
	public class LFRectangleClass : ILFRectangle, LFRectangle
	{
		public virtual extern int Left { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] set; }

		public virtual extern int Top { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] set; }

		public virtual extern int Right { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] set; }

		public virtual extern int Bottom { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] set; }
	}

	[ComImport]
	[Guid("89C4854D-F394-47CE-99BA-16FD484CD023")]
	[TypeLibType((short)4288)]
	public interface ILFPoint
	{
		int x { get; set; }

		int y { get; set; }
	}

	[ComImport]
	[Guid("199B54BB-08BD-450F-AEE8-A76F905D1602")]
	public interface LFPoint : ILFPoint
	{
	}

	/// <summary>
	/// The members every annotation type has; the typed interfaces below extend it.
	/// </summary>
	[ComImport]
	[Guid("6195E081-DB86-45B8-AE65-4E691732D107")]
	[TypeLibType((short)4288)]
	public interface ILFAnnotation
	{
		Annotation_Type Type { get; }

		int ZOrder { get; }

		string Comment { get; }

		DateTime Created { get; }

		string CreatorName { get; }

		string CreatorSID { get; }

		string Data1 { get; }

		int ID { get; }

		bool IsPrivate { get; }

		DateTime LastModified { get; }

		int PageNum { get; }

		bool Protected { get; }
	}

	/// <summary>
	/// An annotation tied to a run of text (highlight, redaction, strikeout, underline): Start and
	/// End are inclusive character offsets in the page text, and the rectangles, numbered from 1,
	/// cover the marked words.
	/// </summary>
	[ComImport]
	[Guid("920AA7FE-ECB7-485F-8F77-5F38F2452003")]
	[TypeLibType((short)4288)]
	public interface ILFLinkedAnnotation : ILFAnnotation
	{
		int Start { get; }

		int End { get; }

		uint Color { get; }

		Direction Direction { get; }

		int RectangleCount { get; }

		ILFRectangle get_Rectangle([In] int Index);

		ILFRectangle AddRectangle();
	}

	[ComImport]
	[Guid("3F33DAED-BF07-4AAC-89E8-86B6976C6AA2")]
	[TypeLibType((short)4288)]
	public interface ILFStickyNote : ILFAnnotation
	{
		ILFPoint Position { get; }

		string Text { get; }
	}

	[ComImport]
	[Guid("C5BF3F69-9599-42DF-A612-36A01F05564B")]
	[TypeLibType((short)4288)]
	public interface ILFTextboxAnnotation : ILFAnnotation
	{
		LFRectangle Rectangle { get; }

		short Thickness { get; }

		uint LineColor { get; }

		uint FillColor { get; }

		short Opacity { get; }

		int TextSize { get; }

		string Text { get; }
	}

	/// <summary>
	/// A text box with a pointer to a focus position.
	/// </summary>
	[ComImport]
	[Guid("2537A1C3-957D-4B77-AAB0-30E0A37FA267")]
	[TypeLibType((short)4288)]
	public interface ILFCalloutAnnotation : ILFTextboxAnnotation
	{
	}

	[ComImport]
	[Guid("86486474-4B47-4D6A-B313-3E7116105237")]
	[TypeLibType((short)4288)]
	public interface ILFRectangleAnnotation : ILFAnnotation
	{
		LFRectangle Rectangle { get; }

		Box_Style BoxStyle { get; }

		short Thickness { get; }

		uint LineColor { get; }

		uint FillColor { get; }

		short Opacity { get; }
	}

	[ComImport]
	[Guid("8B746187-6747-4C3E-87EC-D97F7046D51B")]
	[TypeLibType((short)4288)]
	public interface ILFLineAnnotation : ILFAnnotation
	{
		ILFPoint BeginPosition { get; }

		ILFPoint EndPosition { get; }

		Line_Ending BeginStyle { get; }

		Line_Ending EndStyle { get; }

		short Thickness { get; }

		uint Color { get; }

		uint EndColor { get; }

		short Opacity { get; }
	}

	/// <summary>
	/// A polygon or freehand annotation: its points are numbered from 1, and a null point marks a
	/// break between strokes.
	/// </summary>
	[ComImport]
	[Guid("72D1275D-90A0-4D08-901E-7F27F65C9CA5")]
	[TypeLibType((short)4288)]
	public interface ILFVectorAnnotation : ILFAnnotation
	{
		int Count { get; }

		[DispId(0)]
		LFPoint this[int Index] { get; }

		[DispId(-4)]
		[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler))]
		IEnumerator GetEnumerator();

		Fill_Style FillStyle { get; }

		Line_Style LineStyle { get; }

		short Thickness { get; }

		uint Color { get; }

		short Opacity { get; }

		void AddBreak();

		ILFPoint AddPoint();
	}

	/// <summary>
	/// Data holds the stamp's 1-bit DIB (info header, two palette entries, pixels); the set
	/// pixels are drawn in Color.
	/// </summary>
	[ComImport]
	[Guid("EFB4FB3A-1EE3-4A2D-841B-EC94192EE878")]
	[TypeLibType((short)4288)]
	public interface ILFStampAnnotation : ILFAnnotation
	{
		LFRectangle Rectangle { get; }

		Rotation_Amount Rotation { get; }

		short Opacity { get; }

		uint Color { get; set; }

		object Data { [return: MarshalAs(UnmanagedType.Struct)] get; [param: In] [param: MarshalAs(UnmanagedType.Struct)] set; }
	}

	/// <summary>
	/// Bitmap holds a DIB without its file header.
	/// </summary>
	[ComImport]
	[Guid("52915E83-5B12-4783-8063-A945B8C81130")]
	[TypeLibType((short)4288)]
	public interface ILFBitmapAnnotation : ILFAnnotation
	{
		LFRectangle Rectangle { get; }

		Rotation_Amount Rotation { get; }

		short Opacity { get; }

		object Bitmap { [return: MarshalAs(UnmanagedType.Struct)] get; [param: In] [param: MarshalAs(UnmanagedType.Struct)] set; }
	}

	[ComImport]
	[Guid("2B1929FF-E8BC-4C08-8679-D7DE4524AFBC")]
	[TypeLibType((short)4288)]
	public interface ILFAttachmentAnnotation : ILFAnnotation
	{
		ILFPoint Position { get; }

		string Filename { get; set; }

		int Size { get; }

		ILFAttachmentReadStream ReadStream { get; }

		/// <summary>
		/// An ILFWriteStream.
		/// </summary>
		object WriteStream { [return: MarshalAs(UnmanagedType.IDispatch)] get; }
	}

	[ComImport]
	[Guid("ECECF376-1AEB-45CF-8CED-A6BA4658D2E1")]
	[TypeLibType((short)4288)]
	public interface ILFAttachmentReadStream
	{
		void Open();

		/// <summary>
		/// Returns a byte array of at most Count bytes; an empty one at the end of the data.
		/// </summary>
		[return: MarshalAs(UnmanagedType.Struct)]
		object ReadData([In] int Count);

		void Close();

		string StoredChecksum { get; }

		string ChecksumAlgorithm { get; }
	}

	[ComImport]
	[Guid("7AE13191-7E05-4433-8B7B-942BCFE8856A")]
	[TypeLibType((short)4288)]
	public interface ILFWriteStream
	{
		/// <summary>
		/// Opens the stream for exactly Size bytes.
		/// </summary>
		void Open([In] int Size);

		void Write([In][MarshalAs(UnmanagedType.Struct)] object Data);

		void Close();
	}
}
