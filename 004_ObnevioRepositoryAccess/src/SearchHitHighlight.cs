namespace Obnevio.RepositoryAccess {
    using System;
    using System.Xml;
    using Obnevio.RepositoryAccess.Common;
    using Obnevio.RepositoryAccess.Properties;

    /// <summary>
    /// Represents a search result hit highlight.
    /// </summary>
    [Serializable]
    public sealed class SearchHitHighlight {
        /// <summary>
        /// Gets the type of text hit in the search result.
        /// </summary>
        /// <value>The type of text hit found in the search result.</value>
        public HitType HitType { get; private set; }

        /// <summary>
        /// Gets a <b>bool</b> indicating if the hit was found on an annotation or page content.
        /// </summary>
        /// <value><b>true</b> if the hit was found on an annotation; <b>false</b> if the hit was found on page content.</value>
        public bool IsAnnotationHit {
            // Only note, callout and text box hits are annotation hits; page content and image
            // content hits are not.
            get { return (HitType == HitType.Note || HitType == HitType.Callout || HitType == HitType.TextBox); }
        }

        /// <summary>
        /// Gets the Id of the annotation where the hit was found.
        /// </summary>
        /// <value>The Id of the annotation where the hit was found. -1 for page content and image content hits.</value>
        public int AnnotationId { get; private set; }

        /// <summary>
        /// Gets the page number where the hit was found.
        /// </summary>
        /// <value>The page number hit was found on.</value>
        public int PageNumber { get; private set; }

        /// <summary>
        /// Gets the text offset into the string where the hit was found.
        /// </summary>
        /// <value>The text offset</value>
        public int TextOffset { get; private set; }

        /// <summary>
        /// Gets the length of the text hit.
        /// </summary>
        /// <value>The length of the text at the hit.</value>
        public int HitLength { get; private set; }

        /// <summary>
        /// Gets the image bounding rectangle of the hit.
        /// </summary>
        /// <value>The bounding rectangle of the hit.</value>
        public LfRectangle ImageLocation { get; private set; }

        /// <summary>
        /// Reads one hit from a reader positioned at or before a word-found element in the common
        /// namespace, and leaves the reader on the node after its end tag. Throws when no such
        /// element follows.
        /// </summary>
        internal SearchHitHighlight(int pageNumber, XmlReader reader) {
            PageNumber = pageNumber;

            // Use reference compare for the names
            object XmlNs = reader.NameTable.Add(XmlUtil.LfNamespace), hit = reader.NameTable.Add("word-found");
            // The namespace and element name are added to the reader's name table, so a reference
            // comparison against the reader's atomized names matches them without comparing
            // characters.
            if (reader.NodeType != XmlNodeType.Element || !object.ReferenceEquals(reader.NamespaceURI, XmlNs) || !object.ReferenceEquals(reader.LocalName, hit))
                if (!reader.ReadToFollowing("word-found", XmlUtil.LfNamespace))
                    throw new MalformedDataException(Resources.EIC_BAD_RESPONSE);

            // found the start element
            reader.Read();
            // These hold the left, top, right and bottom edges read from the child elements. A
            // coordinate that is absent stays 0.
            int l = 0, u = 0, r = 0, d = 0;
            // Running out of input before the closing word-found tag leaves the width and height
            // unset and returns without throwing.
            while (!reader.EOF) {
                if (reader.NodeType == XmlNodeType.Element && object.ReferenceEquals(reader.NamespaceURI, XmlNs) && reader.LocalName == "left")
                    l = Convert.ToInt32(reader.ReadString(), System.Globalization.CultureInfo.InvariantCulture);
                else if (reader.NodeType == XmlNodeType.Element && object.ReferenceEquals(reader.NamespaceURI, XmlNs) && reader.LocalName == "top")
                    u = Convert.ToInt32(reader.ReadString(), System.Globalization.CultureInfo.InvariantCulture);
                else if (reader.NodeType == XmlNodeType.Element && object.ReferenceEquals(reader.NamespaceURI, XmlNs) && reader.LocalName == "right")
                    r = Convert.ToInt32(reader.ReadString(), System.Globalization.CultureInfo.InvariantCulture);
                else if (reader.NodeType == XmlNodeType.Element && object.ReferenceEquals(reader.NamespaceURI, XmlNs) && reader.LocalName == "bottom")
                    d = Convert.ToInt32(reader.ReadString(), System.Globalization.CultureInfo.InvariantCulture);
                else if (reader.NodeType == XmlNodeType.Element && object.ReferenceEquals(reader.NamespaceURI, XmlNs) && reader.LocalName == "offset")
                    TextOffset = Convert.ToInt32(reader.ReadString(), System.Globalization.CultureInfo.InvariantCulture);
                else if (reader.NodeType == XmlNodeType.Element && object.ReferenceEquals(reader.NamespaceURI, XmlNs) && reader.LocalName == "length")
                    HitLength = Convert.ToInt32(reader.ReadString(), System.Globalization.CultureInfo.InvariantCulture);
                else if (reader.NodeType == XmlNodeType.Element && object.ReferenceEquals(reader.NamespaceURI, XmlNs) && reader.LocalName == "hit-type")
                    HitType = (HitType)Convert.ToInt32(reader.ReadString(), System.Globalization.CultureInfo.InvariantCulture);
                else if (reader.NodeType == XmlNodeType.Element && object.ReferenceEquals(reader.NamespaceURI, XmlNs) && reader.LocalName == "context-annotation-itemid")
                    AnnotationId = Convert.ToInt32(reader.ReadString(), System.Globalization.CultureInfo.InvariantCulture);
                else if (reader.NodeType == XmlNodeType.EndElement && object.ReferenceEquals(reader.NamespaceURI, XmlNs) && object.ReferenceEquals(reader.LocalName, hit)) {
                    // The edges become a position plus a size. For example, left 10, top 20, right
                    // 50 and bottom 35 give a rectangle at (10, 20) with width 40 and height 15.
                    ImageLocation = new LfRectangle(l, u, r - l, d - u);
                    reader.Read();
                    return;
                } else {
                    // Skip moves past an unknown element together with its whole subtree and
                    // already lands on the next node, so the Read at the bottom of the loop is
                    // bypassed.
                    reader.Skip();
                    continue;
                }
                // ReadString leaves the reader on the child's end tag, or on the next node if the
                // element was empty. This Read moves past that node before the next test.
                reader.Read();
            }
        }
    }
}
