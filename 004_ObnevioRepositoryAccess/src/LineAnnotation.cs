using System;
using System.Globalization;
using System.Xml;

using Obnevio.RepositoryAccess.Common;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Represents a line or arrow annotation.
    /// </summary>
    [Serializable]
    public class LineAnnotation : AnnotationBase {

        #region Properties

        /// <summary>Gets or sets the (x, y) coordinate where this line starts.</summary>
        /// <remarks>
        /// The coordinates should be in 300 pixels per inch, where the origin (0, 0)
        /// is at the upper left corner of page 1.
        /// </remarks>
        public LfPoint BeginPosition
        {
            get { return this.beginPosition; }

            set
            {
                if (value != this.beginPosition)
                {
                    this.beginPosition = value;
                    this.SetModified();
                }
            }
        }

        /// <summary>Gets or sets the (x, y) coordinate where this line terminates.</summary>
        /// <remarks>
        /// The coordinates should be in 300 pixels per inch, where the origin (0, 0)
        /// is at the upper left corner of page 1.
        /// </remarks>
        public LfPoint EndPosition
        {
            get { return this.endPosition; }

            set
            {
                if (value != this.endPosition)
                {
                    this.endPosition = value;
                    this.SetModified();
                }
            }
        }

        /// <summary>Gets or sets the style to use for drawing the beginning end (tail) of the line.</summary>
        public LineEndingStyle BeginStyle
        {
            get { return this.beginStyle; }

            set
            {
                if (value != this.beginStyle)
                {
                    this.beginStyle = value;
                    this.SetModified();
                }
            }
        }

        /// <summary>Gets or sets the style to use for drawing the terminating end (head) of the line.</summary>
        public LineEndingStyle EndStyle
        {
            get { return this.endStyle; }

            set
            {
                if (value != this.endStyle)
                {
                    this.endStyle = value;
                    this.SetModified();
                }
            }
        }

        /// <summary>Gets or sets the style used for drawing the body of the line.</summary>
        public LineStyle Style
        {
            get { return this.lineStyle; }

            set
            {
                if (value != this.lineStyle)
                {
                    this.lineStyle = value;
                    this.SetModified();
                }
            }
        }

        /// <summary>
        /// Gets or sets the main color of the line start end (tail).
        /// </summary>
        public LfColor Color
        {
            get { return this.color; }

            set
            {
                // Only the base color is stored, so two values with the same base color count as
                // equal and do not mark the annotation modified.
                if (value.BaseColor != this.color)
                {
                    this.color = value.BaseColor;
                    this.SetModified();
                }
            }
        }

        /// <summary>
        /// Gets or sets the main color of the line terminating end (head).
        /// </summary>
        public LfColor EndColor
        {
            get { return this.endColor; }

            set
            {
                // Transparent is kept as is rather than reduced to its base color, so it can be
                // written back as transparent.
                if (value == LfColor.TRANSPARENT)
                {
                    this.endColor = value;
                }
                else if (value.BaseColor != this.endColor)
                {
                    this.endColor = value.BaseColor;
                }
                this.SetModified();
            }
        }

        /// <summary>Gets or sets the thickness of the body of the line.</summary>
        public int Thickness
        {
            get { return this.thickness; }

            set
            {
                // A thickness of zero or less is rejected; the field starts at 1.
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException("value");
                }
                if (value != this.thickness)
                {
                    this.thickness = value;
                    this.SetModified();
                }
            }
        }

        /// <summary>
        /// Gets or sets the opacity of the line as an integer value ranging from 0 (completely transparent) to 100 (fully opaque).
        /// </summary>
        public int Opacity
        {
            get { return this.opacity; }

            set
            {
                // Opacity is a percentage, so values outside 0 to 100 inclusive are rejected; the
                // field starts at 100.
                if (value < 0 || value > 100)
                {
                    throw new ArgumentOutOfRangeException("value");
                }
                if (value != this.opacity)
                {
                    this.opacity = value;
                    this.SetModified();
                }
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="LineAnnotation"/> class.
        /// </summary>
        public LineAnnotation()
        {
            this.AnnotationType = AnnotationType.Line;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LineAnnotation"/> class, which represents
        /// the line annotation where its pageId and entryId are the same as the values in given parameters.
        /// </summary>
        /// <param name="entryId">The entry id of the annotation.</param>
        /// <param name="pageId">The page id of the annotation, where for page n this id is n-1 for a document with normal paging, or n for a document with electronic paging.</param>
        /// <param name="session">Session used to query annotation properties and to apply changes .</param>
        public LineAnnotation(int entryId, long pageId, Session session)
            : base(entryId, pageId, session)
        {
            this.AnnotationType = AnnotationType.Line;
        }

        #endregion

        #region Methods

        /// <inheritdoc/>
        public override void Refresh(bool keepChanges)
        {
            // An annotation that has never been saved has no server identity to refresh from.
            if (this.IsNew)
            {
                throw new InvalidOperationException(Properties.Resources.EIC_NOT_IDENTIFIED);
            }

            if (!this.IsConnected)
            {
                throw new NoConnectionException();
            }

            // Lets the base class refresh its own state before this class fetches the
            // line-specific values.
            base.Refresh(keepChanges);
            AnnotationBase newProp = Annotation.GetInfo(this.EntryId, this.PageId, this.ItemId, this.Session);
            // The server must still hold a line at this entry, page and item; any other annotation
            // type is treated as a bad response.
            if (newProp.AnnotationType != AnnotationType.Line)
            {
                throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
            }

            // Without kept changes the flags are cleared first, so CopyFrom sees no local
            // modification and takes every server value.
            if (!keepChanges)
            {
                this.isModified = this.WillDelete = false;
            }

            this.CopyFrom(newProp);

            // Pending work is dropped only when nothing is left to delete or save.
            if (!this.WillDelete && !this.IsModified)
            {
                this.ClearPending();
            }
        }
        #endregion

        #region Private and Internal Methods

        /// <inheritdoc/>
        internal protected override void CopyFrom(AnnotationBase src)
        {
            // No local changes
            if (src is LineAnnotation && !this.IsModified)
            {
                // Server values overwrite the line fields only when nothing was changed locally;
                // otherwise pending edits survive the refresh.
                LineAnnotation line = (LineAnnotation)src;
                this.beginPosition = line.beginPosition;
                this.endPosition = line.endPosition;
                this.beginStyle = line.beginStyle;
                this.endStyle = line.endStyle;
                this.lineStyle = line.lineStyle;
                this.color = line.color;
                this.endColor = line.endColor;
                this.thickness = line.thickness;
                this.opacity = line.opacity;
            }
            //Must do the base class last since the function base.CopyFrom will reset isModified back to false
            base.CopyFrom(src);
        }

        /// <inheritdoc/>
        internal override void WriteAttributes(XmlWriter writer, LFVersion lfVer)
        {
            base.WriteAttributes(writer, lfVer);

            // Colors are written as BGR strings, which is the form FromXml reads back with
            // FromBgr.
            writer.WriteAttributeString("color", ProtocolUtil.BgrStringFromColor(color));
            writer.WriteAttributeString("endcolor", ProtocolUtil.BgrStringFromColor(endColor));
            writer.WriteAttributeString("thickness", this.thickness.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("opacity", this.opacity.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("linestyle", ((int)this.lineStyle).ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("beginstyle", ((int)this.beginStyle).ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("endstyle", ((int)this.endStyle).ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("startx", this.beginPosition.X.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("starty", this.beginPosition.Y.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("endx", this.endPosition.X.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("endy", this.endPosition.Y.ToString(CultureInfo.InvariantCulture));
        }

        /// <inheritdoc/>
        internal override void FromXml(XmlReader reader)
        {
            // An element without attributes leaves every field at its current value.
            if(!reader.MoveToFirstAttribute())
            {
                return;
            }

            do
            {
                // Common attributes go to the base class first; the line-specific names below then
                // pick up the rest.
                this.FromAttribute(reader);

                if (reader.LocalName == "opacity")
                {
                    this.opacity = XmlConvert.ToInt32(reader.Value);
                }
                else if (reader.LocalName == "startx")
                {
                    this.beginPosition.X = XmlConvert.ToInt32(reader.Value);
                }
                else if (reader.LocalName == "starty")
                {
                    this.beginPosition.Y = XmlConvert.ToInt32(reader.Value);
                }
                else if (reader.LocalName == "endx")
                {
                    this.endPosition.X = XmlConvert.ToInt32(reader.Value);
                }
                else if (reader.LocalName == "endy")
                {
                    this.endPosition.Y = XmlConvert.ToInt32(reader.Value);
                }
                else if (reader.LocalName == "color")
                {
                    this.color = LfColor.FromBgr(Convert.ToInt32(reader.Value, 16));
                }
                else if (reader.LocalName == "endcolor")
                {
                    int value = Convert.ToInt32(reader.GetAttribute("endcolor"), 16);
                    // A value of -1 marks a transparent end color rather than a BGR color.
                    this.endColor = (value == -1 ? LfColor.TRANSPARENT : LfColor.FromBgr(value));
                }
                else if (reader.LocalName == "thickness")
                {
                    this.thickness = XmlConvert.ToInt32(reader.Value);
                }
                else if (reader.LocalName == "linestyle")
                {
                    this.lineStyle = (LineStyle)XmlConvert.ToInt32(reader.Value);
                }
                else if (reader.LocalName == "beginstyle")
                {
                    this.beginStyle = (LineEndingStyle)XmlConvert.ToInt32(reader.Value);
                }
                else if (reader.LocalName == "endstyle")
                {
                    this.endStyle = (LineEndingStyle)XmlConvert.ToInt32(reader.Value);
                }
            }
            while (reader.MoveToNextAttribute());
        }

        #endregion

        #region Private Fields

        private LfPoint beginPosition;
        private LfPoint endPosition;
        private LineEndingStyle beginStyle;
        private LineEndingStyle endStyle;
        private LineStyle lineStyle;
        private LfColor color = LfColor.BLACK;
        private LfColor endColor = LfColor.BLACK;
        private int thickness = 1;
        private int opacity = 100;

        #endregion
    }
}
