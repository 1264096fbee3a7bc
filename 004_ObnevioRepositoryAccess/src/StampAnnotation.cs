using System;
using System.Globalization;
using System.Xml;


namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// A stamp is a type of Obnevio document annotation which paints an icon
    /// over a page.
    /// </summary>
    /// <remarks>
    /// This ObnevioObject wraps the com.lf_msg.pi.interfaces.Stamp object.
    /// 
    /// Stamps can act as both pointers to a stamp object, or as in-document stamps.
    /// The difference is in whether or not a StampId is set. Whenever a
    /// StampId is set, this object's operation is governed by the server's custom stamps. The
    /// server has custom stamps that are stored in the repository. Also, the annotation will
    /// always have a stamp id.
    /// 
    /// Bitmap-based stamps, instead, are based solely on the Bitmap property. These stamps
    /// require specification of all associated bitmap properties, but are unresolvable
    /// by a repository stamp object's properties. Method calls requiring resolution of a
    /// repository stamp's properties will fail for bitmap-based stamps.
    /// 
    /// To learn if a stamp is based on the repository stamp objects or if it's a custom
    /// in-document stamp, check to see if StampId is zero.
    /// 
    /// Additionally- there are two stamps automatically created in every document: the
    /// watermark and the paperhole. 
    /// </remarks>
    /// <seealso cref="Annotation"/>
    /// <seealso cref="PageInfo"/>
    /// <seealso cref="RepositoryInfo"/>
    /// <seealso cref="Server"/>
    /// <seealso cref="StampInfo"/>
    /// <permission cref="AnnotationPermission" class="AnnotationView"/>
    /// <permission cref="AnnotationPermission" class="AnnotationEdit"/>
    /// <permission cref="AnnotationPermission" class="AnnotationDelete"/>
    [Serializable]
    public class StampAnnotation : AnnotationBase
    {
        /// <summary>
        /// A StampId of 0 marks a bitmap-based stamp; any other value refers to a repository stamp.
        /// </summary>
        private int stampId;
        private Common.LfPoint position;
        private Common.LfRectangle coordinates;
        private Common.LfColor color = Common.LfColor.BLACK;
        private int rotation;
        private int opacity = 100;
        /// <summary>
        /// Starts as an empty array, not null, so Bitmap never returns null for a new stamp.
        /// </summary>
        private byte[] bitmapData = new byte[0];

        #region Properties
        /// <summary>
        /// Gets or sets the stamp's ID.
        /// </summary>
        public int StampId
        {
            get { return stampId; }
            set
            {
                // Reassigning the current value is accepted even when it is 0. Only a new value
                // must be 1 or more.
                if (value != stampId)
                {
                    if (value < 1)
                    {
                        throw new ArgumentOutOfRangeException("value");
                    }
                    stampId = value;
                    SetModified();
                }
            }
        }

        /// <summary>
        /// Gets or sets the stamp coordinates.
        /// </summary>
        /// <remarks>
        /// This property is helpful only when filtering by stamps in a region. To determine
        /// the region you're interested in, check the coordinates property of <see cref="PageInfo"/>.
        /// </remarks>
        public Common.LfRectangle Coordinates
        {
            get { return coordinates; }
            set
            {
                if (value != coordinates)
                {
                    coordinates = value;
                    // Position always follows the top-left corner of the new coordinates.
                    this.position = new Common.LfPoint(value.Left, value.Top);
                    SetModified();
                }
            }
        }

        /// <summary>
        /// Gets or sets the position of the stamp.
        /// </summary>
        /// <remarks>
        /// Setting this property moves the stamp object.
        /// </remarks>
        public Common.LfPoint Position
        {
            get { return position; }
            set
            {
                if (value != position)
                {
                    // The rectangle moves by the difference between the new and old positions. For
                    // example, moving from (10,10) to (15,30) offsets it by (5,20). The offset
                    // must be taken before position is overwritten.
                    coordinates.Offset(value.X - position.X, value.Y - position.Y);
                    position = value;
                    SetModified();
                }
            }
        }

        /// <summary>
        /// Gets or sets the tinting color for the stamp's associated image.
        /// </summary>
        /// <remarks>
        /// The stamp's color is not utilized on dynamically-generated stamps (such as
        /// DateStamps and the like.)
        /// 
        /// The default color of a stamp is <see cref="Common.LfColor.BLACK"/>. Depending
        /// on the document, stamps cannot be colorized, so there's no guarantee that this will
        /// affect a stamp's appearance.
        /// 
        /// The Alpha and RedBlueSwap bits are not supported in this color, and are cleared
        /// out when writing the color. In the future, the alpha bit will be supported alongside
        /// the other Opacity property.
        /// </remarks>
        public Common.LfColor Color
        {
            get { return color; }
            set
            {
                if (value.BaseColor != this.color)
                {
                    this.color = value.BaseColor;
                    SetModified();
                }
            }
        }

        /// <summary>
        /// Gets or sets the stamp rotation angle, in degrees.
        /// </summary>
        /// <remarks>
        /// Counterclockwise stamp rotations are not supported.
        /// </remarks>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown if the value is not between 0 (inclusive) and up to but excluding 360.
        /// </exception>
        public int Rotation
        {
            get { return rotation; }
            set
            {
                // Valid angles are 0 to 359; 360 is rejected rather than wrapped round to 0.
                if (value < 0 || value >= 360)
                {
                    throw new ArgumentOutOfRangeException("value");
                }
                if (value != rotation)
                {
                    rotation = value;
                    SetModified();
                }
            }
        }

        /// <summary>
        /// Gets or sets the opacity of the annotation as indicated by an integer percentage value.
        /// </summary>
        /// <remarks>
        /// The default opacity is 100.
        /// Opacity is not supported by all stamps.
        /// </remarks>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown if the value is outside of the range 0-100.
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
        /// Gets a stamp's associated bitmap data.
        /// </summary>
        /// <seealso cref="StampInfo.ImageData"/>
        public byte[] Bitmap
        {
            get { return bitmapData; }
            // The private setter compares references only and never calls SetModified.
            private set
            {
                if (value != bitmapData)
                {
                    bitmapData = value;
                }
            }
        }
        #endregion

        #region Construction

        /// <summary>
        /// Constructs a new default stamp.
        /// </summary>
        public StampAnnotation()
        {
            AnnotationType = AnnotationType.Stamp;
        }

        /// <summary>
        /// Constructs a stamp for a page of an entry.
        /// </summary>
        /// <param name="entryId">The entry's ID.</param>
        /// <param name="pageId">The page's ID.</param>
        /// <param name="session">The session the annotation belongs to.</param>
        public StampAnnotation(int entryId, long pageId, Session session)
            : base(entryId, pageId, session)
        {
            AnnotationType = AnnotationType.Stamp;
        }

        /// <summary>
        /// Constructs a stamp on a page of a document from a repository stamp.
        /// </summary>
        /// <param name="document">The document the stamp is placed on.</param>
        /// <param name="pageNumber">The page number.</param>
        /// <param name="stampInfo">The repository stamp supplying the ID and image.</param>
        public StampAnnotation(DocumentInfo document, int pageNumber, StampInfo stampInfo)
            : base(document.Id, pageNumber, document.Session)
        {
            AnnotationType = AnnotationType.Stamp;
            this.stampId = stampInfo.Id;
            // Only this constructor fills in Bitmap from outside the class; the others leave it
            // empty.
            this.Bitmap = stampInfo.ImageData;
            Common.LfSize size = stampInfo.ImageSize;
            // The stamp starts at the origin with the image's size, which matches the default
            // position of (0,0).
            this.coordinates = new Common.LfRectangle(0, 0, size.Width, size.Height);
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Refreshes the stamp from its corresponding object on the server.
        /// </summary>
        /// <param name="keepChanges">
        /// If true, the receiver has its Locally Modified property untouched.
        /// If false, the receiver has its Locally Modified property cleared.
        /// </param>
        /// <exception cref="InvalidOperationException">
        /// Thrown if the object is new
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
            // The ID must still refer to a stamp on the server; any other type is treated as a bad
            // response.
            AnnotationBase stamp = Annotation.GetInfo(EntryId, PageId, ItemId, this.Session);
            if (stamp.AnnotationType != AnnotationType.Stamp)
            {
                throw new MalformedDataException(Obnevio.RepositoryAccess.Properties.Resources.EIC_BAD_RESPONSE);
            }

            // Cleared before CopyFrom so that the server values are copied rather than skipped.
            if (!keepChanges)
                isModified = WillDelete = false; // to avoid the triggering of SetModified

            this.CopyFrom(stamp);

            // Pending state is cleared only when no local edit or pending delete remains.
            if (!this.WillDelete && !IsModified)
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
        /// Copies if src is a StampAnnotation. Also copies from our base class.
        /// Does not regard whether or not we're modified. 
        /// </remarks>
        /// <seealso cref="AnnotationBase.CopyFrom"/>
        protected internal override void CopyFrom(AnnotationBase src)
        {
            if (src is StampAnnotation)
            {
                StampAnnotation stamp = (StampAnnotation)src;

                // Local edits are kept; only an unmodified stamp takes the source's values.
                if (!IsModified)
                {
                    this.stampId = stamp.stampId;
                    this.coordinates = stamp.coordinates;
                    this.position = stamp.position;
                    this.color = stamp.color;
                    this.rotation = stamp.rotation;
                    this.opacity = stamp.opacity;
                    this.bitmapData = stamp.bitmapData;
                }
            }

            // Base class data is copied regardless of whether the stamp's own fields were.
            base.CopyFrom(src); // will ignore src's modified state
        }

        internal override void WriteAttributes(XmlWriter writer, LFVersion lfVer)
        {
            base.WriteAttributes(writer, lfVer);

            // write rotation as string
            writer.WriteAttributeString("rotation", XmlConvert.ToString(rotation));
            // Both the position point and the corner coordinates are written; they are separate
            // attributes.
            writer.WriteAttributeString("stampid",
                stampId.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("x",
                this.position.X.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("y",
                this.position.Y.ToString(CultureInfo.InvariantCulture));

            writer.WriteAttributeString("x1",
                coordinates.Left.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("y1",
                coordinates.Top.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("x2",
                coordinates.Right.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("y2",
                coordinates.Bottom.ToString(CultureInfo.InvariantCulture));

            // Color is written as BGR; FromXml parses it back as hexadecimal.
            writer.WriteAttributeString("color", ProtocolUtil.BgrStringFromColor(this.color));
            writer.WriteAttributeString("opacity", this.opacity.ToString(CultureInfo.InvariantCulture));
        }

        internal override void FromXml(XmlReader reader)
        {
            if (!reader.MoveToFirstAttribute())
            {
                // With no attributes, the existing fields and coordinates are left as they are.
                return; // the stamp had no attributes
            }

            int x1 = 0;
            int y1 = 0;
            int x2 = 0;
            int y2 = 0;

            do
            {
                FromAttribute(reader);

                if (reader.LocalName == "opacity")
                {
                    this.opacity = XmlConvert.ToInt32(reader.Value);
                }
                else if (reader.LocalName == "rotation")
                {
                    rotation = XmlConvert.ToInt32(reader.Value);
                }
                else if (reader.LocalName == "stampid")
                {
                    // Assigning the field directly skips the setter, so a stamp ID of 0 (a bitmap
                    // stamp) is accepted here.
                    stampId = XmlConvert.ToInt32(reader.Value);
                }
                else if (reader.LocalName == "x")
                {
                    // Position is read from its own x and y attributes, not derived from x1 and
                    // y1.
                    this.position.X = XmlConvert.ToInt32(reader.Value);
                }
                else if (reader.LocalName == "y")
                {
                    this.position.Y = XmlConvert.ToInt32(reader.Value);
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
                else if (reader.LocalName == "bitmap")
                {
                    // Decoded from base64; a malformed value makes Convert.FromBase64String throw
                    // FormatException.
                    this.bitmapData = Convert.FromBase64String(reader.Value);
                }
                else if (reader.LocalName == "color")
                {
                    // Hex BGR with no transparent case, unlike the textbox fill color.
                    this.color = Common.LfColor.FromBgr(Convert.ToInt32(reader.Value, 16));
                }
            } while (reader.MoveToNextAttribute());

            // create a coordinates object out of the left, top, bottom and right coordinates
            this.coordinates = new Common.LfRectangle(x1, y1,
                x2 - x1, y2 - y1);
        }
        #endregion
    }
}
