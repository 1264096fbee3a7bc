/*
 * Copies each annotation of a PDF page, read with iTextSharp, onto a repository page, converting
 * PDF coordinates with one LfCoordinates built from the page image. Text annotations become sticky
 * notes, textboxes or callouts depending on their CA and AP entries. File attachments, stamps,
 * squares and circles, lines, ink, strikeouts and underlines each have their own branch, and other
 * subtypes are skipped. For each converted annotation the position comes from the first two Rect
 * values, the remaining properties are copied, the page is updated, and any attachment bytes are
 * streamed in. Squares and circles without a Border are held back and become highlight annotations
 * after the loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using iTextSharp.text;
using iTextSharp.text.pdf;
using LFSO91Lib;
using PdfExporter91.Util;

namespace PdfExporter91.Importing
{	
/**
 * Adds the annotations of a PDF page to a repository page
 */
 internal class AnnotationReader
 {
     /// <summary>
     /// Maps each PDF annotation on a page to a repository annotation. Any subtype not handled
     /// below is skipped.
     /// </summary>
     public void AddAnnotationsToPage(ArrayList pageAnnotations, ILFPage page, PdfDictionary pageDict, Image pageImage)
     {
         MultipartAnnotationCollector collector = new MultipartAnnotationCollector();
         // One coordinate mapper serves every annotation on the page, so all shapes are converted
         // against the same page image.
         LfCoordinates lfCord = new LfCoordinates(pageImage, 0, -1, -1);
         foreach (PdfObject tmp in pageAnnotations)
         {
             // Entries may be indirect references, and GetPdfObject resolves them to the
             // annotation dictionary itself.
             PdfDictionary annot = (PdfDictionary)PdfReader.GetPdfObject(tmp);
             PdfObject subtype = annot.Get(PdfName.SUBTYPE);
             // Rect is read once here and used both for shape rectangles and, after the branches,
             // for the annotation position.
             PdfArray bbox = (PdfArray)annot.Get(PdfName.RECT);

             ILFAttachmentAnnotation attachmentAnnot = null;
             byte[] attachmentData = null;

             LfAnnotationWrapper lfAnnot = null;
             if (subtype.Equals(PdfName.TEXT))
             {
                 // A text annotation without CA becomes a sticky note, one with CA but no AP
                 // becomes a textbox, and one with both becomes a callout; only the textbox and
                 // callout take their rectangle from Rect.
                 if (annot.Get(PdfName.CA) == null)
                 {
                     ILFStickyNote note = (ILFStickyNote)page.AddAnnotation(Annotation_Type.Annotation_Type_StickyNote);
                     lfAnnot = new LfAnnotationWrapper(note);
                 }
                 else if (annot.Get(PdfName.AP) == null)
                 {
                     ILFTextboxAnnotation _annot = (ILFTextboxAnnotation)page.AddAnnotation(Annotation_Type.Annotation_Type_Textbox);
                     lfAnnot = new LfAnnotationWrapper(_annot);
                     lfCord.TransformFromPdf((ILFRectangle)_annot.Rectangle, bbox);
                 }
                 else
                 {
                     ILFCalloutAnnotation _annot = (ILFCalloutAnnotation)page.AddAnnotation(Annotation_Type.Annotation_Type_Callout);
                     lfAnnot = new LfAnnotationWrapper(_annot);
                     lfCord.TransformFromPdf((ILFRectangle)_annot.Rectangle, bbox);
                 }
             }
             else if (subtype.Equals(PdfName.FILEATTACHMENT))
             {
                 // The file specification gives the name in F and the embedded bytes in the F
                 // stream of EF; the bytes are kept until after page.Update, when they are written
                 // into the annotation's stream.
                 PdfDictionary fileDict = (PdfDictionary)PdfReader.GetPdfObject(annot.Get(PdfName.FS));
                 string filename = fileDict.Get(PdfName.F).ToString();
                 PdfDictionary images = (PdfDictionary)PdfReader.GetPdfObject(fileDict.Get(PdfName.EF));
                 PRStream stream = (PRStream)PdfReader.GetPdfObject(images.Get(PdfName.F));
                 attachmentData = PdfReader.GetStreamBytes(stream);
                 attachmentAnnot = (ILFAttachmentAnnotation)page.AddAnnotation(Annotation_Type.Annotation_Type_Attachment);
                 attachmentAnnot.Filename = filename;
                 lfAnnot = new LfAnnotationWrapper(attachmentAnnot);
             }
             else if (subtype.Equals(PdfName.STAMP))
             {
                 // While the static debug flag is true, this whole stamp conversion is skipped.
                 if (!debug)
                 {
                     PdfDictionary appearanceDict = (PdfDictionary)PdfReader.GetPdfObject(annot.Get(PdfName.AP));
                     PRStream appearanceStream = (PRStream)PdfReader.GetPdfObject(appearanceDict.Get(PdfName.N));
                     PdfDictionary resourcesDict = (PdfDictionary)PdfReader.GetPdfObject(appearanceStream.Get(PdfName.RESOURCES));
                     PdfDictionary xObjects = (PdfDictionary)PdfReader.GetPdfObject(resourcesDict.Get(PdfName.XOBJECT));

                     byte[] contentBytes = PdfReader.GetStreamBytes(appearanceStream);
                     List<PdfExporter91.Util.Bitmap> bitmaps = ContentParser.ExtractBitmaps(xObjects, contentBytes);

                     // Exactly one bitmap must be found in the appearance stream's XObjects and
                     // content, so a count of zero throws here as well.
                     if (bitmaps.Count != 1)
                         throw new Exception("multiple images in the sticky note appearance dictionary");
                     ICollection bitmapColors = bitmaps[0].GetBitmapColors();
                     // A two-colour bitmap becomes a stamp coloured by its first non-white colour;
                     // for example, white and red give a red stamp, and black is kept if no colour
                     // differs from white. Any other number of colours gives a bitmap annotation
                     // holding the raw pixel data.
                     if (bitmapColors.Count == 2)
                     {
                         Color c = Color.BLACK;
                         foreach (Color color in bitmapColors)
                             if (!color.Equals(Color.WHITE))
                             {
                                 c = color;
                                 break;
                             }
                         ILFStampAnnotation _annot = (ILFStampAnnotation)page.AddAnnotation(Annotation_Type.Annotation_Type_Stamp);
                         lfAnnot = new LfAnnotationWrapper(_annot);
                         _annot.Color = (uint)c.ToArgb();
                         byte[] bitmap = bitmaps[0].PixelData;
                         _annot.Data = bitmap;
                     }
                     else
                     {
                         ILFBitmapAnnotation _annot = (ILFBitmapAnnotation)page.AddAnnotation(Annotation_Type.Annotation_Type_Bitmap);
                         lfAnnot = new LfAnnotationWrapper(_annot);
                         byte[] bitmap = bitmaps[0].PixelData;
                         _annot.Bitmap = bitmap;
                     }
                 }
             }
             else if (subtype.Equals(PdfName.SQUARE) || subtype.Equals(PdfName.CIRCLE))
             {
                 // Without a Border entry, the shape is handed to the collector, and continue
                 // skips the position, property, Update and attachment steps for it.
                 if (annot.Get(PdfName.BORDER) == null)
                 {
                     collector.AddAnnotation(annot);
                     continue; // don't process now
                 }

                 ILFRectangleAnnotation _annot = (ILFRectangleAnnotation)page.AddAnnotation(Annotation_Type.Annotation_Type_Rectangle);
                 lfAnnot = new LfAnnotationWrapper(_annot);
                 lfCord.TransformFromPdf((ILFRectangle)_annot.Rectangle, bbox);
             }
             else if (subtype.Equals(PdfName.LINE))
             {
                 ILFLineAnnotation _annot = (ILFLineAnnotation)page.AddAnnotation(Annotation_Type.Annotation_Type_Line);
                 lfAnnot = new LfAnnotationWrapper(_annot);
                 // L holds x1 y1 x2 y2. The begin point is read from the front pair; removing two
                 // entries then moves x2 y2 to the front, so the same call reads the end point.
                 // This changes the parsed PDF array.
                 PdfArray line = (PdfArray)PdfReader.GetPdfObject(annot.Get(PdfName.L));
                 lfCord.TransformFromPdf((ILFPoint)_annot.BeginPosition, line);
                 line.ArrayList.RemoveAt(0);
                 line.ArrayList.RemoveAt(0);
                 lfCord.TransformFromPdf((ILFPoint)_annot.EndPosition, line);
             }
             else if (subtype.Equals(PdfName.INK))
             {
                 ILFVectorAnnotation _annot = (ILFVectorAnnotation)page.AddAnnotation(Annotation_Type.Annotation_Type_Vector);
                 lfAnnot = new LfAnnotationWrapper(_annot);
                 PdfArray inkList = (PdfArray)PdfReader.GetPdfObject(annot.Get(PdfName.INKLIST));
                 // Each InkList entry is one stroke of x,y pairs, and AddBreak separates the
                 // strokes. Each point is read from the head of the array, which then shrinks by
                 // two; for example, [[10 20 30 40] [50 60]] gives two points, a break, then one
                 // point.
                 for (int i = 0; i < inkList.ArrayList.Count; ++i)
                 {
                     if (i != 0) _annot.AddBreak();
                     PdfArray points = (PdfArray)inkList.ArrayList[i];
                     while (points.ArrayList.Count > 0)
                     {
                         ILFPoint point = _annot.AddPoint();
                         lfCord.TransformFromPdf(point, points);
                         points.ArrayList.RemoveAt(0);
                         points.ArrayList.RemoveAt(0);
                     }
                 }
             }
             else if (subtype.Equals(PdfName.STRIKEOUT))
             {
                 ILFLinkedAnnotation _annot = (ILFLinkedAnnotation)page.AddAnnotation(Annotation_Type.Annotation_Type_Strikeout);
                 lfAnnot = new LfAnnotationWrapper(_annot);
                 // FromQuadPoints turns the QuadPoints into rectangles, and each one becomes a
                 // linked rectangle of the strikeout.
                 foreach (Rectangle quad in Annotations.FromQuadPoints((PdfArray)annot.Get(PdfName.QUADPOINTS)))
                     lfCord.TransformFromPdf((ILFRectangle)_annot.AddRectangle(), new PdfRectangle(quad));
             }
             else if (subtype.Equals(PdfName.UNDERLINE))
             {
                 ILFLinkedAnnotation _annot = (ILFLinkedAnnotation)page.AddAnnotation(Annotation_Type.Annotation_Type_Underline);
                 lfAnnot = new LfAnnotationWrapper(_annot);
                 foreach (Rectangle quad in Annotations.FromQuadPoints((PdfArray)annot.Get(PdfName.QUADPOINTS)))
                     lfCord.TransformFromPdf((ILFRectangle)_annot.AddRectangle(), new PdfRectangle(quad));
             }
             else
                 continue; // subtype not handled

             // Rect[0] and Rect[1] are the lower-left x and y in PDF space; any exception while
             // reading or converting them is swallowed, and the position stays as it was.
             try
             {
                 lfCord.TransformFromPdf(lfAnnot.Position, ((PdfNumber)bbox.ArrayList[0]).FloatValue, ((PdfNumber)bbox.ArrayList[1]).FloatValue);
             }
             catch (Exception)
             {
             } // line annotations don't seem to have a bounding box;
             // Shared properties are copied after the type-specific geometry, using the same
             // coordinate mapper.
             new LfAnnotationPropertyMap(annot, lfAnnot).PdfToLf(lfCord);

             page.Update();

             // handle file attachments separately

             if (attachmentAnnot != null)
             {
                 ILFWriteStream stream = (ILFWriteStream)attachmentAnnot.WriteStream;
                 // The stream is opened with the full byte length before the single Write, and
                 // finally closes it even if the write throws.
                 try
                 {
                     stream.Open(((long)attachmentData.Length));
                     stream.Write(attachmentData);
                 }
                 finally
                 {
                     stream.Close();
                 }
             }
         }
         // Each combined group of deferred shapes becomes one highlight: empty groups are skipped,
         // properties come from the first dictionary, and every member's Rect adds one rectangle.
         foreach (KeyValuePair<int, List<PdfDictionary>> m in collector.Combine())
         {
             List<PdfDictionary> ary = m.Value;
             if (ary.Count == 0) continue;
             ILFLinkedAnnotation lfAnnot = (ILFLinkedAnnotation)page.AddAnnotation(Annotation_Type.Annotation_Type_Highlight);
             new LfAnnotationPropertyMap(ary[0], new LfAnnotationWrapper(lfAnnot)).PdfToLf(lfCord);
             foreach (PdfDictionary dict in ary)
             {
                 lfCord.TransformFromPdf((ILFRectangle)lfAnnot.AddRectangle(), (PdfArray)dict.Get(PdfName.RECT));
             }
         }
         // write all changes
         page.Update();
     }

	 /// <summary>
	 /// Reads C, falling back to IC, and packs up to four components, the first in the low byte.
	 /// For example, [1 0 0.5] gives 255 | 0&lt;&lt;8 | 127&lt;&lt;16 = 0x7F00FF, because 0.5 * 255
	 /// truncates to 127; if both entries are missing, the result is 0.
	 /// </summary>
	 private static uint GetColor(PdfDictionary annot)
	 {
		 // adobe reader checks the C entry first
		 PdfArray rgb = (PdfArray) PdfReader.GetPdfObject(annot.Get(PdfName.C));
		 if (rgb == null) rgb = (PdfArray) PdfReader.GetPdfObject(annot.Get(new PdfName("IC")));
		 int color = 0;
		 if (rgb != null)
		 {
			 for (int j = 0; j < Math.Min(rgb.ArrayList.Count, 4); ++j)
			 {
                 PdfNumber num = (PdfNumber)rgb.ArrayList[j];
				color |= (((int) ((num.FloatValue * 255))) << (8 * j));
			}
		}
		return (uint)color;
	}

    /// <summary>
    /// Static, so the flag is shared by every instance and applies to every page processed.
    /// </summary>
    private static bool debug = true; // don't process the 0 bit stamp annotations
 }
}
