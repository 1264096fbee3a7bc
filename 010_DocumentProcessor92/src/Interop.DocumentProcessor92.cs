/*
 * Declares managed views of COM types for a document-processing component: an encoding
 * enumeration, a creatable watermark-specification class, and several IDispatch event interfaces,
 * each paired with a delegate of the same signature. None of the methods has a managed body; the
 * runtime forwards each call to the COM object by the member's DispId.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DocumentProcessor92
{
	/// <summary>
	/// Members are numbered from zero in declaration order, so TEXT_ENCODING_AUTO_DETECT is 0 and
	/// TEXT_ENCODING_UTF8 is 4; reordering them changes the integers passed across COM.
	/// </summary>
	public enum Text_Encoding
	{
		TEXT_ENCODING_AUTO_DETECT,
		TEXT_ENCODING_ANSI,
		TEXT_ENCODING_UNICODE,
		TEXT_ENCODING_UTF16BE,
		TEXT_ENCODING_UTF8
	}

	/// <summary>
	/// With ClassInterfaceType.None, no managed class interface is generated, and FCanCreate marks
	/// the type as creatable, so constructing it creates the COM object named by the Guid.
	/// </summary>
	[ComImport]
	[Guid("0F9EA03E-B7EF-491C-9032-B75583BE06DA")]
	[ClassInterface(ClassInterfaceType.None)]
	[TypeLibType(TypeLibTypeFlags.FCanCreate)]
	public class WatermarkSpecificationClass : IWatermarkSpecification, WatermarkSpecification
	{
		/// <summary>
		/// The runtime routes this call to the COM object, and DispId 10 must match the number the
		/// COM side assigns to this method.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		[DispId(10)]
		public virtual extern void InitializeFromTag([In][MarshalAs(UnmanagedType.IDispatch)] object Tag);

		/// <summary>
		/// Text is marshaled as a BSTR and Database as an IDispatch pointer.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		[DispId(11)]
		public virtual extern void InitializeFromGroupWatermark([In][MarshalAs(UnmanagedType.BStr)] string Text, [In][MarshalAs(UnmanagedType.IDispatch)] object Database);
	}

	/// <summary>
	/// ComVisible(false) hides the delegate from COM; its parameters mirror
	/// _IDocumentExporterEvents.PageExported.
	/// </summary>
	[ComVisible(false)]
	public delegate void _IDocumentExporterEvents_PageExportedEventHandler([In] int PageNumber, [In] int TotalPages, [In] ref bool Cancel);

	[ComVisible(false)]
	public delegate void _IDocumentExporterEvents_InvalidChecksumEventHandler([In] ref bool Cancel);

	/// <summary>
	/// Calls on this dispatch-only interface go through IDispatch by DispId.
	/// </summary>
	[ComImport]
	[Guid("BB51B11C-97FB-4641-8AB5-168F0971BB8C")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[TypeLibType(TypeLibTypeFlags.FDispatchable)]
	public interface _IDocumentExporterEvents
	{
		/// <summary>
		/// Because Cancel is passed by reference, a value the handler assigns is returned to the
		/// COM caller.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		[DispId(1)]
		void PageExported([In] int PageNumber, [In] int TotalPages, [In] ref bool Cancel);

		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		[DispId(2)]
		void InvalidChecksum([In] ref bool Cancel);
	}

	[ComVisible(false)]
	public delegate void _IDocumentImporterEvents_PageImportedEventHandler([In] int PageNumber, [In] int TotalPages, [In] ref bool Cancel);

	[ComImport]
	[Guid("8C302FD3-1F5E-4761-942C-CBDA21BA80CF")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[TypeLibType(TypeLibTypeFlags.FDispatchable)]
	public interface _IDocumentImporterEvents
	{
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		[DispId(1)]
		void PageImported([In] int PageNumber, [In] int TotalPages, [In] ref bool Cancel);
	}

	/// <summary>
	/// Here the progress counts are documents, CurrentDoc of TotalDocs, rather than pages.
	/// </summary>
	[ComVisible(false)]
	public delegate void _IImportEngineEvents_DocProcessedEventHandler([In] int CurrentDoc, [In] int TotalDocs, [In] ref bool Cancel);

	[ComImport]
	[Guid("879D7BA5-B370-4361-9968-3C896F3A5635")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[TypeLibType(TypeLibTypeFlags.FDispatchable)]
	public interface _IImportEngineEvents
	{
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		[DispId(1)]
		void DocProcessed([In] int CurrentDoc, [In] int TotalDocs, [In] ref bool Cancel);
	}

	[ComVisible(false)]
	public delegate void _IOCREngineEvents_PageCompletedEventHandler([In] int PageNumber, [In] int TotalPages, [In] ref bool Cancel);

	[ComImport]
	[Guid("81E6000C-F3BB-4E0C-BDA2-A60B55B4EF37")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[TypeLibType(TypeLibTypeFlags.FDispatchable)]
	public interface _IOCREngineEvents
	{
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		[DispId(1)]
		void PageCompleted([In] int PageNumber, [In] int TotalPages, [In] ref bool Cancel);
	}

	[ComVisible(false)]
	public delegate void _ITextExtractorEvents_PageTextExtractedEventHandler([In] int PageNumber, [In] int TotalPages, [In] ref bool Cancel);

	[ComImport]
	[Guid("C13E9671-2EF6-40CC-974C-3BAA961C8817")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[TypeLibType(TypeLibTypeFlags.FDispatchable)]
	public interface _ITextExtractorEvents
	{
		/// <summary>
		/// As with the other event interfaces, DispId 1 identifies this event on the COM side.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		[DispId(1)]
		void PageTextExtracted([In] int PageNumber, [In] int TotalPages, [In] ref bool Cancel);
	}
}
