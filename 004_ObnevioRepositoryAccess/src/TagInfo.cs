using System;
using System.Security.Principal;
using System.Xml;

namespace Obnevio.RepositoryAccess
{
	[Serializable]
	public sealed class TagInfo : SecureObnevioObject
	{
		// members
		string name;
		bool isSecure;
		bool wmIsMandatory;
		[NonSerialized]
		TagProperties setProps;
		string description = ""; // null not allowed
		string wmText = ""; // "" means none
		int wmTextSize = -1; // <=0 means default
		WatermarkPosition wmPosition = WatermarkPosition.DeadCenter;
		int wmRotation = -1; // <0 means default

		// property flags
		[Flags]
		enum TagProperties
		{
			Id  = 0x01, // no setter
			Name = 0x02,
			Description = 0x04,
			IsSecure = 0x08,
			Watermark = 0x10,
			/// <summary>
			/// Covers Name, Description, IsSecure and Watermark but not Id or Security, so a
			/// security-only change does not trigger a tag save.
			/// </summary>
			All = 0x1E,
			/// <summary>
			/// Outside All, so it marks the object modified without causing Tag.SaveToServer in
			/// Save.
			/// </summary>
			Security = 0x20 // case of annotation settings change
		}

		/// <summary>
		/// TagInfo Constructor
		/// </summary>
		public TagInfo() { }


		// construct identified by ID
		internal TagInfo(int tagId, Session session) : base(session)
		{
			this.Id = tagId;
		}


		// construct with session only
		public TagInfo(Session session) : base(session) { }

		// construct identified by name
		internal TagInfo(string tagName, Session session)
			: base(session)
		{
			this.name = tagName;
		}


		/// <summary>
		/// TagInfo Constructor. Create a new TagInfo with a copy of the values in the source.
		/// </summary>
		/// <param name="source">	TagInfo object to copy</param>
		public TagInfo(TagInfo source)
		{
			// The copy leaves Id and session unset, so the result is new and every copied value is
			// marked modified for a later save.
			if (!String.IsNullOrEmpty(source.name))
				this.Name = source.name;
			if (!String.IsNullOrEmpty(source.description))
				this.Description = source.description;
			this.IsSecure = source.isSecure;
			// Only values that differ from the field defaults are assigned, so defaults are not
			// flagged as changes.
			if (source.WatermarkPosition != WatermarkPosition.DeadCenter)
				this.WatermarkPosition = source.wmPosition;
			if (!String.IsNullOrEmpty(source.wmText))
				this.WatermarkText = source.wmText;
			if (source.wmTextSize != -1)
				this.WatermarkTextSize = source.wmTextSize;
			if (source.wmRotation != -1)
				this.WatermarkRotationAngle = source.wmRotation;
			if (source.wmIsMandatory)
				this.IsWatermarkMandatory = source.wmIsMandatory;
		}

		#region Public properties
		/// <summary>
		/// Indicates whether this TagInfo object has pending changes.
		/// </summary>
		public override bool IsModified
		{
			get { return setProps != 0 || base.IsModified; }
		}

		/// <summary>
		/// Returns true if this TagInfo object is new.
		/// </summary>
		public override bool IsNew
		{
			// A tag with no Id is new unless it was built by name and the name is still untouched;
			// renaming such a tag makes it new again.
			get { return Id == 0 && (String.IsNullOrEmpty(name) || IsPropertyModified(TagProperties.Name)); }
		}

		/// <summary>
		/// Gets or sets the ID of the tag.
		/// </summary>
		public int Id { get; internal set; }

		/// <summary>
		/// Gets or sets the name of the tag. When modifying the Name, it is required to save the change to the DocumentService for the tag.
		/// </summary>
		public string Name
		{
			get { return name; }
			set
			{
				if (String.IsNullOrEmpty(value)) // name cannot be null or empty
					throw new ArgumentException(Properties.Resources.EIC_INVALID_NAME, "value");
				if (value != name)
				{
					name = value;
					NoteModification(TagProperties.Name);
				}
			}
		}

		/// <summary>
		/// Gets or sets the description of the tag.
		/// </summary>
		public string Description
		{
			get { return description; }
			set
			{
				if (value == null) // description cannot be null
					throw new ArgumentNullException("value");
				if (value != description)
				{
					description = value;
					NoteModification(TagProperties.Description);
				}
			}
		}

		/// <summary>
		/// Gets or sets whether or not the tag is a secure tag or not. When modifying the IsSecure property, it is required to save to the DocumentService for the tag.
		/// </summary>
		public bool IsSecure
		{
			get { return isSecure; }
			set
			{
				if (value != isSecure)
				{
					// Turning security off is allowed only before the tag exists on the server.
					if (!value && !IsNew) // cannot unsecure existing tag
						throw new InvalidOperationException(Properties.Resources.EIC_CANNOT_UNSECURE_TAG);
					isSecure = value;
					NoteModification(TagProperties.IsSecure);
				}
			}
		}

		/// <summary>
		/// Gets or sets the watermark text of the tag. When modifying the WatermarkText, it is required to save the change to the server.
		/// </summary>
		public string WatermarkText
		{
			get { return wmText; }
			set
			{
				if (value != wmText)
				{
					wmText = value;
					NoteModification(TagProperties.Watermark);
				}
			}
		}

		/// <summary>
		/// Gets or sets the watermark position of the tag. When modifying the WatermarkPosition, it is required to save the change to the server.
		/// </summary>
		public WatermarkPosition WatermarkPosition
		{
			get { return wmPosition; }
			set
			{
				if (value != wmPosition)
				{
					wmPosition = value;
					NoteModification(TagProperties.Watermark);
				}
			}
		}

		/// <summary>
		/// Gets or sets the watermark rotation angle of the tag in degrees. When modifying the WatermarkRotationAngle, it is required to save the change to the server.
		/// </summary>
		public int WatermarkRotationAngle
		{
			get { return wmRotation; }
			set
			{
				if (value != wmRotation)
				{
					wmRotation = value;
					NoteModification(TagProperties.Watermark);
				}
			}
		}

		/// <summary>
		/// Gets or sets the watermark text size of the tag in points. When modifying the WatermarkTextSize, it is required to save the change to the server.
		/// </summary>
		public int WatermarkTextSize
		{
			get { return wmTextSize; }
			set
			{
				if (value != wmTextSize)
				{
					wmTextSize = value;
					NoteModification(TagProperties.Watermark);
				}
			}
		}

		/// <summary>
		/// Gets or sets whether or not the watermark usage is mandatory for this tag (true) or not (false). When modifying the IsWatermarkMandatory, it is required to save the change to the server.
		/// </summary>
		public bool IsWatermarkMandatory
		{
			get { return wmIsMandatory; }
			set
			{
				if (value != wmIsMandatory)
				{
					wmIsMandatory = value;
					NoteModification(TagProperties.Watermark);
				}
			}
		}

		#endregion

		// methods


		/// <summary>
		/// Marks this tag for deletion. This method will fail if the tag is new.
		/// </summary>
		public void Delete()
		{
			if (IsNew)
				throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			else
				WillDelete = true;
		}


		/// <summary>
		/// Reloads TagInfo.
		/// </summary>
		/// <param name="keepChanges">If true, do not discard pending changes when refreshing.</param>
		public override void Refresh(bool keepChanges)
		{
			if (IsNew)
				throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
			if (!IsConnected)
				throw new NoConnectionException();

			// Loads into a separate object so pending local values survive until each flag is
			// checked below.
			TagInfo src = new TagInfo(Id, Session);
			Tag.GetFromServer(src, GetUri(), Session);

			if (!keepChanges)
			{
				WillDelete = false;
				// Clearing the flags first lets every server value below overwrite the local one.
				setProps = (TagProperties)0;
			}
			if (!IsPropertyModified(TagProperties.Name))
				name = src.name;
			if (!IsPropertyModified(TagProperties.IsSecure))
				isSecure = src.isSecure;
			// All watermark fields share one flag, so they are replaced or kept as a group.
			if (!IsPropertyModified(TagProperties.Watermark))
			{
				wmPosition = src.wmPosition;
				wmRotation = src.wmRotation;
				wmTextSize = src.wmTextSize;
				wmIsMandatory = src.wmIsMandatory;
				wmText = src.wmText;
			}
			if (!IsPropertyModified(TagProperties.Description))
				description = src.description;
			Id = src.Id;

			base.Refresh(keepChanges);

			// Clears the pending state only when nothing is left to save.
			if (!WillDelete && setProps == 0)
				ClearPending();
		}

		/// <summary>
		/// Saves pending changes to the repository.  The tag object can be modified as needed before calling Save(). 
		/// </summary>
		public override void Save()
		{
			if (!IsConnected)
				throw new NoConnectionException();

			if (WillDelete)
			{
				// After deletion the object is reset to a new tag with every property flagged, so
				// a later Save recreates it from the current values.
				Tag.DeleteFromServer(GetUri(), Session);
				Id = 0;
				setProps = TagProperties.All; // force set all
			}
			else if (IsNew || IsModified)
			{
				// A security-only change skips the tag save and goes only through base.Save.
				if (IsNew || IsPropertyModified(TagProperties.All))
					Tag.SaveToServer(this, GetUri(), IsNew, Session);
				setProps = (TagProperties)0;
				base.Save();
			}
			else
				return;
			ClearPending();
		}

		/// <summary>
		/// Gets the security access controls for this tag.
		/// </summary>
		/// <returns>Tag security access rights.</returns>
		public TagEntrySecurity GetAccessControl()
		{
			return (TagEntrySecurity)GetSecurity();
		}

		/// <summary>
		/// Sets the tag access rights for this Tag.
		/// </summary>
		/// <param name="newRights">The new security rights.</param>
		public void SetAccessControl(TagEntrySecurity newRights)
		{
			SetSecurity(newRights);
			NoteModification(TagProperties.Security);
		}

		/// <summary>
		/// Creates a new tag from an XmlReader
		/// </summary>
		/// <param name="reader">The XmlReader to use to create the TagInfo.</param>
		internal void FromXml(XmlReader reader)
		{
			int x = -1, y = -1;
			// Assumes the tag element has at least one attribute; the do-while reads the current
			// one before moving on.
			reader.MoveToFirstAttribute();
			do
			{
				if (reader.LocalName == "name")
					name = reader.Value;
				else if (reader.LocalName == "secure")
					isSecure = (reader.Value == "1");
				else if (reader.LocalName == "x")
					x = XmlConvert.ToInt32(reader.Value);
				else if (reader.LocalName == "y")
					y = XmlConvert.ToInt32(reader.Value);
				else if (reader.LocalName == "angle")
					wmRotation = XmlConvert.ToInt32(reader.Value);
				else if (reader.LocalName == "size")
					wmTextSize = XmlConvert.ToInt32(reader.Value);
				else if (reader.LocalName == "required")
					wmIsMandatory = (reader.Value == "1");
			} while (reader.MoveToNextAttribute());
			// Position is derived from both coordinates together, so it is set after all
			// attributes are read; a missing coordinate stays -1.
			wmPosition = ProtocolUtil.ConvertToWMPosition(x, y);

			// Reads child elements until the closing tag element, so the reader ends on that tag.
			while (reader.Read())
			{
				if (reader.NodeType == XmlNodeType.Element &&
						reader.NamespaceURI == XmlUtil.LfNamespace)
				{
					if (reader.LocalName == "id")
						Id = XmlConvert.ToInt32(reader.ReadString());
					else if (reader.LocalName == "descrip")
						description = reader.ReadString();
					else if (reader.LocalName == "text")
						wmText = reader.ReadString();
				}
				else if (reader.NodeType == XmlNodeType.EndElement && reader.NamespaceURI == XmlUtil.LfNamespace && reader.LocalName == "tag")
					break;
			}
		}

		/// <summary>
		/// Writes this TagInfo into an XML writer.  
		/// </summary>
		/// <param name="writer">The XmlWriter to use to write this TagInfo.</param>
		/// <param name="allProps">If true, writes all the properties of this TagInfo. Otherwise, only properties that were marked modified are written.</param>
		internal void ToXml(XmlWriter writer, bool allProps)
		{
			writer.WriteStartElement("LF", "tag", XmlUtil.LfNamespace);
			if (allProps || IsPropertyModified(TagProperties.Name))
				writer.WriteAttributeString("name", name);
			if (allProps || IsPropertyModified(TagProperties.IsSecure))
				writer.WriteAttributeString("secure", (isSecure ? "1" : "0"));
			// The id is written for existing tags even when only some properties are sent, so the
			// server can identify the tag.
			if (!IsNew)
				writer.WriteElementString("id", XmlUtil.LfNamespace, XmlConvert.ToString(Id));
			if (allProps || IsPropertyModified(TagProperties.Description))
				writer.WriteElementString("descrip", XmlUtil.LfNamespace, description);
			// Watermark settings are always sent as a whole group, and also whenever text is set,
			// even if unchanged.
			if (IsPropertyModified(TagProperties.Watermark) || !String.IsNullOrEmpty(wmText))
			{
				// Written as T/F, while the reader expects 1 for the required attribute.
				writer.WriteElementString("required", XmlUtil.LfNamespace, (wmIsMandatory ? "T" : "F"));
				writer.WriteElementString("angle", XmlUtil.LfNamespace, wmRotation.ToString(System.Globalization.CultureInfo.InvariantCulture));
				writer.WriteElementString("text", XmlUtil.LfNamespace, wmText);
				writer.WriteElementString("size", XmlUtil.LfNamespace, wmTextSize.ToString(System.Globalization.CultureInfo.InvariantCulture));
				int x, y;
				ProtocolUtil.ConvertFromWMPosition(wmPosition, out x, out y);
				writer.WriteElementString("x", XmlUtil.LfNamespace, x.ToString(System.Globalization.CultureInfo.InvariantCulture));
				writer.WriteElementString("y", XmlUtil.LfNamespace, y.ToString(System.Globalization.CultureInfo.InvariantCulture));
			}
			writer.WriteEndElement();
		}


		#region Security
		internal override ObnevioObjectSecurity CreateNewSecurity()
		{
			return new TagEntrySecurity();
		}

		internal override HttpUrl GetSecurityUri()
		{
			return GetUri();
		}

		#endregion



		HttpUrl GetUri()
		{
			// Prefers the numeric Id; a tag known only by name is addressed by name.
			if (Id > 0)
				return Tag.GetUri(Id);
			else if (!String.IsNullOrEmpty(name))
				return Tag.GetUri(name);
			else
				throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
		}

		void NoteModification(TagProperties property)
		{
			setProps |= property;
			SetPending();
		}

		bool IsPropertyModified(TagProperties property)
		{
			return ((setProps & property) != 0);
		}

	}


}
