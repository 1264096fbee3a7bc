/*
 * Recreates the annotations of one PDF page as annotations on an LF page. Each annotation
 * dictionary is resolved and dispatched on its Subtype to build the matching LF annotation, whose
 * geometry is converted by one LfCoordinates built from the page image without rotation. Text
 * annotations become sticky notes, textboxes or callouts depending on whether CA and AP are
 * present. Square or Circle annotations without a Border are not created straight away: they are
 * gathered by a MultipartAnnotationCollector and, after the loop, each combined group becomes one
 * highlight with a rectangle for every piece. After an annotation is built, its position, mapped
 * properties and page update follow, and attachment bytes are written last.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using iTextSharp.text.pdf;
using iTextSharp.text;
using PdfExporter92.Util;

using LFSO92Lib;

namespace PdfExporter92.Importing
{
    class AnnotationReader
    {
        private static bool debug = true;

        public void AddAnnotationsToPage(IList<PdfObject> pageAnnotations, ILFPage page, PdfDictionary pageDict, iTextSharp.text.Image pageImage)
        {
            MultipartAnnotationCollector collector = new MultipartAnnotationCollector();
            // A single converter serves every annotation on this page, including the highlights
            // built after the loop.
            LfCoordinates lfCoordinates = new LfCoordinates(pageImage, LFSO92Lib.Rotation_Amount.Rot_0, -1, -1);

            foreach (PdfObject dictObject in pageAnnotations)
            {
                // GetPdfObject resolves indirect references, so entries stored as references also
                // become dictionaries here.
                PdfDictionary annotDict = (PdfDictionary)PdfReader.GetPdfObject(dictObject);
                PdfObject subtype = annotDict.Get(PdfName.Subtype);
                PdfArray rect = (PdfArray)annotDict.Get(PdfName.Rect);
                
                ILFAttachmentAnnotation attach = null;
                byte[] attachData = null;

                LfAnnotationWrapper wrapper = null;

                if (subtype.Equals(PdfName.Text))
                {
                    // Note: CA = (custom annot?) was the best thing we could come up with
                    //       to distinguish different types of text annotations
                                    
                    if (annotDict.Get(PdfName.CA) == null)
                    {
                        // A sticky note gets no rectangle from Rect; only its position is set
                        // after the branch.
                        ILFStickyNote note = (ILFStickyNote)page.AddAnnotation(Annotation_Type.ANNOTATION_TYPE_STICKY_NOTE);
                        wrapper = new LfAnnotationWrapper(note);
                    }
                    else if (annotDict.Get(PdfName.Ap) == null)
                    {
                        ILFTextboxAnnotation lfA = (ILFTextboxAnnotation)page.AddAnnotation(Annotation_Type.ANNOTATION_TYPE_TEXTBOX);
                        wrapper = new LfAnnotationWrapper(lfA);
                        lfCoordinates.TransformFromPdf(lfA.Rectangle, rect);
                    }
                    else
                    {
                        ILFCalloutAnnotation lfA = (ILFCalloutAnnotation)page.AddAnnotation(Annotation_Type.ANNOTATION_TYPE_CALLOUT);
                        wrapper = new LfAnnotationWrapper(lfA);
                        lfCoordinates.TransformFromPdf(lfA.Rectangle, rect);
                    }
                }
                else if (subtype.Equals(PdfName.Fileattachment))
                {
                    // Follows the chain from the FS file specification to its EF embedded-files
                    // dictionary and then to the F stream; the bytes are kept in attachData until
                    // the annotation has been saved.
                    PdfDictionary fs = (PdfDictionary) PdfReader.GetPdfObject(annotDict.Get(PdfName.Fs));
                    String fileName = fs.Get(PdfName.F).ToString();
                    PdfDictionary ef = (PdfDictionary)PdfReader.GetPdfObject(fs.Get(PdfName.EF));
                    PrStream f = (PrStream)PdfReader.GetPdfObject(ef.Get(PdfName.F));

                    attachData = PdfReader.GetStreamBytes(f);

                    attach = (ILFAttachmentAnnotation)page.AddAnnotation(Annotation_Type.ANNOTATION_TYPE_ATTACHMENT);
                    attach.Filename = fileName;
                    wrapper = new LfAnnotationWrapper(attach);
                }
                else if (subtype.Equals(PdfName.Stamp))
                {
                    // The appearance-stream handling runs only when debug is false.
                    if (!debug)
                    {
                        PdfDictionary ap = (PdfDictionary)PdfReader.GetPdfObject(annotDict.Get(PdfName.Ap));
                        PrStream n = (PrStream)PdfReader.GetPdfObject(ap.Get(PdfName.N));
                        PdfDictionary resDict = (PdfDictionary)PdfReader.GetPdfObject(((PdfDictionary) n).Get(PdfName.Resources));
                        PdfDictionary xobjectDict = (PdfDictionary)PdfReader.GetPdfObject(resDict.Get(PdfName.Xobject));
                        byte[] streamBytes = PdfReader.GetStreamBytes(n);

                        List<Bitmap> bitmaps = ContentParser.ExtractBitmaps(xobjectDict, streamBytes);

                        // Exactly one image is required in the appearance stream; any other count
                        // throws and ends the whole page import.
                        if (bitmaps.Count != 1)
                        {
                            throw new Exception("multiple images in the sticky note appearance dictionary");
                        }

                        ICollection colors = bitmaps[0].GetBitmapColors();

                        // A two-colour image becomes a stamp tinted with its foreground colour;
                        // any other colour count keeps the raw pixels as a bitmap annotation.
                        if (colors.Count == 2)
                        {
                            // find non-white color, and assume that is the color
                            // of the shaded pixels in the bitmap
                            iTextSharp.text.BaseColor foreground = iTextSharp.text.BaseColor.Black;
                            // Takes the first non-white colour in enumeration order; if every
                            // colour is white, the foreground stays black.
                            foreach (iTextSharp.text.BaseColor color in colors)
                            {
                                if (!color.Equals(iTextSharp.text.BaseColor.White))
                                {
                                    foreground = color;
                                    break;
                                }
                            }

                            ILFStampAnnotation lfA = (ILFStampAnnotation)page.AddAnnotation(Annotation_Type.ANNOTATION_TYPE_STAMP);
                            wrapper = new LfAnnotationWrapper(lfA);
                            lfA.Color = (uint)foreground.ToArgb();

                            // with @show_data, the image data from ILFStampAnnotation.data is colored with ILFStampAnnotation.color,
                            // which is why we need to extract the color from the stream
                            byte[] data = bitmaps[0].PixelData;
                            lfA.Data = data;
                        }
                        else
                        {
                            ILFBitmapAnnotation lfA = (ILFBitmapAnnotation)page.AddAnnotation(Annotation_Type.ANNOTATION_TYPE_BITMAP);
                            wrapper = new LfAnnotationWrapper(lfA);
                            byte[] data = bitmaps[0].PixelData;
                            lfA.Bitmap = data;
                        }                     
                    }
                }
                else if(subtype.Equals(PdfName.Square) || subtype.Equals(PdfName.Circle))
                {
                    // A borderless piece skips the position, property and update steps through
                    // continue, and is only turned into a highlight after the loop.
                    if (annotDict.Get(PdfName.Border) == null)
                    {
                        collector.AddAnnotation(annotDict);
                        continue;
                    }

                    ILFRectangleAnnotation lfA = (ILFRectangleAnnotation)page.AddAnnotation(Annotation_Type.ANNOTATION_TYPE_RECTANGLE);
                    wrapper = new LfAnnotationWrapper(lfA);

                    lfCoordinates.TransformFromPdf(lfA.Rectangle, rect);
                }
                else if (subtype.Equals(PdfName.Line))
                {
                    ILFLineAnnotation lfA = (ILFLineAnnotation)page.AddAnnotation(Annotation_Type.ANNOTATION_TYPE_LINE);
                    wrapper = new LfAnnotationWrapper(lfA);

                    // L holds x1 y1 x2 y2; the two removals shift x2 and y2 to the front, so the
                    // second transform reads the end point. For L = [10 20 30 40] the begin
                    // position comes from 10,20 and the end position from 30,40. The PDF array is
                    // changed in place.
                    PdfArray lineData = (PdfArray)PdfReader.GetPdfObject(annotDict.Get(PdfName.L));

                    lfCoordinates.TransformFromPdf(lfA.BeginPosition, lineData);

                    lineData.ArrayList.RemoveAt(0);
                    lineData.ArrayList.RemoveAt(0);

                    lfCoordinates.TransformFromPdf(lfA.EndPosition, lineData);
                }
                else if (subtype.Equals(PdfName.Ink))
                {
                    ILFVectorAnnotation lfA = (ILFVectorAnnotation)page.AddAnnotation(Annotation_Type.ANNOTATION_TYPE_INK);                    
                    wrapper = new LfAnnotationWrapper(lfA);

                    // InkList is an array of paths, each a flat list of x y numbers; a break
                    // separates consecutive paths, and every pair is consumed and removed. For [[0
                    // 0 5 5] [9 9]] the points are (0,0), (5,5), a break, then (9,9).
                    PdfArray points = (PdfArray)PdfReader.GetPdfObject(annotDict.Get(PdfName.Inklist));

                    for (int i = 0; i < points.ArrayList.Count; i++)
                    {
                        if (i != 0)
                        {
                            lfA.AddBreak();
                        }

                        PdfArray array = (PdfArray)points.ArrayList[i];

                        while (array.ArrayList.Count > 0)
                        {
                            ILFPoint point = lfA.AddPoint();
                            lfCoordinates.TransformFromPdf(point, array);
                            array.ArrayList.RemoveAt(0);
                            array.ArrayList.RemoveAt(0);
                        }
                    }
                }
                else if(subtype.Equals(PdfName.Strikeout))
                {
                    // iText doesn't give us the box coordinates like LF so we have to transform these into a set of
                    // rectangles

                    ILFLinkedAnnotation strikeout = (ILFLinkedAnnotation)page.AddAnnotation(Annotation_Type.ANNOTATION_TYPE_STRIKEOUT);
                    wrapper = new LfAnnotationWrapper(strikeout);

                    // FromQuadPoints turns the QuadPoints array into rectangles, and each one
                    // becomes its own rectangle on the linked annotation.
                    foreach (iTextSharp.text.Rectangle rectangle in Annotations.FromQuadPoints((PdfArray)annotDict.Get(PdfName.Quadpoints)))
                    {
                        lfCoordinates.TransformFromPdf(strikeout.AddRectangle(), new PdfRectangle(rectangle));
                    }
                }
                else if (subtype.Equals(PdfName.Underline))
                {
                    // iText doesn't give us the box coordinates like LF so we have to transform these into a set of
                    // rectangles

                    ILFLinkedAnnotation underline = (ILFLinkedAnnotation)page.AddAnnotation(Annotation_Type.ANNOTATION_TYPE_UNDERLINE);
                    wrapper = new LfAnnotationWrapper(underline);

                    foreach (iTextSharp.text.Rectangle rectangle in Annotations.FromQuadPoints((PdfArray)annotDict.Get(PdfName.Quadpoints)))
                    {
                        lfCoordinates.TransformFromPdf(underline.AddRectangle(), new PdfRectangle(rectangle));
                    }
                }
                else
                {
                    continue; // subtype not handled
                }

                try
                {
                    // Position comes from the first two Rect numbers. A failure here is swallowed,
                    // so the annotation is kept with whatever position it already had.
                    lfCoordinates.TransformFromPdf(wrapper.Position, ((PdfNumber)rect.ArrayList[0]).FloatValue, ((PdfNumber)rect.ArrayList[1]).FloatValue);
                }
                catch (Exception)
                {
                }
                   
                // Copies the remaining dictionary properties onto the LF annotation, converting
                // any geometry with the same coordinates.
                new LfAnnotationPropertyMap(annotDict, wrapper).PdfToLf(lfCoordinates);

                // Saves the new annotation before an attachment's stream is opened below.
                page.Update();

                if (attach != null)
                {
                    ILFWriteStream stream = (ILFWriteStream)attach.WriteStream;

                    try
                    {
                        // The stream is opened with the exact byte count and is closed in finally,
                        // even when Write throws.
                        stream.Open(attachData.Length);
                        stream.Write(attachData);
                    }
                    finally
                    {
                        stream.Close();
                    }
                }
            }

            // Each group of collected pieces, keyed by an int, becomes one highlight annotation.
            Dictionary<int, List<PdfDictionary>> combinedAnnots = collector.Combine();

            foreach (KeyValuePair<int, List<PdfDictionary>> kvp in combinedAnnots)
            {
                List<PdfDictionary> list = kvp.Value;

                // this will *probably* be greater then zero always
                if (list.Count > 0)
                {
                    ILFLinkedAnnotation rectangle = (ILFLinkedAnnotation)page.AddAnnotation(Annotation_Type.ANNOTATION_TYPE_HIGHLIGHT);

                    // Colour and other properties come from the first piece only, and every piece
                    // then adds its own Rect as a rectangle.
                    new LfAnnotationPropertyMap(list[0], new LfAnnotationWrapper(rectangle)).PdfToLf(lfCoordinates);

                    foreach (PdfDictionary dict in list)
                    {
                        lfCoordinates.TransformFromPdf(rectangle.AddRectangle(), (PdfArray)dict.Get(PdfName.Rect));
                    }

                }
            }

            // Saves the highlights added after the loop, which the per-annotation updates never
            // covered.
            page.Update();
        }

        /// <summary>
        /// Reads C, or IC when C is absent, and packs up to four components, each scaled from 0..1
        /// to 0..255 and truncated, with component 0 in the lowest byte. For C = [1 0.5 0] the
        /// result is 0xFF | (127 &lt;&lt; 8) = 0x7FFF. If neither entry exists, the result is 0.
        /// </summary>
        private static uint GetColor(PdfDictionary annot)
        {
            PdfArray colorData = (PdfArray) PdfReader.GetPdfObject(annot.Get(PdfName.C));
            if (colorData == null)
            {
                colorData = (PdfArray) PdfReader.GetPdfObject(annot.Get(new PdfName("IC")));
            }

            int color = 0;

            if (colorData != null)
            {
                for (int i = 0; i < Math.Min(colorData.ArrayList.Count, 4); i++)
                {
                    PdfNumber valNumber = (PdfNumber)colorData.ArrayList[i];
                    color |= ((int)(valNumber.FloatValue * 255)) << (8 * i);
                }
            }

            return (uint)color;
        }

    }
}
