using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;


namespace Obnevio.RepositoryAccess {
	//-----------------------------------------------------------------------
	/// <summary>
	/// An annotation which embeds an arbitrary file into the 
	/// document image.
	/// </summary>
	//-----------------------------------------------------------------------
	[Serializable]
	public sealed class AttachmentAnnotation : AnnotationBase {
		//-------------------------------------------------------------------
		private String filename;
		/// <summary>
		/// Defaults to an empty array, never null. WriteAttributes reads icon.Length without a null
		/// check.
		/// </summary>
		private byte[] icon = new byte[0];
		private String mimetype = "";
		/// <summary>
		/// LfPoint is compared with != and its fields are set in place in FromXml, so it is copied
		/// by value here.
		/// </summary>
		private Common.LfPoint position;

		//-------------------------------------------------------------------
		/// <summary>
		/// Initializes a new instance of the <see cref="AttachmentAnnotation"/> class.
		/// </summary>
		//-------------------------------------------------------------------
		public AttachmentAnnotation() {
			this.AnnotationType = AnnotationType.Attachment;
		}

		//--------------------------------------------------------------------
		/// <summary>
		/// Initializes a new instance of the <see cref="AttachmentAnnotation"/> class.
		/// </summary>
		/// <param name="entryId">The entry id of the document this annotation contains.</param>
		/// <param name="pageId">The page id of the page this annotation is on.</param>
		/// <param name="session">The session this annotation belongs to.</param>
		//--------------------------------------------------------------------
		public AttachmentAnnotation(int entryId, long pageId, Session session)
			: base(entryId, pageId, session) {
			this.AnnotationType = AnnotationType.Attachment;
		}

		//-------------------------------------------------------------------
		/// <summary>
		/// Gets or sets the name of the file to be included in the annotation.
		/// </summary>
		/// <value>The name of the file to be included in the annotation.</value>
		//-------------------------------------------------------------------
		public string FileName {
			get { return this.filename; }
			set {
				if (value == null) {
					throw new ArgumentNullException("value");
				}
				// Setters flag a change only when the value differs. Icon uses reference equality,
				// so a new array with identical bytes still counts as a change.
				if (this.filename != value) {
					this.filename = value;
					this.SetModified();
				}
			}
		}

		//-------------------------------------------------------------------
		/// <summary>
		/// Gets or sets the picture containing the icon which will be 
		/// embedded with the annotation.
		/// </summary>
		/// <value>The picture containing the icon.</value>
		//-------------------------------------------------------------------
		public byte[] Icon {
			get { return this.icon; }
			set {
				if (value == null) {
					throw new ArgumentNullException("value");
				}
				if (this.icon != value) {
					this.icon = value;
					this.SetModified();
				}
			}
		}

		//-------------------------------------------------------------------
		/// <summary>
		/// Gets or sets the MIME type to be associated with the file.
		/// </summary>
		/// <value>The MIME type to be associated with the file.</value>
		//-------------------------------------------------------------------
		public string MimeType {
			get { return this.mimetype; }
			set {
				if (value == null) {
					throw new ArgumentNullException("value");
				}
				if (this.mimetype != value) {
					this.mimetype = value;
					this.SetModified();
				}
			}
		}

		//-------------------------------------------------------------------
		/// <summary>
		/// Gets or sets the position of the annotation.
		/// </summary>
		/// <value>
		/// An <see cref="Common.LfPoint"/> that specifies the position of the 
		/// annotation. The default value is (0,0).
		/// </value>
		//-------------------------------------------------------------------
		public Common.LfPoint Position {
			get { return this.position; }
			set {
				if (this.position != value) {
					this.position = value;
					this.SetModified();
				}
			}
		}

		//-------------------------------------------------------------------
		/// <summary>
		/// Gets the length of the embedded attachment
		/// </summary>
		/// <value>
		/// The length of the attachment.
		/// </value>
		//-------------------------------------------------------------------
		public long AttachmentLength {
			get;
			private set;
		}

		//-------------------------------------------------------------------
		/// <summary>
		/// Gets a stream to download the embedded file.
		/// </summary>
		/// <remarks>
		/// The method supplies a <see cref="System.IO.Stream"/> object to
		/// be used to download the file embedded in the annotation. The MimeType
		/// and AttachmentLength properties are updated from the returned stream.
		/// This method will throw an exception
		/// if called on a new document (document that has not been saved to the Repository)
		/// since there is no attachment to return.
		/// </remarks>
		/// <returns>A readable stream for the embedded file.</returns>
		//-------------------------------------------------------------------
		public ObnevioReadStream GetAttachmentReader() {
			// A new annotation has no server copy yet to download.
			if (this.IsNew) {
				throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			}

			// The URL targets the entry version the annotation belongs to. ann, l and pgid pick
			// out the attachment on its page.
			HttpUrl path = Entry.GetUri(this.EntryId, this.Version);
			path.InsertQuery("ann", this.ItemId);
			path.InsertQuery("l", 1);
			path.InsertQuery("pgid", this.PageId);

			ObnevioReadStream reader = new ObnevioReadStream(path, this.Session);

			// The server content type overwrites the local MIME type directly, without
			// SetModified, so the annotation is not marked dirty.
			if (reader.ContentType == null) {
				this.mimetype = "";
			}
			else {
				this.mimetype = reader.ContentType;
			}

			this.AttachmentLength = reader.Length;
			return reader;
		}

		//-------------------------------------------------------------------
		/// <summary>
		/// Gets a stream to upload a file as an attachment.
		/// </summary>
		/// <param name="mimeType">The type of file to be uploaded</param>
		/// <param name="size">The size of the attachment in bytes</param>
		/// <returns>A writable stream for the attachment.</returns>
		//-------------------------------------------------------------------
		public Stream GetAttachmentWriter(string mimeType, long size) {
			//---------------------------------------------------------------
			if (mimeType == null) {
				throw new ArgumentNullException("mimeType");
			}

			if (this.IsReadOnly) {
				throw new InvalidOperationException("ReadOnly Objects don't support this operation.");
			}

			// ObnevioWriteStream sends the size as Content-Length and finishes the upload once
			// that many bytes are written, so it must be positive.
			if (size <= 0) {
				throw new ArgumentOutOfRangeException("size");
			}
			this.AttachmentLength = size;
			this.MimeType = mimeType;

			HttpUrl path = this.GetUri();
			path.InsertQuery("ann", this.ItemId);
			path.InsertQuery("l", 1);
			path.InsertQuery("pgid", this.PageId);

			// The annotation's MimeType, set from the mimeType argument, and its lock token are
			// used for the request.
			return new AttachmentWriteStream(this, path, size);
		}

		//----------------------------------------------------------------
		/// <summary>
		/// Resynchronizes this object with the values on the server.
		/// </summary>
		/// <param name="keepChanges">
		/// <see langword="true"/> to keep any modified properties;
		/// <see langword="false"/> to overwrite modified properties with the values
		/// on the server. If this object has no locally modified properties,
		///  this parameter is ignored.</param>
		//----------------------------------------------------------------
		public override void Refresh(bool keepChanges)
		{
			if (IsNew)
			{
				throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			}
			else if (!IsConnected)
			{
				throw new NoConnectionException();
			}

			base.Refresh(keepChanges);

			AnnotationBase serverCopy = Annotation.GetInfo(EntryId, PageId, ItemId, Session);
			if (serverCopy.AnnotationType != AnnotationType.Attachment)
			{
				throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
			}

			// Discarding local changes must clear the modified flags before CopyFrom. CopyFrom
			// only overwrites fields when the object is unmodified.
			if (!keepChanges)
			{
				this.isModified = this.WillDelete = false;
			}

			CopyFrom(serverCopy);

			if (!WillDelete && !IsModified)
			{
				ClearPending();
			}
		}

		//-------------------------------------------------------------------
		/// <summary>
		/// Copies all known properties from another object.
		/// </summary>
		/// <param name="src">
		/// The (base class, but not the <i>same</i> class) object to copy from.
		/// </param>
		//-------------------------------------------------------------------
		internal protected override void CopyFrom(AnnotationBase src) {
			// check for null before calling
			// internal method doesn't check null!
			if (src is AttachmentAnnotation) {
				AttachmentAnnotation otherAnnotation = (AttachmentAnnotation)src;

                // The length always comes from the server copy, even when local edits are kept.
                this.AttachmentLength = otherAnnotation.AttachmentLength;
				if (!this.IsModified) {
					this.filename = otherAnnotation.filename;
					this.mimetype = otherAnnotation.mimetype;
					this.position = otherAnnotation.position;
					if (otherAnnotation.icon != null) {
						// The icon is copied so later changes to the source array do not reach
						// this object.
						this.icon = new Byte[otherAnnotation.icon.Length];
						Array.Copy(otherAnnotation.icon, this.icon, this.icon.Length);
					}
					else {
						this.icon = otherAnnotation.icon;
					}
				}
			}
			base.CopyFrom(src);
		}

		//-------------------------------------------------------------------
		/// <summary>
		/// Gets the attributes from the response and assigns it to members.
		/// </summary>
		/// <param name="reader">The reader positioned on the annotation element.</param>
		//-------------------------------------------------------------------
		internal override void FromXml(XmlReader reader) {
			// Nothing to read.
			if (!reader.MoveToFirstAttribute()) {
				return;
			}

			do {
				this.FromAttribute(reader);

				if (reader.LocalName == "filename") {
					this.filename = reader.Value;
				}
				else if (reader.LocalName == "mime") {
					this.mimetype = reader.Value;
				}
				else if (reader.LocalName == "x") {
					this.position.X = System.Xml.XmlConvert.ToInt32(reader.Value);
				}
				else if (reader.LocalName == "y") {
					this.position.Y = System.Xml.XmlConvert.ToInt32(reader.Value);
				}
				else if (reader.LocalName == "size") {
					// Parsed as Int64 to match AttachmentLength.
					this.AttachmentLength = System.Xml.XmlConvert.ToInt64(reader.Value);
				}
				else if (reader.LocalName == "bitmap") {
					this.icon = Convert.FromBase64String(reader.Value);
				}
			}
			while (reader.MoveToNextAttribute());
		}

		//-------------------------------------------------------------------
		/// <summary>
		/// Saves the properties of the object an XML object.
		/// </summary>
		/// <param name="writer">An xmlwriter used to save this property.</param>
        /// <param name="lfVer">The version of the server being written to.</param>
		//-------------------------------------------------------------------
		internal override void WriteAttributes(XmlWriter writer, LFVersion lfVer) {
			base.WriteAttributes(writer, lfVer);
			writer.WriteAttributeString("mime", this.MimeType);
			writer.WriteAttributeString("x", this.position.X.ToString(System.Globalization.CultureInfo.InvariantCulture));
			writer.WriteAttributeString("y", this.position.Y.ToString(System.Globalization.CultureInfo.InvariantCulture));
			// A null filename is only possible before FileName is first set.
			writer.WriteAttributeString("filename", this.filename);
			// The bitmap attribute is left out for an empty icon.
			if (this.icon.Length > 0) {
				writer.WriteAttributeString("bitmap", Convert.ToBase64String(this.icon));
			}
		}

		//-------------------------------------------------------------------
		//-------------------------------------------------------------------
		class AttachmentWriteStream : ObnevioWriteStream {
			AttachmentAnnotation annotation;

			internal AttachmentWriteStream(AttachmentAnnotation ann, HttpUrl url, long size) :
				base(url, ann.MimeType, size, ann.LockToken, ann.Session) {
				annotation = ann;
			}

			/// <summary>
			/// Runs when the last declared byte is written. A new annotation gets its item id from
			/// the X-LF-ID response header.
			/// </summary>
			protected override void FinishWrite() {
				this.Flush();
				using (Obnevio.HttpClient.HttpResponse response = session.SendRequest(request)) {
					if ((int)response.StatusCode != 200 && (int)response.StatusCode != 201) {
						throw ProtocolUtil.DecodeError(response);
					}
					if (response.Headers.ContainsKey("X-LF-ID")) {
						annotation.ItemId = System.Xml.XmlConvert.ToInt32(response.Headers["X-LF-ID"]);
					}
				}
			}
		}
	}
}
