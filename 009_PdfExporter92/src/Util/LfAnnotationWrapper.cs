using System;
using LFSO92Lib;


namespace PdfExporter92.Util
{
    /// <summary>
    /// generic class for dealing with COM annotation objects 
    /// </summary>
    class LfAnnotationWrapper
    {
        /// <summary>
        /// The COM object is held untyped and reached by late binding, so one wrapper serves every
        /// annotation type that exposes a given property name.
        /// </summary>
        object m_obj;
        Type m_type;

        public LfAnnotationWrapper(object obj)
        {
            m_obj = obj;
            // The runtime type is captured once so each property access can call InvokeMember on
            // it; a null obj throws here.
            m_type = obj.GetType();
        }

        protected T GetProperty<T>(string propName)
        {
            // A property the wrapped annotation type does not expose fails at run time in
            // InvokeMember, not at compile time, and the cast to T throws if the COM value has
            // another type.
            return (T)m_type.InvokeMember(propName, System.Reflection.BindingFlags.GetProperty, null, m_obj, new object[0]);
        }

        protected void SetProperty<T>(string propName, T val)
        {
            // Writes go straight to the COM object, so a setter changes the source annotation
            // rather than a copy held here.
            m_type.InvokeMember(propName, System.Reflection.BindingFlags.SetProperty, null, m_obj, new object[] { val });
        }

        public uint Color
        {
            get { return GetProperty<uint>("Color"); }
            set { SetProperty<uint>("Color", value); }
        }

        public uint LineColor
        {
            get { return GetProperty<uint>("LineColor"); }
            set { SetProperty<uint>("LineColor", value); }
        }

        /// <summary>
        /// Gets or sets the interior fill color of an annotation. For filled rectangles,
        /// ellipses, or filled freehand areas.
        /// </summary>
        public uint FillColor
        {
            get { return GetProperty<uint>("FillColor"); }
            set { SetProperty<uint>("FillColor", value); }
        }
        /// <summary>
        /// Gets or sets the text fill style of a rectangle/ellipse/freehand area.
        /// </summary>
        public Fill_Style FillStyle
        {
            get { return GetProperty<Fill_Style>("FillStyle"); }
            set { SetProperty<Fill_Style>("FillStyle", value); }
        }
        
        public uint EndColor
        {
            get { return GetProperty<uint>("EndColor"); }
            set { SetProperty<uint>("EndColor", value); }
        }

        public string Text
        {
            get { return GetProperty<string>("Text"); }
            set { SetProperty<string>("Text", value); }
        }

        public Line_Ending BeginStyle
        {
            get { return GetProperty<Line_Ending>("BeginStyle"); }
            set { SetProperty<Line_Ending>("BeginStyle", value); }
        }

        public Line_Ending EndStyle
        {
            get { return GetProperty<Line_Ending>("EndStyle"); }
            set { SetProperty<Line_Ending>("EndStyle", value); }
        }

        public Box_Style BoxStyle
        {
            get { return GetProperty<Box_Style>("BoxStyle"); }
            set { SetProperty<Box_Style>("BoxStyle", value); }
        }

        public string MimeType
        {
            get { return GetProperty<string>("MimeType"); }
            set { SetProperty<string>("MimeType", value); }
        }

        public string Filename
        {
            get { return GetProperty<string>("Filename"); }
            set { SetProperty<string>("Filename", value); }
        }

        /// <summary>
        /// Position, Rectangle, FocusPosition, LastModified, ID and AnnotationType are read-only
        /// through this wrapper.
        /// </summary>
        public ILFPoint Position
        {
            get { return GetProperty<ILFPoint>("Position"); }
        }

        public ILFRectangle Rectangle
        {
            get { return GetProperty<ILFRectangle>("Rectangle"); }
        }

        public ILFPoint FocusPosition
        {
            get { return GetProperty<ILFPoint>("FocusPosition"); }
        }

        public DateTime LastModified
        {
            get { return GetProperty<DateTime>("LastModified"); }
        }

        /// <summary>
        /// The size in points of the annotations text
        /// </summary>
        public int TextSize
        {
            get { return GetProperty<int>("TextSize"); }
            set { SetProperty<int>("TextSize", value); }
        }

        /// <summary>
        /// The comment in this annotation
        /// </summary>
        public string Comment
        {
            get { return GetProperty<string>("Comment"); }
            set { SetProperty<string>("Comment", value); }
        }

        public bool Protected
        {
            get { return GetProperty<bool>("Protected"); }
            set { SetProperty<bool>("Protected", value); }
        }

        /// <summary>
        /// The packed bits for this bitmap annotation, or null
        /// </summary>
        public byte[] Bitmap
        {
            get { return GetProperty<byte[]>("Bitmap"); }
            set { SetProperty<byte[]>("Bitmap", value); }
        }

        /// <summary>
        /// The edge style of the annotation
        /// </summary>
        public Line_Style LineStyle
        {
            get { return GetProperty<Line_Style>("LineStyle"); }
            set { SetProperty<Line_Style>("LineStyle", value); }
        }

        /// <summary>
        /// Gets or sets the opacity of an annotation, which is in a representative 
        /// percentage form ranging from 0.0f through 1.0f. An opacity of 100% 
        /// (or 1.0f) indicates that the annotation is opaque and fully displayed, 
        /// while an opacity of 0% (or 0.0f) indicates that the annotation is totally 
        /// transparent and never displayed. This property always returns the current 
        /// opacity of any annotation.
        /// </summary>
        public float Opacity
        {
            // The COM value is a whole percentage; 75 reads back as 0.75f.
            get { return (float)GetProperty<short>("Opacity") / 100.0f; }
            // The float is scaled back to a rounded percentage and written as an int, while the
            // getter reads a short; 0.756f writes 76.
            set { SetProperty<int>("Opacity", (int)Math.Round((double)(value * 100.0f))); }
        }

        public int ID
        {
            get { return GetProperty<int>("ID"); }
        }

        /// <summary>
        /// Gets or sets the pen size in twips of the annotation.
        /// </summary>
        public short Thickness
        {
            get { return GetProperty<short>("Thickness"); }
            set { SetProperty<short>("Thickness", value); }
        }

        /// <summary>
        /// Returns or sets the highlight style.
        /// </summary>
        public Line_Ending FocusStyle
        {
            // The casts add nothing, since the generic call already returns Line_Ending.
            get { return (Line_Ending)GetProperty<Line_Ending>("FocusStyle"); }
            set { SetProperty<Line_Ending>("FocusStyle", (Line_Ending)value); }
        }

        /// <summary>
        /// Gets the annotation type of the annotation stored in this container.
        /// </summary>
        public Annotation_Type AnnotationType
        {
            // The COM property is named "Type", which is why the wrapper exposes it under the name
            // AnnotationType.
            get { return GetProperty<Annotation_Type>("Type"); }
        }

        /// <summary>
        /// Gets or sets the direction of the popped-out note.
        /// </summary>
        public Direction Direction
        {
            get { return GetProperty<Direction>("Direction"); }
            set { SetProperty<Direction>("Direction", value); }
        }
    }
}
