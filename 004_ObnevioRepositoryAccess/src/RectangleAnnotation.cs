/*
 * Holds a rectangle annotation's geometry and appearance, and each property setter calls
 * SetModified only when the new value differs from the stored one. FromXml fills the fields from
 * the attributes of the current element, turning the x1/y1/x2/y2 corner pairs into a rectangle.
 * WriteAttributes writes those same attribute names back out. Refresh fetches the stored
 * annotation through Annotation.GetInfo and merges it in through CopyFrom. CopyFrom overwrites the
 * rectangle fields only while IsModified is false. New instances start with a yellow fill, a black
 * border of thickness 1 and opacity 100.
 */
using System;
using System.Xml;
using System.Globalization;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Class for handling rectangle annotations.
    /// </summary>
    [Serializable]
    public class RectangleAnnotation : AnnotationBase
    {
        Common.LfRectangle coordinates;
        internal Common.LfColor fillColor = Common.LfColor.YELLOW;
        BoxStyle style;
        LineStyle borderStyle;
        internal Common.LfColor borderColor = Common.LfColor.BLACK;
        int borderThickness = 1;
        int opacity = 100;

        /// <summary>
        /// Bounding rectangle of this annotation on its page.
        /// </summary>
        public Common.LfRectangle Coordinates
        {
            get { return coordinates; }
            set
            {
                if (value != this.coordinates)
                {
                    this.coordinates = value;
                    SetModified();
                }
            }
        }

        /// <summary>
        /// Highlight fill color, or Common.LfColor.TRANSPARENT for no highlight.
        /// </summary>
        public Common.LfColor FillColor
        {
            get { return fillColor; }
            set
            {
                // TRANSPARENT is stored as given. Any other color is first reduced to its
                // BaseColor, and that is what gets compared and stored. So assigning a variant
                // whose BaseColor matches the current fill counts as no change, and SetModified is
                // not called.
                if (value == Common.LfColor.TRANSPARENT && value != fillColor)
                    fillColor = value;
                else if (value != Common.LfColor.TRANSPARENT && value.BaseColor != fillColor)
                    fillColor = value.BaseColor;
                else  // no change
                    return;
                SetModified();
            }
        }

        /// <summary>
        /// Box display style.
        /// </summary>
        public BoxStyle Style
        {
            get { return style; }
            set
            {
                if (value != this.style)
                {
                    this.style = value;
                    SetModified();
                }
            }
        }

        /// <summary>
        /// Border line style for rectangle annotation.
        /// </summary>
        public LineStyle BorderStyle
        {
            get { return borderStyle; }
            set
            {
                if (value != borderStyle)
                {
                    borderStyle = value;
                    SetModified();
                }
            }
        }

        /// <summary>
        /// Border color for rectangle annotation.
        /// </summary>
        public Common.LfColor BorderColor
        {
            get { return borderColor; }
            set
            {
                // The border color is always stored as its BaseColor. Unlike FillColor,
                // TRANSPARENT gets no special case here.
                if (value.BaseColor != borderColor)
                {
                    borderColor = value.BaseColor;
                    SetModified();
                }
            }
        }

        /// <summary>
        /// Border thickness in pixels, as shown onscreen (just inside the bounding rectangle).
        /// </summary>
        public int BorderThickness
        {
            get { return borderThickness; }
            set
            {
                if (value != borderThickness)
                {
                    // The range check runs only after the inequality test, so assigning the
                    // current value never throws. Any negative new value throws before the field
                    // changes.
                    if (value < 0)
                        throw new ArgumentOutOfRangeException("value");
                    borderThickness = value;
                    SetModified();
                }
            }
        }

        /// <summary>
        /// Percentage of opacity, where 0 is completely transparent, 100 is opaque.
        /// </summary>
        public int Opacity
        {
            get { return opacity; }
            set
            {
                if (value != opacity)
                {
                    // Accepts 0 through 100 inclusive: 100 is stored, while 101 or -1 throws and
                    // leaves the old value in place.
                    if (value < 0 || value > 100)
                        throw new ArgumentOutOfRangeException("value");
                    opacity = value;
                    SetModified();
                }
            }
        }

        /// <summary>
        /// Create a new rectangle annotation with default properties.
        /// </summary>
        public RectangleAnnotation()
        {
            this.AnnotationType = AnnotationType.Rectangle;
        }

        /// <summary>
        /// Passes the entry, page and session identity to the base class, then sets the annotation
        /// type just as the parameterless constructor does.
        /// </summary>
        public RectangleAnnotation(int entryId, long pageId, Session session)
            : base(entryId, pageId, session)
        {
            this.AnnotationType = AnnotationType.Rectangle;
        }

        /// <summary>
        /// Overridden. Reload information about this annotation from the repository.
        /// </summary>
        /// <param name="keepChanges">If true, local changes are preserved. If false, local changes are
        /// overwritten with information from the repository, and are not saved even if Save is called later.</param>
        public override void Refresh(bool keepChanges)
        {
            // Refresh needs an annotation that already exists in the repository and a live
            // connection. Otherwise it throws InvalidOperationException or NoConnectionException
            // respectively.
            if (!IsNew)
            {
                if (IsConnected)
                {

                    base.Refresh(keepChanges);

                    // The fetched annotation must also be a rectangle. Any other type is treated
                    // as a bad response and raises MalformedDataException.
                    AnnotationBase updatedRect = Annotation.GetInfo(EntryId, PageId, ItemId, Session);
                    // shouldn't happen
                    if (updatedRect.AnnotationType != AnnotationType.Rectangle)
                        throw new MalformedDataException(RepositoryAccess.Properties.Resources.EIC_BAD_RESPONSE);
                    // When keepChanges is false, the modified and delete flags are cleared before
                    // CopyFrom runs. CopyFrom copies the rectangle fields only while IsModified is
                    // false, so this order matters: clearing the flags afterwards would leave the
                    // local values in place.
                    if (!keepChanges)
                        isModified = WillDelete = false;
                    CopyFrom(updatedRect);
                    // Pending state is cleared only when nothing remains to be deleted or saved
                    // after the merge.
                    if (!WillDelete && !IsModified)
                        ClearPending();
                }
                else
                {
                    throw new NoConnectionException();
                }
            }
            else
            {
                throw new InvalidOperationException(RepositoryAccess.Properties.Resources.EIC_NOT_IDENTIFIED);
            }
        }

        protected internal override void CopyFrom(AnnotationBase src)
        {
            // A source that is not a RectangleAnnotation, or local changes that are still unsaved,
            // skips the field copy. base.CopyFrom runs in every case.
            if (src is RectangleAnnotation)
            {
                RectangleAnnotation other = (RectangleAnnotation)src;
                if (!IsModified)
                {
                    coordinates = other.coordinates;
                    fillColor = other.fillColor;
                    style = other.style;
                    borderStyle = other.borderStyle;
                    borderColor = other.borderColor;
                    borderThickness = other.borderThickness;
                    opacity = other.opacity;
                }
            }
            base.CopyFrom(src);
        }

        internal override void WriteAttributes(XmlWriter writer, LFVersion lfVer)
        {
            base.WriteAttributes(writer, lfVer);

            // Coordinates go out as corner positions rather than as a size. Formatting them with
            // the invariant culture keeps the output the same whatever the machine's locale.
            writer.WriteAttributeString("x1", coordinates.Left.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("y1", coordinates.Top.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("x2", coordinates.Right.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("y2", coordinates.Bottom.ToString(CultureInfo.InvariantCulture));

            // Colors are written as BGR strings, and the two style enums as their integer values.
            // FromXml reads these same attribute forms back.
            writer.WriteAttributeString("fillcolor", ProtocolUtil.BgrStringFromColor(fillColor));
            writer.WriteAttributeString("linecolor", ProtocolUtil.BgrStringFromColor(borderColor));
            writer.WriteAttributeString("thickness", borderThickness.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("opacity", opacity.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("linestyle", ((int)borderStyle).ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("boxstyle", ((int)style).ToString(CultureInfo.InvariantCulture));
        }

        internal override void FromXml(XmlReader reader)
        {
            // An element with no attributes returns early and leaves every field unchanged,
            // including coordinates.
            bool mar = reader.MoveToFirstAttribute();
            if (!mar)
                return;
            // Any corner attribute that is absent stays 0 when the rectangle is built at the end.
            int x1 = 0, y1 = 0, x2 = 0, y2 = 0;
            do
            {
                // Each attribute first goes to the base class through FromAttribute. The
                // rectangle-specific names are then matched here, and any name not listed is
                // ignored.
                FromAttribute(reader);
                if (reader.LocalName == "opacity")
                    opacity = XmlConvert.ToInt32(reader.Value);
                else if (reader.LocalName == "x1")
                    x1 = XmlConvert.ToInt32(reader.Value);
                else if (reader.LocalName == "y1")
                    y1 = XmlConvert.ToInt32(reader.Value);
                else if (reader.LocalName == "x2")
                    x2 = XmlConvert.ToInt32(reader.Value);
                else if (reader.LocalName == "y2")
                    y2 = XmlConvert.ToInt32(reader.Value);
                else if (reader.LocalName == "fillcolor")
                {
                    // The color is parsed as hexadecimal into a signed 32-bit value, so "FFFFFFFF"
                    // parses to -1. That value marks a transparent fill, and anything else is
                    // converted from BGR.
                    int bgr = Convert.ToInt32(reader.Value, 16);
                    fillColor = (bgr == -1) ? Common.LfColor.TRANSPARENT : Common.LfColor.FromBgr(bgr);
                }
                else if (reader.LocalName == "linecolor")
                    borderColor = Common.LfColor.FromBgr(Convert.ToInt32(reader.Value, 16));
                else if (reader.LocalName == "boxstyle")
                    style = (BoxStyle)(XmlConvert.ToInt32(reader.Value));
                else if (reader.LocalName == "linestyle")
                    borderStyle = (LineStyle)(XmlConvert.ToInt32(reader.Value));
                else if (reader.LocalName == "thickness")
                    borderThickness = XmlConvert.ToInt32(reader.Value);
            } while (reader.MoveToNextAttribute());
            // The rectangle is built from the left and top corner plus the two differences. For
            // example, x1=10, y1=20, x2=110, y2=70 passes 10, 20, 100 and 50.
            coordinates = new Common.LfRectangle(x1, y1, x2 - x1, y2 - y1);
        }
    }

}
