using LFSO92Lib;
using System;
using System.Linq;
using iTextSharp.text;
 
namespace PdfExporter92.Util
{
	/// <summary>
	///  Converts LFAnnotation to a PDFImage to be used for exporting annotation to PDF.
	/// </summary>
	internal class LfAnnotationPdfImageMap
	{
		private ILFAnnotation lfAnnot;
		/// <summary>
		/// Annotation thickness is divided by 4 for PDF line width, e.g. 8 becomes 2.0.
		/// </summary>
		private const float ThicknessConversion = 1.0f/4.0f;
 
		public LfAnnotationPdfImageMap(Object lfannot)
		{
			this.lfAnnot = (ILFAnnotation)lfannot;
		}
 
		/// <summary>
		/// For PDF/A compatible export, set this to true and the transparency will be ignored.
		/// </summary>
		public bool PDFAConformance
		{
			get;
			set;
		}
 
		/// <summary>
		///  The line thickness converted from the annotation thickness to PDF / iTextSharp
		/// </summary>
		public float Thickness
		{
			get
			{
				if (lfAnnot == null)
					return 1;
				
				// Types not listed below keep thickness 1, which gives 0.25.
				short thickness = 1;
				switch (lfAnnot.Type)
				{
					case Annotation_Type.ANNOTATION_TYPE_CALLOUT:
						ILFCalloutAnnotation calloutAnnot = (ILFCalloutAnnotation)lfAnnot;
						thickness = calloutAnnot.Thickness;
						break;
					case Annotation_Type.ANNOTATION_TYPE_VECTOR:
					case Annotation_Type.ANNOTATION_TYPE_INK:
						ILFVectorAnnotation vectorAnnot = (ILFVectorAnnotation)lfAnnot;
						thickness = vectorAnnot.Thickness;
						break;
					case Annotation_Type.ANNOTATION_TYPE_LINE:
						ILFLineAnnotation lineAnnot = (ILFLineAnnotation)lfAnnot;
						thickness = lineAnnot.Thickness;
						break;
					case Annotation_Type.ANNOTATION_TYPE_RECTANGLE:
						ILFRectangleAnnotation rectAnnot = (ILFRectangleAnnotation)lfAnnot;
						thickness = rectAnnot.Thickness;
						break;
					case Annotation_Type.ANNOTATION_TYPE_TEXTBOX:
						ILFTextboxAnnotation textboxAnnot = (ILFTextboxAnnotation)lfAnnot;
						thickness = textboxAnnot.Thickness;
						break;
				}
				return thickness * ThicknessConversion;
			}
		}
 
		/// <summary>
		///  The fill color.
		/// </summary>
		public iTextSharp.text.BaseColor FillColor
		{
			get
			{
				// BLACK, assuming this is not a page annotation, opacity will be 0
				if (lfAnnot == null)
					return iTextSharp.text.BaseColor.Black;
				
				// Types not listed keep white.
				uint lfColor = 0x00ffffff;
				switch (lfAnnot.Type)
				{ 
					case Annotation_Type.ANNOTATION_TYPE_HYPERLINK:
					case Annotation_Type.ANNOTATION_TYPE_HIGHLIGHT:
						ILFLinkedAnnotation linkedAnnot = (ILFLinkedAnnotation)lfAnnot;
						lfColor = linkedAnnot.Color;
						break;
					case Annotation_Type.ANNOTATION_TYPE_CALLOUT:
						ILFCalloutAnnotation calloutAnnot = (ILFCalloutAnnotation)lfAnnot;
						lfColor = calloutAnnot.FillColor;
						break;
					case Annotation_Type.ANNOTATION_TYPE_LINE:
						ILFLineAnnotation lineAnnot = (ILFLineAnnotation)lfAnnot;
						// A line's fill comes from its end colour.
						lfColor = lineAnnot.EndColor;
						break;
					case Annotation_Type.ANNOTATION_TYPE_RECTANGLE:
						ILFRectangleAnnotation rectAnnot = (ILFRectangleAnnotation)lfAnnot;
						lfColor = rectAnnot.FillColor;
						break;
					case Annotation_Type.ANNOTATION_TYPE_TEXTBOX:
						ILFTextboxAnnotation textboxAnnot = (ILFTextboxAnnotation)lfAnnot;
						lfColor = textboxAnnot.FillColor;
						break;
				}
				return LfToColor(lfColor);
			}
		}
 
		/// <summary>
		/// Float that describes the Opacity 0.0 is transparent, 1.0 is opaque
		/// </summary>
		public float Opacity
		{
			get
			{
				// With no annotation, or for PDF/A output, drawing is fully opaque, so no
				// transparency is written.
				if (lfAnnot == null || PDFAConformance)
					return 1;
				
				int opacity = 100;
				switch (lfAnnot.Type)
				{
					case Annotation_Type.ANNOTATION_TYPE_BITMAP:
						ILFBitmapAnnotation bitmapAnnot = (ILFBitmapAnnotation)lfAnnot;
						opacity = bitmapAnnot.Opacity;
						break;
					case Annotation_Type.ANNOTATION_TYPE_CALLOUT:
						ILFCalloutAnnotation calloutAnnot = (ILFCalloutAnnotation)lfAnnot;
						opacity = calloutAnnot.Opacity;
						break;
					case Annotation_Type.ANNOTATION_TYPE_VECTOR:
					case Annotation_Type.ANNOTATION_TYPE_INK:
						ILFVectorAnnotation vectorAnnot = (ILFVectorAnnotation)lfAnnot;
						opacity = vectorAnnot.Opacity;
						break;
					case Annotation_Type.ANNOTATION_TYPE_LINE:
						ILFLineAnnotation lineAnnot = (ILFLineAnnotation)lfAnnot;
						opacity = lineAnnot.Opacity;
						break;
					case Annotation_Type.ANNOTATION_TYPE_RECTANGLE:
						ILFRectangleAnnotation rectAnnot = (ILFRectangleAnnotation)lfAnnot;
						opacity = rectAnnot.Opacity;
						break;
					case Annotation_Type.ANNOTATION_TYPE_STAMP:
						ILFStampAnnotation stampAnnot = (ILFStampAnnotation)lfAnnot;
						opacity = stampAnnot.Opacity;
						break;
					case Annotation_Type.ANNOTATION_TYPE_TEXTBOX:
						ILFTextboxAnnotation textboxAnnot = (ILFTextboxAnnotation)lfAnnot;
						opacity = textboxAnnot.Opacity;
						break;
				}
				// Annotation opacity is a percentage, e.g. 50 becomes 0.5. Types not listed stay
				// at 100, which is opaque.
				return opacity / 100.0f;
			}
		}
 
		/// <summary>
		/// Indicates whether the join is going to be squared or rounded.  Pdf's Line join is the only place where this can be defined.
		/// </summary>
		public int LineJoin
		{
			get
			{
				return 0;
			}
		}
 
		/// <summary>
		/// Utility method to convert annotation colors to ITextSharp colors.
		/// </summary>
		/// <param name="color"></param>
		/// <returns></returns>
		internal static iTextSharp.text.BaseColor LfToColor(uint color)
		{
			// The low byte is red, the next byte green and the third byte blue. For example,
			// 0x0000ff gives pure red and 0xff0000 gives pure blue. The top byte is ignored.
			uint r = color & 0x00ff;
			uint g = (color & 0xff00) >> 8;
			uint b = (color & 0xff0000) >> 16;
			return new iTextSharp.text.BaseColor((float)r / 255, (float)g / 255, (float)b / 255);
		}
 
		/// <summary>
		///  The Line's color converted from the annotation line color to the iTextSharp surface line stroke color.
		/// </summary>
		public iTextSharp.text.BaseColor LineColor
		{
			get
			{
				// BLACK, assuming this is not a page annotation, opacity will be 0
				if (lfAnnot == null)
					return iTextSharp.text.BaseColor.Black;
				
				// Types not listed keep a white line.
				uint lfColor = 0x00ffffff;
				switch (lfAnnot.Type)
				{
					case Annotation_Type.ANNOTATION_TYPE_CALLOUT:
						ILFCalloutAnnotation calloutAnnot = (ILFCalloutAnnotation)lfAnnot;
						lfColor = calloutAnnot.LineColor;
						break;
					case Annotation_Type.ANNOTATION_TYPE_VECTOR:
					case Annotation_Type.ANNOTATION_TYPE_INK:
						ILFVectorAnnotation vectorAnnot = (ILFVectorAnnotation)lfAnnot;
						lfColor = vectorAnnot.Color;
						break;
					case Annotation_Type.ANNOTATION_TYPE_LINE:
						ILFLineAnnotation lineAnnot = (ILFLineAnnotation)lfAnnot;
						lfColor = lineAnnot.Color;
						break;
					case Annotation_Type.ANNOTATION_TYPE_RECTANGLE:
						ILFRectangleAnnotation rectAnnot = (ILFRectangleAnnotation)lfAnnot;
						lfColor = rectAnnot.LineColor;
						break;
					case Annotation_Type.ANNOTATION_TYPE_UNDERLINE:
					case Annotation_Type.ANNOTATION_TYPE_STRIKEOUT:
						// Underline and strikeout take their stroke colour from the linked
						// annotation's colour.
						ILFLinkedAnnotation linkAnnot = (ILFLinkedAnnotation)lfAnnot;
						lfColor = linkAnnot.Color;
						break;
					case Annotation_Type.ANNOTATION_TYPE_TEXTBOX:
						ILFTextboxAnnotation textAnnot = (ILFTextboxAnnotation)lfAnnot;
						lfColor = textAnnot.LineColor;
						break;
				}
				return LfToColor(lfColor);
			}
		}
	}
}
