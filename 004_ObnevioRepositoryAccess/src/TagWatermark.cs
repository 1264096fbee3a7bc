using System;
using System.Xml;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Represents a <see cref="Tag"/> Watermark (such as Confidential, or Approved).
    /// </summary>
    [Serializable]
    public sealed class TagWatermark
    {
        #region protocol

        /// <summary>
        /// Builds a watermark from the attributes of the reader's current element and leaves the
        /// reader positioned on an attribute. Unknown attributes are ignored. A malformed integer
        /// makes XmlConvert throw FormatException.
        /// </summary>
        internal static TagWatermark FromXml(XmlReader reader)
        {
            TagWatermark watermark = new TagWatermark();

            // An element with no attributes gives a watermark with default values, and its
            // position is never set.
            if (!reader.MoveToFirstAttribute())
                return watermark;

            // The coordinates default to 1 when missing. They are combined only after every
            // attribute is read, because attribute order is not fixed.
            Int32 x = 1, y = 1;

            do
            {
                switch (reader.LocalName)
                {
                    case "id":
                        watermark.TagId = XmlConvert.ToInt32(reader.Value);
                        break;

                    case "name":
                        watermark.TagName = reader.Value;
                        break;

                    case "descrip":
                        watermark.TagDescription = reader.Value;
                        break;

                    case "comment":
                        watermark.Comment = reader.Value;
                        break;

                    case "text":
                        watermark.WatermarkText = reader.Value;
                        break;

                    case "secure":
                        // Only the exact value "1" counts as true. Any other value, including
                        // "true", is false.
                        watermark.IsSecureTag = reader.Value == "1";
                        break;

                    case "x":
                        x = XmlConvert.ToInt32(reader.Value);
                        break;

                    case "y":
                        y = XmlConvert.ToInt32(reader.Value);
                        break;

                    case "angle":
                        watermark.WatermarkRotation = XmlConvert.ToInt32(reader.Value);
                        break;

                    case "size":
                        watermark.WatermarkTextSize = XmlConvert.ToInt32(reader.Value);
                        break;

                    case "required":
                        watermark.WatermarkIsRequired = reader.Value == "1";
                        break;
                }
            }
            while (reader.MoveToNextAttribute());

            watermark.WatermarkPosition = ProtocolUtil.ConvertToWMPosition(x, y);

            return watermark;
        }

        #endregion protocol
        #region public properties

        /// <summary>
        /// Accesses the Obnevio tag ID.
        /// </summary>
        public Int32 TagId { get; private set; }

        /// <summary>
        /// Accesses the name of the tag.
        /// </summary>
        public String TagName { get; private set; }

        /// <summary>
        /// Accesses the description.
        /// </summary>
        public String TagDescription { get; private set; }

        /// <summary>
        /// Accesses the comments.
        /// </summary>
        public String Comment { get; private set; }

        /// <summary>
        /// Accesses if the tag is a secure tag (so it's entirely contained in the watermark).
        /// </summary>
        public Boolean IsSecureTag { get; private set; }

        /// <summary>
        /// Accesses the text that appears in the watermark.
        /// </summary>
        public String WatermarkText { get; private set; }

        /// <summary>
        /// Accesses the position in the document that the tag watermark is for images.
        /// </summary>
        public WatermarkPosition WatermarkPosition { get; private set; }

        /// <summary>
        /// Accesses the rotation (between 0 and 359 degrees) in the document that the tag watermark is for images.
        /// </summary>
        public Int32 WatermarkRotation { get; private set; }

        /// <summary>
        /// Accesses the image watermark's text size.
        /// </summary>
        public Int32 WatermarkTextSize { get; private set; }

        /// <summary>
        /// Accesses if the watermark is required (otherwise it's optional).
        /// </summary>
        public Boolean WatermarkIsRequired { get; private set; }

        #endregion public properties
    }
}
