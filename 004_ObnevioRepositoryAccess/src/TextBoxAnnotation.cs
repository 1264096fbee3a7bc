using System;
using System.Globalization;
using System.Xml;

namespace Obnevio.RepositoryAccess
{
	/// <summary>
	/// Implements a textbox annotation- this works like a note annotation, except
	/// that its contents are always visible, its position and sizing
	/// is specified using coordinates (and not arbitrarily determined by a viewer),
	/// and its text can have a color gradient, unlike a note's text.
	/// </summary>
	/// <remarks>
	/// This implementation of textbox annotations only support properties
	/// in the baseline of LF6.7. Obnevio servers prior to Obnevio 6.7 do not support
	/// textboxes at the API level.
	/// </remarks>
	/// <seealso cref="Annotation"/>
	/// <seealso cref="PageInfo"/>
	/// <seealso cref="NoteAnnotation"/>
	/// <seealso cref="LineAnnotation"/>
	/// <seealso cref="EllipseAnnotation"/>
	/// <seealso cref="RedactAnnotation"/>
	/// <seealso cref="StampAnnotation"/>
	/// <permission cref="AnnotationPermission" class="AnnotationView"/>
	/// <permission cref="AnnotationPermission" class="AnnotationEdit"/>
	/// <permission cref="AnnotationPermission" class="AnnotationDelete"/>
	[Serializable]
	public class TextBoxAnnotation : AnnotationBase
	{
		/// <summary>
		/// Defaults for a new textbox: yellow fill, black 1-unit border, fully opaque, empty text,
		/// size 12.
		/// </summary>
		private Common.LfRectangle coordinates;
		private Common.LfColor fillColor = Common.LfColor.YELLOW;
		private Common.LfColor lineColor = Common.LfColor.BLACK;
		private LineStyle lineStyle;
		private int lineThickness = 1;
		private int opacity = 100;
		private string text = "";
		private int textSize = 12;
		private TextDirection direction;

		/// <summary>
		/// Gets or sets the annotations coordinates.
		/// </summary>
		/// <remarks>
		/// To limit the annotations that are retrieved to those that are within a certain area
		/// of a document, see the coordinates property on <see cref="PageInfo"/>.
		/// </remarks>
		public Common.LfRectangle Coordinates
		{
			get { return coordinates; }
			set
			{
				if (value != coordinates)
				{
					coordinates = value;
					SetModified();
				}
			}
		}

		/// <summary>
		/// Gets or sets the fill color of the annotation, including transparency.
		/// </summary>
		/// <remarks>
		/// The default fill color of a textbox is <see cref="Common.LfColor.YELLOW"/>.
		/// </remarks>
		public Common.LfColor FillColor
		{
			get { return fillColor; }
			set
			{
				// Only TRANSPARENT keeps its alpha. Any other color is reduced to its BaseColor
				// before it is stored and compared.
				if (value == Common.LfColor.TRANSPARENT && value != fillColor)
				{
					fillColor = value;
				}
				else if (value != Common.LfColor.TRANSPARENT && value.BaseColor != fillColor)
				{
					fillColor = value.BaseColor; // we dont set alpha
				}
				else return;
				SetModified();
			}
		}


		/// <summary>
		/// Gets or sets the line color of the annotation, not including transparency.
		/// </summary>
		/// <remarks>
		/// The default border color of a textbox annotation is <see cref="Common.LfColor.BLACK"/>.
		/// Transparency in the border color is not supported.
		/// </remarks>
		public Common.LfColor BorderColor
		{
			get { return lineColor; }
			set
			{
				// The comparison uses BaseColor, so colors that differ only in alpha count as
				// equal and do not mark the annotation modified.
				if (value.BaseColor != lineColor)
				{
					lineColor = value.BaseColor; // no transparency
					SetModified();
				}
			}
		}

		/// <summary>
		/// Gets or sets the style of the outer border of the textbox.
		/// </summary>
		public LineStyle BorderStyle
		{
			get { return lineStyle; }
			set
			{
				if (value != lineStyle)
				{
					lineStyle = value;
					SetModified();
				}
			}
		}

		/// <summary>
		/// Gets or sets the thickness of the outer border of the textbox.
		/// </summary>
		/// <value>
		/// If not zero, a textbox thickness in the server's corresponding unit of measurement.
		/// </value>
		/// <exception cref="ArgumentOutOfRangeException">
		/// Thrown on an attempt to set the border thickness to a value that is less than zero.
		/// </exception>
		public int BorderThickness
		{
			get { return lineThickness; }
			set
			{
				// Zero is allowed; only negative thickness is rejected.
				if (value < 0)
				{
					throw new ArgumentOutOfRangeException("value");
				}
				if (value != lineThickness)
				{
					lineThickness = value;
					SetModified();
				}
			}
		}

		/// <summary>
		/// Gets or sets the opacity of the annotation as indicated by an integer percentage value.
		/// </summary>
		/// <remarks>
		/// The default opacity is 100.
		/// </remarks>
		/// <exception cref="ArgumentOutOfRangeException">
		/// Thrown if the provided value is outside of the 0-100 range.
		/// </exception>
		public int Opacity
		{
			get { return opacity; }
			set
			{
				if (value < 0 || value > 100)
				{
					throw new ArgumentOutOfRangeException("value");
				}
				if (value != opacity)
				{
					opacity = value;
					SetModified();
				}
			}
		}

		/// <summary>
		/// Gets or sets the contents of the textbox.
		/// </summary>
		public string Text
		{
			get { return text; }
			set
			{
				// Null is rejected; an empty string is a valid value.
				if (null == value)
				{
					throw new ArgumentNullException("value");
				}
				if (value != text)
				{
					text = value;
					SetModified();
				}
			}
		}

		/// <summary>
		/// Gets or sets the text size, which is the approximate height of the
		/// textbox's text, in pixels.
		/// </summary>
		/// <remarks>
		/// The default text size of a textbox annotation is 12.
		/// </remarks>
		/// <exception cref="ArgumentOutOfRangeException">
		/// Thrown if the text size is less than 1 or greater than 1000.
		/// </exception>
		public int TextSize
		{
			get { return textSize; }
			set
			{
				// Valid sizes are 1 to 1000 inclusive.
				if (value < 1 || value > 1000)
				{
					throw new ArgumentOutOfRangeException("value");
				}
				if (value != textSize)
				{
					textSize = value;
					SetModified();
				}
			}
		}

		/// <summary>
		/// Gets or sets the direction in which the textbox's text is displayed.
		/// </summary>
		public TextDirection Direction
		{
			get { return direction; }
			set
			{
				if (value != direction)
				{
					direction = value;
					SetModified();
				}
			}
		}

		#region Construction
		/// <summary>
		/// Constructs a new default text box annotation.
		/// </summary>
		public TextBoxAnnotation()
		{
			AnnotationType = AnnotationType.TextBox;
		}

		/// <summary>
		/// Constructs a text box annotation for a page of an entry.
		/// </summary>
		/// <param name="entryId">The entry's ID.</param>
		/// <param name="pageId">The page's ID.</param>
		/// <param name="session">The session the annotation belongs to.</param>
		public TextBoxAnnotation(int entryId, long pageId, Session session)
			: base(entryId, pageId, session)
		{
			AnnotationType = AnnotationType.TextBox;
		}
		#endregion

		#region Public Methods

		/// <summary>
		/// Refreshes the textbox annotation from its corresponding object on the server.
		/// </summary>
		/// <param name="keepChanges">
		/// If true, the receiver has its Locally Modified property untouched.
		/// If false, the receiver has its Locally Modified property cleared.
		/// </param>
		/// <exception cref="InvalidOperationException">
		/// Thrown if the object is new.
		/// </exception>
		/// <exception cref="NoConnectionException">
		/// Thrown if the object is not connected to a repository.
		/// </exception>
		public override void Refresh(bool keepChanges)
		{
			if (IsNew)
			{
				throw new InvalidOperationException(Obnevio.RepositoryAccess.Properties.Resources.EIC_NOT_IDENTIFIED);
			}

			// disallow if disconnected
			if (!IsConnected)
			{
				throw new NoConnectionException();
			}

			base.Refresh(keepChanges);
			// Fetches the server copy by entry, page and item ID. A different annotation type
			// under that ID is treated as a bad response.
			AnnotationBase redact = Annotation.GetInfo(EntryId, PageId, ItemId, this.Session);
			if (redact.AnnotationType != AnnotationType.TextBox)
			{
				throw new MalformedDataException(Obnevio.RepositoryAccess.Properties.Resources.EIC_BAD_RESPONSE);
			}

			// The flags must be cleared before CopyFrom, because CopyFrom only copies the textbox
			// fields while IsModified is false. With keepChanges set, local edits survive the
			// refresh.
			if (!keepChanges)
				isModified = WillDelete = false; // to avoid the triggering of SetModified

			this.CopyFrom(redact);

			// Pending state is cleared only when no local edit or pending delete is left.
			if (!WillDelete && !IsModified)
			{
				ClearPending();
			}
		}

		#endregion

		#region Internals

		/// <summary>
		/// Copies from a source AnnotationBase if possible.
		/// </summary>
		/// <param name="src"></param>
		/// <remarks>
		/// Copies if src is a TextBoxAnnotation. Also copies from our base class.
		/// Does not regard whether or not we're modified. 
		/// </remarks>
		/// <seealso cref="AnnotationBase.CopyFrom"/>
		protected internal override void CopyFrom(AnnotationBase src)
		{
			if (src is TextBoxAnnotation)
			{
				TextBoxAnnotation box = (TextBoxAnnotation)src;

				// Local unsaved edits win over the source; only an unmodified object takes the
				// source's values.
				if (!IsModified)
				{
					this.coordinates = box.coordinates;
					this.fillColor = box.fillColor;
					this.lineColor = box.lineColor;
					this.lineStyle = box.lineStyle;
					this.lineThickness = box.lineThickness;
					this.opacity = box.opacity;
					this.text = box.text;
					this.textSize = box.textSize;
					this.direction = box.direction;
				}
			}

			// The base class part is copied even when this textbox's own fields were skipped.
			base.CopyFrom(src); // will ignore src's modified state
		}

		internal override void WriteAttributes(XmlWriter writer, LFVersion lfVer)
		{
			base.WriteAttributes(writer, lfVer);

			// Colors are written as BGR strings. FromXml reads them back as hexadecimal, where -1
			// means transparent.
			writer.WriteAttributeString("fillcolor",
				ProtocolUtil.BgrStringFromColor(fillColor));

			writer.WriteAttributeString("thickness",
				lineThickness.ToString(CultureInfo.InvariantCulture));

			writer.WriteAttributeString("linecolor",
				ProtocolUtil.BgrStringFromColor(lineColor));

			// linestyle as int
			writer.WriteAttributeString("linestyle",
				((int)lineStyle).ToString(CultureInfo.InvariantCulture));

			// opacity as int
			writer.WriteAttributeString("opacity",
				opacity.ToString(CultureInfo.InvariantCulture));

			writer.WriteAttributeString("textsize",
				textSize.ToString(CultureInfo.InvariantCulture));

			// The rectangle is written as two corners. For example, Left 10, Top 20, width 100 and
			// height 50 give x1=10, y1=20, x2=110, y2=70.
			writer.WriteAttributeString("x1",
				coordinates.Left.ToString(CultureInfo.InvariantCulture));

			writer.WriteAttributeString("y1",
				coordinates.Top.ToString(CultureInfo.InvariantCulture));

			writer.WriteAttributeString("x2",
				coordinates.Right.ToString(CultureInfo.InvariantCulture));

			writer.WriteAttributeString("y2",
				coordinates.Bottom.ToString(CultureInfo.InvariantCulture));

			writer.WriteAttributeString("direction", ((int)direction).ToString(CultureInfo.InvariantCulture));
		}

		internal override void WriteElements(XmlWriter writer, LFVersion lfVer)
		{
			base.WriteElements(writer, lfVer);

			// write the text box text as an element
			writer.WriteElementString("text", "http://obnevio.com/namespaces/cr/", Text);
		}

		internal override void FromXml(XmlReader reader)
		{
			// With no attributes, every field keeps its current value and the coordinates are not
			// rebuilt.
			if (!reader.MoveToFirstAttribute())
			{
				return; // no attributes to read
			}

			// A missing corner attribute counts as 0.
			int x1 = 0;
			int y1 = 0;
			int x2 = 0;
			int y2 = 0;

			do
			{
				// Every attribute is offered to the base class first, then checked against the
				// textbox names below.
				FromAttribute(reader);

				if (reader.LocalName == "opacity")
				{
					// Values read from the server are assigned directly, skipping the range checks
					// and SetModified calls in the setters.
					opacity = XmlConvert.ToInt32(reader.Value);
				}
				else if (reader.LocalName == "x1")
				{
					x1 = XmlConvert.ToInt32(reader.Value);
				}
				else if (reader.LocalName == "y1")
				{
					y1 = XmlConvert.ToInt32(reader.Value);
				}
				else if (reader.LocalName == "x2")
				{
					x2 = XmlConvert.ToInt32(reader.Value);
				}
				else if (reader.LocalName == "y2")
				{
					y2 = XmlConvert.ToInt32(reader.Value);
				}
				else if (reader.LocalName == "text")
				{
					text = reader.Value; // its a string
				}
				else if (reader.LocalName == "fillcolor")
				{
					// The value is parsed as hexadecimal. For example, "FFFFFFFF" parses to -1,
					// which maps to TRANSPARENT.
					int bgr = Convert.ToInt32(reader.Value, 16);

					if (-1 == bgr)
					{
						fillColor = Obnevio.RepositoryAccess.Common.LfColor.TRANSPARENT;
					}
					else
					{
						fillColor = Obnevio.RepositoryAccess.Common.LfColor.FromBgr(bgr);
					}
				}
				else if (reader.LocalName == "linecolor")
				{
					// The line color is parsed as hex BGR with no transparent case.
					lineColor = Common.LfColor.FromBgr(Convert.ToInt32(reader.Value, 16));
				}
				else if (reader.LocalName == "linestyle")
				{
					lineStyle = (LineStyle)XmlConvert.ToInt32(reader.Value);
				}
				else if (reader.LocalName == "thickness")
				{
					lineThickness = XmlConvert.ToInt32(reader.Value);
				}
				else if (reader.LocalName == "direction")
				{
					direction = (TextDirection)XmlConvert.ToInt32(reader.Value);
				}
				else if (reader.LocalName == "textsize")
				{
					textSize = XmlConvert.ToInt32(reader.Value);
				}
			} while (reader.MoveToNextAttribute());

			// Corners are converted back to a width and height. For example, x1=10, x2=110 gives a
			// width of 100.
			coordinates = new Common.LfRectangle(x1, y1,
				x2 - x1, y2 - y1);
		}

		#endregion
	}
}
