using System;
using LFSO92Lib;

namespace PdfExporter92.Util
{
    /// <summary>
    /// Represents a line annotation to be used only in this assembly. This is
    /// typically used in combination with the VirtuallineGenerator class. The reason
    /// for this is because the LFSO Redactor creates redacted lines as group annotations
    /// containing beginning line-endings, end line-endings, and a line. These must be
    /// rendered as lines, and LADM doesn't work in that instance, so they are rendered
    /// manually using the same code as non-redacted line annotations.
    /// </summary>
    class VirtualLineAnnotation
    {
        /// <summary>
        /// Constructs a virtual line annotation, given a line annotation.
        /// </summary>
        /// <param name="vectorAnn">
        /// Line annotation to construct from.
        /// </param>
        public VirtualLineAnnotation(ILFVectorAnnotation vectorAnn)
        {
            // Line endings start as none rather than copied from the source, because the line is
            // rendered bare here; callers set BeginStyle and EndStyle themselves when the ending
            // shapes are known.
            this.BeginStyle = Line_Ending.LFSO_LEND_NONE;
            // Only the scalar fields are copied here; BeginPosition and EndPosition stay unset and
            // must be assigned before the line is drawn.
            this.Color = vectorAnn.Color;
            this.Comment = vectorAnn.Comment;
            this.Created = vectorAnn.Created;
            this.CreatorName = vectorAnn.CreatorName;
            this.CreatorSID = vectorAnn.CreatorSID;
            this.Data1 = vectorAnn.Data1;
            // EndColor takes the source line colour, so both ends match the line unless a caller
            // overrides it.
            this.EndColor = vectorAnn.Color;
            this.EndStyle = Line_Ending.LFSO_LEND_NONE;
            this.ID = vectorAnn.ID;
            this.IsPrivate = vectorAnn.IsPrivate;
            this.LastModified = vectorAnn.LastModified;
            this.LineStyle = vectorAnn.LineStyle;
            // Opacity is kept as the raw short from the source annotation, not scaled to a 0.0 to
            // 1.0 float as LfAnnotationWrapper.Opacity does.
            this.Opacity = vectorAnn.Opacity;
            // PageNum, ID, Created, CreatorName, CreatorSID and LastModified have private setters,
            // so this constructor is the only place they are assigned.
            this.PageNum = vectorAnn.PageNum;
            this.Protected = vectorAnn.Protected;
            this.Thickness = vectorAnn.Thickness;
        }

        #region VirtualLineAnnotation Properties
        /// <summary>
        /// Gets or sets the beginning position of the annotation.
        /// </summary>
        public LFPoint BeginPosition { get; set; }

        /// <summary>
        /// Gets or sets the beginning style of the line annotation.
        /// </summary>
        public Line_Ending BeginStyle { get; set; }

        /// <summary>
        /// Gets or sets the color of the line annotation.
        /// </summary>
        public uint Color { get; set; }

        /// <summary>
        /// Gets or sets a comment attached to the line inside a reference.
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// Gets the date and time of annotation creation. This value is only explicitly
        /// modifiable when the line is being created.
        /// </summary>
        public DateTime Created { get; private set; }

        /// <summary>
        /// Gets the name of the annotation's creator.
        /// </summary>
        public string CreatorName { get; private set; }

        /// <summary>
        /// Gets the SID of the user who created the annotation. Since an annotation is
        /// created by a particular user account, only the creator of the annotation may
        /// modify its creator SID. Only the creator SID is displayed in this property.
        /// </summary>
        public string CreatorSID { get; private set; }

        /// <summary>
        /// Gets or sets the annotation's secondary data, otherwise known as a tertiary
        /// field.
        /// </summary>
        public string Data1 { get; set; }

        /// <summary>
        /// Gets or sets the end color of the line annotation.
        /// </summary>
        public uint EndColor { get; set; }

        /// <summary>
        /// Gets or sets the ending position of the annotation.
        /// </summary>
        public LFPoint EndPosition { get; set; }

        /// <summary>
        /// Gets or sets the ending style of the line annotation.
        /// </summary>
        public Line_Ending EndStyle { get; set; }

        /// <summary>
        /// Gets the ID of the annotation.
        /// </summary>
        public int ID { get; private set; }

        /// <summary>
        /// Gets or sets whether the annotation's 'Private' permission is set.
        /// </summary>
        public bool IsPrivate { get; set; }

        /// <summary>
        /// Gets the date and time the annotation was last modified. If modified on the
        /// client, it is automatically updated on annotation commit to the current local
        /// date/time.
        /// </summary>
        public DateTime LastModified { get; private set; }
        
        /// <summary>
        /// Gets or sets the line style.
        /// </summary>
        public Line_Style LineStyle { get; set; }

        /// <summary>
        /// Gets or sets the opacity of the annotation.
        /// </summary>
        public short Opacity { get; set; }

        /// <summary>
        /// Gets the active annotation page number.
        /// </summary>
        public int PageNum { get; private set; }
        
        /// <summary>
        /// Gets or sets whether the 'Protected' permission is set.
        /// </summary>
        public bool Protected { get; set; }

        /// <summary>
        /// Gets or sets the thickness of the annotation.
        /// </summary>
        public short Thickness { get; set; }

        /// <summary>
        /// Returns the Line_Annotation type.
        /// </summary>
        public Annotation_Type Type
        {
            // The type is fixed, so anything built from this class is always treated as a line
            // whatever the source annotation was.
            get { return Annotation_Type.ANNOTATION_TYPE_LINE; }
        }
        #endregion

    }
}
