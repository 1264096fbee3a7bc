/*
 * Converts the annotations of one ILFPage into PDF annotations on an iTextSharp PdfWriter, and
 * also holds helpers that paint lines, line endings and images straight into a PdfContentByte.
 * WriteAnnotations gathers the distinct z-orders on the page and calls one Write method per
 * annotation type for each z-order, in ascending order. Each Write method re-enumerates its type
 * through GetAnnotations, keeps only items at that z-order, maps source coordinates with
 * LfCoordinates, builds a PdfAnnotation, copies properties with LfAnnotationPropertyMap and adds
 * the result to the writer. The PDFAConformance flag is read on every pass: it forces opacity to
 * 1, skips sticky notes and attachments, splits vectors into line annotations and turns image
 * highlights into text highlights. A checksum callback registered with SetChecksumMismatchDelegate
 * before writing is consulted while attachments are read.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing;
using LFSO92Lib;
using PdfExporter92.Util;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Rectangle = iTextSharp.text.Rectangle;
using Image = iTextSharp.text.Image;


namespace PdfExporter92
{
	/// <summary>
	/// Takes a page w/ annotations and writes them to a PDF writer
	/// </summary>
	internal class Annotations
	{
		/// <summary>
		/// Highlight opacity as a percentage; GetOpacity turns 50 into 0.5 outside PDF/A and into
		/// 1.0 under PDF/A.
		/// </summary>
		private const float HIGHLIGHT_OPACITY = 50F;

		/// <summary>
		/// Page the annotations are read from; GetAnnotations queries it by type with 1-based
		/// indexes.
		/// </summary>
		private ILFPage m_page;
		/// <summary>
		/// Destination for every PdfAnnotation built here, and the writer whose DirectContent
		/// creates the stamp and bitmap appearances.
		/// </summary>
		private PdfWriter writer;

		/// <summary>
		/// Optional callback invoked when an attachment's checksum values disagree; while it is
		/// null, mismatches go unreported and the attachment is still written.
		/// </summary>
		private ChecksumMismatchDelegate checksumCallbackDelegate;
		/// <summary>
		/// Opaque context handed back unchanged as the first argument of the checksum callback.
		/// </summary>
		private IntPtr checksumCallbackContext;

		/// <summary>
		/// Initializes the automatic varaibles
		/// </summary>
		/// <param name="page">ILFPage</param>
		public Annotations(ILFPage page, PdfWriter pdfWriter)
		{
			// Only stores the page and writer; Options and PDFAConformance keep their defaults
			// until set, and both are read when writing.
			m_page = page ;
			writer = pdfWriter ;
		}
		/// <summary>
		/// WriteAnnotations produces output only while this equals default(AnnotationOptions); any
		/// other value makes it return without writing anything.
		/// </summary>
		public AnnotationOptions Options {
			get ;
			set ;
		}
        /// <summary>
        /// When true, opacities become 1.0, sticky notes and attachments are skipped, vectors are
        /// split into line annotations, highlights and redactions use text-highlight markup, and
        /// callouts and textboxes get a default appearance and contents string.
        /// </summary>
        public bool PDFAConformance
        {
            get ;
            set ;
        }

        /// <summary>
        /// Draws the end of a line
        /// </summary>
        /// <param name="cb"></param>
        /// <param name="style"></param>
        /// <param name="from"></param>
        /// <param name="end"></param>
        static private void DrawEnd(PdfContentByte cb, Line_Ending style, float thickness, Point from, Point end)
        {
            // No ending requested, so nothing is drawn and the line keeps its plain end.
            if (style == Line_Ending.LFSO_LEND_NONE)
            {
                return;
            }

            // The cap scales with the pen: each ending is built from a vector whose length is five
            // times the line thickness.
            float perpLen = (thickness * 5);
            float vx = end.X - from.X;
            float vy = end.Y - from.Y;
            float len = (float)Math.Sqrt(vx * vx + vy * vy);
            // (pw, ph) is the unit direction from 'from' to 'end' scaled to perpLen. Example:
            // thickness 2, from (0,0), end (30,40) gives len 50, perpLen 10, pw 6, ph 8; the cases
            // below are traced with these numbers.
            float pw = ( perpLen * vx ) / len;
            float ph = ( perpLen * vy ) / len;

            PointF[] points = null;

            switch (style)
            {
                case Line_Ending.LFSO_LEND_DIAMOND:
                    {
                        // Diamond running from end out to end + 2·(pw, ph), with its side corners
                        // offset across the line. With the example numbers its corners are
                        // (44,42), (30,40), (28,54) and (42,56).
                        points = new PointF[]{
							new PointF( end.X + pw + ph,   end.Y + (ph - pw)           ),
							new PointF( end.X,		         end.Y ),
							new PointF( end.X + (pw - ph), end.Y + pw + ph ),
							new PointF( end.X + 2*pw,      end.Y + 2*ph ) };

                        cb.FillStroke();
                        DrawAndFillPolygon(cb, points);
                        break;
                    }

                case Line_Ending.LFSO_LEND_SQUARE:
                    {
                        // Square of side 2·perpLen: two corners sit at end shifted by ±(ph, −pw),
                        // and the other two are moved a further 2·(pw, ph) along the line. With
                        // the example numbers: (38,34), (22,46), (34,62), (50,50).
                        points = new PointF[]{
							new PointF( end.X + ph, end.Y - pw ),
							new PointF( end.X - ph, end.Y + pw ),
							new PointF( end.X-ph+2*pw, end.Y+pw+2*ph  ),
							new PointF( end.X+ph+2*pw, end.Y-pw+2*ph  ) };

                        DrawAndFillPolygon(cb, points);
                        break;
                    }

                case Line_Ending.LFSO_LEND_ROUND:
                    {
                        float r = ((float)Math.Sqrt(pw * pw + ph * ph));

                        // The circle is centred on end with radius perpLen; Ellipse takes the two
                        // corners of its bounding box, so with the example it spans (20,30) to
                        // (40,50).
                        float left = end.X - (perpLen);
                        float top = end.Y - (perpLen);
                        float right = end.X + (perpLen);
                        float bottom = end.Y + (perpLen);

                        cb.Ellipse((float)left, (float)top, (float)right, (float)bottom);

                        cb.FillStroke();
                        cb.Stroke();
                        break;
                    }

                case Line_Ending.LFSO_LEND_CLOSED_ARROW:
                    {
                        // 1.732 is about √3. The int casts truncate each offset to whole units
                        // before it is added to end. Example: e1 = (30 + (int)−2.392, 40 −
                        // (int)19.856) = (28,21) and e2 = (30 − (int)18.392, 40 − (int)7.856) =
                        // (12,33), so the filled triangle has its tip at end and its base toward
                        // 'from'.
                        float aWidth = 1.732F;

                        float e1x = end.X + (int)(ph - pw * aWidth);
                        float e1y = end.Y - (int)(ph * aWidth + pw);

                        float e2x = end.X - (int)(pw * aWidth + ph);
                        float e2y = end.Y - (int)(ph * aWidth - pw);


                        points = new PointF[]{
							new PointF(e1x, e1y ),
							new PointF(e2x, e2y ),
							new PointF(end.X, end.Y)};

                        DrawAndFillPolygon(cb, points);

                        break;
                    }
                case Line_Ending.LFSO_LEND_REVERSED_CLOSED_ARROW:
                    {
                        // Same construction mirrored past end: with the example numbers e1 =
                        // (48,47) and e2 = (32,59), so the triangle's tip touches end and its base
                        // lies beyond it, away from 'from'.
                        float aWidth = (float)1.732;


                        float e1x = end.X + (int)(ph + pw * aWidth);
                        float e1y = end.Y + (int)(ph * aWidth - pw);


                        float e2x = end.X + (int)(pw * aWidth - ph);
                        float e2y = end.Y + (int)(ph * aWidth + pw);

                        points = new PointF[]{
							new PointF(e1x, e1y ),
							new PointF(e2x, e2y ),
							new PointF(end.X, end.Y) };

                        DrawAndFillPolygon(cb, points);
                        break;
                    }
                case Line_Ending.LFSO_LEND_BUTT:
                    {
                        // A single stroke through end, 2·perpLen long: with the example numbers it
                        // runs from (36,32) to (24,48).
                        DrawLine(cb,
                            new PointF(end.X + pw, end.Y - ph),
                            new PointF(end.X - pw, end.Y + ph));

                        break;
                    }
                case Line_Ending.LFSO_LEND_REVERSED_CIRCLE:
                    {
                        // Uses the same two back points as the reversed closed arrow, (48,47) and
                        // (32,59) in the example, but strokes each one to end as an open line with
                        // no fill.
                        float aWidth = 1.732F;


                        float e1x = end.X + (int)(ph + pw * aWidth);
                        float e1y = end.Y + (int)(ph * aWidth - pw);

                        float e2x = end.X + (int)(pw * aWidth - ph);
                        float e2y = end.Y + (int)(ph * aWidth + pw);

                        DrawLine(cb,
                            new PointF(e1x, e1y),
                            new PointF(end.X, end.Y));
                        DrawLine(cb,
                            new PointF(e2x, e2y),
                            new PointF(end.X, end.Y));


                        break;
                    }
                case Line_Ending.LFSO_LEND_SLASH:
                    {
                        // 0.866 and 0.5 are the cosine and sine of 30 degrees. The stroke runs
                        // from e1 to its mirror image through end, so end is its midpoint: with
                        // the example numbers it runs from (39,39) to (21,41).
                        float e1x = end.X + (int)(ph * 0.866F + pw * 0.5F);
                        float e1y = end.Y + (int)(ph * 0.5F - pw * 0.866F);


                        DrawLine(cb,
                            new PointF(e1x, e1y),
                            new PointF(2 * end.X - e1x, 2 * end.Y - e1y));
                        break;
                    }
                case Line_Ending.LFSO_LEND_OPEN_ARROW:
                    {
                        // Same back points as the closed arrow, (28,21) and (12,33) in the
                        // example, drawn as two unfilled strokes that meet at end.
                        float aWidth = 1.732F;

                        float e1x = end.X + (int)(ph - pw * aWidth);
                        float e1y = end.Y - (int)(ph * aWidth + pw);

                        float e2x = end.X - (int)(pw * aWidth + ph);
                        float e2y = end.Y - (int)(ph * aWidth - pw);

                        DrawLine(cb,
                            new PointF(e1x, e1y),
                            new PointF(end.X, end.Y));
                        DrawLine(cb,
                            new PointF(e2x, e2y),
                            new PointF(end.X, end.Y));
                        break;
                    }
                // Any other ending value draws nothing.
                default:
                    {
                        break;
                    }
            }
        }
		/// <summary>
		/// Strokes immediately, so each segment is its own path and is never filled; it uses
		/// whatever stroke colour and width are current on cb.
		/// </summary>
		static private void DrawLine(PdfContentByte cb, PointF start, PointF end)
		{
			cb.MoveTo(start.X, start.Y);
			cb.LineTo(end.X, end.Y);
			cb.Stroke();
		}

        /// <summary>
        /// Draws and fills a closed polygon
        /// </summary>
        /// <param name="cb"></param>
        /// <param name="points"></param>
        static private void DrawAndFillPolygon(PdfContentByte cb, PointF[] points)
        {
            // Null or empty input draws nothing.
            if (points == null || points.Length == 0)
            {
                return;
            }

            cb.MoveTo(points[0].X, points[0].Y);
            for (int i = 1; i < points.Length; ++i)
            {
                cb.LineTo(points[i].X, points[i].Y);
            }

            // Returns to the first point so the outline closes before FillStroke paints it with
            // the current fill colour and strokes its border.
            cb.LineTo(points[0].X, points[0].Y);
            cb.FillStroke();
            cb.Stroke();
        }

        /// <summary>
        /// Sets up the pens and brushes associated w/ the annotation and returns
        /// a map of the annotation to PDF style annotations.
        /// </summary>
        /// <param name="annot">Annotation</param>
        /// <param name="cb">PdfContentByte</param>
        /// <returns>LfAnnotationPdfImageMap</returns>
        private LfAnnotationPdfImageMap SetPenProperites(object annot, PdfContentByte cb)
        {
            // The map is built from the source annotation and supplies thickness, colours and
            // opacity; it is also returned so callers can read the thickness used to size line
            // endings.
            LfAnnotationPdfImageMap map = new LfAnnotationPdfImageMap(annot);
            map.PDFAConformance = PDFAConformance;

            PdfGState gState = new PdfGState();
            gState.AlphaIsShape = true;
            // Fill opacity goes through GetOpacity (a percentage turned into 0..1, or 1.0 under
            // PDF/A). The state is set on cb before anything is drawn, so the paths drawn
            // afterwards pick it up.
            gState.FillOpacity = GetOpacity(map.Opacity, PDFAConformance);
            gState.StrokeOpacity = map.Opacity;
            cb.SetGState(gState);

            cb.SetLineWidth(map.Thickness);
            cb.SetColorFill(map.FillColor);

            // Line cap style 1 is the PDF round cap.
            cb.SetLineCap(1);

            cb.SetColorStroke(map.LineColor);
            return map;
        }

        /// <summary>
        /// Stores the callback and its context for WriteAttachmentAnnotations; call it before
        /// WriteAnnotations, because attachments are read during that pass.
        /// </summary>
        public void SetChecksumMismatchDelegate(ChecksumMismatchDelegate checksumCallbackDelegate, IntPtr pContext)
        {
            this.checksumCallbackDelegate = checksumCallbackDelegate;
            this.checksumCallbackContext = pContext;
        }

		/// <summary>
		/// Iterates through all types of annotations contained on the page
		/// and calls the respective Write<AnnotType>Annotations() function
		/// </summary>
		/// <param name="coords"></param>
		/// <param name="imgrotation"></param>
		public void WriteAnnotations(LfCoordinates coords, Rotation_Amount imgrotation)
		{
            // Only the default options value leads to output; with any other value this method
            // writes nothing.
            if (Options == default(AnnotationOptions))
            {
                // A SortedDictionary keyed by z-order removes duplicates and yields its keys in
                // ascending order, so every annotation of a lower z-order is added to the writer
                // before any of a higher one. Example: z-orders 3, 1, 3, 2 give passes 1, 2, 3.
                SortedDictionary<int, int> zorders = new SortedDictionary<int, int>();

                // Catalogue all the items contained on this page in zorder
                foreach (ILFAnnotation annot in GetAnnotations(Annotation_Type.ANNOTATION_TYPE_ALL))
                {
                    if (!zorders.ContainsKey(annot.ZOrder))
                        zorders.Add(annot.ZOrder, annot.ZOrder);
                }


                foreach (int zorder in zorders.Keys)
                {
                    // Within one z-order the types are written in this fixed order. Every call
                    // re-enumerates its whole annotation type and skips other z-orders, so the
                    // work grows with the number of z-orders times the number of annotations.
                    WriteStickyNotes(coords, writer, zorder);
                    WriteImageHighlights(coords, writer, zorder);
                    WriteImageStrikeouts(coords, writer, zorder);
                    WriteImageUnderlines(coords, writer, zorder);
                    WriteStamps(coords, imgrotation, writer, zorder);
                    WriteBitmaps(coords, imgrotation, writer, zorder);
                    WriteVectorAnnotations(coords, writer, zorder);
                    WriteAttachmentAnnotations(coords, writer, zorder);
                    WriteLineAnnotations(coords, writer, zorder);
                    WriteRectangleAnnotations(coords, writer, zorder);

                    WriteCalloutAnnotations(coords, writer, zorder);
                    WriteTextboxAnnotations(coords, writer, zorder);
                }
            }
		}

        /// <summary>
        /// Draws textbox annotations
        /// </summary>
        /// <param name="coords"></param>
        /// <param name="cb"></param>
		private void DrawTextboxAnnotations(LfCoordinates coords, PdfContentByte cb)
		{
			foreach (ILFTextboxAnnotation annot in GetAnnotations(Annotation_Type.ANNOTATION_TYPE_TEXTBOX))
            {
                // not supported by iTextSharp
			}
		}

        /// <summary>
        /// Draws callout annotations
        /// </summary>
        /// <param name="coords"></param>
        /// <param name="cb"></param>
		private void DrawCalloutAnnotations(LfCoordinates coords, PdfContentByte cb)
		{
			foreach (ILFTextboxAnnotation annot in GetAnnotations(Annotation_Type.ANNOTATION_TYPE_TEXTBOX))
            {
                // not supported by iTextSharp
			}
		}

        /// <summary>
        /// Draws the rectangle annotations
        /// </summary>
        /// <param name="coords"></param>
        /// <param name="cb"></param>
		private void DrawRectangleAnnotations(LfCoordinates coords, PdfContentByte cb)
		{
            foreach (ILFRectangleAnnotation annot in GetAnnotations(Annotation_Type.ANNOTATION_TYPE_RECTANGLE))
            {
				coords.TransformToPdf(annot.Rectangle);
				SetPenProperites(annot, cb);
				switch (annot.BoxStyle)
				{
					default:
						break;
				}
            }
		}
        /// <summary>
        /// Draws open and closed lines in their servile manner
        /// </summary>
        /// <param name="coords"></param>
        /// <param name="cb"></param>
        private void DrawLineAnnotations(LfCoordinates coords, PdfContentByte cb)
        {
            foreach (ILFLineAnnotation annot in GetAnnotations(Annotation_Type.ANNOTATION_TYPE_LINE))
            {
                // Both endpoints are mapped into PDF space before drawing, so the caps line up
                // with the stroked segment.
                Point from = coords.TransformToPdf(annot.BeginPosition);
                Point end = coords.TransformToPdf(annot.EndPosition);
                // Sets colours, width and opacity on cb before the line and caps are drawn, and
                // supplies the thickness that sizes the caps.
                LfAnnotationPdfImageMap map = SetPenProperites(annot, cb);

                PointF begin = new PointF((float)from.X, (float)from.Y);
                PointF finish = new PointF((float)end.X, (float)end.Y);

				DrawLine(cb, begin, finish) ;
				float thick = map.Thickness;

				// DrawEnd builds the cap at its last Point argument, oriented by the direction
				// from its first; swapping them here puts the begin cap at the begin point,
				// oriented from the far end toward it.
				DrawEnd(cb, annot.BeginStyle, thick, end, from);
				DrawEnd(cb, annot.EndStyle, thick, from, end);
            }
           
        }

        /// <summary>
        /// Draws arrows and polygons
        /// </summary>
        /// <param name="coords"></param>
        /// <param name="cb"></param>
        private void DrawVectorAnnotations(LfCoordinates coords, PdfContentByte cb)
        {
			foreach (ILFTextboxAnnotation annot in GetAnnotations(Annotation_Type.ANNOTATION_TYPE_TEXTBOX))
            {
                // not supported by iTextSharp
            }
        }

        /// <summary>
        /// Draws the bitmap annotations
        /// </summary>
        /// <param name="coords"></param>
        /// <param name="cb"></param>
		private void DrawBitmaps(LfCoordinates coords, PdfContentByte cb)
		{
            foreach (ILFBitmapAnnotation annot in GetAnnotations(
                Annotation_Type.ANNOTATION_TYPE_BITMAP))
            {
                // An ArgumentException while building one image skips that bitmap only; the loop
                // goes on with the next.
                try
                {
			        iTextSharp.text.Image img = MakeImage(annot, coords, annot.Rotation, PDFAConformance);
			        cb.AddImage(img);
                }
                catch (ArgumentException) { /*** eat bitmaps that won't load ***/ }
			}
        }


        /// <summary>
        /// Draws the vector stamps
        /// </summary>
        /// <param name="coords"></param>
        /// <param name="cb"></param>
		private void DrawStamps(LfCoordinates coords, PdfContentByte cb)
		{
            foreach (ILFStampAnnotation annot in GetAnnotations(
                Annotation_Type.ANNOTATION_TYPE_STAMP))
            {
                try
                {
                    iTextSharp.text.Image img = MakeImage(annot, coords, annot.Rotation, PDFAConformance);

                    iTextSharp.text.Rectangle rotPdfrect = coords.TransformToPdf(annot.Rectangle);

                    // The matrix (width, 0, 0, height, left, bottom) scales the image's unit
                    // square to the stamp's PDF rectangle and places its lower-left corner there.
                    cb.AddImage(img, rotPdfrect.Width, 0, 0, rotPdfrect.Height,
                        rotPdfrect.Left, rotPdfrect.Bottom);
                }
                catch (ArgumentException)
                {
                    // eat images that won't load
                }
            }
		}

        /// <summary>
        /// Underlines text
        /// </summary>
        /// <param name="coords"></param>
        /// <param name="cb"></param>
		private void DrawUnderlines(LfCoordinates coords, PdfContentByte cb)
		{
			foreach (ILFTextboxAnnotation annot in GetAnnotations(Annotation_Type.ANNOTATION_TYPE_TEXTBOX))
            {
                // not supported by iTextSharp
            }
		}

        /// <summary>
        /// Strikes text out
        /// </summary>
        /// <param name="coords"></param>
        /// <param name="cb"></param>
        private void DrawImageStrickouts(LfCoordinates coords, PdfContentByte cb)
        {
            foreach (ILFTextboxAnnotation annot in GetAnnotations(Annotation_Type.ANNOTATION_TYPE_TEXTBOX))
            {
                // not supported by iTextSharp
            }
        }
        /// <summary>
        /// Highlights text
        /// </summary>
        /// <param name="coords"></param>
        /// <param name="cb"></param>
        private void DrawImageHighlights(LfCoordinates coords, PdfContentByte cb)
        {
            foreach (ILFTextboxAnnotation annot in GetAnnotations(Annotation_Type.ANNOTATION_TYPE_TEXTBOX))
            {
                // not supported by iTextSharp
            }
        }

        /// <summary>
        /// In an optional pdf pass, draw the redactions as opaque boxes, which we belive
        /// was commonly done in the past.
        /// </summary>
        /// <param name="coords"></param>
        public void IndicateRedactions(LfCoordinates coords)
        {
            foreach (ILFLinkedAnnotation annot in GetAnnotations(Annotation_Type.ANNOTATION_TYPE_REDACTION))
            {
                // Each rectangle of a redaction becomes its own annotation; rectangles are read
                // 1-based, hence i + 1.
                for (int i = 0; i < annot.RectangleCount; ++i)
                {
                    ILFRectangle rect = annot.get_Rectangle(i + 1);
                    PdfAnnotation a;
                    // Under PDF/A a text-highlight markup is used; otherwise a filled square at
                    // 0.5 opacity.
                    if (PDFAConformance)
                    {
                        a = MakeTextHighlight(coords, writer, rect, annot.Comment, PDFAConformance);
                    }
                    else
                    {
                        a = MakeImageHighlight(coords, writer, rect, annot.Comment, PDFAConformance);
                    }
                    a.Flags = PdfAnnotation.FLAGS_PRINT;
                    // The property map runs before the IC entry is put, so the grey interior
                    // colour replaces any interior colour the map may have set.
                    LfAnnotationPropertyMap map = new LfAnnotationPropertyMap(a, annot, PDFAConformance);

                    map.LfToPdf(coords);

                    // Light gray highlight
                    a.Put(new PdfName("IC"), new PdfArray(new float[] {0.5F,0.5F,0.5F}));

                    writer.AddAnnotation(a);
                }
            }
        }
        
        /// <summary>
        /// Builds a PDF default-appearance string: a fill colour and a font/size operator recorded
        /// into a fresh PdfContentByte and returned as its text. Returns null when LfPdfFont finds
        /// no font for the text; callers then leave /DA and /Contents out.
        /// </summary>
        internal string GetVariableText(int color, int textsize, string text)
        {
            BaseFont font = LfPdfFont.SelectFont(
                LfFonts.GetInstance(), text, PDFAConformance);
            if (font == null)
            {
                return null;
            }

            PdfContentByte cb = new PdfContentByte(this.writer);
            // color holds red in its low byte, then green, then blue. Example: 0x00FF8000 gives
            // red 0x00, green 0x80, blue 0xFF.
            cb.SetRgbColorFill(color & 0xFF, (color>>8) & 0xFF, (color >> 16) & 0xFF);
            cb.SetFontAndSize(font, textsize);

            // ToString returns the operators recorded so far, which is the whole appearance string
            // because the content byte starts empty.
            return cb.ToString();
        }

        /// <summary>
        /// Collection enumerator abstraction
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private IEnumerable GetAnnotations(Annotation_Type type)
        {
			// Source indexes run from 1 to the count inclusive. The method is lazy: the count is
			// re-read on each iteration and items are fetched only as the caller consumes them; a
			// count of 0 yields nothing.
			for (int i=1; i <= m_page.get_AnnotationCount(type); i++)
				yield return m_page.get_Annotation(type, i);
        }

        /// <summary>
        /// Writes the callout annotations
        /// </summary>
        /// <param name="coords"></param>
        /// <param name="writer"></param>
        /// <param name="zorder"></param>
        private void WriteCalloutAnnotations(LfCoordinates coords, PdfWriter writer, int zorder)
        {
			foreach (ILFCalloutAnnotation annot in GetAnnotations(Annotation_Type.ANNOTATION_TYPE_CALLOUT))
            {
                if (annot.ZOrder != zorder)
                    continue;

                // The rectangle grows by half the thickness on every side (see InflateRect) before
                // it is mapped to PDF space, so the annotation rectangle takes in the border
                // width.
                Rectangle rect = coords.TransformToPdf(
                    InflateRect(annot.Rectangle, annot.Thickness));

				PdfAnnotation result = new PdfAnnotation(writer, rect);
				result.Flags = PdfAnnotation.FLAGS_PRINT;
				// FreeText is the PDF subtype for text shown directly on the page.
				result.Put(PdfName.Subtype, new PdfName("FreeText"));

				LfAnnotationPropertyMap map = new LfAnnotationPropertyMap(
					result, annot, PDFAConformance);
				map.LfToPdf(coords);

                // Under PDF/A the text also goes into /DA and /Contents. When no font is found
                // both are left out, and the annotation carries only the mapped properties.
                if (PDFAConformance)
                {
                    string settings = GetVariableText(
                        (int)annot.LineColor, annot.TextSize, annot.Text);

                    if (settings != null)
                    {
                        // DefaultAppearance
                        result.Put(PdfName.Da, new PdfString(settings));

                        // Contents
                        result.Put(PdfName.Contents, new PdfString(annot.Text, PdfObject.TEXT_UNICODE));
                    }
                }
				
				writer.AddAnnotation(result);
            }
        }

        /// <summary>
        /// Writes the Textbox annotations
        /// </summary>
        /// <param name="coords"></param>
        /// <param name="writer"></param>
        /// <param name="zorder"></param>
        private void WriteTextboxAnnotations(LfCoordinates coords, PdfWriter writer, int zorder)
        {
            // Same steps as WriteCalloutAnnotations, applied to textbox annotations.
            foreach (ILFTextboxAnnotation annot in GetAnnotations(Annotation_Type.ANNOTATION_TYPE_TEXTBOX))
            {
                if (annot.ZOrder != zorder)
                    continue;

                Rectangle rect = coords.TransformToPdf(
                    InflateRect(annot.Rectangle, annot.Thickness));

				PdfAnnotation result = new PdfAnnotation(writer, rect);
				result.Flags = PdfAnnotation.FLAGS_PRINT;
				result.Put(PdfName.Subtype, new PdfName("FreeText"));

                LfAnnotationPropertyMap map = new LfAnnotationPropertyMap(
                    result, annot, PDFAConformance);
                map.LfToPdf(coords);

                if (PDFAConformance)
                {
                    string settings = GetVariableText(
                        (int)annot.LineColor, annot.TextSize, annot.Text);
                    
                    if (settings != null)
                    {
                        // DefaultAppearance
                        result.Put(PdfName.Da, new PdfString(settings));

                        // Contents
                        result.Put(PdfName.Contents, new PdfString(annot.Text, PdfObject.TEXT_UNICODE));
                    }
                }
				
				writer.AddAnnotation(result);
            }
        }

        /// <summary>
        /// Writes the rectangle annotations
        /// </summary>
        /// <param name="coords"></param>
        /// <param name="writer"></param>
        /// <param name="zorder"></param>
        private void WriteRectangleAnnotations(LfCoordinates coords, PdfWriter writer,
            int zorder)
        {
            foreach (ILFRectangleAnnotation annot in GetAnnotations(Annotation_Type.ANNOTATION_TYPE_RECTANGLE))
            {
                if (annot.ZOrder != zorder)
                    continue;

                Rectangle rect = coords.TransformToPdf(
                    InflateRect(annot.Rectangle, annot.Thickness));

                PdfAnnotation result = null;
                // Ellipse style becomes a PDF Circle annotation (last argument false); every other
                // box style becomes a Square.
                switch (annot.BoxStyle)
                {
                    case Box_Style.LFSO_BSTYLE_ELLIPSE:
                        result = PdfAnnotation.CreateSquareCircle(writer, rect, annot.Comment, false);
                        break;
                    default:
                        result = PdfAnnotation.CreateSquareCircle(writer, rect, annot.Comment, true);
                        break;
                }
                result.Flags = PdfAnnotation.FLAGS_PRINT;

                LfAnnotationPropertyMap map = new LfAnnotationPropertyMap(
                    result, annot, PDFAConformance);
                map.LfToPdf(coords);
			
                writer.AddAnnotation(result);
            }
        }
        
        /// <summary>
        /// Writes the line annotations
        /// </summary>
        /// <param name="coords"></param>
        /// <param name="writer"></param>
        /// <param name="zorder"></param>
        private void WriteLineAnnotations(LfCoordinates coords, PdfWriter writer, int zorder)
        {
            foreach (ILFLineAnnotation annot in GetAnnotations(Annotation_Type.ANNOTATION_TYPE_LINE))
            {
                if (annot.ZOrder != zorder)
                    continue;
                
                // Both endpoints are mapped first, and the annotation rectangle is their bounding
                // box. Example: begin (100,20) and end (40,80) give the rectangle
                // (40,20)-(100,80), while the line itself keeps the original order of the points.
                Point lfbegin = coords.TransformToPdf(annot.BeginPosition);
                Point lfend = coords.TransformToPdf(annot.EndPosition);

                Rectangle rect = new Rectangle(
                    Math.Min(lfbegin.X, lfend.X),
                    Math.Min(lfbegin.Y, lfend.Y),
                    Math.Max(lfbegin.X, lfend.X),
                    Math.Max(lfbegin.Y, lfend.Y));

                PdfAnnotation result = PdfAnnotation.CreateLine(writer, rect, annot.Comment,
                    lfbegin.X, lfbegin.Y, lfend.X, lfend.Y);
                result.Flags = PdfAnnotation.FLAGS_PRINT;

                LfAnnotationPropertyMap map = new LfAnnotationPropertyMap(
                    result, annot, PDFAConformance);
                map.LfToPdf(coords);

                writer.AddAnnotation(result);
            }
        }

        /// <summary>
        /// Writes the attachments as file attachment annotations; skipped for PDF/A.
        /// </summary>
        private void WriteAttachmentAnnotations(LfCoordinates coords, PdfWriter writer, int zorder)
        {
            // Attachments are never written under PDF/A; the method returns before reading any
            // data.
            if (PDFAConformance)
            {
                return;
            }
            
			foreach (ILFAttachmentAnnotation annot in GetAnnotations(Annotation_Type.ANNOTATION_TYPE_ATTACHMENT))
            {
                if (annot.ZOrder != zorder)
                    continue;

                Point lfloc = coords.TransformToPdf(annot.Position);
                // A fixed 18 by 20 rectangle centred on the mapped position; for example, position
                // (100,200) gives (91,190)-(109,210).
                Rectangle rect = new Rectangle(lfloc.X - 9, lfloc.Y - 10, lfloc.X + 9, lfloc.Y + 10);

                // Load the attachment
                byte[] data = new byte[0];
                // Stays false unless the checksum callback sets it; a true value drops this
                // attachment.
                bool checksumMismatch = false;

                // Zero-size attachments skip reading and are written with an empty byte array.
                if (annot.Size > 0)
                {
                    ILFAttachmentReadStream stream = annot.ReadStream;
                    stream.Open();
                    try
                    {
                        MemoryStream ms = new MemoryStream();
                        byte[] buf;
                        // Reads in 4096-byte requests until ReadData returns an empty array,
                        // appending each chunk to the memory stream.
                        while ((buf = (byte[])stream.ReadData(4096)).Length > 0)
                        {
                            ms.Write(buf, 0, buf.Length);
                        }
                        data = ms.ToArray();
                    }
                    finally 
                    {
                        // The finally block closes the stream and runs the checksum check even
                        // when reading throws; any such exception still leaves this method
                        // afterwards.
                        stream.Close();
                        // When the two checksum values differ, the callback receives the context
                        // and may set checksumMismatch by reference; without a callback the flag
                        // stays false.
                        if (stream.StoredChecksum != stream.ChecksumAlgorithm)
                        {
                            if (checksumCallbackDelegate != null)
                            {
                                checksumCallbackDelegate(checksumCallbackContext, ChecksumItemType.Attachment, ref checksumMismatch);
                            }
                        }
                    }
                }

                if (!checksumMismatch)
                {
                    // The data is embedded directly, so no file path is passed, and Filename is
                    // the name shown for the attachment.
                    PdfAnnotation result = PdfAnnotation.CreateFileAttachment(writer, rect,
                        annot.Comment, data, null, annot.Filename);
                    LfAnnotationPropertyMap map = new LfAnnotationPropertyMap(
                        result, annot, PDFAConformance);
                    map.LfToPdf(coords);
                    writer.AddAnnotation(result);
                }
            }
        }

        /// <summary>
        /// Writes the sticky notes as text annotations; skipped for PDF/A.
        /// </summary>
        private void WriteStickyNotes(LfCoordinates coords, PdfWriter writer, int zorder)
        {
            // Sticky notes are never written under PDF/A.
            if (PDFAConformance)
            {
                return;
            }
            
            foreach (ILFStickyNote annot in GetAnnotations(Annotation_Type.ANNOTATION_TYPE_STICKY_NOTE))
            {
                if (annot.ZOrder != zorder)
                    continue;

                Point lfloc = coords.TransformToPdf(annot.Position);
                // An 18 by 20 box around the mapped position, with its low edges clamped at 0.
                // Example: position (5,3) gives (0,0)-(14,13); position (50,40) gives
                // (41,30)-(59,50).
                Rectangle rect = new Rectangle(Math.Max(0, lfloc.X - 9),
                    Math.Max(0, lfloc.Y - 10),
                    Math.Max(0, lfloc.X) + 9, Math.Max(0, lfloc.Y) + 10);

                // The creator name becomes the note's title and its text the contents; false
                // creates the note closed, and null leaves the default icon.
                PdfAnnotation result = PdfAnnotation.CreateText(writer, rect,
                    annot.CreatorName, annot.Text, false, null);
                result.Flags = PdfAnnotation.FLAGS_PRINT;

                LfAnnotationPropertyMap map = new LfAnnotationPropertyMap(
                    result, annot, PDFAConformance);
                map.LfToPdf(coords);

                writer.AddAnnotation(result);
            }
        }
        
        /// <summary>
        /// Writes a vector annotation as a series of line annotations
        /// </summary>
        /// <param name="vectorAnn"></param>
        /// <param name="coords"></param>
        /// <param name="writer"></param>
        /// <param name="zorder"></param>
        private void WriteVirtualLineAnnotation(ILFVectorAnnotation vectorAnn,
            LfCoordinates coords, PdfWriter writer, int zorder)
        {
            // create a virtual line from the vecoor annotation
            VirtualLineAnnotation virtualLine = new VirtualLineAnnotation(vectorAnn);
            // Points are 1-based, so each pass pairs point i with point i + 1: a vector with Count
            // 4 yields three line annotations (1–2, 2–3, 3–4), and a Count below 2 yields none.
            // The same VirtualLineAnnotation is reused, with its positions overwritten on each
            // pass before the property map reads it.
            for (int i = 1; i < vectorAnn.Count; i++)
            {
                // prepare point by point attributes
                virtualLine.BeginPosition = vectorAnn[i];
                virtualLine.EndPosition = vectorAnn[i+1];
				
                Point lfbegin = coords.TransformToPdf(virtualLine.BeginPosition);
                Point lfend = coords.TransformToPdf(virtualLine.EndPosition);

                Rectangle rect = new Rectangle(Math.Min(lfbegin.X, lfend.X), 
                    Math.Min(lfbegin.Y, lfend.Y),
                    Math.Max(lfbegin.X, lfend.X),
                    Math.Max(lfbegin.Y, lfend.Y));

                PdfAnnotation result = PdfAnnotation.CreateLine(writer, rect, virtualLine.Comment,
                    lfbegin.X, lfbegin.Y, lfend.X, lfend.Y);
                result.Flags = PdfAnnotation.FLAGS_PRINT;

                LfAnnotationPropertyMap map = new LfAnnotationPropertyMap(
                    result, virtualLine, PDFAConformance);
                map.LfToPdf(coords);

                writer.AddAnnotation(result);
            }
        }

        /// <summary>
        /// Writes the vector and ink annotations to the PdfWriter
        /// </summary>
        private void WriteVectorAnnotations(LfCoordinates coords,PdfWriter writer, int zorder)
        {
			foreach (ILFVectorAnnotation annot in GetAnnotations(Annotation_Type.ANNOTATION_TYPE_VECTOR))
            {
                if (annot.ZOrder != zorder)
                    continue;

                // Under PDF/A each vector is written as a run of line annotations instead of one
                // polygon or polyline.
                if (PDFAConformance)
                {
                    WriteVirtualLineAnnotation(annot, coords, writer, zorder);
                }
                else
                {
                    bool isEnclosed = false;

                    PdfArray pdfpoints = new PdfArray();
                    float minx = System.Single.MaxValue;
                    float maxx = System.Single.MinValue;
                    float miny = System.Single.MaxValue;
                    float maxy = System.Single.MinValue;
                    PdfArray vector = new PdfArray();

                    int pointCount = annot.Count;
                    List<ILFPoint> points = new List<ILFPoint>();
                    // Points are read 1-based and null entries are dropped, so points may hold
                    // fewer items than pointCount.
                    for (int i = 0; i < pointCount; i++)
                    {
                        ILFPoint nextPoint = annot[i + 1];
                        if (nextPoint != null)
                        {
                            points.Add(nextPoint);
                        }
                    }

                    // For filled polygons, make sure that the final point equals the start
                    if (annot.FillStyle != Fill_Style.LFSO_FSTYLE_NONE && pointCount != 0 &&
                        !points[0].Equals(points[points.Count - 1]))
                    {
                        // Appending the first point closes the outline and marks the shape
                        // enclosed, so it is written as /Polygon.
                        points.Add(points[0]);
                        isEnclosed = true;
                    }

                    for (int i=0; i < points.Count; i++)
                    {
                        ILFPoint p = points[i];

                        // When the point at the last original index repeats the first point's
                        // coordinates, the shape counts as enclosed and the loop stops, leaving
                        // that duplicate out of Vertices. Example: A,B,C,A with no fill has
                        // pointCount 4 and emits A,B,C as a Polygon. A,B,C with a fill gets A
                        // appended, never reaches the check at index 3, and emits A,B,C,A as a
                        // Polygon.
                        if (i > 0 && i == pointCount - 1)
                        {
                            ILFPoint oilFirst = annot[1];
                            if ((oilFirst.x == p.x) && (oilFirst.y == p.y))
                            {
                                isEnclosed = true;
                                break;
                            }
                        }
                        // Each vertex is mapped to PDF space; the running minimum and maximum give
                        // the annotation rectangle, and the x,y pair is appended to the flat
                        // Vertices array.
                        Point loc = coords.TransformToPdf(p); 

                        minx = Math.Min(minx, loc.X);
                        miny = Math.Min(miny, loc.Y);
                        maxx = Math.Max(maxx, loc.X);
                        maxy = Math.Max(maxy, loc.Y);

						vector.Add(new PdfNumber(loc.X));
						vector.Add(new PdfNumber(loc.Y));
                    }

                    Rectangle rect = new Rectangle(minx, miny, maxx, maxy);
                    PdfAnnotation result = new PdfAnnotation(writer, rect);
                    result.Flags = PdfAnnotation.FLAGS_PRINT;

                    ByteBuffer bb = new ByteBuffer();

                    // The subtype name is built from raw bytes that already include the leading
                    // slash.
                    bb.Append(isEnclosed ? "/Polygon" : "/PolyLine");

                    PdfName polyname = new PdfName(bb.ToByteArray());

                    result.Put(PdfName.Subtype, polyname);
					result.Put(new PdfName("Vertices"), vector);

                    LfAnnotationPropertyMap map = new LfAnnotationPropertyMap(
                        result, annot, PDFAConformance);
                    map.LfToPdf(coords);

                    writer.AddAnnotation(result);
                }
            }

            // Ink annotations are written natively in both modes, PDF/A included.
            foreach (ILFVectorAnnotation annot in GetAnnotations(Annotation_Type.ANNOTATION_TYPE_INK))
            {
                if (annot.ZOrder != zorder)
                    continue;

                {
                    PdfArray pdfpoints = new PdfArray();
                    float minx = System.Single.MaxValue;
                    float maxx = System.Single.MinValue;
                    float miny = System.Single.MaxValue;
                    float maxy = System.Single.MinValue;
                    PdfArray vector = new PdfArray();

                    PdfArray segment = null;
                    // A null point ends the current stroke, and the next real point opens a new
                    // sub-array in InkList. Example: P1, P2, null, P3 gives [[x1 y1 x2 y2] [x3
                    // y3]]. Leading or repeated nulls add no empty strokes, since a sub-array is
                    // only created when a point arrives.
                    foreach (ILFPoint p in annot)
                    {
                        if (p == null)
                        {
                            segment = null;
                            continue;
                        }

                        Point loc = coords.TransformToPdf(p);

                        minx = Math.Min(minx, loc.X);
                        miny = Math.Min(miny, loc.Y);
                        maxx = Math.Max(maxx, loc.X);
                        maxy = Math.Max(maxy, loc.Y);

                        if (segment == null)
                        {
                            segment = new PdfArray();
                            vector.Add(segment);
                        }

                        segment.Add(new PdfNumber(loc.X));
                        segment.Add(new PdfNumber(loc.Y));
                    }

                    // The rectangle is the bounding box of the points of all strokes together.
                    Rectangle rect = new Rectangle(minx, miny, maxx, maxy);
                    PdfAnnotation result = new PdfAnnotation(writer, rect);
                    result.Flags = PdfAnnotation.FLAGS_PRINT;

                    result.Put(PdfName.Subtype, PdfName.Ink);
                    result.Put(PdfName.Inklist, vector);

                    LfAnnotationPropertyMap map = new LfAnnotationPropertyMap(
                        result, annot, PDFAConformance);
                    map.LfToPdf(coords);

                    writer.AddAnnotation(result);
                }
            }
        }

        /// <summary>
        /// Splits a line into its segments.
        /// </summary>
        /// <param name="vec"></param>
        /// <returns></returns>
        private static IEnumerable<List<ILFPoint>> GetSegments(ILFVectorAnnotation vec)
        {
            // Splits on null separators and yields each run as a list, finishing with the run
            // after the last null. Example: P1, null, P2, P3 yields [P1] and then [P2, P3]; a
            // trailing null yields an empty final list, and a leading one an empty first list.
            List<ILFPoint> nextList = new List<ILFPoint>();

            foreach (ILFPoint p in vec)
            {
                if (p == null)
                {
                    yield return nextList;
                    nextList = new List<ILFPoint>();
                }
                else
                {
                    nextList.Add(p);
                }
            }
            yield return nextList;
        }

        /// <summary>
        /// Writes image highlights to the pfd doc
        /// </summary>
        /// <param name="coords"></param>
        /// <param name="writer"></param>
        /// <param name="zorder"></param>
        private void WriteImageHighlights(LfCoordinates coords, PdfWriter writer, int zorder)
        {
            foreach (ILFLinkedAnnotation annot in
                GetAnnotations(Annotation_Type.ANNOTATION_TYPE_HIGHLIGHT))
            {
                if (annot.ZOrder != zorder)
                    continue;

                // As with redactions, each rectangle gets its own highlight annotation: text
                // markup under PDF/A, a filled square otherwise.
                for (int i = 0; i < annot.RectangleCount; ++i)
                {
                    ILFRectangle rect = annot.get_Rectangle(i + 1);
                    PdfAnnotation a;
                    if (PDFAConformance)
                    {
                        a = MakeTextHighlight(coords, writer, rect, annot.Comment, PDFAConformance);
                    }
                    else
                    {
                        a = MakeImageHighlight(coords, writer, rect, annot.Comment, PDFAConformance);
                    }
                    a.Flags = PdfAnnotation.FLAGS_PRINT;
                    LfAnnotationPropertyMap map = new LfAnnotationPropertyMap(a, annot, PDFAConformance);
                    map.LfToPdf(coords);

                    writer.AddAnnotation(a);
                }
            }
        }

        /// <summary>
        /// Writes markup annotations (strikeouts, underlines) to the pdf doc
        /// </summary>
        /// <param name="coords"></param>
        /// <param name="writer"></param>
        private void WriteImageMarkupAnnotations(LfCoordinates coords, PdfWriter writer,
            Annotation_Type annotType, int pdfAnnotType, int zorder)
        {
            foreach (ILFLinkedAnnotation annot in GetAnnotations(annotType))
            {
                // Annotations at other z-orders or with no rectangles are skipped, so CreateMarkup
                // never receives a null rectangle.
                if (annot.ZOrder != zorder || annot.RectangleCount <= 0)
                {
					continue;
                }
                // rect folds each line's PDF rectangle in with PdfWord.Combine to form the
                // annotation rectangle, while lines keeps every rectangle for its own quad points.
                Rectangle rect = null;
                List<Rectangle> lines = new List<Rectangle>();
                for (int i = 0; i < annot.RectangleCount; ++i)
                {
                    ILFRectangle rawrect = annot.get_Rectangle(i + 1);
                    Rectangle r = coords.TransformToPdf(rawrect);
                    if (rect == null)
                    {
                        rect = r;
                    }
                    else
                    {
                        rect = PdfWord.Combine(rect, r);
                    }
                    lines.Add(r);
                }

                // One markup annotation covers all the lines. Its QuadPoints hold eight numbers
                // per line, ordered by the page rotation and the annotation's direction.
                PdfAnnotation a = PdfAnnotation.CreateMarkup(writer, rect, null,
                    pdfAnnotType, ToQuadPoints(lines, coords.GetRotationAmount(), annot.Direction));

                a.Flags = PdfAnnotation.FLAGS_PRINT;
                LfAnnotationPropertyMap map = new LfAnnotationPropertyMap(a, annot, PDFAConformance);
                map.LfToPdf(coords);

                writer.AddAnnotation(a);
            }
        }
		/// <summary>
		/// Strikeouts and underlines differ only in source type and PDF markup kind; both go
		/// through WriteImageMarkupAnnotations.
		/// </summary>
		private void WriteImageStrikeouts(LfCoordinates coords, PdfWriter writer, int zorder)
		{
            WriteImageMarkupAnnotations(coords, writer, Annotation_Type.ANNOTATION_TYPE_STRIKEOUT, PdfAnnotation.MARKUP_STRIKEOUT, zorder);
		}

        private void WriteImageUnderlines(LfCoordinates coords, PdfWriter writer, int zorder)
        {
            WriteImageMarkupAnnotations(coords, writer, Annotation_Type.ANNOTATION_TYPE_UNDERLINE, PdfAnnotation.MARKUP_UNDERLINE, zorder);
        }

        private void WriteStamps(LfCoordinates coords, Rotation_Amount imgrotation, PdfWriter writer, int zorder)
		{
            foreach (ILFStampAnnotation annot in GetAnnotations(Annotation_Type.ANNOTATION_TYPE_STAMP))
			{
                if (annot.ZOrder != zorder)
                    continue;
					
				try
				{
					// An ArgumentException while building the stamp image skips this stamp. The
					// flags set next replace the print-and-locked flags MakeStamp assigned,
					// leaving print only.
					PdfAnnotation result = MakeStamp(writer, annot, coords, imgrotation, PDFAConformance);
					result.Flags = PdfAnnotation.FLAGS_PRINT;

					LfAnnotationPropertyMap map = new LfAnnotationPropertyMap(result, annot, PDFAConformance);
					map.LfToPdf(coords);

					writer.AddAnnotation(result);
				}
				catch (ArgumentException) {/*** eat errors for images that don't load ***/ }
			}
        }

        /// <summary>
        /// Writes the bitmap images to the pdf stream
        /// </summary>
        /// <param name="coords"></param>
        /// <param name="writer"></param>
        private void WriteBitmaps(LfCoordinates coords, Rotation_Amount imgrotation, PdfWriter writer, int zorder)
        {
            foreach (ILFBitmapAnnotation annot in GetAnnotations(Annotation_Type.ANNOTATION_TYPE_BITMAP))
            {
                if (annot.ZOrder != zorder)
                    continue;

                try
                {
                    // Same handling as stamps: a bitmap whose image cannot be built is skipped,
                    // and the flags here replace those MakeBitmap set.
                    PdfAnnotation result = MakeBitmap(writer, annot, coords, imgrotation, PDFAConformance);
                    result.Flags = PdfAnnotation.FLAGS_PRINT;

                    LfAnnotationPropertyMap map = new LfAnnotationPropertyMap(result, annot, PDFAConformance);
                    map.LfToPdf(coords);

                    writer.AddAnnotation(result);
                }
                catch (ArgumentException) { /*** eat errors for images that don't load ***/ }
            }
        }

        /// <summary>
        /// Builds a Highlight markup over one rectangle, with quad points taken in the unrotated
        /// corner order.
        /// </summary>
        static private PdfAnnotation MakeTextHighlight(LfCoordinates coords, PdfWriter writer, ILFRectangle location, string comment, bool pdfa)
        {
            Rectangle rect = coords.TransformToPdf(location);
            PdfAnnotation a = PdfAnnotation.CreateMarkup(writer, rect
                                          , comment
                                          , PdfAnnotation.MARKUP_HIGHLIGHT
                                          , ToQuadPoints(rect)
                                          );
            a.Flags = PdfAnnotation.FLAGS_PRINT;
            // Highlights use a fixed opacity, read as a percentage, so they come out at 0.5
            // outside PDF/A.
            SetOpacity(a, GetOpacity(HIGHLIGHT_OPACITY, pdfa));

            return a;
        }

        /// <summary>
        /// Builds a filled Square annotation over the rectangle; with the fixed 50 percent opacity
        /// it shows as a translucent box.
        /// </summary>
        static private PdfAnnotation MakeImageHighlight(LfCoordinates coords, PdfWriter writer, ILFRectangle location, string comment, bool pdfa)
        {
            PdfAnnotation a = PdfAnnotation.CreateSquareCircle(writer, coords.TransformToPdf(location), comment, true);
            a.Flags = PdfAnnotation.FLAGS_PRINT;
            SetOpacity(a, GetOpacity(HIGHLIGHT_OPACITY, pdfa));

            return a;
        }

        /// <summary>
        /// Corners in the order upper-left, upper-right, lower-left, lower-right, the same order
        /// the rotation-aware overload uses for 0 degrees.
        /// </summary>
        static private float[] ToQuadPoints(Rectangle r)
        {
            float[] result = new float[] {
                r.Left, r.Top,
                r.Right, r.Top,
                r.Left, r.Bottom,
                r.Right, r.Bottom
            };

            return result;
        }

        static private float[] ToQuadPoints(Rectangle r, Rotation_Amount pageRot, Direction annotDir)
        {
            // The corner order depends on 360 minus the page rotation plus the annotation
            // direction, reduced modulo 360. Example: page rotation 90 with direction 0 gives 270;
            // page rotation 0 with direction 0 gives 360, which becomes 0.
            int rot = (360 - (int)pageRot);
            switch (annotDir)
            {
                // Unlisted directions fall through to the 0-degree case and add nothing.
                default:
                case Direction.LFSO_DIRECTION_0:
                    rot += 0;
                    break;
                case Direction.LFSO_DIRECTION_180:
                    rot += 180;
                    break;
                case Direction.LFSO_DIRECTION_90:
                    rot += 90;
                    break;
                case Direction.LFSO_DIRECTION_270:
                    rot += 270;
                    break;
            }

            rot %= 360;

            // Each of 90, 180 and 270 lists the corners in its own order; any other result uses
            // the default order at the end.
            if (rot == 90)
            {
                return new float[] 
                {
                    r.Left, r.Top,
                    r.Left, r.Bottom,
                    r.Right, r.Top,
                    r.Right, r.Bottom
                };
            }
            else if (rot == 180)
            {
                return new float[] 
                {
                    r.Left, r.Bottom,
                    r.Right, r.Bottom,
                    r.Left, r.Top,
                    r.Right, r.Top
                };
            }
            else if (rot == 270)
            {
                return new float[] 
                {
                    r.Right, r.Top,
                    r.Right, r.Bottom,
                    r.Left, r.Top,
                    r.Left, r.Bottom
                };
            }
                        
            return new float[] 
            {
                r.Left, r.Top,
                r.Right, r.Top,
                r.Left, r.Bottom,
                r.Right, r.Bottom
            };
        }

        static private float[] ToQuadPoints(IEnumerable<Rectangle> rects)
        {
            // Passes 0 for both rotation and direction; in the overload below, 360 modulo 360 is
            // 0, so every rectangle keeps the default corner order.
            return ToQuadPoints(rects, 0, 0);
        }

        static private float[] ToQuadPoints(IEnumerable<Rectangle> rects, 
            Rotation_Amount pageRotation, Direction annotDirection)
        {
            // Concatenates eight numbers per rectangle in enumeration order; an empty sequence
            // gives an empty array.
            List<float> items = new List<float>();
            foreach (Rectangle r in rects)
            {
                foreach (float f in ToQuadPoints(r, pageRotation, annotDirection))
                {
                    items.Add((float)f);
                }
            }
            return items.ToArray();
        }

        /// <summary>
        /// The method iterates lazily, so a malformed array only throws when the caller reaches the
        /// bad group.
        /// </summary>
        static public IEnumerable<Rectangle> FromQuadPoints(PdfArray qp)
        {
            // Quad points come in groups of 8 numbers (4 x,y pairs). Only vertices 0 and 3, which
            // are opposite corners, are read. A length that is not a multiple of 8 throws on the last group.
            for (int i = 0; i < qp.ArrayList.Count; i += 8)
            {
                float x0 =(float)((PdfNumber)qp.ArrayList[i+0]).FloatValue;
                float y0 =(float)((PdfNumber)qp.ArrayList[i+1]).FloatValue;
                float x3 =(float)((PdfNumber)qp.ArrayList[i+6]).FloatValue;
                float y3 =(float)((PdfNumber)qp.ArrayList[i+7]).FloatValue;

                // The Rectangle is built as (left, bottom, right, top) from the two corners.
                yield return new Rectangle(Math.Min(x0, x3), Math.Min(y0, y3), Math.Max(x0, x3), Math.Max(y0, y3));
            }
        }
        
        static private float GetOpacity(int lfvalue, bool pdfa)
        {
            // Integer overload; it converts the value and defers to the float version.
            return GetOpacity((float)lfvalue, pdfa);
        }
        
        static private float GetOpacity(float lfvalue, bool pdfa)
        {
            // Outside PDF/A the value is a percentage: 50 gives 0.5 and 100 gives 1.0. Under PDF/A
            // the result is always 1.0, whatever the input.
            if (!pdfa)
            {
                return (float)lfvalue / 100.0F;
            }
            else
            {
                return 1.0F;
            }
        }

        /// <summary>
        /// Creates a PdfAnnotation corresponding to the specified stamp
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="stamp"></param>
		/// <param name="coords"></param>
        /// <param name="imgrotation"></param>
        /// <returns></returns>
        static private PdfAnnotation MakeStamp(PdfWriter writer,
            ILFStampAnnotation stamp, LfCoordinates coords, Rotation_Amount imgrotation, bool pdfa)
        {
            Image img = GetInstance(StampMaker.GetImage(stamp, pdfa), System.Drawing.Imaging.ImageFormat.Png);
            if (pdfa)
            {
                // Under PDF/A the image's soft-mask flag is cleared.
                img.Smask = false;
            }
            
            // if the rectangle has zero width or height, ignore it and use the height/width
            // of the stamp
 			LFRectangle useRect = CloneRectangle(stamp.Rectangle);
			// The <= tests also catch inverted rectangles. The edits go to the copy made by
			// CloneRectangle, and the image size is truncated to int.
			if (useRect.Right <= useRect.Left)
			{
			    useRect.Right = useRect.Left + (int)img.Width;
			}
			if (useRect.Bottom <= useRect.Top)
			{
			    useRect.Bottom = useRect.Top + (int)img.Height;
			}

            Rectangle rect = coords.TransformToPdf(useRect);

            // Adding 720 keeps the sum non-negative before the modulo. Example: stamp rotation 90
            // and image rotation 0 give (720 − 90) % 360 = 270.
            int computedRot = ((720 - (int)stamp.Rotation - (int)imgrotation) % 360);
            float cosT = (float)Math.Cos(computedRot * Math.PI / 180);
            float sinT = (float)Math.Sin(computedRot * Math.PI / 180);

            float w = img.Width;
            float h = img.Height;

			// The offsets shift the rotated image so none of its corners has a negative
			// coordinate. Example at 270 degrees: cos is about 0 and sin is −1, so xOffset =
			// −min(0, h, h, 0) = 0 and yOffset = −min(−w, −w, 0, 0) = w; the matrix then maps (x,
			// y) to (y, w − x), putting the image in 0..h by 0..w.
			float xOffset = -(float)Math.Min(Math.Min(Math.Min(w * cosT, w * cosT - h * sinT), -h * sinT), 0);
			float yOffset = -(float)Math.Min(Math.Min(Math.Min(w * sinT, w * sinT + h * cosT), h * cosT), 0);

            // The image is placed at the appearance origin; rotation and offset come from the
            // matrix set below.
            img.SetAbsolutePosition(0, 0);
            
            // The appearance is sized to the unrotated image, takes its fill opacity from the
            // stamp (1.0 under PDF/A), and receives the image before its matrix is set.
            PdfAppearance rotator = writer.DirectContent.CreateAppearance(img.Width, img.Height);
            PdfGState pstate = new PdfGState();
            pstate.FillOpacity = GetOpacity(stamp.Opacity, pdfa);
            rotator.SetGState(pstate);
            rotator.AddImage(img);

            // Sets the appearance's matrix to a rotation by computedRot plus the offsets computed
            // above.
            rotator.SetMatrix(cosT, sinT, -sinT, cosT, xOffset, yOffset);
            
            // A new GUID gives every stamp a distinct name; the annotation is marked printable and
            // locked.
            PdfAnnotation annot = PdfAnnotation.CreateStamp(writer, rect, stamp.Comment,
                System.Guid.NewGuid().ToString());
            annot.Flags = PdfAnnotation.FLAGS_PRINT | PdfAnnotation.FLAGS_LOCKED;
            annot.SetAppearance(PdfAnnotation.AppearanceNormal, rotator);

			// /Rotate records the same computed angle on the annotation dictionary.
			annot.Put(PdfName.Rotate, new PdfNumber(computedRot));

            return annot;
        }

        /// <summary>
        /// Creates an image based on the stamp, whose size and placement
        /// correspond proportionally to the stamp
        /// </summary>
        /// <param name="annot"></param>
        /// <param name="coords"></param>
        /// <param name="imgrotation"></param>
        /// <returns></returns>
		static private Image MakeImage(ILFAnnotation annot, LfCoordinates coords, Rotation_Amount imgrotation, bool pdfa)
        {
			Image img = null;
			int annrot = 0;

            // Only bitmap and stamp annotations produce an image; any other type returns null.
            if (annot.Type == Annotation_Type.ANNOTATION_TYPE_BITMAP)
            {
				ILFBitmapAnnotation bmp = (ILFBitmapAnnotation)annot;
                img = GetInstance(StampMaker.GetImage(bmp), System.Drawing.Imaging.ImageFormat.Png);

                coords.TransformToPdf(bmp.Rectangle);
				annrot = (int)bmp.Rotation;
            }
            else if (annot.Type == Annotation_Type.ANNOTATION_TYPE_STAMP)
            {
                ILFStampAnnotation stamp = (ILFStampAnnotation)annot;
                img = GetInstance(StampMaker.GetImage(stamp, pdfa), System.Drawing.Imaging.ImageFormat.Png);
                coords.TransformToPdf(stamp.Rectangle);
				annrot = (int)stamp.Rotation;
			}
            else
				return null;

			// The combined rotation has 360 added and is reduced modulo 360; then 90 and 270 swap
			// in the image's rotation, while 180 stays. Example: image rotation 270 and annotation
			// rotation 180 give (270 + 180 + 360) % 360 = 90, so RotationDegrees becomes 270. A
			// result of 0, or any value that matches no case, leaves the image unrotated.
			switch ((Rotation_Amount)(((int)imgrotation + annrot+360)%360))
			{
				case Rotation_Amount.Rot_90:
					img.RotationDegrees = 270;
					break;
				case Rotation_Amount.Rot_180:
					img.RotationDegrees = 180;
					break;
				case Rotation_Amount.Rot_270:
					img.RotationDegrees = 90;
					break;
			}

			return img;
        }

        /// <summary>
        /// Creates a PdfAnnotation based on the specified bitmap.
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="bmp"></param>
		/// <param name="coords"></param>
        /// <param name="imgrotation"></param>
        /// <returns></returns>
		static private PdfAnnotation MakeBitmap(PdfWriter writer,
			ILFBitmapAnnotation bmp, LfCoordinates coords, Rotation_Amount imgrotation, bool pdfa)
        {
            // Same construction as MakeStamp, but without the zero-size fallback or the PDF/A
            // soft-mask change; the opacity still comes from GetOpacity.
            Image img = GetInstance(StampMaker.GetImage(bmp), System.Drawing.Imaging.ImageFormat.Png);
            Rectangle rect = coords.TransformToPdf(bmp.Rectangle);

            // Example: bitmap rotation 180 and image rotation 90 give (720 − 180 − 90) % 360 = 90,
            // so cos is about 0, sin is 1, xOffset = h and yOffset = 0.
            int computedRot = ((720 - (int)bmp.Rotation - (int)imgrotation) % 360);
            float cosT = (float)Math.Cos(computedRot * Math.PI / 180);
            float sinT = (float)Math.Sin(computedRot * Math.PI / 180);

            float w = img.Width;
            float h = img.Height;

            float xOffset = - (float)Math.Min(Math.Min(Math.Min(w*cosT, w*cosT - h*sinT), -h*sinT), 0);
            float yOffset = - (float)Math.Min(Math.Min(Math.Min(w*sinT, w*sinT + h*cosT), h*cosT), 0);

            img.SetAbsolutePosition(0, 0);
            
            PdfAppearance rotator = writer.DirectContent.CreateAppearance(img.Width, img.Height);
            PdfGState pstate = new PdfGState();
            pstate.FillOpacity = GetOpacity(bmp.Opacity, pdfa);
            rotator.SetGState(pstate);
            rotator.AddImage(img);
            rotator.SetMatrix(cosT, sinT, - sinT, cosT, xOffset, yOffset);

            PdfAnnotation annot = PdfAnnotation.CreateStamp(writer, rect, bmp.Comment,
                System.Guid.NewGuid().ToString());
            annot.Flags = PdfAnnotation.FLAGS_PRINT | PdfAnnotation.FLAGS_LOCKED;
            annot.SetAppearance(PdfAnnotation.AppearanceNormal, rotator);

			annot.Put(PdfName.Rotate, new PdfNumber(computedRot));

            return annot;
        }

        /// <summary>
        /// iTextSharp reads an image from its encoded bytes, so the drawing image is saved in the
        /// given format first.
        /// </summary>
        static private Image GetInstance(System.Drawing.Image image, System.Drawing.Imaging.ImageFormat format)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                image.Save(ms, format);
                // ToArray copies the encoded bytes, so the array stays valid after the stream is
                // disposed.
                return Image.GetInstance(ms.ToArray());
            }
        }

        /// <summary>
        /// Applies the given opacity to the annotation
        /// </summary>
        /// <param name="annot"></param>
        /// <param name="op"></param>
        static private void SetOpacity(PdfAnnotation annot, float op)
        {
            // /CA is the annotation's constant opacity entry.
            annot.Put(PdfName.CA, new PdfNumber(op));
        }
            

        /// <summary>
        /// Create a copy of a rectangle
        /// </summary>
        /// <param name="rect">Rectangle</param>
        /// <returns>RECT</returns>
        static private LFRectangle CloneRectangle(LFRectangle rect)
        {
            // A new LFRectangleClass receives the four edges, so later edits change the copy and
            // not the rectangle passed in.
            LFRectangle clonedrect = new LFRectangleClass();
            clonedrect.Left = rect.Left;
            clonedrect.Top = rect.Top;
            clonedrect.Right = rect.Right;
            clonedrect.Bottom = rect.Bottom;

            return clonedrect;

        }

        /// <summary>
        /// Stretchs the bounds of a rectangle by amt in all directions
        /// </summary>
        /// <param name="rect">PDFREC</param>
        /// <param name="amt">int</param>
        /// <returns>rect</returns>
        static private LFRectangle InflateRect(LFRectangle rect, int amt)
        {
            LFRectangle rct = CloneRectangle(rect);

            // Half the amount, by integer division, is moved out on each side, and Top and Left
            // stop at 0. Example: amt 5 gives off 2; Top 1 becomes 0, Left 10 becomes 8, and Right
            // and Bottom grow by 2.
            int off = amt / 2;

            if ((int)rct.Top < off) rct.Top = 0;
            else rct.Top -= off;
            rct.Bottom += off;
            if ((int)rct.Left < off) rct.Left = 0;
            else rct.Left -= off;
            rct.Right += off;

            return rct;
        }
    }
}
