using System;
using System.IO;
using System.Security.Principal;
using System.Xml;
using System.Diagnostics.Contracts;
using Obnevio.HttpClient;
using Obnevio.RepositoryAccess.Properties;
using Obnevio.RepositoryAccess.Common;
namespace Obnevio.RepositoryAccess
{
	/// <summary>Provides access to Obnevio Server 8 stamp meta-data.</summary>
	/// <example><para>The following example shows how to work with stamps.
	///<code source="..\..\Examples\CS\Snippets.cs" region="Stamps"></code>
	/// 	</para>
	/// <para>The following example shows how to work with public stamps.
	///<code source="..\..\Examples\CS\Snippets.cs" region="PublicStamps"></code>
	/// 	</para>
	/// </example>
	[Serializable]
	public class StampInfo : ObnevioObject
	{
		/// <summary>
		/// An id of 0 means the stamp is not stored on the server.
		/// </summary>
		private int id;
		private string name;
		private bool isPublic;
		private byte[] data;
		[NonSerialized]
		private StampProperties setProps;
		[NonSerialized]
		private SecurityIdentifier ownerSid;
		/// <summary>
		/// A size of (0,0) means not yet computed. ImageSize fills it lazily from the data header.
		/// </summary>
		private LfSize size;

		/// <summary>Gets a value indicating whether some data has been modified
		/// since the last time the object was saved.</summary>
		/// <value>True if this instance is modified; otherwise, false.</value>
		public override bool IsModified
		{
			get { return setProps != 0; }
		}

		/// <summary>Gets the security identifier of the user who created
		/// the stamp.</summary>
		/// <value>Returns <see cref="SecurityIdentifier" /> of owner.</value>
		public SecurityIdentifier OwnerSid
		{
			get { return ownerSid; }
		}

		/// <summary>Gets a value indicating whether this stamp has not yet been
		/// identified on the server.</summary>
		public override bool IsNew
		{
			get
			{
				// A stamp is new only with no id and either no name or a locally changed name. A
				// renamed stamp without an id cannot be located by its old name.
				return id == 0 && (string.IsNullOrEmpty(name) || IsPropertyModified(StampProperties.Name));
			}
		}

		/// <summary>Gets the stamp ID.</summary>
		/// <remarks>
		/// 	<para>The ID of the stamp. This is system assigned and cannot be
		/// modified. Stamps that are not stored in the database will have an ID
		/// of 0.</para>
		/// </remarks>
		public int Id
		{
			get { return id; }
		}

		/// <summary>Gets/sets the name of the stamp.</summary>
		/// <remarks>
		/// 	<para>If the stamp is not connected to a server or has not been
		/// stored to the server, the name can be changed.</para>
		/// </remarks>
		/// <exception cref="ArgumentException" >Attempted to set the name of a
		/// stamp to an empty string.</exception>
		public string Name
		{
			get { return name; }

			set
			{
				// Empty names are rejected because GetUri addresses stamps by name when the id is
				// 0.
				if (string.IsNullOrEmpty(value))
					throw new ArgumentException(Resources.EIC_INVALID_NAME, "value");
				// Assigning the current name does not mark the stamp modified.
				if (value != name)
				{
					name = value;
					NoteModification(StampProperties.Name);
				}
			}
		}

		/// <summary>Gets a value indicating whether a stamp is public.</summary>
		/// <remarks>
		/// 	<para>Attempting to store a personal stamp as a public stamp will
		/// result in an error. If you receive errors when attempting to store a
		/// public stamp, check the access permissions.</para>
		/// 	<para>Before storing a stamp, set its name as a personal stamp with
		/// <see cref="Session.AddPersonalStamps(StampInfo)" /> or as a public
		/// stamp with <see cref="Session.AddPublicStamps(StampInfo)" />.</para>
		/// </remarks>
		public bool IsPublic
		{
			get { return isPublic; }

			set
			{
				isPublic = value;
				NoteModification(StampProperties.IsPublic);
			}
		}

		/// <summary>Gets the image data for the stamp.</summary>
		/// <remarks>
		/// 	<para>The Obnevio server has several image formats. This property
		/// is not for manipulating image data. This is only used when storing
		/// stamps.</para>
		/// 	<para>The client does not have the ability to convert bitmaps into
		/// Obnevio format, so the client does not provide a way to set this
		/// value. However, given a network stream that contains Obnevio
		/// format data, this property could directly be set.</para>
		/// 	<para>Changing the value of this property requires that the client
		/// send the entire content of the stamp to the server.</para>
		/// </remarks>
		/// <exception cref="ArgumentNullException">Attempt to set a <c>null</c>
		/// value.</exception>
		public byte[] ImageData
		{
			get { return data; }

			set
			{
				if (value == null)
					throw new ArgumentNullException("value");
				// Only a different array reference counts as a change. Edits made inside the same
				// array need UpdateImageData.
				if (value != data)
				{
					data = value;
					size = new LfSize(0, 0);
					NoteModification(StampProperties.ImageData);
				}
			}
		}

		/// <summary>Gets the size of a stamp image in pixels.</summary>
		/// <value>A <see cref="LfSize" />struct containing the width and height
		/// of the stamp image.</value>
		/// <remarks>
		/// 	<para>Because stamps are in the Obnevio image format, reading
		/// this value is a relatively fast operation.</para>
		/// </remarks>
		public LfSize ImageSize
		{
			get
			{
				// This cannot change without changing the stamp.
				if (size.Width == 0 && size.Height == 0)
				{
					// The header is three 32-bit integers (12 bytes), and the data must be longer
					// than that. Shorter or null data leaves the size at (0,0), so it is
					// recomputed on every access.
					if (data != null && data.Length > (4 * 3))
					{
						using (MemoryStream stream = new MemoryStream(data))
						using (BinaryReader reader = new BinaryReader(stream))
						{
							// The first integer is skipped. Width and height follow, read in
							// BinaryReader's little-endian order.
							reader.ReadInt32(); // Fixed header
							int width = reader.ReadInt32();
							int height = reader.ReadInt32();
							size = new LfSize(width, height);
						}
					}
				}
				return size;
			}
		}

		/// <summary>Constructs an empty stamp object with the
		/// default server.</summary>
		public StampInfo() 
		{
		}

		/// <summary>
		/// Constructs an empty stamp object with the specified server.
		/// </summary>
		/// <param name="session">The session.</param>
		/// <exception cref="ArgumentNullException">session is a
		/// <c>null</c> reference.</exception>
		public StampInfo(Session session)
			: base(session)
		{
		}

		/// <summary>Constructs a stamp object with the specified visibility.</summary>
		/// <param name="isPublic">True if the stamp is public, false if the
		/// stamp is private.</param>
		/// <remarks>
		/// 	<para>There is no requirement that the current user is
		/// authenticated to create objects.</para>
		/// </remarks>
		internal StampInfo(bool isPublic) 
		{
			// This goes through the property setter, so the stamp starts with IsPublic marked
			// modified and pending.
			this.IsPublic = isPublic;
		}

		/// <summary>Constructs a stamp object with the specified ID, visibility
		/// and server.</summary>
		/// <param name="stampId">Id of the stamp.</param>
		/// <param name="isPublic">True if the stamp is public, false if the
		/// stamp is private.</param>
		/// <param name="session">Server session.</param>
		/// <exception cref="ArgumentNullException">session is a
		/// <c>null</c> reference.</exception>
		/// <remarks>
		/// 	<para>There is no requirement that the current user is
		/// authenticated to create objects.</para>
		/// </remarks>
		internal StampInfo(int stampId, bool isPublic, Session session)
			: base(session)
		{
			id = stampId;
			this.isPublic = isPublic;
		}

		/// <summary>Constructs a copy of a stamp object.</summary>
		/// <param name="source">Source stamp object.</param>
		public StampInfo(StampInfo source)
			: this(source.isPublic)
		{
			// The copy goes through the setters, so the new stamp has no id and is marked modified
			// for every copied property. Saving it creates a new stamp.
			if (!string.IsNullOrEmpty(source.name))
				Name = source.name;
			if (source.data != null)
				ImageData = (byte[])source.data.Clone();
		}

		/// <summary>Sizes a stamp accurately using the image data.</summary>
		/// <returns>Returns the image size in bytes or <c>0</c> if invalid.
		/// </returns>
		public int GetImageSize()
		{
			if (data != null && data.Length > (4 * 3))
			{
				using (MemoryStream stream = new MemoryStream(data))
				using (BinaryReader reader = new BinaryReader(stream))
				{
					reader.ReadInt32(); // Fixed header
					int width = reader.ReadInt32();
					int height = reader.ReadInt32();
					// Each row is rounded up to whole bytes at one bit per pixel. For example,
					// width 10 and height 4 give ((10+7)/8)*4 = 2*4 = 8.
					return ((width + 7) / 8) * height;
				}
			}
			return 0;
		}

		/// <summary>
		/// Indicates that the ImageData property wasn't modified, but that the
		/// object should be resaved anyway.
		/// </summary>
		/// <remarks>
		/// This indicates that a sub-object (not the stamp itself) was modified
		/// by by calling ImageData.GetBuffer()[i]=value
		/// </remarks>
		public void UpdateImageData()
		{
			// Marks the image changed without replacing the array. This is needed because the
			// ImageData setter ignores the same reference.
			NoteModification(StampProperties.ImageData);
		}

		/// <summary>Each call to this method will change the state of this
		/// object to indicate that this stamp needs to be deleted from
		/// the server for the next call to Save () and clear away any errors.</summary>
		/// <exception cref="InvalidOperationException">Object currently exists as
		/// specified or is already set to delete.</exception>
		/// <remarks>
		/// <para>The next call to <see cref="StampInfo.Save" /> will
		/// attempt to delete the stamp.</para>
		/// </remarks>
		public void Delete()
		{
			// A stamp that was never identified cannot be deleted. The actual delete only happens
			// on the next Save.
			if (IsNew)
				throw new System.InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

			WillDelete = true;
		}

		/// <summary>Loads metadata from an existing stamp on the server.</summary>
		/// <param name="keepChanges">If this parameter is true, the updated
		/// information will not override the properties that have been locally
		/// changed.</param>
		/// <exception cref="InvalidOperationException">The stamp does not
		/// identify an existing stamp.</exception>
		/// <exception cref="NoConnectionException"> Cannot connect to the
		/// Obnevio repository.</exception>
		/// <remarks>
		/// 	<para>If the stamp is associated with an existing repository, its
		/// data can be updated with the contents of the repository. This will
		/// not succeed if either the ID or the name does not identify the stamp.
		/// Calling this method with a stamp uses the property that is not empty
		/// first, with preference to the ID.</para>
		/// 	<para>If any properties have been modified after retrieving the
		/// stamp from the actual server, sending the request will override
		/// the server's current value.</para>
		/// </remarks>
		public override void Refresh(bool keepChanges)
		{
			if (IsNew)
				throw new System.InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

			if (!IsConnected)
				throw new NoConnectionException();

			// Fetches into a temporary object so that locally changed fields can be kept
			// selectively.
			StampInfo stamp = new StampInfo(Id, isPublic, this.Session);
			Stamp.GetFromServer(stamp, GetUri(), this.Session);
			// Without keepChanges, pending deletes and change flags are dropped first, so every
			// field below is overwritten.
			if (!keepChanges)
			{
				WillDelete = false;
				setProps = 0;
			}
			if (!IsPropertyModified(StampProperties.Name))
				name = stamp.name;
			if (!IsPropertyModified(StampProperties.ImageData))
				data = stamp.data;
			size = new LfSize(0, 0);
			// Visibility, id and owner always come from the server, even when keepChanges is set.
			isPublic = stamp.isPublic;
			id = stamp.id;
			ownerSid = stamp.ownerSid;

			// Pending state is cleared only when nothing local remains to save.
			if (!WillDelete && setProps == 0)
				ClearPending();
		}

		/// <summary>Saves the object and metadata to the attached server.</summary>
		/// <exception cref="NoConnectionException">Client is not connected to
		/// the stamp.</exception>
		public override void Save()
		{
			if (!IsConnected)
				throw new NoConnectionException();
			// After a delete the stamp has id 0 and all properties marked changed, so a later Save
			// recreates it from local data.
			if (WillDelete)
			{
				// Attempt to delete the stamp.
				Stamp.DeleteFromServer(GetUri(), this.Session);
				id = 0;
				setProps = StampProperties.All;
			}
			else if (IsNew || IsModified)
			{
				// IsNew is passed through so the server call can choose between creating and
				// updating.
				Stamp.SaveToServer(this, GetUri(), IsNew, this.Session);
				setProps = 0;
			}
			else
				return;

			// Reached only after a delete or save actually ran. An unchanged stamp returns early
			// and keeps its pending state.
			ClearPending();
		}

		/// <summary>Reads data from the reader at the current location. There
		/// must be a valid <c>stamp</c> object at the index of the reader.</summary>
		/// <param name="reader">Reader to read from.</param>
		internal void FromXml(XmlReader reader)
		{
            Contract.Requires(null != reader);

			// Read name attribute.
			isPublic = reader.LocalName == ProtocolUtil.PublicStamp;
			name = reader.GetAttribute(ProtocolUtil.NameAttribute);

			while (!reader.EOF)
			{
				if (reader.NodeType == XmlNodeType.Element &&
					reader.NamespaceURI == XmlUtil.LfNamespace)
				{
					// Child elements outside the expected namespace are ignored.
					if (reader.LocalName == ProtocolUtil.IdElem)
						id = XmlConvert.ToInt32(reader.ReadString());
					else if (reader.LocalName == ProtocolUtil.StampData)
						data = Convert.FromBase64String(reader.ReadString());
					else if (reader.LocalName == ProtocolUtil.StampOwnerSid)
					{
						// An empty owner element yields a fixed SID. A non-empty value replaces
						// it.
						if (reader.IsEmptyElement)
							ownerSid = new SecurityIdentifier("S-1-1-0");
						string sid = reader.ReadString();
						if (!string.IsNullOrEmpty(sid))
							ownerSid = new SecurityIdentifier(sid);
					}
				}
				// Stops on the closing tag that matches the element's visibility. Otherwise it
				// reads to the end of the stream.
				if (reader.NodeType == XmlNodeType.EndElement &&
					reader.NamespaceURI == XmlUtil.LfNamespace &&
					reader.LocalName ==
					(isPublic ? ProtocolUtil.PublicStamp : ProtocolUtil.PersonalStamp))
				{
					break;
				}
				reader.Read();
			}
		}

		/// <summary>Writes this object to the writer as a valid element.</summary>
		/// <param name="writer">Writer for element.</param>
		/// <param name="allProps">True if all properties should be outputted
		/// regardless of modification state.</param>
		internal void ToXml(XmlWriter writer, bool allProps)
		{
			Contract.Requires(null != writer);

			writer.WriteStartElement("LF",
				isPublic ? ProtocolUtil.PublicStamp : ProtocolUtil.PersonalStamp,
				XmlUtil.LfNamespace);

			// Without allProps, only locally changed properties are written, so unchanged ones are
			// left as they are on the server.
			if (allProps || IsPropertyModified(StampProperties.Name))
				writer.WriteAttributeString(ProtocolUtil.NameAttribute, name);
			if (allProps || IsPropertyModified(StampProperties.ImageData))
				writer.WriteAttributeString(ProtocolUtil.StampData, Convert.ToBase64String(data));

			writer.WriteEndElement();
		}

		/// <summary>Gets the URI for this stamp, based on its ID or name.</summary>
		/// <returns>
		/// 	<c>HttpUrl</c> referring to this object.</returns>
		private HttpUrl GetUri()
		{
			Contract.Ensures(Contract.Result<HttpUrl>() != null);

			// The id takes precedence over the name. Names are looked up per visibility, because
			// personal and public stamps use different paths.
			if (id != 0)
				return Stamp.GetUri(id);
			else if (name != null)
			{
				if (!isPublic)
					return Stamp.GetUriPersonal(name);
				else
					return Stamp.GetUriPublic(name);
			}
			else
				throw new System.InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);
		}

		private void NoteModification(StampProperties property)
		{
			// Flags accumulate until Save or a non-keeping Refresh resets them.
			setProps |= property;
			SetPending();
		}

		private bool IsPropertyModified(StampProperties property)
		{
			return (setProps & property) != 0;
		}


        /// <summary>Describes which properties that can be set on a stamp.</summary>
        [Flags]
        private enum StampProperties
        {
            /// <summary>The id of the stamp.</summary>
            Id = 0x01,
            /// <summary>The name of the stamp.</summary>
            Name = 0x02,
            /// <summary>The stamp image data.</summary>
            ImageData = 0x04,
            /// <summary>The visibility of the stamp.</summary>
            IsPublic = 0x08,
            /// <summary>The Owner SID.</summary>
            OwerSid = 0x10,
            /// <summary>All of the properties.</summary>
            All = 0x1F,
            /// <summary>The writable properties</summary>
            AllWritable = 0xE
        };
	}
}
