/*
 * Converts a PDF page's native annotations, read with iTextSharp, into repository annotations on
 * an ILFPage. AddAnnotationsToPage checks each annotation's subtype and creates the matching
 * repository annotation. One LfCoordinates instance maps PDF coordinates into page-image
 * coordinates, LfAnnotationPropertyMap copies the shared properties, and page.Update commits the
 * result. Square and circle annotations without a border are held in a
 * MultipartAnnotationCollector, and after the main loop each combined group becomes one highlight.
 * Several branches consume point arrays in place, so the PDF objects passed in are changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using iTextSharp.text;
using iTextSharp.text.pdf;
using LFSO82Lib;
using PdfExporter82.Util;

namespace PdfExporter82.Importing
{
    /// <summary>
    /// Reads native PDF annotations and adds them to a document page.
    /// </summary>
    class AnnotationReader
    {
        /// <summary>
        /// The stamp branch of AddAnnotationsToPage runs only when this flag is false.
        /// </summary>
        static bool debug = true;

        /// <summary>
        /// Every PDF annotation is turned into a repository annotation on the page, with PDF
        /// coordinates mapped through the page image. An annotation of an unknown subtype is
        /// skipped.
        /// </summary>
        public void AddAnnotationsToPage(ArrayList pageAnnotations, ILFPage page,
            PdfDictionary pageDict, Image pageImage)
        {
            MultipartAnnotationCollector mpAnnotCollector =
                new MultipartAnnotationCollector();

            // Every coordinate transform below uses this single mapping, built from the page image
            // at zero rotation.
            LfCoordinates imageCoords = new LfCoordinates(
                pageImage, Rotation_Amount.ROTATION_0);

            foreach (PdfObject annotObj in pageAnnotations)
            {
                // Entries in the page's annotation array may be indirect references, so each one
                // is resolved to its dictionary first.
                PdfDictionary annot = (PdfDictionary)
                    PdfReader.GetPdfObject(annotObj);
                PdfObject subtype = annot.Get(PdfName.SUBTYPE);
                PdfArray rect = (PdfArray)annot.Get(PdfName.RECT);

                ILFAttachmentAnnotation attachment = null;
                byte[] attachmentData = null;
                LfAnnotationWrapper wrapper = null;

                // A text annotation is chosen by its keys. Without CA it becomes a sticky note.
                // With CA but no appearance stream it becomes a textbox. With both it becomes a
                // callout. Only the textbox and callout take their rectangle from Rect.
                if (subtype.Equals(PdfName.TEXT))
                {
                    if (annot.Get(PdfName.CA) == null)
                    {
                        ILFStickyNote sticky = (ILFStickyNote)
                            page.AddAnnotation(Annotation_Type.ANNOTATION_STICKY_NOTE);
                        wrapper = new LfAnnotationWrapper(sticky);
                    }
                    else if (annot.Get(PdfName.AP) == null)
                    {
                        ILFTextboxAnnotation textBox =
                            (ILFTextboxAnnotation) page.AddAnnotation(
                                Annotation_Type.ANNOTATION_TEXTBOX);

                        wrapper = new LfAnnotationWrapper(textBox);
                        imageCoords.TransformFromPdf(textBox.Rectangle, rect);
                    }
                    else
                    {
                        ILFCalloutAnnotation callout =
                            (ILFCalloutAnnotation) page.AddAnnotation(
                                Annotation_Type.ANNOTATION_CALLOUT);

                        wrapper = new LfAnnotationWrapper(callout);
                        imageCoords.TransformFromPdf(callout.Rectangle, rect);
                    }
                }
                else if (subtype.Equals(PdfName.FILEATTACHMENT))
                {
                    // The file name comes from the file specification's F entry, and the content
                    // comes from the embedded-file stream under EF/F. The bytes are held until the
                    // annotation is committed and are written afterwards.
                    PdfDictionary fileSpec = (PdfDictionary)
                        PdfReader.GetPdfObject(annot.Get(PdfName.FS));
                    string filename = fileSpec.Get(PdfName.F).ToString();
                    PdfDictionary ef = (PdfDictionary)
                        PdfReader.GetPdfObject(fileSpec.Get(PdfName.EF));
                    PRStream stream = (PRStream)PdfReader.GetPdfObject(ef.Get(PdfName.F));
                    attachmentData = PdfReader.GetStreamBytes(stream);

                    attachment = (ILFAttachmentAnnotation)page.AddAnnotation(
                        Annotation_Type.ANNOTATION_FILE_ATTACHMENT);

                    attachment.Filename = filename;
                    wrapper = new LfAnnotationWrapper(attachment);
                }
                else if (subtype.Equals(PdfName.STAMP))
                {
                    if (!debug)
                    {
                        PdfDictionary ap = (PdfDictionary)
                            PdfReader.GetPdfObject(annot.Get(PdfName.AP));
                        PRStream normal = (PRStream)
                            PdfReader.GetPdfObject(ap.Get(PdfName.N));
                        PdfDictionary resources = (PdfDictionary)
                            PdfReader.GetPdfObject(normal.Get(PdfName.RESOURCES));
                        PdfDictionary imageDict = (PdfDictionary)
                            PdfReader.GetPdfObject(resources.Get(PdfName.XOBJECT));
                        // The decoded content stream of the normal appearance, together with its
                        // XObject resources, lets ContentParser find the images the appearance
                        // draws.
                        byte[] contentBytes = PdfReader.GetStreamBytes(normal);

                        List<Bitmap> bitmaps =
                            ContentParser.ExtractBitmaps(imageDict, contentBytes);

                        // Any image count other than one, including zero, aborts the import of the
                        // whole page with an exception.
                        if (bitmaps.Count != 1)
                            throw new Exception("multiple images in the sticky note appearance dictionary");

                        ICollection colors = bitmaps[0].GetBitmapColors();
                        // A two-colour image becomes a stamp drawn in its non-white colour. For
                        // example, a black-and-white image gives a black stamp. Any other colour
                        // count keeps the full pixels as a bitmap annotation.
                        if (colors.Count == 2)
                        {
                            // Black is the fallback when none of the colours differs from white.
                            Color color = Color.BLACK;
                            foreach (Color c in colors)
                            {
                                if (!c.Equals(Color.WHITE))
                                {
                                    color = c;
                                    break;
                                }
                            }

                            ILFStampAnnotation stamp =
                                (ILFStampAnnotation)page.AddAnnotation(
                                Annotation_Type.ANNOTATION_STAMP);

                            wrapper = new LfAnnotationWrapper(stamp);
                            // The colour is stored as its packed ARGB value reinterpreted as
                            // unsigned.
                            stamp.Color = (uint)color.ToArgb();
                            byte[] pixelData = bitmaps[0].PixelData;
                            stamp.Data = pixelData;
                        }
                        else
                        {
                            ILFBitmapAnnotation bitmap = (ILFBitmapAnnotation)
                                page.AddAnnotation(Annotation_Type.ANNOTATION_BITMAP);
                            wrapper = new LfAnnotationWrapper(bitmap);

                            byte[] pixelData = bitmaps[0].PixelData;
                            bitmap.Bitmap = pixelData;
                        }
                    }
                }
                else if (subtype.Equals(PdfName.SQUARE) ||
                         subtype.Equals(PdfName.CIRCLE))
                {
                    // We can't process square/circle annotations that don't have a
                    // border. Instead of having to figure out the bounding rectangle, we
                    // store it as a "combinable" annotation, whose highlight is then
                    // extracted from the picture and combined with the annotation's
                    // actual rectangle.

                    if (annot.Get(PdfName.BORDER) == null)
                    {
                        // These annotations bypass the per-annotation steps below and are handled
                        // only in the highlight pass after the loop.
                        mpAnnotCollector.AddAnnotation(annot);
                        continue;
                    }

                    // Circles with a border also become rectangle annotations, sized from Rect.
                    ILFRectangleAnnotation square = (ILFRectangleAnnotation)
                        page.AddAnnotation(Annotation_Type.ANNOTATION_RECTANGLE);
                    wrapper = new LfAnnotationWrapper(square);
                    imageCoords.TransformFromPdf(square.Rectangle, rect);
                }
                else if (subtype.Equals(PdfName.LINE))
                {
                    ILFLineAnnotation line = (ILFLineAnnotation)page.AddAnnotation(
                        Annotation_Type.ANNOTATION_LINE);
                    wrapper = new LfAnnotationWrapper(line);

                    // The L array holds x1 y1 x2 y2, and each transform reads from the front of
                    // the array. Removing the first two numbers moves x2 y2 to the front. For
                    // example, [10 20 300 40] gives a start at (10,20), then leaves [300 40] for
                    // the end.
                    PdfArray points = (PdfArray)PdfReader.GetPdfObject(
                        annot.Get(PdfName.L));
                    imageCoords.TransformFromPdf(line.BeginPosition, points);
                    points.ArrayList.RemoveAt(0);
                    points.ArrayList.RemoveAt(0);
                    imageCoords.TransformFromPdf(line.EndPosition, points);
                }
                else if (subtype.Equals(PdfName.INK))
                {
                    ILFVectorAnnotation ink = (ILFVectorAnnotation)page.AddAnnotation(
                        Annotation_Type.ANNOTATION_PENCIL);
                    wrapper = new LfAnnotationWrapper(ink);

                    PdfArray inkList = (PdfArray)PdfReader.GetPdfObject(
                        annot.Get(PdfName.INKLIST));

                    // Each InkList entry is one stroke. A break is added before every stroke
                    // except the first, so separate strokes are not joined.
                    for (int i = 0; i < inkList.ArrayList.Count; i++)
                    {
                        if (i != 0)
                            ink.AddBreak();
                        
                        PdfArray points = (PdfArray)inkList.ArrayList[i];
                        // Points are consumed in pairs from the front until the stroke array is
                        // empty, which leaves the PDF's ink arrays emptied.
                        while (points.ArrayList.Count > 0)
                        {
                            ILFPoint pt = ink.AddPoint();
                            imageCoords.TransformFromPdf(pt, points);
                            points.ArrayList.RemoveAt(0);
                            points.ArrayList.RemoveAt(0);
                        }
                    }
                }
                else if (subtype.Equals(PdfName.STRIKEOUT))
                {
                    ILFLinkedAnnotation strikeout = (ILFLinkedAnnotation)page.AddAnnotation(
                        Annotation_Type.ANNOTATION_STRIKETHROUGH);
                    wrapper = new LfAnnotationWrapper(strikeout);

                    PdfArray quadPoints = (PdfArray)annot.Get(PdfName.QUADPOINTS);
                    // QuadPoints are converted into rectangles, and each rectangle becomes one
                    // linked rectangle of the strikeout.
                    Rectangle[] strikeoutRects = Annotations.FromQuadPoints(quadPoints);

                    foreach (Rectangle rect2 in strikeoutRects)
                    {
                        imageCoords.TransformFromPdf(strikeout.AddRectangle(),
                                                     new PdfRectangle(rect2));
                    }
                }
                else if (subtype.Equals(PdfName.UNDERLINE))
                {
                    ILFLinkedAnnotation underline = (ILFLinkedAnnotation)page.AddAnnotation(
                        Annotation_Type.ANNOTATION_UNDERLINE);
                    wrapper = new LfAnnotationWrapper(underline);

                    PdfArray quadPoints = (PdfArray)annot.Get(PdfName.QUADPOINTS);
                    // The same conversion as for strikeouts, with each rectangle added to the
                    // underline.
                    Rectangle[] underlineRects = Annotations.FromQuadPoints(quadPoints);

                    foreach (Rectangle rect2 in underlineRects)
                    {
                        imageCoords.TransformFromPdf(underline.AddRectangle(),
                                                     new PdfRectangle(rect2));
                    }
                }
                else
                {
                    // Any other subtype is skipped, and no repository annotation is created for
                    // it.
                    continue;
                }

                try
                {
                    // The anchor position comes from the first two numbers of Rect, mapped into
                    // image coordinates.
                    imageCoords.TransformFromPdf(wrapper.Position,
                                                 ((PdfNumber)rect.ArrayList[0]).FloatValue,
                                                 ((PdfNumber)rect.ArrayList[1]).FloatValue);
                }
                catch (Exception) // sometimes the position for linked annotations is not set
                {
                }

                // Properties are copied after the type-specific geometry has been set. page.Update
                // commits each annotation before the next one is read.
                LfAnnotationPropertyMap propertyMap =
                    new LfAnnotationPropertyMap(annot, wrapper);
                propertyMap.PdfToLf(imageCoords);
                page.Update();

                // The attachment content is written only after page.Update, so the stream belongs
                // to a committed annotation. It is opened with the exact byte count.
                if (attachment != null)
                {
                    ILFWriteStream stream = (ILFWriteStream) attachment.WriteStream;
                    try
                    {
                        stream.Open(attachmentData.Length);
                        stream.Write(attachmentData);
                    }
                    finally
                    {
                        // Closing in finally releases the stream even when Open or Write throws.
                        stream.Close();
                    }
                }
            }

            // Each group returned by Combine becomes one highlight annotation. The group's key is
            // not used here, and empty groups produce nothing.
            foreach(KeyValuePair<int, List<PdfDictionary>> kv in
                mpAnnotCollector.Combine())
            {
                List<PdfDictionary> annots = kv.Value;
                if (annots.Count == 0)
                    continue;

                ILFLinkedAnnotation highlight = (ILFLinkedAnnotation) page.AddAnnotation(
                    Annotation_Type.ANNOTATION_HIGHLIGHT);

                // Colour and other shared properties are taken from the group's first annotation
                // only.
                new LfAnnotationPropertyMap(annots[0],
                    new LfAnnotationWrapper(highlight)).PdfToLf(imageCoords);

                // Every annotation in the group adds its own Rect as one more rectangle on the
                // same highlight.
                foreach(PdfDictionary annot in annots)
                {
                    imageCoords.TransformFromPdf(highlight.AddRectangle(),
                        (PdfArray)annot.Get(PdfName.RECT));
                }
            }
            // A second commit is needed because the highlights are created after the last
            // per-annotation update.
            page.Update();
        }

        private static uint GetColor(PdfDictionary annot)
        {
            PdfArray rgb = (PdfArray) PdfReader.GetPdfObject(annot.Get(PdfName.C));
            if (rgb == null)
                rgb = (PdfArray)PdfReader.GetPdfObject(annot.Get(new PdfName("IC")));
            
            int color = 0;
            if (rgb != null)
            {
                for (int i = 0; i < Math.Min(rgb.ArrayList.Count, 4); i++)
                {
                    PdfNumber num = (PdfNumber) rgb.ArrayList[i];
                    color |= ((int)(num.FloatValue * 0xff)) << (i * 8);
                }
            }
            return (uint)color;
        }
    }
}
