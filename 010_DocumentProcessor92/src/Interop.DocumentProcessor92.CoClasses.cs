/*
 * Declares the engine's creatable COM classes, their coclass interfaces, and the event plumbing
 * that carries exporter callbacks to managed delegates. Subscribing to PageExported or
 * InvalidChecksum on a DocumentExporter goes through _IDocumentExporterEvents_Event, whose
 * ComEventInterface attribute makes the runtime use _IDocumentExporterEvents_EventProvider over
 * the COM object. The provider wraps each delegate in its own sink helper and advises that sink on
 * the connection point it finds on the first add. The engine calls the sink, and the sink forwards
 * the call to the delegate. Removing a handler detaches the first matching sink, and removing the
 * last sink releases the connection point so that the next add looks it up again.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DocumentProcessor92
{
	/// <summary>
	/// Class ids and interface ids that the two other files do not name (DocumentExporterClass,
	/// IDocumentImporter, DocumentImporterClass, ISnapshotDriverSettings) are not taken from the
	/// type library: COM activation of these needs the registered engine's own ids.
	/// </summary>
	[ComImport]
	[Guid("2414C58E-ADFB-4CA3-AF99-F97DAEFE5480")]
	[CoClass(typeof(DocumentExporterClass))]
	public interface DocumentExporter : IDocumentExporter, _IDocumentExporterEvents_Event
	{
	}

	/// <summary>
	/// The runtime activates the COM object by this class id when `new DocumentExporter()` runs;
	/// ComSourceInterfaces takes a list of event interface names, each ending in a null character,
	/// with a second null closing the list.
	/// </summary>
	[ComImport]
	[Guid("7E2D04A1-2448-459A-876C-7BD7129963D7")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComSourceInterfaces("DocumentProcessor92._IDocumentExporterEvents\0\0")]
	[TypeLibType(TypeLibTypeFlags.FCanCreate)]
	public class DocumentExporterClass : IDocumentExporter, DocumentExporter, _IDocumentExporterEvents_Event
	{
		/// <summary>
		/// Extern members marked InternalCall and Runtime have no managed body: the runtime
		/// forwards each call to the wrapped COM object, and DispId is the dispatch id used when
		/// the call is made late-bound.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		[DispId(1)]
		public virtual extern void AddSourcePages([In][MarshalAs(UnmanagedType.IDispatch)] object MarkedPages);

		/// <summary>
		/// The result comes back as a VARIANT, so its managed type depends on what the engine puts
		/// in it, and callers must cast it.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		[DispId(9)]
		[return: MarshalAs(UnmanagedType.Struct)]
		public virtual extern object Export();

		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		[DispId(10)]
		public virtual extern void ExportToFile([In][MarshalAs(UnmanagedType.BStr)] string FileName);

		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		[DispId(17)]
		public virtual extern void ClearCache();

		/// <summary>
		/// The page is marshaled through its IDispatch interface, so the object passed must expose
		/// one.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		[DispId(19)]
		public virtual extern int get_ImageHeight([In][MarshalAs(UnmanagedType.IDispatch)] object Page);

		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		[DispId(25)]
		public virtual extern int get_ImageXResolution([In][MarshalAs(UnmanagedType.IDispatch)] object Page);

		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		[DispId(26)]
		public virtual extern int get_ImageYResolution([In][MarshalAs(UnmanagedType.IDispatch)] object Page);

		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		[DispId(27)]
		public virtual extern void AddWatermark([In][MarshalAs(UnmanagedType.Interface)] WatermarkSpecification Watermark);

		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		[DispId(28)]
		public virtual extern void ClearWatermarks();

		[DispId(29)]
		public virtual extern Document_Format Format { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] set; }

		[DispId(30)]
		public virtual extern bool Annotate { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] set; }

		[DispId(31)]
		public virtual extern bool BlackoutRedactions { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] set; }

		[DispId(32)]
		public virtual extern int OutputBitDepth { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] set; }

		[DispId(33)]
		public virtual extern object ParentFolder { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] [return: MarshalAs(UnmanagedType.IDispatch)] get; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] [param: In] [param: MarshalAs(UnmanagedType.IDispatch)] set; }

		[DispId(34)]
		public virtual extern bool VerifyImageChecksum { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] set; }

		/// <summary>
		/// These event accessors have no managed body either; the runtime carries add and remove
		/// out through the provider named on _IDocumentExporterEvents_Event.
		/// </summary>
		public virtual extern event _IDocumentExporterEvents_PageExportedEventHandler PageExported;

		public virtual extern event _IDocumentExporterEvents_InvalidChecksumEventHandler InvalidChecksum;
	}

	/// <summary>
	/// Adding a handler connects a sink to the exporter's connection point through the provider
	/// below; the sink forwards each call the engine makes to the delegate.
	/// </summary>
	[ComEventInterface(typeof(_IDocumentExporterEvents), typeof(_IDocumentExporterEvents_EventProvider))]
	[TypeLibType(TypeLibTypeFlags.FHidden)]
	[ComVisible(false)]
	public interface _IDocumentExporterEvents_Event
	{
		event _IDocumentExporterEvents_PageExportedEventHandler PageExported;

		event _IDocumentExporterEvents_InvalidChecksumEventHandler InvalidChecksum;
	}

	/// <summary>
	/// Implements the event interface so the engine can call into managed code; each instance
	/// serves exactly one subscribed delegate.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[TypeLibType(TypeLibTypeFlags.FHidden)]
	public sealed class _IDocumentExporterEvents_SinkHelper : _IDocumentExporterEvents
	{
		/// <summary>
		/// The provider's add accessor sets just one of these two fields; the other stays null, so
		/// the sink ignores that event.
		/// </summary>
		public _IDocumentExporterEvents_PageExportedEventHandler m_PageExportedDelegate;
		public _IDocumentExporterEvents_InvalidChecksumEventHandler m_InvalidChecksumDelegate;

		/// <summary>
		/// The cookie returned by IConnectionPoint.Advise; Unadvise needs it to detach this sink.
		/// </summary>
		public int m_dwCookie;

		public void PageExported(int ExportedPage, int TotalExportedPages, ref bool Cancel)
		{
			// Reading the field once into a local means the null test and the call see the same
			// delegate, even if the public field is changed in between.
			_IDocumentExporterEvents_PageExportedEventHandler tmp1 = m_PageExportedDelegate;
			if (tmp1 != null)
			{
				// Cancel is passed by reference, so whatever value the handler leaves in it goes
				// back to the engine.
				tmp1(ExportedPage, TotalExportedPages, ref Cancel);
			}
		}

		public void InvalidChecksum(ref bool Cancel)
		{
			_IDocumentExporterEvents_InvalidChecksumEventHandler tmp1 = m_InvalidChecksumDelegate;
			if (tmp1 != null)
			{
				tmp1(ref Cancel);
			}
		}

		/// <summary>
		/// Internal, so outside this assembly sinks can only come from the provider's add
		/// accessors.
		/// </summary>
		internal _IDocumentExporterEvents_SinkHelper()
		{
			m_dwCookie = 0;
			m_PageExportedDelegate = null;
			m_InvalidChecksumDelegate = null;
		}
	}

	/// <summary>
	/// Each handler gets its own sink and Advise call; the connection point is looked up on the
	/// first add and released when the last sink is removed.
	/// </summary>
	internal sealed class _IDocumentExporterEvents_EventProvider : _IDocumentExporterEvents_Event, IDisposable
	{
		/// <summary>
		/// The cast in the constructor throws InvalidCastException if the COM object has no
		/// connection point container.
		/// </summary>
		private System.Runtime.InteropServices.ComTypes.IConnectionPointContainer m_ConnectionPointContainer;

		/// <summary>
		/// Sinks in the order they were added; null before the first add and again after the last
		/// sink is removed.
		/// </summary>
		private System.Collections.ArrayList m_aEventSinkHelpers;

		/// <summary>
		/// Null means not connected; Advise tests it to decide whether Init has to run.
		/// </summary>
		private System.Runtime.InteropServices.ComTypes.IConnectionPoint m_ConnectionPoint;

		/// <summary>
		/// Runs only from Advise while the lock is held, so the lookup happens on the first add and
		/// again after the last sink was removed.
		/// </summary>
		private void Init()
		{
			System.Runtime.InteropServices.ComTypes.IConnectionPoint tmp1 = null;
			// The bytes are the id of _IDocumentExporterEvents.
			Guid tmpGuid = new Guid(new byte[] { 28, 177, 81, 187, 251, 151, 65, 70, 138, 181, 22, 143, 9, 113, 187, 140 });
			// A failing HRESULT surfaces as an exception, so m_ConnectionPoint stays null and the
			// next add tries the lookup again.
			m_ConnectionPointContainer.FindConnectionPoint(ref tmpGuid, out tmp1);
			m_ConnectionPoint = (System.Runtime.InteropServices.ComTypes.IConnectionPoint)((object)(tmp1));
			m_aEventSinkHelpers = new System.Collections.ArrayList();
		}

		private void Advise(_IDocumentExporterEvents_SinkHelper tmp1)
		{
			// Locking on the provider keeps adds and removes from different threads apart, so Init
			// runs once per connection and the list and cookies stay in step.
			System.Threading.Monitor.Enter((object)(this));
			try
			{
				if (m_ConnectionPoint == null)
				{
					Init();
				}
				int tmpCookie = 0;
				// If Advise throws, the sink never reaches the list, so no cookie is recorded for
				// it.
				m_ConnectionPoint.Advise(tmp1, out tmpCookie);
				tmp1.m_dwCookie = tmpCookie;
				m_aEventSinkHelpers.Add(tmp1);
			}
			finally
			{
				System.Threading.Monitor.Exit((object)(this));
			}
		}

		/// <summary>
		/// Scans in add order and detaches only the first sink the predicate matches; a handler
		/// added twice needs two removes, and removing one that was never added does nothing.
		/// </summary>
		private void Unadvise(Predicate<_IDocumentExporterEvents_SinkHelper> match)
		{
			System.Threading.Monitor.Enter((object)(this));
			try
			{
				if (m_aEventSinkHelpers != null)
				{
					int count = m_aEventSinkHelpers.Count;
					for (int i = 0; i < count; i++)
					{
						_IDocumentExporterEvents_SinkHelper tmp1 = (_IDocumentExporterEvents_SinkHelper)(m_aEventSinkHelpers[i]);
						if (match(tmp1))
						{
							m_aEventSinkHelpers.RemoveAt(i);
							m_ConnectionPoint.Unadvise(tmp1.m_dwCookie);
							// count is the list size taken before RemoveAt, so count <= 1 means
							// the removed sink was the last one: with two handlers, the first
							// remove sees 2 and keeps the connection point, and the second sees 1
							// and releases it.
							if (count <= 1)
							{
								System.Runtime.InteropServices.Marshal.ReleaseComObject((object)(m_ConnectionPoint));
								m_ConnectionPoint = null;
								m_aEventSinkHelpers = null;
							}
							// Stopping here is required: after RemoveAt the indexes have shifted
							// and count is stale, and after the release the list is null.
							break;
						}
					}
				}
			}
			finally
			{
				System.Threading.Monitor.Exit((object)(this));
			}
		}

		public event _IDocumentExporterEvents_PageExportedEventHandler PageExported
		{
			add
			{
				_IDocumentExporterEvents_SinkHelper tmp1 = new _IDocumentExporterEvents_SinkHelper();
				tmp1.m_PageExportedDelegate = value;
				Advise(tmp1);
			}
			remove
			{
				// Delegates are compared with Equals, which matches the same target and method;
				// sinks that hold only the other event's delegate are skipped.
				Unadvise(sink => sink.m_PageExportedDelegate != null && sink.m_PageExportedDelegate.Equals(value));
			}
		}

		public event _IDocumentExporterEvents_InvalidChecksumEventHandler InvalidChecksum
		{
			add
			{
				_IDocumentExporterEvents_SinkHelper tmp1 = new _IDocumentExporterEvents_SinkHelper();
				tmp1.m_InvalidChecksumDelegate = value;
				Advise(tmp1);
			}
			remove
			{
				Unadvise(sink => sink.m_InvalidChecksumDelegate != null && sink.m_InvalidChecksumDelegate.Equals(value));
			}
		}

		/// <summary>
		/// Only stores the container; the connection point is looked up on the first add.
		/// </summary>
		public _IDocumentExporterEvents_EventProvider(object container)
		{
			m_ConnectionPointContainer = (System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)(container);
		}

		/// <summary>
		/// Only suppresses finalization; attached sinks stay connected until their handlers are
		/// removed.
		/// </summary>
		public void Dispose()
		{
			GC.SuppressFinalize(this);
		}
	}

	/// <summary>
	/// IDocumentImporter is a dual interface like IDocumentExporter: the member order is the
	/// vtable order.
	/// </summary>
	[ComImport]
	[Guid("4DD33308-B7B9-481E-A1CF-3C0DF98EEB03")]
	[TypeLibType((short)4288)]
	public interface IDocumentImporter
	{
		/// <summary>
		/// The repository document the pages go into, passed as IDispatch.
		/// </summary>
		[DispId(1)]
		object Document { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] [return: MarshalAs(UnmanagedType.IDispatch)] get; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] [param: In] [param: MarshalAs(UnmanagedType.IDispatch)] set; }

		[DispId(2)]
		Import_Page_Action PageAction { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] set; }

		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		[DispId(3)]
		void ImportImagesFromFile([In][MarshalAs(UnmanagedType.BStr)] string FileName);
	}

	/// <summary>
	/// The CoClass attribute lets `new DocumentImporter()` create a DocumentImporterClass.
	/// </summary>
	[ComImport]
	[Guid("4DD33308-B7B9-481E-A1CF-3C0DF98EEB03")]
	[CoClass(typeof(DocumentImporterClass))]
	public interface DocumentImporter : IDocumentImporter, _IDocumentImporterEvents_Event
	{
	}

	[ComImport]
	[Guid("0266CAFA-821B-40B5-BF89-134A3555FC46")]
	[ClassInterface(ClassInterfaceType.None)]
	[TypeLibType(TypeLibTypeFlags.FCanCreate)]
	public class DocumentImporterClass : IDocumentImporter, DocumentImporter, _IDocumentImporterEvents_Event
	{
		/// <summary>
		/// The members repeat IDocumentImporter with the same dispatch ids; each call is forwarded
		/// by the runtime to the COM object.
		/// </summary>
		[DispId(1)]
		public virtual extern object Document { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] [return: MarshalAs(UnmanagedType.IDispatch)] get; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] [param: In] [param: MarshalAs(UnmanagedType.IDispatch)] set; }

		[DispId(2)]
		public virtual extern Import_Page_Action PageAction { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] get; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] set; }

		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		[DispId(3)]
		public virtual extern void ImportImagesFromFile([In][MarshalAs(UnmanagedType.BStr)] string FileName);
	}

	/// <summary>
	/// The event interfaces of the other sources declare no events: nothing subscribes to them.
	/// </summary>
	[TypeLibType(TypeLibTypeFlags.FHidden)]
	[ComVisible(false)]
	public interface _IDocumentImporterEvents_Event
	{
	}

	/// <summary>
	/// Declares no events, so there is nothing to subscribe to on an import engine.
	/// </summary>
	[TypeLibType(TypeLibTypeFlags.FHidden)]
	[ComVisible(false)]
	public interface _IImportEngineEvents_Event
	{
	}

	[TypeLibType(TypeLibTypeFlags.FHidden)]
	[ComVisible(false)]
	public interface _IOCREngineEvents_Event
	{
	}

	[TypeLibType(TypeLibTypeFlags.FHidden)]
	[ComVisible(false)]
	public interface _ITextExtractorEvents_Event
	{
	}

	/// <summary>
	/// Coclass interfaces carry the id of their default interface.
	/// </summary>
	[ComImport]
	[Guid("EC78323B-E181-4AC5-B5ED-8153B64DD522")]
	[CoClass(typeof(ImportEngineClass))]
	public interface ImportEngine : IImportEngine, _IImportEngineEvents_Event
	{
	}

	/// <summary>
	/// As with the other coclass interfaces here, `new ListImporter()` creates the class named in
	/// CoClass.
	/// </summary>
	[ComImport]
	[Guid("626681EF-F1CE-4E76-AC8B-2136AF86F02F")]
	[CoClass(typeof(ListImporterClass))]
	public interface ListImporter : IListImporter
	{
	}

	[ComImport]
	[Guid("7A494BE6-FF02-46BA-9CE9-6C6DCF985573")]
	[CoClass(typeof(OCREngineClass))]
	public interface OCREngine : IOCREngine, _IOCREngineEvents_Event
	{
	}

	[ComImport]
	[Guid("6A81F54B-51D9-4004-B9A7-98BCF0183917")]
	[CoClass(typeof(TextExtractorClass))]
	public interface TextExtractor : ITextExtractor, _ITextExtractorEvents_Event
	{
	}

	[ComImport]
	[Guid("0DFCB65C-AADC-43EA-A191-B5BB201927E0")]
	[CoClass(typeof(SnapshotDriverClass))]
	public interface SnapshotDriver : ISnapshotDriver
	{
	}

	[ComImport]
	[Guid("7FE75CCF-2EC4-4E1D-A382-2A41A7998098")]
	[CoClass(typeof(WatermarkSpecificationClass))]
	public interface WatermarkSpecification : IWatermarkSpecification
	{
	}

	/// <summary>
	/// The settings handed to ISnapshotDriver.PrepareBatch; no caller reads or sets any of its
	/// members, so none are declared.
	/// </summary>
	[ComImport]
	[Guid("9071A69C-38EC-4595-AFC8-805173CE7A0E")]
	[TypeLibType((short)4288)]
	public interface ISnapshotDriverSettings
	{
	}

	/// <summary>
	/// Has no CoClass attribute, so `new SnapshotDriverSettings()` does not compile, and an
	/// instance has to come from a COM call.
	/// </summary>
	[ComImport]
	[Guid("9071A69C-38EC-4595-AFC8-805173CE7A0E")]
	public interface SnapshotDriverSettings : ISnapshotDriverSettings
	{
	}
}
