using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Diagnostics.Contracts;
using System.Globalization;
using Obnevio.HttpClient;
using System.Net;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
	/// <summary>
	/// Provides access to document page meta-data and content.
	/// </summary>
	/// <example>
	/// <para>The following example shows how to work with pages.
	///<code source="..\..\Examples\CS\Snippets.cs" region="Pages"></code>
	/// </para>
	/// <para>The following example shows how to retrieve all wordlocations
	/// contained in a page.
	///<code source="..\..\Examples\CS\Snippets.cs" region="Locations"></code>
	/// </para>
	/// <para>The following example shows how to work with annotations in a page.
	///<code source="..\..\Examples\CS\Snippets.cs" region="PageAnnotations"></code>
	/// </para>
	/// </example>
	[Serializable]
	public sealed class PageInfo : ObnevioObject
	{
		/// <summary>
		/// The low two bits encode rotation (see ImageRotation). The remaining bits are kept as
		/// given.
		/// </summary>
		private int flags;
		[NonSerialized]
		private PageProperties setProps;
		/// <summary>
		/// Caches the lock token. An empty string means the lookup was done and found nothing. Null
		/// means no lookup has been done yet.
		/// </summary>
		private string lockToken;
		/// <summary>
		/// An empty string means the language is unknown. The value is never null.
		/// </summary>
		private string language = "";

		/// <summary>Describes which properties may be modified locally.</summary>
		[Flags]
		private enum PageProperties
		{
			/// <summary>The rotation and inversion properties of the image.
			/// </summary>
			ImageFlags = 0x1,
			/// <summary>The language of the text.</summary>
			Language = 0x2,
		};

		/// <summary>Constructs an object representing a page in an entry at the
		/// surface.</summary>
		/// <param name="entryId">Entry ID of the entry containing the page.
		/// </param>
		/// <param name="version">The version past the one that this page resides
		/// in. A value of <c>0</c> indicates current version.</param>
		/// <param name="pageId">Page ID of the page.</param>
		/// <param name="session">Server session associated with this entry.
		/// </param>
		public PageInfo(int entryId, int version, long pageId, Session session)
			: base(session)
		{
			this.EntryId = entryId;
			this.PageId = pageId;
			this.Version = version;
		}

		/// <summary>Constructs an object representing a page in an entry at the
		/// surface.</summary>
		/// <param name="entryId">Entry ID of the entry containing the page.
		/// </param>
		/// <param name="pageId">Page ID of the page.</param>
		/// <param name="session">Session to associate with this entry.</param>
		public PageInfo(int entryId, long pageId, Session session)
			: base(session)
		{
			this.EntryId = entryId;
			this.PageId = pageId;
		}

		/// <summary>Gets the entry ID associated with the page.</summary>
		public int EntryId { get; private set; }

		/// <summary>Gets the delta from the latest version.</summary>
		public int Version { get; private set; }

		/// <summary>Gets a value indicating whether the page is read-only.</summary>
		/// <value>
		/// 	<c>true</c> if this instance is read only; otherwise, <c>false</c>.
		/// </value>
		public bool IsReadOnly { get { return Version > 0; } }

		/// <summary>Gets a value indicating whether a page has an image part.
		/// </summary>
		public bool HasImage
		{
			// The Has* properties depend on sizes read from the server or set by the write
			// methods, so they can be stale until Refresh.
			get { return ImageDataSize != 0; }
		}

		/// <summary>Gets a value indicating whether a page has a text part.</summary>
		public bool HasText
		{
			get { return TextDataSize != 0; }
		}

		/// <summary>Gets a value indicating whether a page has a thumbnail part.
		/// </summary>
		public bool HasThumbnail
		{
			get { return ThumbnailDataSize != 0; }
		}

		/// <summary>Gets a value indicating whether a page has a locations part.
		/// </summary>
		public bool HasWordLocations
		{
			get { return LocationsDataSize != 0; }
		}

		/// <summary>Gets or sets the image rotation angle for the page.</summary>
		/// <remarks>
		/// 	<para>More details, including angle accuracy, control will depend on
		/// the type of rotation supported.</para>
		/// </remarks>
		/// <exception cref="ArgumentOutOfRangeException">The angle is not a
		/// multiple of 90.</exception>
		public int ImageRotationAngle
		{
			get
			{
				// Splits the two rotation bits as flags encode them. 0x1 gives 180, 0x2 gives 270,
				// and 0x3 gives (270+180)%360 = 90 (clockwise).
				int msb = ((int)ImageRotation & 0x2) >> 1;
				int lsb = ((int)ImageRotation & 0x1);
				return (360 + (270 * msb + 180 * lsb)) % 360;
			}
			set
			{
				// Only multiples of 90 are accepted. Any other value throws before anything
				// changes.
				if ((value % 90) != 0)
					throw new ArgumentOutOfRangeException("value");
				// Normalizes negatives and full turns into 0..359. For example, -90 gives
				// ((-90%360)+360)%360 = 270, and 450 gives 90.
				int ivalue = ((value % 360) + 360) % 360;
				if (ivalue == 0)
					ImageRotation = PageRotation.None;
				else if (ivalue == 90)
					ImageRotation = PageRotation.Clockwise;
				else if (ivalue == 180)
					ImageRotation = PageRotation.UpsideDown;
				else
					ImageRotation = PageRotation.Counterclockwise;
			}
		}

		/// <summary>Gets or sets the image page flags.</summary>
		public int Flags
		{
			get { return flags; }

			set
			{
				if (value != flags)
				{
					// NoteModification runs before the assignment, so on a read-only page it
					// throws and the flags stay unchanged.
					NoteModification(PageProperties.ImageFlags);
					flags = value;
				}
			}
		}

		/// <summary>Gets or sets the langauge used for the text part.</summary>
		/// <value>Page language</value>
		/// <remarks>
		/// <para>This value indicates the langauge of the text. The value is
		/// The RFC 3066 format for culture code.</para>
		/// </remarks>
		/// <exception cref="ArgumentNullException">The new value of the
		/// property is <c>null</c>.</exception>
		/// <example>
		/// <c>en-US</c> is associated with English (United States).
		/// <para>There are two types of culture codes. Neutral culture codes
		/// include a two-letter primary tag and identify any version of the
		/// given language, e.g. en for English. Regional culture codes identify
		/// a particular region, locale or a specific culture. They include a
		/// two-letter primary language tag, a hyphen, and a two-letter secondary
		/// tag identifying the region, e.g. en-US for English (United States).
		/// </para>
		/// <para>The Obnevio Server extends the RFC standard to include a
		/// three-letter form for languages that do have a designated two-letter
		/// code.</para>
		/// <para>The following are examples for the Arabic language locales:
		/// <br />
		/// ar-SA - Arabic (Saudi Arabia)<br />
		/// ar-IQ - Arabic (Iraq)<br />
		/// ar-EG - Arabic (Egypt)<br />
		/// ar-LY - Arabic (Libya)<br />
		/// ar-DZ - Arabic (Algeria)<br />
		/// ar-MA - Arabic (Morocco)<br />
		/// ar-TN - Arabic (Tunisia)<br />
		/// ar-OM - Arabic (Oman)<br />
		/// ar-YE - Arabic (Yemen)<br />
		/// ar-SY - Arabic (Syria)<br />
		/// ar-JO - Arabic (Jordan)<br />
		/// ar-LB - Arabic (Lebanon)<br />
		/// ar-KW - Arabic (Kuwait)<br />
		/// ar-AE - Arabic (U.A.E.)<br />
		/// ar-BH - Arabic (Bahrain)<br />
		/// ar-QA - Arabic (Qatar)<br />
		/// </para>
		/// <para>Obnevio also uses an empty string <c>""</c> to identify that
		/// language is unknown.</para>
		/// </example>
		public string Language
		{
			get { return language; }

			set
			{
				if (value == null)
					throw new ArgumentNullException("value");
				// Setting the same language is not recorded as a change.
				if (value != language)
				{
					NoteModification(PageProperties.Language);
					language = value;
				}
			}
		}

		/// <summary>
		/// Gets the relative image file path.
		/// </summary>
		public string ImageFilePath { get; private set; }

		/// <summary>
		/// Gets the image depth.
		/// </summary>
		public int ImageDepth { get; private set; }

		/// <summary>
		/// Gets the size of the image part.
		/// </summary>
		public int ImageDataSize { get; private set; }

		/// <summary>
		/// Gets the height of the image.
		/// </summary>
		public int ImageHeight { get; private set; }

		/// <summary>
		/// Gets or sets the image rotation.
		/// </summary>
		/// <remarks>
		/// <para>More details, including angle accuracy, control will depend on
		/// the type of rotation supported.</para>
		/// </remarks>
		public PageRotation ImageRotation
		{
			get
			{
				if ((Flags & 0x3) == 0x1)
					return PageRotation.UpsideDown;
				else if ((Flags & 0x3) == 0x2)
					return PageRotation.Counterclockwise;
				else if ((Flags & 0x3) == 0x3)
					return PageRotation.Clockwise;
				else
					return PageRotation.None;
			}

			set
			{
				int mask;
				switch (value)
				{
					case PageRotation.None: mask = 0x0; break;
					case PageRotation.UpsideDown: mask = 0x1; break;
					case PageRotation.Counterclockwise: mask = 0x2; break;
					case PageRotation.Clockwise: mask = 0x3; break;
					// Unknown enum values are treated as no rotation.
					default: mask = 0x0; break;
				}

				// Only the two rotation bits are compared and replaced. Other flag bits are kept.
				if ((Flags & 0x3) != mask)
				{
					NoteModification(PageProperties.ImageFlags);
					Flags = (Flags & ~0x3) | mask;
					SetPending();
				}
			}
		}

		/// <summary>
		/// Gets the width of the image.
		/// </summary>
		public int ImageWidth { get; private set; }

		/// <summary>
		/// Gets the horizontal resolution of the image in dpi.
		/// </summary>
		public int ImageXResolution { get; private set; }

		/// <summary>
		/// Gets the vertical resolution of the image in dpi.
		/// </summary>
		public int ImageYResolution { get; private set; }

		/// <summary>Gets a value indicating whether the object has been modified.</summary>
		/// <value>True if this instance is modified; otherwise, false.</value>
		public override bool IsModified
		{
			get { return setProps != 0; }
		}

		/// <summary>Gets a value indicating whether this instance is new.</summary>
		/// <value>True if this instance is new; otherwise, false.</value>
		public override bool IsNew
		{
			// Both ids must be non-zero for the page to be addressable. GetUri additionally
			// requires them to be positive.
			get { return PageId == 0 || EntryId == 0; }
		}

		/// <summary>
		/// Gets the size of the locations part.
		/// </summary>
		public int LocationsDataSize { get; private set; }

		/// <summary>
		/// Gets the relative locations file path.
		/// </summary>
		public string LocationFilePath { get; private set; }

		/// <summary>
		/// Gets the page Id.
		/// </summary>
		public long PageId { get; private set; }

		/// <summary>
		/// Gets the page number.
		/// </summary>
		public int PageNumber { get; private set; }

		/// <summary>
		/// Gets the size of the text part.
		/// </summary>
		public int TextDataSize { get; internal set; }

		/// <summary>
		/// Gets the relative text file path.
		/// </summary>
		public string TextFilePath { get; private set; }

		/// <summary>
		/// Gets the size of the thumbnail part.
		/// </summary>
		public int ThumbnailDataSize { get; private set; }

		/// <summary>Each call to this method will change the state of this
		/// object to indicate that this page needs to be deleted from
		/// the server for the next call to <see cref="PageInfo.Save" /> and
		/// clear away any errors.</summary>
		public void Delete()
		{
			// Unlike StampInfo.Delete, this does not check IsNew. Save rejects unidentified pages
			// instead.
			WillDelete = true;
		}

		/// <summary>
		/// Gets an annotation object from the page with the requested item Id.
		/// </summary>
		/// <param name="itemId">ItemId of the requested object.</param>
		/// <returns>A AnnotationBase object representing the annotation with the
		/// requested item Id.</returns>
		/// <exception cref="ArgumentOutOfRangeException"><c>itemId</c> less
		/// than 1.</exception>
		public AnnotationBase GetAnnotation(int itemId)
		{
			if (itemId < 1)
				throw new ArgumentOutOfRangeException("itemId");

			return Annotation.GetInfo(EntryId, PageId, itemId, Session);
		}

		/// <summary>Gets the list of annotations associated with the page.
		/// </summary>
		/// <returns>
		/// A collection of <c>AnnotationBase</c> objects.
		/// </returns>
		/// <exception cref="NoConnectionException">No connection to Obnevio
		/// Server exists.</exception>
		/// <exception cref="InvalidOperationException">
		/// Page is not identified.
		/// </exception>
		/// <remarks>
		/// <para>
		/// Each call will retrieve and update all the annotation information.
		/// </para>
		/// </remarks>
		public ICollection<AnnotationBase> GetAnnotations()
		{
			if (IsNew)
				throw new System.InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

			if (!IsConnected)
				throw new NoConnectionException();

			// Annotations are listed by page number here, while GetAnnotation looks them up by
			// page id.
			return Annotation.GetForPage(EntryId, PageNumber, Session);
		}

		/// <summary>
		/// Opens a word locations page part for reading.
		/// </summary>
		/// <returns>A <c>WordLocationsReader</c> object over the raw word
		/// locations data.</returns>
		/// <exception cref="NoConnectionException">No connection to Obnevio
		/// Server exists.</exception>
		/// <exception cref="InvalidOperationException">
		/// Page is not identified.
		/// </exception>
		/// <remarks>
		/// <para>The Obnevio Server does not require an entry to be locked to
		/// read any of its data. You can read an entry and its pages even while
		/// other administrators change the meta-data and data.</para>
		/// <para>This means that perhaps while the client is in the process of
		/// retrieving all the pages and entry information, the meta-data and
		/// data may change.</para>
		/// <para>There are mechanisms to preventing errors when executing
		/// concurrent operations on entries. It is up to the client
		/// implementation to take the additional steps to guarantee that a
		/// collection of operations is atomic with respect to the concurrency of
		/// the Obnevio Server.</para>
		/// </remarks>
		public WordLocationsReader ReadLocationsPagePart()
		{
			return new WordLocationsReader(ReadPagePart(PagePart.Locations));
		}

		/// <summary>
		/// Opens a text page part for reading.
		/// </summary>
		/// <returns>A <c>StreamReader</c> object containing the text
		/// PageInfo data.</returns>
		/// <exception cref="NoConnectionException">No connection to Obnevio
		/// Server exists.</exception>
		/// <exception cref="InvalidOperationException">
		/// Page is not identified.
		/// </exception>
		/// <remarks>
		/// <para>The Obnevio Server does not require an entry to be locked to
		/// read any of its data. You can read an entry and its pages even while
		/// other administrators change the meta-data and data.</para>
		/// <para>This means that perhaps while the client is in the process of
		/// retrieving all the pages and entry information, the meta-data and
		/// data may change.</para>
		/// <para>There are mechanisms to preventing errors when executing
		/// concurrent operations on entries. It is up to the client
		/// implementation to take the additional steps to guarantee that a
		/// collection of operations is atomic with respect to the concurrency of
		/// the Obnevio Server.</para>
		/// </remarks>
		public StreamReader ReadTextPagePart()
		{
			HttpUrl uri = GetUri();
			// Text is read as UTF-16 little-endian, the same encoding the write side expects.
			uri.InsertQuery("ppart", "txt");
			return new StreamReader(
				new ObnevioReadStream(uri, Session),
				Encoding.Unicode);
		}

		/// <summary>
		/// Opens a text page part for reading as words.
		/// </summary>
		/// <returns>A WordsReader object containing the text PageInfo data.</returns>
		/// <exception cref="NoConnectionException">No connection to Obnevio
		/// Server exists.</exception>
		/// <exception cref="InvalidOperationException">
		/// Page is not identified.
		/// </exception>
		/// <remarks>
		/// <para>The Obnevio Server does not require an entry to be locked to
		/// read any of its data. You can read an entry and its pages even while
		/// other administrators change the meta-data and data.</para>
		/// <para>This means that perhaps while the client is in the process of
		/// retrieving all the pages and entry information, the meta-data and
		/// data may change.</para>
		/// <para>There are mechanisms to preventing errors when executing
		/// concurrent operations on entries. It is up to the client
		/// implementation to take the additional steps to guarantee that a
		/// collection of operations is atomic with respect to the concurrency of
		/// the Obnevio Server.</para>
		/// </remarks>
		public WordsReader ReadTextPagePartAsWords()
		{
			return new WordsReader(ReadTextPagePart());
		}

		/// <summary>
		/// Opens a thumbnail page part for reading.
		/// </summary>
		/// <returns>A <c>Thumbnail</c> object containing thumbnail data</returns>
		/// <exception cref="NoConnectionException">No connection to Obnevio
		/// Server exists.</exception>
		/// <exception cref="InvalidOperationException">
		/// Page is not identified.
		/// </exception>
		/// <remarks>
		/// <para>The Obnevio Server does not require an entry to be locked to
		/// read any of its data. You can read an entry and its pages even while
		/// other administrators change the meta-data and data.</para>
		/// <para>This means that perhaps while the client is in the process of
		/// retrieving all the pages and entry information, the meta-data and
		/// data may change.</para>
		/// <para>There are mechanisms to preventing errors when executing
		/// concurrent operations on entries. It is up to the client
		/// implementation to take the additional steps to guarantee that a
		/// collection of operations is atomic with respect to the concurrency of
		/// the Obnevio Server.</para>
		/// </remarks>
		public Thumbnail ReadThumbnailPagePart()
		{
			return new Thumbnail(EntryId, PageId, ReadPagePart(PagePart.Thumbnail));
		}

		/// <summary>
		/// Opens a page part for reading.
		/// </summary>
		/// <param name="pagePart">PageePart to read.</param>
		/// <returns>A <c>Stream</c> object containing the requested page part.
		/// </returns>
		/// <exception cref="NoConnectionException">No connection to Obnevio
		/// Server exists.</exception>
		/// <exception cref="InvalidOperationException">
		/// Page is not identified.
		/// </exception>
		/// <remarks>
		/// <para>The Obnevio Server does not require an entry to be locked to
		/// read any of its data. You can read an entry and its pages even while
		/// other administrators change the meta-data and data.</para>
		/// <para>This means that perhaps while the client is in the process of
		/// retrieving all the pages and entry information, the meta-data and
		/// data may change.</para>
		/// <para>There are mechanisms to preventing errors when executing
		/// concurrent operations on entries. It is up to the client
		/// implementation to take the additional steps to guarantee that a
		/// collection of operations is atomic with respect to the concurrency of
		/// the Obnevio Server.</para>
		/// </remarks>
		public ObnevioReadStream ReadPagePart(PagePart pagePart)
		{
			HttpUrl uri = GetUri();
			uri.InsertQuery("ppart", Document.PagePartToString(pagePart));
			return new ObnevioReadStream(uri, Session);
		}

		/// <summary>Reads the specific range of a page part.</summary>
		/// <param name="pagePart">The part to read from.</param>
		/// <param name="byteRange">A <see cref="StreamRange" />
		/// to represent the data range to read.</param>
		/// <returns>A <see cref="Stream" /> object containing the requested
		/// page part range.</returns>
		/// <exception cref="NoConnectionException">No connection to Obnevio
		/// Server exists.</exception>
		/// <exception cref="InvalidOperationException">
		/// Page is not identified.
		/// </exception>
		/// <remarks>
		/// <para>The Obnevio Server does not require an entry to be locked to
		/// read any of its data. You can read an entry and its pages even while
		/// other administrators change the meta-data and data.</para>
		/// <para>This means that perhaps while the client is in the process of
		/// retrieving all the pages and entry information, the meta-data and
		/// data may change.</para>
		/// <para>There are mechanisms to preventing errors when executing
		/// concurrent operations on entries. It is up to the client
		/// implementation to take the additional steps to guarantee that a
		/// collection of operations is atomic with respect to the concurrency of
		/// the Obnevio Server.</para>
		/// </remarks>
		public ObnevioReadStream ReadPagePartRange(PagePart pagePart,
			StreamRange byteRange)
		{
			HttpUrl uri = GetUri();
			uri.InsertQuery("ppart", Document.PagePartToString(pagePart));
			return new ObnevioReadStream(uri, byteRange, Session);
		}

		/// <summary>Loads metadata from the current entry on the server.</summary>
		/// <param name="keepChanges">If this parameter is true, the updated
		/// information will not override the properties that have been locally
		/// changed.</param>
		/// <exception cref="NoConnectionException"> Cannot connect to the
		/// Obnevio repository.</exception>
		/// <remarks>
		/// <para>If any page information has been modified, calling this entry
		/// will override these changes with the data from the actual server.</para>
		/// </remarks>
		public override void Refresh(bool keepChanges)
		{
			if (!IsConnected)
				throw new NoConnectionException();

			HttpUrl uri = GetUri();
			// Asks for page info in the query. The response fills a fresh object, so local values
			// are copied over selectively.
			uri.InsertQuery("l", 1);
			uri.InsertQuery("op", "pageinfo");

			PageInfo pageInfo = new PageInfo(EntryId, PageId, Session);
			Document.GetFromServer(uri, pageInfo, Session);
			// Without keepChanges, pending flags are cleared first, so flags and language are
			// overwritten.
			if (!keepChanges)
			{
				WillDelete = false;
				setProps = 0;
			}
			if (!IsPropertyModified(PageProperties.ImageFlags))
				flags = pageInfo.flags;
			if (!IsPropertyModified(PageProperties.Language))
				language = pageInfo.language;
			// Sizes, paths and image metrics always come from the server, even when keepChanges is
			// set.
			PageId = pageInfo.PageId;
			ImageDataSize = pageInfo.ImageDataSize;
			ImageDepth = pageInfo.ImageDepth;
			ImageFilePath = pageInfo.ImageFilePath;
			ImageHeight = pageInfo.ImageHeight;
			ImageWidth = pageInfo.ImageWidth;
			ImageXResolution = pageInfo.ImageXResolution;
			ImageYResolution = pageInfo.ImageYResolution;
			LocationFilePath = pageInfo.LocationFilePath;
			LocationsDataSize = pageInfo.LocationsDataSize;
			PageNumber = pageInfo.PageNumber;
			TextDataSize = pageInfo.TextDataSize;
			TextFilePath = pageInfo.TextFilePath;
			ThumbnailDataSize = pageInfo.ThumbnailDataSize;

			if (!WillDelete && setProps == 0)
				ClearPending();
		}

		/// <summary>Saves the object and metadata to the current server.
		/// </summary>
		/// <exception cref="InvalidOperationException">
		/// Page has not been properly identified, or the page is read-only.
		/// </exception>
		/// <exception cref="NoConnectionException">No connection to Obnevio
		/// Server exists.</exception>
		public override void Save()
		{
			if (!IsConnected)
				throw new NoConnectionException();
			if (IsNew)
				throw new System.InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
			if (IsReadOnly)
				throw new System.InvalidOperationException("ReadOnly Objects don't support this operation.");

			if (WillDelete)
			{
				// Deletion targets a one-page range by page number. Afterwards PageId is 0, so
				// IsNew becomes true and the object can no longer be addressed.
				Document.DeletePageFromServer(GetUri(), new PageSet(new PageRange(PageNumber, PageNumber)), LockToken, mySession);
				PageId = 0;
			}
			else if (IsModified)
			{
				// The patch sends both flags and language, whichever of them changed.
				SendPropPatchRequest();
				setProps = 0;
			}

			// Runs after any branch, so a page with no changes also has its pending state cleared.
			ClearPending();
		}

		/// <summary>Opens a text part at the end of the text PageInfo stream for
		/// writing.</summary>
		/// <returns>A <see cref="TextWriter" />object.</returns>
		/// <exception cref="System.InvalidOperationException">
		/// Object has not identified a page.
		/// </exception>
		/// <exception cref="HttpException">Another user has locked the entry.
		/// </exception>
		/// <remarks>
		/// <para>You can either detach the entry before update to ensure that
		/// no one else has access to it or get a lock by calling
		/// <see cref="Session.LockEntry(int,TimeSpan,bool)">LockEntry
		/// (Entry.Id, new TimeSpan (0, 10, 0), true)</see> to get a lock for say
		/// ten minutes.</para>
		/// <para>If you do not lock this entry, this may cause errors if the
		/// entry is modified while you're updating the page.</para>
		/// </remarks>
		public TextWriter WriteTextPagePart()
		{
			if (IsReadOnly)
				throw new System.InvalidOperationException("ReadOnly Objects don't support this operation.");

			return Document.WriteTextPagePart(GetUri(), PageNumber, LockToken, this, Session);
		}

		/// <summary>Appends charactes to a page part of an entry.</summary>
		/// <param name="text">Text to append.</param>
		/// <exception cref="System.InvalidOperationException">
		/// Object has not identified a page.
		/// </exception>
		/// <exception cref="HttpException">Another user has locked the entry.
		/// </exception>
		/// <remarks>
		/// <para>You can either detach the entry before update to ensure that
		/// no one else has access to it or get a lock by calling
		/// <see cref="Session.LockEntry(int,TimeSpan,bool)">LockEntry
		/// (Entry.Id, new TimeSpan (0, 10, 0), true)</see> to get a lock for say
		/// ten minutes.</para>
		/// <para>If you do not lock this entry, this may cause errors if the
		/// entry is modified while you're updating the page.</para>
		/// </remarks>
		public void WriteTextPagePart(string text)
		{
			if (IsReadOnly)
				throw new System.InvalidOperationException("ReadOnly Objects don't support this operation.");

			if (text == null)
				throw new ArgumentNullException("text");
			// Each call opens a separate writer, which is disposed when the write finishes.
			using (TextWriter stream = WriteTextPagePart())
				stream.Write(text);
		}

		/// <summary>Appends charactes to a page part of an entry.</summary>
		/// <param name="text">Text to append.</param>
		/// <exception cref="System.InvalidOperationException">
		/// Object has not identified a page.
		/// </exception>
		/// <exception cref="HttpException">Another user has locked the entry.
		/// </exception>
		/// <remarks>
		/// <para>You can either detach the entry before update to ensure that
		/// no one else has access to it or get a lock by calling
		/// <see cref="Session.LockEntry(int,TimeSpan,bool)">LockEntry
		/// (Entry.Id, new TimeSpan (0, 10, 0), true)</see> to get a lock for say
		/// ten minutes.</para>
		/// <para>If you do not lock this entry, this may cause errors if the
		/// entry is modified while you're updating the page.</para>
		/// </remarks>
		public void WriteTextPagePart(char[] text)
		{
			if (IsReadOnly)
				throw new System.InvalidOperationException("ReadOnly Objects don't support this operation.");

			if (text == null)
				throw new ArgumentNullException("text");
			WriteTextPagePart(text, 0, text.Length);
		}

		/// <summary>
		/// Append charactes to a page part of an entry.
		/// </summary>
		/// <param name="text">Text to append.</param>
		/// <param name="index">Index in array to start reading.</param>
		/// <param name="count">Number of elements to copy.</param>
		/// <exception cref="System.InvalidOperationException">
		/// Object has not identified a page.
		/// </exception>
		/// <exception cref="HttpException">Another user has locked the entry.
		/// </exception>
		/// <remarks>
		/// <para>You can either detach the entry before update to ensure that
		/// no one else has access to it or get a lock by calling
		/// <see cref="Session.LockEntry(int,TimeSpan,bool)">LockEntry
		/// (Entry.Id, new TimeSpan (0, 10, 0), true)</see> to get a lock for say
		/// ten minutes.</para>
		/// <para>If you do not lock this entry, this may cause errors if the
		/// entry is modified while you're updating the page.</para>
		/// </remarks>
		public void WriteTextPagePart(char[] text, int index, int count)
		{
			if (IsReadOnly)
				throw new System.InvalidOperationException("ReadOnly Objects don't support this operation.");

			if (text == null)
				throw new ArgumentNullException("text");
			// The checks cover count and index within the array. For example, a length of 5 with
			// index 3 and count 3 is rejected because 3+3 > 5.
			if (count < 0 || count > text.Length)
				throw new ArgumentOutOfRangeException("count",
					"The array count is out of range.");
			if (index < 0 || index + count > text.Length)
				throw new ArgumentOutOfRangeException("index",
					"The array index is out of range.");
			using (TextWriter stream = WriteTextPagePart())
				stream.Write(text, index, count);
		}

		/// <summary>Describes the flow data that makes up a page part.</summary>
		/// <param name="pagePart">The page part to open.</param>
		/// <param name="size">The total count of bytes that will be written to
		/// the part.</param>
		/// <returns>A <see cref="Stream" />object.</returns>
		/// <exception cref="System.InvalidOperationException">
		/// Object has not identified a page.
		/// </exception>
		/// <exception cref="HttpException">Another user has locked the entry.
		/// </exception>
		/// <remarks>
		/// <para>The format of the image is as follows: The first 4 bytes must
		/// be the value &quot;\xFF\xFF\xFF\xFF&quot;. After this, the stream
		/// consists of 4-bytes of standard image data. Each pixel is stored as a
		/// single bit, where 1 indicates dark and 0 indicates light. The
		/// information is packed into dwords. Each row is correctly padded such
		/// that following rows begin on a dword boundary.</para>
		/// <para>If you do not have access to captured image data, you can
		/// synthesize it based on the following C function.</para>
		/// <code>
		/// void MakeImage (int width, int height, char *bytes)
		/// {
		///		int wordsInRow = ((width + 31) &amp; ~31) / 32;
		///		int r,c;
		///
		///		ZeroMemory (bytes, (width * height) * 4);
		///		for (r = 0; r &lt; height; r++)
		///		{
		///			for (c = 0; c &lt; width; c++)
		///			{
		///				unsigned long word;
		///
		///				if (r &gt; height / 10 &amp;&amp; r &lt; height - height / 10 &amp;&amp;
		///					c &gt; width / 10 &amp;&amp; c &lt; width - width / 10)
		///				{
		///					word = 0x01010101;
		///				}
		///				else
		///					continue;
		///
		///				*(unsigned long *)&amp;bytes[(r * wordsInRow + c/32) * 4] =
		///					word;
		///				c += 31;
		///			}
		///		}
		///	}
		/// </code>
		/// <para>The text data is expected to be little-endian Unicode.</para>
		/// <para>You can either detach the entry before update to ensure that
		/// no one else has access to it or get a lock by calling...</para>
		/// </remarks>
		public Stream WritePagePart(PagePart pagePart, int size)
		{
			if (IsReadOnly)
				throw new System.InvalidOperationException("ReadOnly Objects don't support this operation.");

			// Text has its own writers, which handle its encoding.
			if (pagePart == PagePart.Text)
				throw new System.InvalidOperationException("Text pages don't support this operation.");	
			if (size < 0)
				throw new ArgumentOutOfRangeException("size");

			// The local size is updated before the stream opens, so Has* reflects the new part
			// even if the write is not finished.
			switch (pagePart)
			{
				case PagePart.Image:
					ImageDataSize = size;
					break;

				case PagePart.Locations:
					LocationsDataSize = size;
					break;

				case PagePart.Thumbnail:
					ThumbnailDataSize = size;
					break;
			}

			return Document.WritePagePart(GetUri(), PageNumber, pagePart,
				size, LockToken, Session);
		}

		/// <summary>
		/// Opens the locations page part for writing with the intializer for
		/// the word locations generator.
		/// </summary>
		/// <param name="size">The size in bytes of the PageInfo in the locations
		/// page part after saving the source objects.</param>
		/// <returns>A <see cref="WordLocationsWriter" />object.</returns>
		/// <exception cref="System.InvalidOperationException">
		/// Object has not identified a page.
		/// </exception>
		/// <exception cref="HttpException">Another user has locked the entry.
		/// </exception>
		/// <remarks>
		/// 	<para>The size must be specified in order to create the word
		/// locations stream.</para>
		/// 	<para>You can either detach the entry before update to ensure that
		/// no one else has access to it or get a lock by calling
		/// <see cref="Session.LockEntry(int,TimeSpan,bool)">LockEntry
		/// (Entry.Id, new TimeSpan (0, 10, 0), true)</see> to get a lock for say
		/// ten minutes.</para>
		/// </remarks>
		public WordLocationsWriter WriteLocationsPagePart(int size)
		{
			if (IsReadOnly)
				throw new System.InvalidOperationException("ReadOnly Objects don't support this operation.");

			if (size < 0)
				throw new ArgumentOutOfRangeException("size");

			// Set here and again in WritePagePart with the same value.
			LocationsDataSize = size;
			return new WordLocationsWriter(WritePagePart(PagePart.Locations, size));
		}

		/// <summary>Removes a page part from its page by sending a DELETE
		/// HTTP request to the server.</summary>
		/// <param name="pagePart">The page part to detach.</param>
		/// <exception cref="System.InvalidOperationException">
		/// Object has not identified a page.
		/// </exception>
		public void ClearPagePart(PagePart pagePart)
		{
			if (IsReadOnly)
				throw new System.InvalidOperationException("ReadOnly Objects don't support this operation.");

			HttpUrl uri = GetUri();
			uri.InsertQuery("pg", PageNumber);
			uri.InsertQuery("ppart", Document.PagePartToString(pagePart));
			using (HttpRequest request = Session.CreateRequest(uri))
			{
				request.Method = "DELETE";
				// The If header is added only for an active lock with a token. Without one, the
				// request is sent unlocked.
				EntryLock entryLock = Session.GetLockForId(EntryId);
				if (entryLock != null && entryLock.IsActive &&
					!String.IsNullOrEmpty(entryLock.LockToken))
				{
					request.Headers.Add("If",
						ProtocolUtil.GetUntaggedIfToken(entryLock.LockToken));
				}

				using (HttpResponse response = Session.SendRequest(request))
				{
					if (response.StatusCode != HttpStatusCode.OK)
						throw ProtocolUtil.DecodeError(response);
					// Local sizes and paths are cleared only after the server confirms the delete.
					switch (pagePart)
					{
						case PagePart.Image:
							ImageDataSize = 0;
							ImageFilePath = null;
							break;

						case PagePart.Text:
							TextDataSize = 0;
							TextFilePath = null;
							break;

						case PagePart.Locations:
							LocationsDataSize = 0;
							LocationFilePath = null;
							break;

						case PagePart.Thumbnail:
							ThumbnailDataSize = 0;
							break;
					}
				}
			}
		}

		/// <summary>Adds or updates an annotation to an entry.</summary>
		/// <param name="annotation">Annotation to add.</param>
		/// <remarks>
		/// After saving the new annotation, this method will update the
		/// entry ID and page ID properties of the added annotation.
		/// </remarks>
		public void AddAnnotation(AnnotationBase annotation)
		{
			if (IsReadOnly)
				throw new System.InvalidOperationException("ReadOnly Objects don't support this operation.");

			this.AddAnnotations(new AnnotationBase[] { annotation });
		}

		/// <summary>Adds or updates a collection of annotations to an entry.
		/// </summary>
		/// <param name="annotations">Collection of annotations to add.</param>
		/// <remarks>
		/// <para>None of the items in <c>annotations</c> may be an ID of an
		/// existing annotation. This will not update existing annotations.</para>
		/// <para>After saving the new annotation, this method will update the
		/// entry ID and page ID properties of the added annotation.</para>
		/// </remarks>
		/// <exception cref="ArgumentNullException">
		/// The collection of annotations (<c>annotations</c>) is a null object.
		/// </exception>
		public void AddAnnotations(IEnumerable<AnnotationBase> annotations)
		{
			if (IsReadOnly)
				throw new System.InvalidOperationException("ReadOnly Objects don't support this operation.");

			if (annotations == null)
				throw new ArgumentNullException("annotations");

			// Annotations are saved first, and their ids are updated only if the save does not
			// throw.
			Annotation.SaveToServer(Entry.GetUri(EntryId), PageId, annotations, LockToken, true, Session);
			foreach (AnnotationBase a in annotations)
			{
				a.EntryId = EntryId;
				a.PageId = PageId;
			}
		}

		/// <summary>
		/// Removes an annotation with the requested item Id.
		/// </summary>
		/// <param name="itemId">Item Id of annotation to delete.</param>
		/// <exception cref="ArgumentOutOfRangeException">
		/// <c>itemId</c> less than 1.
		/// </exception>
		public void DeleteAnnotation(int itemId)
		{
			if (IsReadOnly)
				throw new System.InvalidOperationException("ReadOnly Objects don't support this operation.");

			if (itemId < 1)
				throw new ArgumentOutOfRangeException("itemId");

			HttpUrl url = Entry.GetUri(EntryId);
			url.InsertQuery("ann", itemId);
			url.InsertQuery("l", 0);
			url.InsertQuery("pg", PageNumber);
			Annotation.DeleteFromServer(url, LockToken, Session);
		}

		/// <summary>Reads the page information from the reader.</summary>
		internal bool FromXml(XmlReader reader)
		{
			// Returns false when no page element follows, and leaves this object unchanged.
			if (!reader.ReadToFollowing("page", XmlUtil.LfNamespace))
				return false;
			if (reader.MoveToFirstAttribute())
			{
				do
				{
					// Attributes that are not recognized are ignored. Image values given here can
					// be replaced by the imgpart child below.
					if (reader.LocalName == ProtocolUtil.Flags)
						this.flags = XmlConvert.ToInt32(reader.Value);
					else if (reader.LocalName == ProtocolUtil.PageId)
						this.PageId = XmlConvert.ToInt64(reader.Value);
					else if (reader.LocalName == "pagenum")
						PageNumber = XmlConvert.ToInt32(reader.Value);
					else if (reader.LocalName == ProtocolUtil.Language)
						this.language = (null == reader.Value) ? "" : reader.Value;
					else if (reader.LocalName == "bpp")
						ImageDepth = XmlConvert.ToInt32(reader.Value);
					else if (reader.LocalName == "height")
						ImageHeight = XmlConvert.ToInt32(reader.Value);
					else if (reader.LocalName == "width")
						ImageWidth = XmlConvert.ToInt32(reader.Value);
					else if (reader.LocalName == "xdpi")
						ImageXResolution = XmlConvert.ToInt32(reader.Value);
					else if (reader.LocalName == "ydpi")
						ImageYResolution = XmlConvert.ToInt32(reader.Value);
					else if (reader.LocalName == "size")
						ImageDataSize = XmlConvert.ToInt32(reader.Value);
				} while (reader.MoveToNextAttribute());
			}
			while (!reader.EOF)
			{
				// Stops at the closing page tag, so a reader over several pages can call this
				// again for the next page.
				if (reader.NodeType == XmlNodeType.EndElement &&
					reader.LocalName == ProtocolUtil.Page &&
					reader.NamespaceURI == XmlUtil.LfNamespace)
				{
					break;
				}
				if (reader.NamespaceURI == XmlUtil.LfNamespace && reader.NodeType == XmlNodeType.Element)
				{
					if (reader.LocalName == "imgpart")
					{
						if (reader.MoveToFirstAttribute())
						{
							do
							{
								if (reader.LocalName == "bpp")
									ImageDepth = XmlConvert.ToInt32(reader.Value);
								else if (reader.LocalName == "height")
									ImageHeight = XmlConvert.ToInt32(reader.Value);
								else if (reader.LocalName == "width")
									ImageWidth = XmlConvert.ToInt32(reader.Value);
								else if (reader.LocalName == "xdpi")
									ImageXResolution = XmlConvert.ToInt32(reader.Value);
								else if (reader.LocalName == "ydpi")
									ImageYResolution = XmlConvert.ToInt32(reader.Value);
								else if (reader.LocalName == "size")
									ImageDataSize = XmlConvert.ToInt32(reader.Value);
								else if (reader.LocalName == "filepath")
									ImageFilePath = reader.Value;
							} while (reader.MoveToNextAttribute());
						}
					}
					else if (reader.LocalName == "lftpart")
					{
						if (reader.MoveToFirstAttribute())
						{
							do
							{
								if (reader.LocalName == "size")
									ThumbnailDataSize = XmlConvert.ToInt32(reader.Value);
							} while (reader.MoveToNextAttribute());
						}
					}
					else if (reader.LocalName == "locpart")
					{
						if (reader.MoveToFirstAttribute())
						{
							do
							{
								if (reader.LocalName == "size")
									LocationsDataSize = XmlConvert.ToInt32(reader.Value);
								else if (reader.LocalName == "filepath")
									LocationFilePath = reader.Value;
							} while (reader.MoveToNextAttribute());
						}
					}
					else if (reader.LocalName == "txtpart")
					{
						if (reader.MoveToFirstAttribute())
						{
							do
							{
								if (reader.LocalName == "size")
									TextDataSize = XmlConvert.ToInt32(reader.Value);
								else if (reader.LocalName == "filepath")
									TextFilePath = reader.Value;
							} while (reader.MoveToNextAttribute());
						}
					}
				}
				reader.Read();
			}
			return true;
		}

		/// <summary>Marks that a value has been changed on the page.</summary>
		/// <param name="prop">Property that was changed.</param>
		private void NoteModification(PageProperties prop)
		{
			// This is the single check that makes flag, rotation and language setters throw on
			// read-only pages.
			if (IsReadOnly)
				throw new System.InvalidOperationException("ReadOnly Objects don't support this operation.");

			setProps |= prop;
			SetPending();
		}

		/// <summary>Checks whether the supplied property is modified.</summary>
		/// <param name="property">Property to check.</param>
		/// <returns>
		/// 	<c>true</c> if property is modified; otherwise, <c>false</c>.
		/// </returns>
		private bool IsPropertyModified(PageProperties property)
		{
			return (setProps & property) != 0;
		}

		/// <summary>
		/// Sends a PROPPATCH request with the appropriate XML body.
		/// </summary>
		private void SendPropPatchRequest()
		{
			HttpUrl url = GetUri();
			using (HttpRequest request = Session.CreateRequest(url))
			{
				request.Method = "PROPPATCH";
				request.ContentType = "application/xml; charset=\"utf-8\"";
				if (!String.IsNullOrEmpty(LockToken))
				{
					request.Headers.Add("If",
						ProtocolUtil.GetUntaggedIfToken(LockToken));
				}

				// The writer is closed before sending so that the whole body is flushed into the
				// request stream.
				XmlWriter writer = XmlWriter.Create(request.GetRequestStream());
				writer.WriteStartElement("propertyupdate", "DAV:");
				writer.WriteAttributeString("xmlns", "LF", null, XmlUtil.LfNamespace);
				writer.WriteStartElement("set", "DAV:");
				writer.WriteStartElement("prop", "DAV:");
				// Flags use the invariant culture so the number is formatted the same way on every
				// locale.
				writer.WriteElementString(ProtocolUtil.Flags, XmlUtil.LfNamespace,
					Flags.ToString(CultureInfo.InvariantCulture));
				writer.WriteElementString(ProtocolUtil.Mask, XmlUtil.LfNamespace, "3");
				writer.WriteElementString(ProtocolUtil.Language, XmlUtil.LfNamespace, language);
				writer.WriteEndElement();
				writer.WriteEndElement();
				writer.WriteEndElement();
				writer.Close();

				// The response is disposed even when the status check throws.
				HttpResponse response = Session.SendRequest(request);
				try
				{
					if (response.StatusCode != HttpStatusCode.OK)
						throw ProtocolUtil.DecodeError(response);
				}
				finally
				{
					if (response != null)
						response.Dispose();
				}
			}
		}

		private HttpUrl GetUri()
		{
			if (PageId > 0 && EntryId > 0)
			{
				HttpUrl uri;
				// Past versions are addressed through the version path, with the version delta as
				// a path component.
				if (Version > 0)
				{
					uri = new HttpUrl("/+LF/version");
					uri.AddPathComponent(EntryId);
					uri.AddPathComponent(Version);
					uri.InsertQuery("pgid", PageId);
				}
				else
				{
					uri = new HttpUrl("/+LF/entry");
					uri.AddPathComponent(EntryId);
					uri.InsertQuery("pgid", PageId);
				}
				return uri;
			}
			else 
				throw new System.InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
		}

		/// <summary>
		/// Gets the lock token from cache. If none available, gets it from
		/// API.
		/// </summary>
		private string LockToken
		{
			get
			{
				// The lookup runs once. A held lock is preferred over the session's other token,
				// and an empty result is cached as an empty string to avoid repeating the lookup.
				if (lockToken == null)
				{
					EntryLock entryLock = Session.GetLockForId(EntryId);
					if (entryLock != null)
						lockToken = entryLock.LockToken;
					else
						lockToken = Session.GetPLockTokenForId(EntryId);

					if (lockToken == null)
						lockToken = string.Empty;
				}
				return lockToken;
			}
		}
	}
}
