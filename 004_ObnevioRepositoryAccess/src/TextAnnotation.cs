using System;
using System.Xml;
using System.Collections;
using System.Globalization;
using System.Collections.Generic;
using Obnevio.RepositoryAccess.Common;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
	/// <summary>
	/// The abstract base class that represents either a redaction or a highlight annotation.
	/// </summary>
	[Serializable]
	public abstract class TextAnnotation : AnnotationBase
	{
		private const string NS_CR = "http://obnevio.com/namespaces/cr/";

		internal LfColor color_;
		private IList<LfRectangle> rects = new List<LfRectangle>();
		private int textStart = 0;
		private int textEnd = 0;
		internal TextDirection direction_;

		internal TextAnnotation() {}

		internal TextAnnotation(int entryId, long pageId, Session session)
			: base(entryId, pageId, session)
		{
		}

		/// <summary>
		/// Gets or sets the start of the range of text associated with this 
		/// text annotation.
		/// </summary>
		public int TextStart
		{
			get { return textStart; }
			set
			{
				// Text positions are never negative, and the setter keeps TextStart <= TextEnd by
				// dragging textEnd along; setting 10 when the range is 3-5 gives 10-10.
				if ( value < 0 )
					throw new ArgumentOutOfRangeException( "value" );
				if ( value != textStart )
				{
					textStart = value;
					// Compares against TextEnd before SetModified, so both fields are already
					// consistent when the annotation is marked modified.
					if ( value > TextEnd )
						textEnd = value;
					SetModified();
				}
			}
		}

		/// <summary>
		/// Gets or sets the end of the range of text associated with this 
		/// text annotation.
		/// </summary>
		public int TextEnd
		{
			get { return textEnd; }
			set
			{
				if ( value < 0 )
					throw new ArgumentOutOfRangeException( "value" );
				if ( value != textEnd )
				{
					textEnd = value;
					// Mirror of the TextStart rule: setting the end below the start pulls
					// textStart down too, so 2 on a 3-5 range gives 2-2.
					if ( value < TextStart ) textStart = value;
					SetModified();
				}
			}
		}

		/// <summary>
		/// Returns a <see cref="System.Collections.Generic.IList{LfRectangle}"/> object that contains 
		/// elements of the rectangles that display the text between 
		/// <see cref="TextStart"/> and <see cref="TextEnd"/>.
		/// </summary>
		/// <value>
		/// An <see cref="System.Collections.Generic.IList{LfRectangle}"/> object that contains 
		/// elements of the rectangles that display the text between 
		/// <see cref="TextStart"/> and <see cref="TextEnd"/>.
		/// </value>
		/// <remarks>
		/// <para>
		/// The <see cref="ImageRectangles"/> property can also 
		/// be set to link the text annotation to a range of text.  
		/// </para>
		/// <para>
		/// If the current range of text linked to this text annotation does not 
		/// wrap lines, then <see cref="ImageRectangles"/> will contain only one rectangle.  
		/// </para>
		/// </remarks>
		/// <exception cref="System.ArgumentNullException">
		/// When the value of the property is set to null.
		/// </exception>
		public IList<LfRectangle> ImageRectangles
		{
			get
			{
				// Callers get a read-only view rather than the backing list, so edits must go
				// through the setter and trigger SetModified.
				List<LfRectangle> list = rects as List<LfRectangle>;
				if ( list != null )
					return list.AsReadOnly();
				return new List<LfRectangle>(list);
			}
			set
			{
				if ( value == null )
					throw new ArgumentNullException( "value" );
				if ( rects != value )
				{
					// The incoming list is copied, so later changes to the caller's list do not
					// reach this annotation.
					rects = new List<LfRectangle>(value);
					SetModified();
				}
			}
		}

		/// <summary>
		/// Gets whether or not this text annotation has been linked to a range of text and linked to a rectangle on the 
		/// image to highlight or redact.
		/// </summary>
		public bool IsLinked
		{
			// A 0-0 range counts as unlinked even when rectangles exist, because only a non-zero
			// start or end passes this test.
			get { return textEnd + textStart > 0 && rects.Count > 0; }
		}

		public override void Refresh(bool keepChanges)
		{
			if ( IsNew )
				throw new InvalidOperationException( Resources.EIC_NOT_IDENTIFIED );

			if ( !IsConnected )
				throw new NoConnectionException();

			base.Refresh(keepChanges);
			AnnotationBase src = Annotation.GetInfo(EntryId, PageId, ItemId, Session);
			// Without keepChanges, the modified and delete flags are cleared before CopyFrom,
			// which then overwrites local fields with the server values.
			if ( !keepChanges )
				isModified = WillDelete = false;
			CopyFrom(src);
			// Pending state is dropped only when nothing local survived the refresh.
			if ( !WillDelete && !IsModified )
				ClearPending();
		}

		protected internal override void CopyFrom(AnnotationBase src)
		{
			if ( src is TextAnnotation )
			{
				TextAnnotation src2 = (TextAnnotation)src;
				
				// Local edits win: fields are taken from the source only while this instance is
				// unmodified.
				if ( !IsModified )
				{
					color_ = src2.color_;
					textStart = src2.textStart;
					textEnd = src2.textEnd;
					// The rectangle list is shared with the source rather than copied.
					rects = src2.rects;
					direction_ = src2.direction_;
				}
			}
			base.CopyFrom(src);
		}

		/// <summary>
		/// Given a <see cref="TextLinker"/> object that contains the text displayed on the image, 
		/// this method links the text annotation to a range 
		/// of text and updates ImageRectangles 
		/// with the rectangles covering that range of text.
		/// </summary>
		/// <param name="info">
		/// The <see cref="TextLinker"/> object which contains information of a image page.
		/// </param>
		/// <remarks>
		/// Typically, this method is called immediately after the text annotation has been 
		/// created and the <see cref="TextStart"/> and <see cref="TextEnd"/> 
		/// properties are set.
		/// </remarks>
		/// <exception cref="System.ArgumentNullException">
		/// When <paramref name="info"/> is null.
		/// </exception>
		/// <exception cref="FormatException">
		/// Thrown when the image file is an invalid TIF/PDF/JPEG file.
		/// </exception>
		public void LinkTextToImage(TextLinker info)
		{
			if ( info == null )
				throw new ArgumentNullException("info");
			ImageRectangles = info.GetRectanglesInRange(textStart, textEnd);
		}

		/// <summary>
		/// Given a <see cref="TextLinker"/> object that contains the text displayed on the image, 
		/// this method links the text annotation to ImageRectangles and updates 
		/// the TextStart and TextEnd with 
		/// information of the character positions within the Text represented by ImageRectangles.
		/// </summary>
		/// <param name="info">
		/// The <see cref="TextLinker"/> object which contains information of image page.
		/// </param>
		/// <remarks>
		/// Typically, this method is called after the <see cref="ImageRectangles"/> properties 
		/// are set and before the text annotation is saved.
		/// </remarks>
		/// <exception cref="System.ArgumentNullException">
		/// When <paramref name="info"/> is null.
		/// </exception>
		/// <exception cref="FormatException">
		/// Thrown when the tif file is an invalid TIF file.
		/// </exception>
		public void LinkImageToText(TextLinker info)
		{
			if ( info == null )
				throw new ArgumentNullException( "info" );
			// With no rectangles there is nothing to map, so TextStart and TextEnd are left
			// unchanged.
			if ( rects == null || rects.Count == 0 )
				return;
			IList<TextRange> markups = info.GetTextRanges( rects );
			if ( markups.Count == 0 )
				return;
			// The result is the smallest start and largest end over all matched ranges; ranges
			// 40-55 and 12-20 give 12-55.
			int start = Int32.MaxValue;
			int end = -1;
			foreach ( TextRange markup in markups )
			{
				if ( markup.StartPosition < start )
					start = markup.StartPosition;
				if ( markup.EndPosition > end )
					end = markup.EndPosition;
			}
			// Start is set before end, so when the new start is past the old end the TextStart
			// setter moves textEnd up, and the next line then sets the real end.
			TextStart = start;
			TextEnd = end;
		}

		internal override void WriteAttributes(XmlWriter writer, LFVersion lfVer)
		{
			base.WriteAttributes(writer, lfVer);
			// Color is written in BGR form, and FromXml reads it back with FromBgr as hexadecimal.
			writer.WriteAttributeString("color", 
				ProtocolUtil.BgrStringFromColor(color_));
			writer.WriteAttributeString("startpos", 
				textStart.ToString(CultureInfo.InvariantCulture));
			writer.WriteAttributeString("endpos", 
				textEnd.ToString(CultureInfo.InvariantCulture));
			writer.WriteAttributeString("direction", 
				((int)direction_).ToString(CultureInfo.InvariantCulture));
		}

		internal override void WriteElements(XmlWriter writer, LFVersion lfVer)
		{
			base.WriteElements(writer, lfVer);
			writer.WriteStartElement("rects", NS_CR);
			// Each rectangle is written as its two corners, and FromXml rebuilds the width and
			// height from them.
			for ( int i = 0; i < ImageRectangles.Count; i++ )
			{
				writer.WriteStartElement("r", NS_CR);
				writer.WriteAttributeString("x1", 
					ImageRectangles[i].Left.ToString( CultureInfo.InvariantCulture ));
				writer.WriteAttributeString("y1", 
					ImageRectangles[i].Top.ToString( CultureInfo.InvariantCulture ));
				writer.WriteAttributeString("x2", 
					ImageRectangles[i].Right.ToString( CultureInfo.InvariantCulture ));
				writer.WriteAttributeString("y2", 
					ImageRectangles[i].Bottom.ToString( CultureInfo.InvariantCulture ));
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}

		internal override void FromXml(XmlReader reader)
		{
			// Rectangles from a previous read are discarded so that re-reading does not append
			// duplicates.
			rects.Clear();
			if ( reader.MoveToFirstAttribute() )
				do
				{
					// Every attribute also goes to the base class first, so shared attributes are
					// handled there.
					FromAttribute(reader);
					if ( reader.LocalName == "color" )
						color_ = LfColor.FromBgr(Convert.ToInt32(reader.Value, 16));
					else if ( reader.LocalName == "startpos" )
						textStart = XmlConvert.ToInt32(reader.Value);
					else if ( reader.LocalName == "endpos" )
						textEnd = XmlConvert.ToInt32(reader.Value);
					else if ( reader.LocalName == "direction" )
						direction_ = (TextDirection)XmlConvert.ToInt32(reader.Value);
				} while ( reader.MoveToNextAttribute() );

			while ( reader.Read() )
			{
				if ( reader.NodeType == XmlNodeType.Element &&
					reader.NamespaceURI == NS_CR && reader.LocalName == "rects" )
				{
					// An empty <rects/> means no rectangles and ends the scan.
					if ( reader.IsEmptyElement )
						break;
					while ( reader.Read() )
					{
						// Returning at </rects> leaves the reader positioned on that end tag.
						if ( reader.NodeType == XmlNodeType.EndElement &&
							reader.NamespaceURI == NS_CR && reader.LocalName == "rects" )
							return;
						if ( reader.LocalName == "r" && reader.NamespaceURI == NS_CR )
						{
							int x1 = XmlConvert.ToInt32(reader.GetAttribute("x1"));
							int y1 = XmlConvert.ToInt32(reader.GetAttribute("y1"));
							int x2 = XmlConvert.ToInt32(reader.GetAttribute("x2"));
							int y2 = XmlConvert.ToInt32(reader.GetAttribute("y2"));
							// Abs makes width and height non-negative whichever corner comes
							// first; corners (50,80) and (10,20) give width 40 and height 60.
							rects.Add(new LfRectangle(x1, y1, Math.Abs(x2 - x1), Math.Abs(y2 - y1)));
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// The annotation class that represents redactions.
	/// </summary>
	[Serializable]
	public class RedactionAnnotation : TextAnnotation
	{
		/// <summary>
		/// Initializes a new instance of the RedactionAnnotation class.
		/// </summary>
		public RedactionAnnotation()
		{
			AnnotationType = AnnotationType.Redaction;
			// Redactions default to black; IsWhiteout treats any non-black color as whiteout.
			color_ = LfColor.BLACK;
		}

		/// <summary>
		/// Initializes a new instance of the RedactionAnnotation class with 
		/// the specified entry ID, page ID, and server connection.
		/// </summary>
		/// <param name="entryId">
		/// The entry ID.
		/// </param>
		/// <param name="pageId">
		/// The page ID.
		/// </param>
		/// <param name="session">
		/// An active <see cref="Session"/> instance.
		/// </param>
		public RedactionAnnotation(int entryId, long pageId, Session session)
			: base(entryId, pageId, session)
		{
			AnnotationType = AnnotationType.Redaction;
			color_ = LfColor.BLACK;
		}
		/// <summary>
		/// Gets and sets the value that decide whether the annotation 
		/// whiteout redaction which displays on Windows Forms control should 
		/// show the text behind them.
		/// </summary>
		public bool IsWhiteout
		{
			// Only an RGB value of zero counts as non-whiteout, so any other color reads as true.
			get { return color_.ToRgb() != 0; }
			set
			{
				int rgb = color_.ToRgb();
				// Setting the state the color already has is a no-op, so the annotation is not
				// marked modified.
				if ( rgb == 0 && !value || rgb != 0 && value )
					return;
				color_ = value ? LfColor.WHITE : LfColor.BLACK;
				SetModified();
			}
		}
	}
}
