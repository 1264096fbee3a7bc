using System;
using System.Globalization;
using System.Xml;
using Obnevio.RepositoryAccess.Activity;
using Obnevio.RepositoryAccess.Common;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Represents a bitmap annotation that can be created, retrieved and modified on a Obnevio repository page.
    /// </summary>
    [Serializable()]
    public class BitmapAnnotation : AnnotationBase
    {
        /// <summary>
        /// A new bitmap is fully opaque until it is changed.
        /// </summary>
        private int opacity = 100;
        private int rotation;
        private LfPoint position;
        private LfSize size;
        private byte[] data;

        /// <summary>
        /// Gets or sets the bitmap's opacity as a percent, ranging from 0 to 100.
        /// </summary>
        public int Opacity
        {
            get { return this.opacity; }
            set
            {
                // Validation runs before the equality test, so an out-of-range value always
                // throws.
                if (value < 0 || value > 100)
                    throw new ArgumentOutOfRangeException("value");

                if (value != this.opacity)
                {
                    this.opacity = value;
                    SetModified();
                }
            }
        }

        /// <summary>
        /// Gets or sets the bitmap's rotation in degrees, ranging from 0 to 359.
        /// </summary>
        public int Rotation
        {
            get { return this.rotation; }
            set
            {
                if (value < 0 || value >= 360)
                    throw new ArgumentOutOfRangeException("value");

                if (value != this.rotation)
                {
                    this.rotation = value;
                    SetModified();
                }
            }
        }

        /// <summary>
        /// Gets or sets the position of the rectangle's top-left corner in image space.
        /// </summary>
        public LfPoint Position
        {
            get { return this.position; }
            set
            {
                if (value != this.position)
                {
                    this.position = value;
                    SetModified();
                }
            }
        }

        /// <summary>
        /// Gets or sets the dimensions rectangle.
        /// </summary>
        public LfSize Size
        {
            get { return this.size; }
            set
            {
                if (value != this.size)
                {
                    this.size = value;
                    SetModified();
                }
            }
        }

        /// <summary>
        /// Gets or sets the actual bitmap data in BMP format.
        /// </summary>
        public byte[] ImageData
        {
            get { return this.data; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");

                // This is a reference comparison. Changing bytes inside the current array does not
                // mark the annotation modified; assign a new array instead.
                if (value != this.data)
                {
                    this.data = value;
                    SetModified();
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the BitmapAnnotation class. Called by
        /// Document.CreateAnnotation().
        /// </summary>
        public BitmapAnnotation() : base()
        {
            this.AnnotationType = AnnotationType.Bitmap;
        }

        /// <summary>
        /// Initializes a new instance of the BitmapAnnotation class for an existing
        /// annotation. Only used for internal construction purposes.
        /// </summary>
        /// <param name="entryId">The entry ID of the entry for which this annotation belongs to.</param>
        /// <param name="pageId">The numeric ID of the page that the annotation resides on.</param>
        /// <param name="session">The session with which this object will be created.</param>
        public BitmapAnnotation(int entryId, long pageId, Session session)
            : base(entryId, pageId, session)
        {
            this.AnnotationType = AnnotationType.Bitmap;
        }

        /// <summary>
        /// Refreshes the contents of the object with the data from the server, optionally keeping
        /// local changes if so desired. Not allowed if the IsNew property is true.
        /// </summary>
        /// <param name="keepChanges">true to keep local changes; false to discard them.</param>
        /// <exception cref="RepositoryAccess.NoConnectionException">No session is providing a connection.</exception>
        /// <exception cref="System.InvalidOperationException">The object has not yet been associated with a repository.</exception>
        public override void Refresh(bool keepChanges)
        {
            if (this.IsNew)
                throw new InvalidOperationException(Resources.EIC_NOT_IDENTIFIED);

            if (!this.IsConnected)
                throw new NoConnectionException();

            base.Refresh(keepChanges);

            // The server copy must still be a bitmap; any other type is treated as a bad response.
            AnnotationBase info = Annotation.GetInfo(this.EntryId, this.PageId, this.ItemId, Session);
            if (info.AnnotationType != AnnotationType.Bitmap)
                throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);

            // Clearing the flags lets CopyFrom below overwrite local values. When keeping changes,
            // a modified object keeps its own fields.
            if (!keepChanges)
                this.isModified = this.WillDelete = false;

            this.CopyFrom(info);
            if (!this.WillDelete && !this.IsModified)
                ClearPending();
        }

        /// <summary>
        /// Copies property values from another object.
        /// </summary>
        /// <param name="src">The source object to copy property values from.</param>
        protected internal override void CopyFrom(AnnotationBase src)
        {
            // Fields are copied only when there are no local edits, which is what keeps changes
            // during Refresh.
            if ((src is BitmapAnnotation) && !this.IsModified)
            {
                BitmapAnnotation ann = (BitmapAnnotation)src;
                this.opacity = ann.opacity;
                this.rotation = ann.rotation;
                this.position = ann.position;
                this.size = ann.size;
                if (ann.data != null)
                {
                    // The bytes are copied so that this object and the source never share one
                    // array.
                    this.data = new byte[ann.data.Length];
                    Array.Copy(ann.data, this.data, this.data.Length);
                }
                else
                {
                    this.data = ann.data;
                }
            }
            base.CopyFrom(src);
        }

        internal override void WriteAttributes(XmlWriter writer, LFVersion lfVer)
        {
            base.WriteAttributes(writer, lfVer);
            // x/y and x1/y1 both carry the top-left corner. x2/y2 carry the bottom-right corner,
            // computed as position plus size; for example, position (10,20) with size (100,50)
            // writes x2=110 and y2=70.
            writer.WriteAttributeString("x", XmlUtil.LfNamespace, this.position.X.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("y", XmlUtil.LfNamespace, this.position.Y.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("x1", XmlUtil.LfNamespace, this.position.X.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("y1", XmlUtil.LfNamespace, this.position.Y.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("x2", XmlUtil.LfNamespace, (this.size.Width + this.position.X).ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("y2", XmlUtil.LfNamespace, (this.size.Height + this.position.Y).ToString(CultureInfo.InvariantCulture));
            // The colour mask is always written as zero, formatted as "0x000000".
            writer.WriteAttributeString("colormask", XmlUtil.LfNamespace, string.Format(CultureInfo.InvariantCulture, "0x{0:x6}", 0));
            writer.WriteAttributeString("opacity", XmlUtil.LfNamespace, this.opacity.ToString(CultureInfo.InvariantCulture));
            // Unlike the other attributes here, rotation is written without the protocol
            // namespace.
            writer.WriteAttributeString("rotation", XmlConvert.ToString(this.rotation));
            // ImageData must have been set before writing; the setter rejects null, but a new
            // instance starts with no data.
            writer.WriteAttributeString("bitmap", XmlUtil.LfNamespace, Convert.ToBase64String(this.data));
        }

        internal override void FromXml(XmlReader reader)
        {
            if (!reader.MoveToFirstAttribute())
                return;

            // A missing x2 or y2 stays 0, which gives a size equal to the negated position.
            int x2 = 0, y2 = 0;
            do
            {
                // Each attribute is passed to the base class first, so shared annotation
                // attributes are read in the same pass.
                FromAttribute(reader);
                if (reader.LocalName == "opacity")
                    this.opacity = XmlConvert.ToInt32(reader.Value);
                else if (reader.LocalName == "rotation")
                    this.rotation = XmlConvert.ToInt32(reader.Value);
                else if (reader.LocalName == "x")
                    this.position.X = XmlConvert.ToInt32(reader.Value);
                else if (reader.LocalName == "y")
                    this.position.Y = XmlConvert.ToInt32(reader.Value);
                else if (reader.LocalName == "x2")
                    x2 = XmlConvert.ToInt32(reader.Value);
                else if (reader.LocalName == "y2")
                    y2 = XmlConvert.ToInt32(reader.Value);
                else if (reader.LocalName == "bitmap")
                    this.data = Convert.FromBase64String(reader.Value);
            }
            while (reader.MoveToNextAttribute());
            // Size is computed after the loop because x and x2 may arrive in either order; for
            // example, x=10 and x2=110 give a width of 100.
            this.size = new LfSize(x2 - this.position.X, y2 - this.position.Y);
        }
    }
}
