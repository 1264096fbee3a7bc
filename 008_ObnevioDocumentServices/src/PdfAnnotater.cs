/*
 * Converts repository annotation objects into PDF annotation dictionaries with iTextSharp and adds
 * them to a PdfWriter. One instance serves one writer and one coordinate transform. Each public
 * WriteAnnotation overload maps source positions through that transform and builds the matching
 * PDF annotation: file attachment, stamp, FreeText, line, text note, square/circle, text markup,
 * polygon/polyline or ink. It then fills in color, opacity, border, author and date, tags the
 * annotation with the source item id and adds it to the writer. Whether the writer targets
 * PDF/A-1a or PDF/A-1b is read once at construction and changes behavior throughout: opacity is
 * forced to 1, attachments and polylines are dropped, images lose their soft mask, and FreeText
 * appearance strings use an embedded font.
 */
using Obnevio.RepositoryAccess;
using System;
using System.Collections.Generic;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Obnevio.RepositoryAccess.Common;
using System.Windows.Media;
using Obnevio.Imaging;
using System.Globalization;

namespace Obnevio.DocumentServices
{
    /// <summary>
    /// Callers choose the overload by annotation type; the stamp and bitmap overloads also need the
    /// page rotation in degrees clockwise, while the other overloads take rotation from the
    /// coordinate transform.
    /// </summary>
    internal class PdfAnnotater
    {
        /// <summary>
        /// Maps source image coordinates into PDF user space for the current page. Every position,
        /// rectangle and point passes through it before being written, and its rotation angle feeds
        /// the FreeText and markup rotation math.
        /// </summary>
        private LfCoordinates coords;
        /// <summary>
        /// Annotations are created against this writer and added to it with AddAnnotation; most
        /// overloads use it, but the highlight overload takes its own writer argument.
        /// </summary>
        private PdfWriter pdfWriter;
        /// <summary>
        /// When false, WriteAnnotation(RedactionAnnotation) writes nothing at all.
        /// </summary>
        private bool includeRedactions;
        /// <summary>
        /// Captured from the writer's PdfxConformance once, in the constructor, so the writer's
        /// conformance must be set before this object is built; later changes are not seen.
        /// </summary>
        private bool isPdfAConformant;

        /// <summary>
        /// Initializes a new instance of this class.
        /// </summary>
        /// <param name="coords">Coordinate-transformation changes anything coming from Obnevio into a PDF coordinate.</param>
        /// <param name="pdfWriter">The <see cref="PdfWriter"/> the annotations should be written into.</param>
        internal PdfAnnotater(LfCoordinates coords, PdfWriter pdfWriter, EmbeddedFontSelector preferredFonts, bool includeRedactions)
        {
            this.coords = coords;
            this.pdfWriter = pdfWriter;
            this.includeRedactions = includeRedactions;
            // Both PDF/A-1 levels switch on PDF/A mode; any other conformance value leaves the
            // annotater in normal mode.
            this.isPdfAConformant = pdfWriter.PdfxConformance == PdfWriter.PDFA1A || pdfWriter.PdfxConformance == PdfWriter.PDFA1B;
            this.Fonts = preferredFonts;
            // The PDF/A branches call GetBaseFont, which dereferences Fonts, so a default
            // embedded-font selector is supplied when none was passed. Outside PDF/A, Fonts can
            // stay null.
            if (isPdfAConformant && this.Fonts == null)
            {
                this.Fonts = LfEmbeddedFontCollection.GetDefault().GetSelector();
            }
        }

        /// <summary>
        /// Must be assigned before an attachment annotation is written outside PDF/A mode, because
        /// that overload calls ExportAttachment on it.
        /// </summary>
        public DocumentExporter Exporter { get; set; }

        /// <summary>
        /// Read-only view of the conformance flag captured in the constructor; every PDF/A branch
        /// in this class checks it.
        /// </summary>
        public bool PdfAConformance
        {
            get { return isPdfAConformant; }
        }

        /// <summary>
        /// Supplies the embedded fonts for FreeText default-appearance strings under PDF/A; see the
        /// constructor for when it is non-null.
        /// </summary>
        public EmbeddedFontSelector Fonts { get; private set; }

        /// <summary>
        /// Custom key written on every annotation this class produces, holding the source item id
        /// as a PDF number.
        /// </summary>
        private static readonly PdfName LfAnnId = new PdfName("LFAnnotationID");

        /// <summary>
        /// PDF line-ending style names that are built here as PdfName values;
        /// GetLineEndingStyleName maps LineEndingStyle values onto these and onto the built-in
        /// Circle, Square and None names.
        /// </summary>
        private static readonly PdfName DiamondStyle = new PdfName("Diamond");
        private static readonly PdfName OpenArrowStyle = new PdfName("OpenArrow");
        private static readonly PdfName ClosedArrowStyle = new PdfName("ClosedArrow");
        private static readonly PdfName ButtStyle = new PdfName("Butt");
        private static readonly PdfName OpenReversedStyle = new PdfName("ROpenArrow");
        private static readonly PdfName SlashStyle = new PdfName("Slash");
        private static readonly PdfName CloseReversedStyle = new PdfName("RClosedArrow");
        /// <summary>
        /// Subtype names used by the polyline overload, which picks one by whether the shape is
        /// filled, plus the key for its flat coordinate list.
        /// </summary>
        private static readonly PdfName PolyLine = new PdfName("PolyLine");
        private static readonly PdfName Polygon = new PdfName("Polygon");
        private static readonly PdfName Vertices = new PdfName("Vertices");

        #region public methods for "out of place" annotations

        /// <summary>
        /// Embeds the exported attachment as a FileAttachment annotation. Its icon rectangle is 24
        /// by 30 source units, anchored at the attachment position and then transformed. The file
        /// goes through a temporary path: the Exporter writes it there, iTextSharp embeds it from
        /// there, and the finally block deletes it whether or not the steps succeed. If export or
        /// embedding throws, nothing is added to the page.
        /// </summary>
        public void WriteAnnotation(AttachmentAnnotation attachAnn)
        {
            // This check runs before the temporary file is created, so PDF/A output never touches
            // the Exporter.
            if (PdfAConformance)
            {
                // PDF/A-1a does not permit embedded file attachments.
                return;
            }

            Rectangle pdfRect = coords.TransformToPdf(new LfRectangle(attachAnn.Position, new LfSize(24, 30)));
            PdfAnnotation ann = new PdfAnnotation(pdfWriter, pdfRect);
            ann.Put(PdfName.Subtype, PdfName.Fileattachment);

            // T holds the author name. It is omitted when there is no creator, and GetCreatorName
            // yields an empty string when the name lookup fails.
            if (attachAnn.Creator != null)
                ann.Put(PdfName.T, new PdfString(GetCreatorName(attachAnn.Creator, attachAnn.Session), "UnicodeBig"));

            PdfFileSpecification fs;
            string tmpPath = DSUtil.GetTempFile();
            try
            {
                this.Exporter.ExportAttachment(attachAnn, tmpPath);
                // FileEmbedded reads the temporary file here, which is why deletion waits for the
                // finally block. The attachment's own file name is used as the name shown in the
                // PDF.
                fs = PdfFileSpecification.FileEmbedded(pdfWriter, tmpPath, attachAnn.FileName, null);
                ann.Put(PdfName.Fs, fs);
                ann.Put(PdfName.M, new PdfDate(attachAnn.LastModified));
                ann.Put(LfAnnId, new PdfNumber(attachAnn.ItemId));

                pdfWriter.AddAnnotation(ann);
            }
            finally
            {
                DSUtil.SafeDeleteFile(tmpPath);
            }
        }

        /// <summary>
        /// Writes the given Obnevio BitmapAnnotation object as an image annotation in the PDF.
        /// The annotation must be passed the <paramref name="rotateAngle"/> of the page it is a part of.
        /// </summary>
        /// <param name="bitmapAnn">The Obnevio bitmap annotation to write.</param>
        /// <param name="rotateAngle">The rotation of the page the annotation belongs to in degrees clockwise from upright.</param>
        public void WriteAnnotation(BitmapAnnotation bitmapAnn, int rotateAngle)
        {
            iTextSharp.text.Image bmp = null;

            // Nothing is written when there is no image data. The bytes are decoded and re-encoded
            // as a single-frame TIFF with the CcittT32d codec. The stream is then rewound so that
            // Image.GetInstance reads it from the start.
            if (bitmapAnn.ImageData != null && bitmapAnn.ImageData.Length > 0)
            {
                LfiWriteableBitmap annBmp = new LfiWriteableBitmap(bitmapAnn.ImageData);
                MemoryStream imgStream = new MemoryStream();
                var encoder = new LfiBitmapEncoder(LfiContainerFormat.Tiff);
                var encoderFrame = new LfiBitmapFrame(annBmp);
                encoderFrame.Codec = LfiBitmapCodec.CcittT32d;
                encoder.Frames.Add(encoderFrame);
                encoder.Save(imgStream);
                imgStream.Seek(0, SeekOrigin.Begin);
                bmp = iTextSharp.text.Image.GetInstance(imgStream);
                // PDF/A-1 forbids transparency, so the image's soft mask is switched off.
                if (PdfAConformance)
                {
                    bmp.Smask = false;
                }
            }

            if (null == bmp)
            {
                return;
            }

            // Net clockwise turn for the appearance: both the annotation rotation and the page
            // rotation are subtracted. Adding 720 keeps the result non-negative whenever the two
            // angles sum to at most 720. Example: annotation 90 on page 90 gives (720 - 180) % 360
            // = 180; annotation 0 on page 270 gives 450 % 360 = 90.
            int rotation = (720 - bitmapAnn.Rotation - rotateAngle) % 360;

            //Rotate the image so that it has the proper alignment. We only need this matrix to rotate the image not scale.
            float rad = (float)(rotation * 2 * Math.PI / 360);
            float cos = (float)Math.Cos(rad);
            float sin = (float)Math.Sin(rad);

            //Take out any offset needed to get the rotated image in the right position.
            float img_width = bmp.Width;
            float img_height = bmp.Height;
            // dx and dy are the negated smallest x and y over the four rotated corners, with 0
            // included for the origin corner, so the rotated image is shifted back into positive
            // space. The corners (w,0), (0,h) and (w,h) rotate to (w cos, w sin), (-h sin, h cos)
            // and (w cos - h sin, w sin + h cos). Example at 90 degrees (cos about 0, sin 1): the
            // x values w cos, -h and -h give dx = h, and the y values w, 0 and w give dy = 0.
            float dx = (float)(-Math.Min(Math.Min(Math.Min(img_width * cos, img_width * cos - img_height * sin), -img_height * sin), 0));
            float dy = (float)(-Math.Min(Math.Min(Math.Min(img_width * sin, img_width * sin + img_height * cos), img_height * cos), 0));
            // The image sits at the appearance origin; all turning and shifting comes from the
            // matrix set below.
            bmp.SetAbsolutePosition(0, 0);

            // The appearance box uses the image's own size; the annotation rectangle set below
            // decides where and how large it appears on the page.
            PdfAppearance app = pdfWriter.DirectContent.CreateAppearance(bmp.Width, bmp.Height);
            PdfGState gstate = new PdfGState();
            // Opacity is applied through an extended graphics state; GetOpacity divides the stored
            // percentage by 100, or returns 1 under PDF/A.
            gstate.FillOpacity = GetOpacity(bitmapAnn.Opacity);
            app.SetGState(gstate);
            app.AddImage(bmp);
            // Applies the rotation computed above to the appearance, shifted by (dx, dy) so the
            // turned image stays in positive space.
            app.SetMatrix(cos, sin, -sin, cos, dx, dy);

            Rectangle pdfRect = coords.TransformToPdf(new LfRectangle(bitmapAnn.Position, bitmapAnn.Size));
            // Each stamp gets a fresh GUID as its name; what viewers draw comes from the normal
            // appearance set below.
            PdfAnnotation ann = PdfAnnotation.CreateStamp(pdfWriter, pdfRect, bitmapAnn.Comment, Guid.NewGuid().ToString());
            // Printed and locked, so the stamp prints and viewers do not let it be deleted or have
            // its properties changed.
            ann.Flags = PdfAnnotation.FLAGS_PRINT | PdfAnnotation.FLAGS_LOCKED;
            ann.SetAppearance(PdfAnnotation.AppearanceNormal, app);

            if (bitmapAnn.Creator != null)
                ann.Put(PdfName.T, new PdfString(GetCreatorName(bitmapAnn.Creator, bitmapAnn.Session), "UnicodeBig"));
            ann.Put(PdfName.M, new PdfDate(bitmapAnn.LastModified));
            ann.Put(LfAnnId, new PdfNumber(bitmapAnn.ItemId));
            // Rotate records the same net angle that was used for the appearance matrix.
            ann.Put(PdfName.Rotate, new PdfNumber(rotation));
            pdfWriter.AddAnnotation(ann);
        }

        /// <summary>
        /// Writes the given Obnevio CalloutAnnotation object as an Acrobat callout annotation (i.e., FreeText annotation with intent FreeTextCallout).
        /// </summary>
        /// <param name="calloutAnn">The Obnevio callout annotation being exported.</param>
        public void WriteAnnotation(CalloutAnnotation calloutAnn)
        {
            // Only the text box comes from BoxCoordinates; the leader line is added later from
            // FocusPosition.
            Rectangle pdfRect = coords.TransformToPdf(calloutAnn.BoxCoordinates);
            PdfAnnotation ann = new PdfAnnotation(pdfWriter, pdfRect);
            ann.Flags = PdfAnnotation.FLAGS_PRINT;
            // A FreeText annotation with intent FreeTextCallout is the PDF form of a callout: a
            // text box plus a leader line given in CL.
            ann.Put(PdfName.Subtype, new PdfName("FreeText"));
            ann.Put(new PdfName("IT"), new PdfName("FreeTextCallout"));
            // BS carries the width and dash pattern from GetDashDictionary. For the two cloud
            // styles, an extra BE dictionary asks for a cloudy border with intensity 0 for Cloud1
            // and 1 for Cloud2.
            ann.Put(PdfName.Bs, GetDashDictionary(calloutAnn.BorderStyle, calloutAnn.BorderThickness));
            if (calloutAnn.BorderStyle == LineStyle.Cloud1 || calloutAnn.BorderStyle == LineStyle.Cloud2)
            {
                PdfDictionary borderStyle = new PdfDictionary();
                borderStyle.Put(PdfName.S, PdfName.C);
                borderStyle.Put(PdfName.I, new PdfNumber(calloutAnn.BorderStyle == LineStyle.Cloud1 ? 0 : 1));
                ann.Put(new PdfName("BE"), borderStyle);
            }
            PdfArray colorComponents = ColorToFloat(calloutAnn.BorderColor);
            // Under PDF/A, DA is generated through a content buffer that sets the fill color, an
            // embedded font chosen for this text and the size, followed by FormatText output. The
            // resulting default appearance therefore names an embedded font rather than the
            // standard Helvetica resource.
            if (PdfAConformance)
            {
                BaseFont bf = GetBaseFont(calloutAnn.Text);
                PdfContentByte cb = new PdfContentByte(pdfWriter);
                cb.SetRgbColorFillF(calloutAnn.BorderColor.R / 255f, calloutAnn.BorderColor.G / 255f, calloutAnn.BorderColor.B / 255f);
                cb.SetFontAndSize(bf, calloutAnn.TextSize);
                cb.FormatText(calloutAnn.Text);
                ann.Put(PdfName.Da, new PdfString(cb.ToString()));
            }
            else
            {
                // Outside PDF/A, DA uses the Helv resource, with the fill color taken from
                // BorderColor and formatted in the invariant culture so decimals use a point.
                // Example: a red border at size 12 gives "1 0 0 rg /Helv 12 Tf". DS gives the
                // matching rich-text default style.
                ann.Put(PdfName.Da, new PdfString(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} rg /Helv {3} Tf",
                    calloutAnn.BorderColor.R / 255f, calloutAnn.BorderColor.G / 255f, calloutAnn.BorderColor.B / 255f, calloutAnn.TextSize)));
                ann.Put(PdfName.Ds, new PdfString(string.Format(CultureInfo.InvariantCulture, "font:Helvetica sans-serif, {0}pt; text-align:left; color:#000000",
                    calloutAnn.TextSize)));
            }
            // Starts from the transform's rotation angle subtracted from 360 and reduced with %
            // 360, then adds a quarter turn per step of text direction. Example: angle 0 with
            // TopToBottom gives 90; angle 90 with LeftToRight gives 270.
            int textRot = (360 - this.coords.GetRotationAngle()) % 360;
            switch (calloutAnn.Direction)
            {
            case TextDirection.LeftToRight:
                //                     text angle = (360 - ccw source to target angle) mod 360
                //                                = (360 - ccw pg angle) mod 360
                //                                = (360 - (360 - cw pg angle)) mod 360 
                //                                = cw pg angle mod 360
                break;
            case TextDirection.TopToBottom:
                //                     text angle = (360 - ccw source to target angle) mod 360
                //                                = (360 - (ccw pg angle + 90)) mod 360
                //                                = (360 - (360 - cw pg angle + 90)) mod 360 +
                //                                = (cw pg angle + 90) mod 360 
                textRot += 90;
                break;
            case TextDirection.RightToLeft:
                //                     text angle = (360 - ccw source to target angle) mod 360
                //                                = (360 - (ccw pg angle + 180)) mod 360
                //                                = (360 - (360 - cw pg angle + 180)) mod 360 +
                //                                = (cw pg angle + 180) mod 360                 
                textRot += 180;
                break;
            case TextDirection.BottomToTop:
                //                     text angle = (360 - ccw source to target angle) mod 360
                //                                = (360 - (ccw pg angle + 270)) mod 360
                //                                = (360 - (360 - cw pg angle + 270)) mod 360 +
                //                                = (cw pg angle + 270) mod 360  
                textRot += 270;
                break;
            }
            ann.Put(PdfName.Rotate, new PdfNumber(textRot));
            ann.Put(PdfName.Contents, new PdfString(calloutAnn.Text, PdfObject.TEXT_UNICODE));
            // C is the box fill color here, while the text color went into DA from BorderColor.
            ann.Put(PdfName.C, ColorToFloat(calloutAnn.FillColor));
            ann.Put(PdfName.CA, new PdfNumber(GetOpacity(calloutAnn.Opacity)));
            // For a callout, LE holds a single name: the line ending drawn at the focus end of the
            // leader line, where CL starts.
            ann.Put(new PdfName("LE"), GetLineEndingStyleName(calloutAnn.FocusStyle));
            // The leader runs from the transformed focus point to the nearest corner or edge
            // midpoint of the box. CL takes four numbers: start x, start y, end x, end y.
            System.Windows.Point srcPt = coords.TransformToPdf(calloutAnn.FocusPosition);
            System.Windows.Point dstPt = FindFocusConnectionPoint(pdfRect, srcPt);
            PdfArray callout = new PdfArray();
            callout.Add(new PdfNumber(srcPt.X));
            callout.Add(new PdfNumber(srcPt.Y));
            callout.Add(new PdfNumber(dstPt.X));
            callout.Add(new PdfNumber(dstPt.Y));
            ann.Put(new PdfName("CL"), callout);
            if (calloutAnn.Creator != null)
                ann.Put(PdfName.T, new PdfString(GetCreatorName(calloutAnn.Creator, calloutAnn.Session), "UnicodeBig"));
            ann.Put(PdfName.M, new PdfDate(calloutAnn.LastModified));
            ann.Put(LfAnnId, new PdfNumber(calloutAnn.ItemId));
            pdfWriter.AddAnnotation(ann);
        }

        /// <summary>
        /// Straight-line distance, used only to compare candidate points in
        /// FindFocusConnectionPoint.
        /// </summary>
        private static double GetDistance(System.Windows.Point p1, System.Windows.Point p2)
        {
            double dx = Math.Abs(p1.X - p2.X), dy = Math.Abs(p1.Y - p2.Y);
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Chooses where a callout leader meets its box, with the four corners and four edge
        /// midpoints as candidates and the one nearest focusPt winning. The strict comparison keeps
        /// the earlier candidate on a tie, so corners beat midpoints at equal distance. Example:
        /// box (0,0)-(100,50) with focus (50,-30): the bottom midpoint (50,0) is 30 away and beats
        /// the corner (0,0) at about 58.
        /// </summary>
        private static System.Windows.Point FindFocusConnectionPoint(Rectangle rect, System.Windows.Point focusPt)
        {
            System.Windows.Point[] ptList = new System.Windows.Point[] {
                new System.Windows.Point(rect.Left, rect.Top),
                new System.Windows.Point(rect.Right, rect.Top),
                new System.Windows.Point(rect.Left, rect.Bottom),
                new System.Windows.Point(rect.Right, rect.Bottom),
                new System.Windows.Point((rect.Left + rect.Right) / 2, rect.Top),
                new System.Windows.Point((rect.Left + rect.Right) / 2, rect.Bottom),
                new System.Windows.Point(rect.Left, (rect.Top + rect.Bottom) / 2),
                new System.Windows.Point(rect.Right, (rect.Top + rect.Bottom) / 2)
            };
            int closestPt = 0;
            double dist = GetDistance(ptList[0], focusPt);
            for (int i = 1; i < ptList.Length; ++i)
            {
                double newDist = GetDistance(ptList[i], focusPt);
                if (newDist < dist)
                {
                    dist = newDist;
                    closestPt = i;
                }
            }
            return ptList[closestPt];
        }

        /// <summary>
        /// Writes the given Obnevio highlight object as a highlight annotation in the PDF. Highlights which are not annotations will be ignored.
        /// </summary>
        /// <param name="highlightAnn">The Obnevio highlight annotation being exported.</param>
        /// <param name="coords">The coordinate system translation to utilize.</param>
        /// <param name="pdfWriter">The PDF-writing object to use.</param>
        public void WriteAnnotation(HighlightAnnotation highlightAnn, LfCoordinates coords, PdfWriter pdfWriter)
        {
            // Uses the coords and pdfWriter arguments rather than the fields. An empty rectangle
            // list writes nothing.
            if (highlightAnn.ImageRectangles.Count > 0)
            {
                string creator;
                if (highlightAnn.Creator != null)
                {
                    creator = GetCreatorName(highlightAnn.Creator, highlightAnn.Session);
                }
                else
                {
                    creator = null;
                }
                // Under PDF/A, GetOpacity forces 1, which would make WriteRectangles' boxes opaque
                // over the page content. A Highlight markup with left-to-right quads is written
                // there instead. Otherwise each rectangle becomes a filled square at 50 percent
                // opacity.
                if (isPdfAConformant)
                {
                    WriteMarkup(highlightAnn.ItemId, PdfAnnotation.MARKUP_HIGHLIGHT, highlightAnn.Color, creator, highlightAnn.Comment, highlightAnn.LastModified, highlightAnn.ImageRectangles, coords, pdfWriter, TextDirection.LeftToRight);
                }
                else
                {
                    WriteRectangles(highlightAnn.ItemId, highlightAnn.Color, creator, highlightAnn.Comment, highlightAnn.LastModified, highlightAnn.ImageRectangles, coords, pdfWriter, 50);
                }
            }
        }

        /// <summary>
        /// Writes the given Obnevio LineAnnotation object as a PDF annotation.
        /// </summary>
        /// <param name="lineAnn">The Obnevio LineAnnotation object to write to the PDF.</param>
        public void WriteAnnotation(LineAnnotation lineAnn)
        {
            // Both endpoints are mapped first. The annotation rectangle is their bounding box,
            // built by ordering each axis so Rectangle receives lower-left before upper-right.
            System.Windows.Point start = this.coords.TransformToPdf(lineAnn.BeginPosition);
            System.Windows.Point end = this.coords.TransformToPdf(lineAnn.EndPosition);

            float minX, minY, maxX, maxY;
            if (start.X < end.X)
            {
                minX = (float)start.X;
                maxX = (float)end.X;
            }
            else
            {
                minX = (float)end.X;
                maxX = (float)start.X;
            }

            if (start.Y < end.Y)
            {
                minY = (float)start.Y;
                maxY = (float)end.Y;
            }
            else
            {
                minY = (float)end.Y;
                maxY = (float)start.Y;
            }

            Rectangle rect = new Rectangle(minX, minY, maxX, maxY);

            // CreateLine stores the actual endpoints in the annotation; the rectangle only bounds
            // them.
            PdfAnnotation ann = PdfAnnotation.CreateLine(pdfWriter, rect, lineAnn.Comment, (float)start.X, (float)start.Y, (float)end.X, (float)end.Y);
            ann.Flags = PdfAnnotation.FLAGS_PRINT;
            ann.Put(PdfName.C, ColorToFloat(lineAnn.Color));
            // IC is the interior color used to fill closed line endings, taken from EndColor.
            ann.Put(new PdfName("IC"), ColorToFloat(lineAnn.EndColor));
            ann.Put(PdfName.CA, new PdfNumber(GetOpacity(lineAnn.Opacity)));
            ann.Put(PdfName.Bs, GetDashDictionary(lineAnn.Style, lineAnn.Thickness));
            if (lineAnn.Style == LineStyle.Cloud1 || lineAnn.Style == LineStyle.Cloud2)
            {
                PdfDictionary borderStyle = new PdfDictionary();
                borderStyle.Put(PdfName.S, PdfName.C);
                borderStyle.Put(PdfName.I, new PdfNumber(lineAnn.Style == LineStyle.Cloud1 ? 0 : 1));
                ann.Put(new PdfName("BE"), borderStyle);
            }
            // LE lists two names: the ending at the begin point, then the ending at the end point.
            PdfArray endArr = new PdfArray();
            endArr.Add(GetLineEndingStyleName(lineAnn.BeginStyle));
            endArr.Add(GetLineEndingStyleName(lineAnn.EndStyle));
            ann.Put(new PdfName("LE"), endArr);
            if (lineAnn.Creator != null)
                ann.Put(PdfName.T, new PdfString(GetCreatorName(lineAnn.Creator, lineAnn.Session), "UnicodeBig"));
            ann.Put(PdfName.M, new PdfDate(lineAnn.LastModified));
            ann.Put(LfAnnId, new PdfNumber(lineAnn.ItemId));
            pdfWriter.AddAnnotation(ann);
        }

        /// <summary>
        /// Writes the given Obnevio NoteAnnotation object as a PDF annotation.
        /// </summary>
        /// <param name="noteAnn">The Obnevio NoteAnnotation object to write to the PDF.</param>
        public void WriteAnnotation(NoteAnnotation noteAnn)
        {
            // The icon rectangle is 36 by 36 PDF units centered on the transformed position. The
            // offsets are applied after transformation, so the icon size does not depend on the
            // coordinate scale.
            System.Windows.Point pos = coords.TransformToPdf(noteAnn.Position);

            // Unlike the other overloads, a missing creator gives an empty author string rather
            // than omitting it.
            String author = noteAnn.Creator == null ? "" : GetCreatorName(noteAnn.Creator, noteAnn.Session);
            PdfAnnotation annot = PdfAnnotation.CreateText(pdfWriter, new Rectangle((float)pos.X - 18, (float)pos.Y - 18, (float)pos.X + 18, (float)pos.Y + 18), author, noteAnn.Text, false, null);
            // Only PDF/A output sets the Print flag here; otherwise notes keep the flags
            // CreateText gives them.
            if (PdfAConformance)
            {
                annot.Flags = PdfAnnotation.FLAGS_PRINT;
            }
            annot.Put(PdfName.C, ColorToFloat(noteAnn.Color));
            annot.Put(PdfName.M, new PdfDate(noteAnn.LastModified));
            annot.Put(LfAnnId, new PdfNumber(noteAnn.ItemId));
            pdfWriter.AddAnnotation(annot);
        }

        /// <summary>
        /// Writes the given Obnevio MultipointAnnotation object to the PDF as a Freehand annotation.
        /// </summary>
        /// <param name="multiPtAnn">The Obnevio MultipointAnnotation object to write to the PDF.</param>
        public void WriteAnnotation(MultipointAnnotation multiPtAnn)
        {
            // Points is one list in which LfPoint.Break separates strokes. This loop splits it
            // into runs and drops empty runs caused by leading, trailing or repeated breaks.
            // Example: A, B, Break, Break, C gives the runs [A, B] and [C].
            List<LfPoint[]> ptsArrays = new List<LfPoint[]>();
            List<LfPoint> curPts = new List<LfPoint>();
            foreach (LfPoint currPt in multiPtAnn.Points)
            {
                if (currPt.Equals(LfPoint.Break))
                {
                    if (curPts.Count > 0)
                    {
                        ptsArrays.Add(curPts.ToArray());
                    }
                    curPts.Clear();
                }
                else
                {
                    curPts.Add(currPt);
                }
            }
            if (curPts.Count > 0)
            {
                ptsArrays.Add(curPts.ToArray());
            }
            // Each run becomes its own PDF annotation carrying the same item id, and the private
            // overloads skip runs shorter than two points. Annotation types other than FreeHand
            // and Polyline write nothing. The casts rely on the runtime type matching
            // AnnotationType.
            foreach (LfPoint[] pts in ptsArrays)
            {
                if (multiPtAnn.AnnotationType == AnnotationType.FreeHand)
                {
                    WriteAnnotation(((FreeHandAnnotation)multiPtAnn), pts);
                }
                else if (multiPtAnn.AnnotationType == AnnotationType.Polyline)
                {
                    WriteAnnotation((PolylineAnnotation)multiPtAnn, pts);
                }
            }
        }

        /// <summary>
        /// Writes the given Obnevio RectangleAnnotation object as a PDF square or circle annotation.
        /// </summary>
        /// <param name="rectAnn">The Obnevio RectangleAnnotation object to write to the PDF.</param>
        public void WriteAnnotation(RectangleAnnotation rectAnn)
        {
            // CreateSquareCircle makes a Square when Style is BoxStyle.Rectangle and a Circle for
            // any other style, inscribed in the transformed rectangle.
            Rectangle pdfRect = this.coords.TransformToPdf(rectAnn.Coordinates);
            PdfAnnotation annot = PdfAnnotation.CreateSquareCircle(pdfWriter, pdfRect, rectAnn.Comment, rectAnn.Style == BoxStyle.Rectangle);
            annot.Flags = PdfAnnotation.FLAGS_PRINT;
            annot.Put(PdfName.Bs, GetDashDictionary(rectAnn.BorderStyle, rectAnn.BorderThickness));
            if (rectAnn.BorderStyle == LineStyle.Cloud1 || rectAnn.BorderStyle == LineStyle.Cloud2)
            {
                PdfDictionary borderStyle = new PdfDictionary();
                borderStyle.Put(PdfName.S, PdfName.C);
                borderStyle.Put(PdfName.I, new PdfNumber(rectAnn.BorderStyle == LineStyle.Cloud1 ? 0 : 1));
                annot.Put(new PdfName("BE"), borderStyle);
            }
            // C is the border color and IC the interior fill; a transparent color becomes an empty
            // array, which PDF reads as no color.
            annot.Put(PdfName.C, ColorToFloat(rectAnn.BorderColor));
            annot.Put(new PdfName("IC"), ColorToFloat(rectAnn.FillColor));
            annot.Put(PdfName.CA, new PdfNumber(GetOpacity(rectAnn.Opacity)));
            if (rectAnn.Creator != null)
                annot.Put(PdfName.T, new PdfString(GetCreatorName(rectAnn.Creator, rectAnn.Session), "UnicodeBig"));
            annot.Put(PdfName.M, new PdfDate(rectAnn.LastModified));
            annot.Put(LfAnnId, new PdfNumber(rectAnn.ItemId));
            pdfWriter.AddAnnotation(annot);
        }

        /// <summary>
        /// Writes the given Obnevio RedactionAnnotation object as a PDF square annotation.
        /// </summary>
        /// <param name="redactionAnn">The Obnevio RedactionAnnotation object to write to the PDF.</param>
        public void WriteAnnotation(RedactionAnnotation redactionAnn)
        {
            // Redactions are left out entirely unless the constructor was told to include them.
            if (!this.includeRedactions)
            {
                return;
            }

            if (redactionAnn.ImageRectangles.Count > 0)
            {
                // The fill is one of two fixed colors, chosen by IsWhiteout.
                LfColor rgb = LfColor.FromArgb(redactionAnn.IsWhiteout ? 14211288 : 10526880);
                string creator;
                if (redactionAnn.Creator != null)
                {
                    creator = GetCreatorName(redactionAnn.Creator, redactionAnn.Session);
                }
                else
                {
                    creator = null;
                }
                // Drawn as filled squares at 50 percent opacity, so outside PDF/A the page content
                // underneath stays partly visible; under PDF/A, GetOpacity makes them opaque.
                WriteRectangles(redactionAnn.ItemId, rgb, creator, redactionAnn.Comment, redactionAnn.LastModified, redactionAnn.ImageRectangles, coords, pdfWriter, 50);
            }
        }

        /// <summary>
        /// Writes the given Obnevio StampAnnotation object as a stamp annotation in the PDF. The annotation must be passed the <paramref name="rotateAngle"/> of the page it is a part of.
        /// </summary>
        /// <param name="stampAnn">The Obnevio stamp annotation to write.</param>
        /// <param name="rotateAngle">The rotation of the page the annotation belongs to in degrees clockwise from upright.</param>
        public void WriteAnnotation(StampAnnotation stampAnn, int rotateAngle)
        {
            int stampWidth;
            int stampHeight;
            Image stampImage = null;

            // Image bytes on the annotation take priority; otherwise a positive StampId is looked
            // up through Stamp.GetInfo; with neither, the stamp is skipped.
            if (stampAnn.Bitmap != null && stampAnn.Bitmap.Length > 0)
            {
                stampImage = LoadStampImage(stampAnn.Bitmap, stampAnn.Color, PdfAConformance, out stampWidth, out stampHeight);
            }
            else if (stampAnn.StampId > 0)
            {
                stampImage = LoadStampImage(Stamp.GetInfo(stampAnn.StampId, stampAnn.Session), stampAnn.Color, PdfAConformance, out stampWidth, out stampHeight);
            }
            else
            {
                return;
            }

            // Same net-rotation rule as the bitmap overload. Example: stamp rotation 270 on an
            // upright page gives 450 % 360 = 90.
            int rotation = (720 - stampAnn.Rotation - rotateAngle) % 360;

            //Rotate the stamp so that it has the proper alignment when we color it. We only need this matrix to rotate the image not scale.
            float rad = rotation * 2 * (float)Math.PI / 360f;
            float cos = (float)Math.Cos(rad);
            float sin = (float)Math.Sin(rad);

            //Take out any offset needed to get the rotated stamp in the right position.
            float stampImgWidth = stampImage.Width;
            float stampImgHeight = stampImage.Height;
            // Offsets pull the rotated stamp back into positive space, as in the bitmap overload.
            // Example at 180 degrees (cos -1, sin 0) with a 200 by 100 image: the x values -200,
            // -200 and 0 give dx = 200, and the y values 0, -100 and -100 give dy = 100.
            float dx = (float)(-Math.Min(Math.Min(Math.Min(stampImgWidth * cos, stampImgWidth * cos - stampImgHeight * sin), -stampImgHeight * sin), 0));
            float dy = (float)(-Math.Min(Math.Min(Math.Min(stampImgWidth * sin, stampImgWidth * sin + stampImgHeight * cos), stampImgHeight * cos), 0));
            stampImage.SetAbsolutePosition(0, 0);

            PdfAppearance app = pdfWriter.DirectContent.CreateAppearance(stampImage.Width, stampImage.Height);
            PdfGState gstate = new PdfGState();
            gstate.FillOpacity = GetOpacity(stampAnn.Opacity);
            app.SetGState(gstate);
            app.AddImage(stampImage);
            app.SetMatrix(cos, sin, -sin, cos, dx, dy);
            Rectangle pdfRect = coords.TransformToPdf(stampAnn.Coordinates);
            // A fresh GUID names each stamp; the appearance stream, not the name, decides what is
            // drawn.
            PdfAnnotation ann = PdfAnnotation.CreateStamp(pdfWriter, pdfRect, stampAnn.Comment, Guid.NewGuid().ToString());
            ann.Flags = PdfAnnotation.FLAGS_PRINT | PdfAnnotation.FLAGS_LOCKED;
            ann.SetAppearance(PdfAnnotation.AppearanceNormal, app);

            if (stampAnn.Creator != null)
                ann.Put(PdfName.T, new PdfString(GetCreatorName(stampAnn.Creator, stampAnn.Session), "UnicodeBig"));
            ann.Put(PdfName.M, new PdfDate(stampAnn.LastModified));
            ann.Put(LfAnnId, new PdfNumber(stampAnn.ItemId));
            ann.Put(PdfName.Rotate, new PdfNumber(rotation));
            pdfWriter.AddAnnotation(ann);
        }

        /// <summary>
        /// Overload for library stamps: takes the image bytes from the StampInfo and defers to the
        /// byte-array version.
        /// </summary>
        private static Image LoadStampImage(StampInfo stampInfo, LfColor stampColor, bool pdfa, out int stampWidth, out int stampHeight)
        {
            return LoadStampImage(stampInfo.ImageData, stampColor, pdfa, out stampWidth, out stampHeight);
        }

        /// <summary>
        /// Builds an iTextSharp image from stamp bytes tinted with stampColor by
        /// AnnotationRenderer.LoadStampImage, and reports the pixel size. The finally block
        /// disposes whichever intermediate bitmap is still referenced, on success or failure. The
        /// returned image is built from the encoded stream rather than from those bitmaps.
        /// </summary>
        private static Image LoadStampImage(byte[] imageData, LfColor stampColor, bool pdfa, out int stampWidth, out int stampHeight)
        {
            LfiBitmapSource imgBmp = null;
            LfiFormatConvertedBitmap formatBmp = null;
            try
            {
                imgBmp = AnnotationRenderer.LoadStampImage(imageData, stampColor);
                // Outside PDF/A, the bitmap is converted to Pbgra32 using its first palette entry,
                // so a palette must exist. After conversion the source is disposed, imgBmp takes
                // over the converted bitmap and formatBmp is cleared, so the finally block
                // disposes it exactly once.
                if (!pdfa)
                {
                    formatBmp = new LfiFormatConvertedBitmap(
                        imgBmp,
                        System.Windows.Media.PixelFormats.Pbgra32,
                        imgBmp.Palette.Colors[0]);
                    imgBmp.Dispose();
                    imgBmp = formatBmp;
                    formatBmp = null;
                }
                // Encoded as a single-frame TIFF with the CcittT32d codec and rewound for
                // Image.GetInstance, as in the bitmap overload.
                MemoryStream imgStream = new MemoryStream();
                var encoder = new LfiBitmapEncoder(LfiContainerFormat.Tiff);
                var encoderFrame = new LfiBitmapFrame(imgBmp);
                encoderFrame.Codec = LfiBitmapCodec.CcittT32d;
                encoder.Frames.Add(encoderFrame);
                encoder.Save(imgStream);
                imgStream.Seek(0, SeekOrigin.Begin);
                // The pixel size is read here, before the finally block disposes the bitmap.
                stampWidth = imgBmp.PixelWidth;
                stampHeight = imgBmp.PixelHeight;
                Image bmp = iTextSharp.text.Image.GetInstance(imgStream);
                // Under PDF/A the soft mask is switched off, since PDF/A-1 forbids transparency.
                if (pdfa)
                {
                    bmp.Smask = false;
                }
                return bmp;
            }
            finally
            {
                if (imgBmp != null)
                {
                    imgBmp.Dispose();
                }
                if (formatBmp != null)
                {
                    formatBmp.Dispose();
                }
            }
        }

        /// <summary>
        /// Writes the given Obnevio StrikeoutAnnotation object as a PDF strikeout annotation.
        /// </summary>
        /// <param name="strikeoutAnn">The Obnevio StrikeoutAnnotation object being exported.</param>
        public void WriteAnnotation(StrikeoutAnnotation strikeoutAnn)
        {
            // The strikeout keeps the annotation's text direction, which sets the quad point order
            // in RectsToQuads. An empty rectangle list writes nothing.
            if (strikeoutAnn.ImageRectangles.Count > 0)
            {
                string creator;
                if (strikeoutAnn.Creator != null)
                {
                    creator = GetCreatorName(strikeoutAnn.Creator, strikeoutAnn.Session);
                }
                else
                {
                    creator = null;
                }
                WriteMarkup(strikeoutAnn.ItemId, PdfAnnotation.MARKUP_STRIKEOUT, strikeoutAnn.Color, creator, strikeoutAnn.Comment, strikeoutAnn.LastModified, strikeoutAnn.ImageRectangles, coords, pdfWriter, strikeoutAnn.Direction);
            }
        }

        /// <summary>
        /// Writes the given Obnevio TextboxAnnotation object as a PDF annotation.
        /// </summary>
        /// <param name="textboxAnn">The Obnevio TextboxAnnotation object to write to the PDF.</param>
        public void WriteAnnotation(TextBoxAnnotation textboxAnn)
        {
            // Builds the same FreeText structure as the callout overload, minus the callout
            // intent, leader line and line ending.
            Rectangle pdfRect = this.coords.TransformToPdf(textboxAnn.Coordinates);
            PdfAnnotation ann = new PdfAnnotation(pdfWriter, pdfRect);
            ann.Put(PdfName.Subtype, PdfName.Freetext);
            ann.Flags = PdfAnnotation.FLAGS_PRINT;
            PdfArray borderColor = ColorToFloat(textboxAnn.BorderColor);
            // Under PDF/A, DA names an embedded font chosen for this text; otherwise it uses the
            // Helv resource with invariant-culture numbers plus a DS style string.
            if (PdfAConformance)
            {
                BaseFont bf = GetBaseFont(textboxAnn.Text);
                PdfContentByte cb = new PdfContentByte(pdfWriter);
                cb.SetRgbColorFillF(textboxAnn.BorderColor.R / 255f, textboxAnn.BorderColor.G / 255f, textboxAnn.BorderColor.B / 255f);
                cb.SetFontAndSize(bf, textboxAnn.TextSize);
                cb.FormatText(textboxAnn.Text);
                ann.Put(PdfName.Da, new PdfString(cb.ToString()));
            }
            else
            {
                ann.Put(PdfName.Da, new PdfString(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} rg /Helv {3} Tf",
                    textboxAnn.BorderColor.R / 255f, textboxAnn.BorderColor.G / 255f, textboxAnn.BorderColor.B / 255f, textboxAnn.TextSize)));
                ann.Put(PdfName.Ds, new PdfString(string.Format(CultureInfo.InvariantCulture, "font: Helvetica, sans-serif {0}pt; text-align:left; color:#000000",
                    textboxAnn.TextSize)));
            }
            // Same rotation rule as the callout: the transform's angle subtracted from 360, then a
            // quarter turn added per text-direction step.
            int textRot = (360 - this.coords.GetRotationAngle()) % 360;
            switch (textboxAnn.Direction)
            {
            case TextDirection.LeftToRight:
                //                     text angle = (360 - ccw source to target angle) mod 360
                //                                = (360 - ccw pg angle) mod 360
                //                                = (360 - (360 - cw pg angle)) mod 360 
                //                                = cw pg angle mod 360
                break;
            case TextDirection.TopToBottom:
                //                     text angle = (360 - ccw source to target angle) mod 360
                //                                = (360 - (ccw pg angle + 90)) mod 360
                //                                = (360 - (360 - cw pg angle + 90)) mod 360 +
                //                                = (cw pg angle + 90) mod 360 
                textRot += 90;
                break;
            case TextDirection.RightToLeft:
                //                     text angle = (360 - ccw source to target angle) mod 360
                //                                = (360 - (ccw pg angle + 180)) mod 360
                //                                = (360 - (360 - cw pg angle + 180)) mod 360 +
                //                                = (cw pg angle + 180) mod 360                 
                textRot += 180;
                break;
            case TextDirection.BottomToTop:
                //                     text angle = (360 - ccw source to target angle) mod 360
                //                                = (360 - (ccw pg angle + 270)) mod 360
                //                                = (360 - (360 - cw pg angle + 270)) mod 360 +
                //                                = (cw pg angle + 270) mod 360  
                textRot += 270;
                break;
            }
            ann.Put(PdfName.Rotate, new PdfNumber(textRot));
            ann.Put(PdfName.Contents, new PdfString(textboxAnn.Text, PdfObject.TEXT_UNICODE));
            ann.Put(PdfName.Bs, GetDashDictionary(textboxAnn.BorderStyle, textboxAnn.BorderThickness));
            if (textboxAnn.BorderStyle == LineStyle.Cloud1 || textboxAnn.BorderStyle == LineStyle.Cloud2)
            {
                PdfDictionary borderStyle = new PdfDictionary();
                borderStyle.Put(PdfName.S, PdfName.C);
                borderStyle.Put(PdfName.I, new PdfNumber(textboxAnn.BorderStyle == LineStyle.Cloud1 ? 0 : 1));
                ann.Put(new PdfName("BE"), borderStyle);
            }
            ann.Put(PdfName.C, ColorToFloat(textboxAnn.FillColor));
            ann.Put(PdfName.CA, new PdfNumber(GetOpacity(textboxAnn.Opacity)));
            if (textboxAnn.Creator != null)
                ann.Put(PdfName.T, new PdfString(GetCreatorName(textboxAnn.Creator, textboxAnn.Session), "UnicodeBig"));
            ann.Put(PdfName.M, new PdfDate(textboxAnn.LastModified));
            ann.Put(LfAnnId, new PdfNumber(textboxAnn.ItemId));
            pdfWriter.AddAnnotation(ann);
        }

        /// <summary>
        /// Writes the given Obnevio UnderlineAnnotation object as a PDF Underline annotation.
        /// </summary>
        /// <param name="ulineAnn">The Obnevio UnderlineAnnotation object to write to the PDF.</param>
        public void WriteAnnotation(UnderlineAnnotation ulineAnn)
        {
            // Underlines keep the annotation's text direction for quad ordering; an empty
            // rectangle list writes nothing.
            if (ulineAnn.ImageRectangles.Count > 0)
            {
                string creator;
                if (ulineAnn.Creator != null)
                {
                    creator = GetCreatorName(ulineAnn.Creator, ulineAnn.Session);
                }
                else
                {
                    creator = null;
                }
                WriteMarkup(ulineAnn.ItemId, PdfAnnotation.MARKUP_UNDERLINE, ulineAnn.Color, creator, ulineAnn.Comment, ulineAnn.LastModified, ulineAnn.ImageRectangles, coords, pdfWriter, ulineAnn.Direction);
            }
        }

        #endregion public methods for "out of place" annotations

        #region private methods for writing individual annotations
        /// <summary>
        /// Writes the given Obnevio PolylineAnnotation object as a PDF annotation.
        /// </summary>
        /// <param name="polyAnn">The Obnevio PolylineAnnotation object to write to the PDF.</param>
        /// <param name="points">Array of points specifying the polyline.</param>
        private void WriteAnnotation(PolylineAnnotation polyAnn, LfPoint[] points)
        {
            // Polyline and polygon annotations are left out of PDF/A output, and a run of fewer
            // than two points is skipped.
            if (PdfAConformance) //This type of annotation is not written for PDF/A
            {
                return;
            }
            if (points.Length < 2)
            {
                return;
            }

            // The bounds and the flat Vertices list (x1 y1 x2 y2 ...) are built in one pass over
            // the transformed points, with the first point seeding all four bounds. The else-if is
            // enough because, once seeded, a coordinate cannot be below the minimum and above the
            // maximum at the same time.
            float minX = 0, minY = 0, maxX = 0, maxY = 0;
            PdfArray allPoints = new PdfArray();
            for (int i = 0; i < points.Length; ++i)
            {
                System.Windows.Point transPt = coords.TransformToPdf(points[i]);
                if (i == 0)
                {
                    minX = maxX = (float)transPt.X;
                    minY = maxY = (float)transPt.Y;
                }
                else
                {
                    if (transPt.X < minX) minX = (float)transPt.X;
                    else if (transPt.X > maxX) maxX = (float)transPt.X;

                    if (transPt.Y < minY) minY = (float)transPt.Y;
                    else if (transPt.Y > maxY) maxY = (float)transPt.Y;
                }

                allPoints.Add(new PdfNumber(transPt.X));
                allPoints.Add(new PdfNumber(transPt.Y));
            }

            PdfAnnotation polyFile = new PdfAnnotation(pdfWriter, new Rectangle(minX, minY, maxX, maxY));
            polyFile.Flags = PdfAnnotation.FLAGS_PRINT;
            // A filled shape becomes a closed Polygon with IC as its fill; otherwise it is an open
            // PolyLine.
            if (polyAnn.FillStyle != FillStyle.None)
            {
                polyFile.Put(PdfName.Subtype, Polygon);
                polyFile.Put(new PdfName("IC"), ColorToFloat(polyAnn.FillColor));
            }
            else
            {
                polyFile.Put(PdfName.Subtype, PolyLine);
            }
            polyFile.Put(Vertices, allPoints);
            PdfArray colorArr = ColorToFloat(polyAnn.Color);
            polyFile.Put(PdfName.C, colorArr);
            polyFile.Put(PdfName.CA, new PdfNumber(GetOpacity(polyAnn.Opacity)));
            polyFile.Put(PdfName.Bs, GetDashDictionary(polyAnn.Style, polyAnn.Thickness));
            if (polyAnn.Style == LineStyle.Cloud1 || polyAnn.Style == LineStyle.Cloud2)
            {
                PdfDictionary borderStyle = new PdfDictionary();
                borderStyle.Put(PdfName.S, PdfName.C);
                borderStyle.Put(PdfName.I, new PdfNumber(polyAnn.Style == LineStyle.Cloud1 ? 0 : 1));
                polyFile.Put(new PdfName("BE"), borderStyle);
            }
            if (polyAnn.Creator != null)
                polyFile.Put(PdfName.T, new PdfString(GetCreatorName(polyAnn.Creator, polyAnn.Session), "UnicodeBig"));
            polyFile.Put(PdfName.M, new PdfDate(polyAnn.LastModified));
            polyFile.Put(LfAnnId, new PdfNumber(polyAnn.ItemId));
            pdfWriter.AddAnnotation(polyFile);
        }

        /// <summary>
        /// Writes the given Obnevio FreeHandAnnotation object as a PDF annotation.
        /// </summary>
        /// <param name="freehandAnn">The Obnevio FreeHandAnnotation object to write to the PDF.</param>
        /// <param name="points">Array of points specifying the freehand stroke.</param>
        private void WriteAnnotation(FreeHandAnnotation freehandAnn, LfPoint[] points)
        {
            // Runs shorter than two points are skipped; unlike polylines, ink annotations are
            // still written under PDF/A.
            if (points.Length < 2)
            {
                return;
            }

            float minX = 0, minY = 0, maxX = 0, maxY = 0;
            PdfArray arrOfArrOfPts = new PdfArray();
            PdfArray actArr = null;
            // actArr is created on the first point only, so InkList always holds exactly one
            // stroke containing every point. Separate strokes arrive as separate calls from the
            // MultipointAnnotation overload.
            for (int i = 0; i < points.Length; ++i)
            {
                System.Windows.Point transPt = coords.TransformToPdf(points[i]);
                if (i == 0)
                {
                    minX = maxX = (float)transPt.X;
                    minY = maxY = (float)transPt.Y;
                }
                else
                {
                    if (transPt.X < minX) minX = (float)transPt.X;
                    else if (transPt.X > maxX) maxX = (float)transPt.X;

                    if (transPt.Y < minY) minY = (float)transPt.Y;
                    else if (transPt.Y > maxY) maxY = (float)transPt.Y;
                }
                if (actArr == null)
                {
                    actArr = new PdfArray();
                    arrOfArrOfPts.Add(actArr);
                }

                actArr.Add(new PdfNumber(transPt.X));
                actArr.Add(new PdfNumber(transPt.Y));
            }
            PdfAnnotation freehandFile = new PdfAnnotation(pdfWriter, new Rectangle(minX, minY, maxX, maxY));

            freehandFile.Flags = PdfAnnotation.FLAGS_PRINT;
            freehandFile.Put(PdfName.Subtype, PdfName.Ink);
            freehandFile.Put(PdfName.Inklist, arrOfArrOfPts);
            PdfArray colorArr = ColorToFloat(freehandAnn.Color);
            freehandFile.Put(PdfName.C, colorArr);
            // The stroke color is used for both C and IC.
            freehandFile.Put(new PdfName("IC"), colorArr);
            freehandFile.Put(PdfName.CA, new PdfNumber(GetOpacity(freehandAnn.Opacity)));
            // Border array [0 0 width]: no corner rounding, with the width a quarter of Thickness.
            // Example: Thickness 8 gives a width of 2.
            PdfArray borderStyle = new PdfArray();
            borderStyle.Add(new PdfNumber(0));
            borderStyle.Add(new PdfNumber(0));
            borderStyle.Add(new PdfNumber(freehandAnn.Thickness * 0.25f));
            freehandFile.Put(PdfName.Border, borderStyle);
            if (freehandAnn.Creator != null)
                freehandFile.Put(PdfName.T, new PdfString(GetCreatorName(freehandAnn.Creator, freehandAnn.Session), "UnicodeBig"));
            freehandFile.Put(PdfName.M, new PdfDate(freehandAnn.LastModified));
            freehandFile.Put(LfAnnId, new PdfNumber(freehandAnn.ItemId));
            pdfWriter.AddAnnotation(freehandFile);
        }
        #endregion Private methods for writing individual annotations

        #region private helper methods
        /// <summary>
        /// Converts a stored percentage to the scale PDF uses for CA and fill opacity. Example: 50
        /// gives 0.5 and 100 gives 1. Under PDF/A it returns 1 whatever the input.
        /// </summary>
        private float GetOpacity(int raw)
        {
            if (PdfAConformance)
            {
                return 1; //PDF/A-1a says there must be no transparency.
            }
            return (raw / 100f);
        }

        /// <summary>
        /// Picks the embedded font that Fonts would use for this text and returns its BaseFont,
        /// computing one when the Font has none. Null text is treated as empty, and only the first
        /// chunk's font is used. It is called only on PDF/A paths, where the constructor has set
        /// Fonts.
        /// </summary>
        private BaseFont GetBaseFont(string text)
        {
            Phrase phrase = Fonts.ProcessEmbedded(text ?? "");
            Chunk chunk = (Chunk)phrase.Chunks[0];
            Font font = chunk.Font;
            return font.BaseFont ?? font.GetCalculatedBaseFont(true);
        }

        /// <summary>
        /// Per-instance cache of resolved author names keyed by security identifier, guarded by
        /// locking on the dictionary itself.
        /// </summary>
        private Dictionary<System.Security.Principal.SecurityIdentifier, string> sidToName = new Dictionary<System.Security.Principal.SecurityIdentifier, string>();

        /// <summary>
        /// Returns the cached name, or resolves it through AccountReference and caches it.
        /// Resolution runs outside the lock, so two threads can resolve the same SID at once, and
        /// the later store overwrites the earlier one. Any exception yields an empty string that is
        /// not cached, so a later call tries again.
        /// </summary>
        private string GetCreatorName(System.Security.Principal.SecurityIdentifier sid, Session session)
        {
            try
            {
                lock (sidToName)
                {
                    string val;
                    if (sidToName.TryGetValue(sid, out val))
                    {
                        return val;
                    }
                }
                string name = new AccountReference(sid, session).ToString();
                lock (sidToName)
                {
                    sidToName[sid] = name;
                }
                return name;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Writes one Square annotation per rectangle, each bordered and filled with the same
        /// color. The boxes share the same item-id, color, author and date objects. opacity is a
        /// percentage run through GetOpacity; both callers pass 50. Uses the coords and pdfWriter
        /// arguments rather than the fields.
        /// </summary>
        private void WriteRectangles(int itemId, LfColor color, string creator, string comment, DateTime lastModified, IEnumerable<LfRectangle> rects, LfCoordinates coords, PdfWriter pdfWriter, int opacity)
        {
            PdfNumber pdfItemId = new PdfNumber(itemId);
            PdfArray pdfColor = ColorToFloat(color);
            PdfString pdfCreator = creator != null ? new PdfString(creator, "UnicodeBig") : null;
            PdfString pdfLastModified = new PdfDate(lastModified);
            foreach (LfRectangle imgRect in rects)
            {
                Rectangle pdfRect = coords.TransformToPdf(imgRect);
                PdfAnnotation box = PdfAnnotation.CreateSquareCircle(pdfWriter, pdfRect, comment, true);
                box.Flags = PdfAnnotation.FLAGS_PRINT;
                box.Put(PdfName.C, pdfColor);
                box.Put(new PdfName("IC"), pdfColor);
                box.Put(PdfName.CA, new PdfNumber(GetOpacity(opacity)));
                box.Flags = PdfAnnotation.FLAGS_PRINT;
                if (pdfCreator != null)
                    box.Put(PdfName.T, pdfCreator);
                box.Put(PdfName.M, pdfLastModified);
                box.Put(LfAnnId, pdfItemId);
                pdfWriter.AddAnnotation(box);
            }
        }

        /// <summary>
        /// Writes a single markup annotation covering all rectangles. RectsToQuads gives the union
        /// rectangle for Rect plus eight quad numbers per input rectangle. Callers check for at
        /// least one rectangle first, since an empty list yields a null rectangle.
        /// </summary>
        private static void WriteMarkup(int itemId, int annType, LfColor color, string creator, string comment, DateTime lastModified, IList<LfRectangle> imageRects, LfCoordinates coords, PdfWriter pdfWriter, TextDirection direction)
        {
            Rectangle[] pdfRects;
            float[] quads;
            Rectangle markRect = RectsToQuads(coords, imageRects, direction, out pdfRects, out quads);
            PdfAnnotation markup = PdfAnnotation.CreateMarkup(pdfWriter, markRect, comment, annType, quads);
            markup.Flags = PdfAnnotation.FLAGS_PRINT;
            markup.Put(PdfName.C, ColorToFloat(color));
            if (creator != null)
                markup.Put(PdfName.T, new PdfString(creator));
            markup.Put(PdfName.M, new PdfDate(lastModified));
            markup.Put(LfAnnId, new PdfNumber(itemId));
            pdfWriter.AddAnnotation(markup);
        }

        /// <summary>
        /// LfColor.TRANSPARENT maps to an empty array, which PDF treats as no color for C and IC.
        /// Any other color becomes its RGB components divided by 255, with alpha dropped. Example:
        /// (255, 128, 0) gives [1, about 0.502, 0].
        /// </summary>
        private static PdfArray ColorToFloat(LfColor color)
        {
            if (color == LfColor.TRANSPARENT)
            {
                return new PdfArray();
            }
            return new PdfArray(new float[] { color.R / 255f, color.G / 255f, color.B / 255f });
        }

        /// <summary>
        /// Builds a border-style dictionary. W is a quarter of thickness, and any non-solid style
        /// sets S to D with a dash array scaled by that width. Example: thickness 4 gives W 1,
        /// Dashes gives [3 1] and DashDotDot gives [3 1 1 1 1 1]. Styles without a case here, such
        /// as the cloud styles, still get S D with an empty dash array; callers add the cloud look
        /// through a separate BE dictionary.
        /// </summary>
        private static PdfDictionary GetDashDictionary(LineStyle style, int thickness)
        {
            PdfDictionary borderStyle = new PdfDictionary();
            float calcThickness = thickness * 0.25f;
            borderStyle.Put(PdfName.W, new PdfNumber(calcThickness));
            if (style != LineStyle.Solid)
            {
                borderStyle.Put(PdfName.S, PdfName.D);
                PdfArray dashArr = new PdfArray();
                switch (style)
                {
                case LineStyle.Dashes:
                    dashArr.Add(new PdfNumber(3f * calcThickness));
                    dashArr.Add(new PdfNumber(1f * calcThickness));
                    break;
                case LineStyle.Dots:
                    dashArr.Add(new PdfNumber(1f * calcThickness));
                    dashArr.Add(new PdfNumber(1f * calcThickness));
                    break;
                case LineStyle.DashDot:
                    dashArr.Add(new PdfNumber(3f * calcThickness));
                    dashArr.Add(new PdfNumber(1f * calcThickness));
                    dashArr.Add(new PdfNumber(1f * calcThickness));
                    dashArr.Add(new PdfNumber(1f * calcThickness));
                    break;
                case LineStyle.DashDotDot:
                    dashArr.Add(new PdfNumber(3f * calcThickness));
                    dashArr.Add(new PdfNumber(1f * calcThickness));
                    dashArr.Add(new PdfNumber(1f * calcThickness));
                    dashArr.Add(new PdfNumber(1f * calcThickness));
                    dashArr.Add(new PdfNumber(1f * calcThickness));
                    dashArr.Add(new PdfNumber(1f * calcThickness));
                    break;
                }
                borderStyle.Put(PdfName.D, dashArr);
            }
            return borderStyle;
        }

        /// <summary>
        /// Maps source line endings to PDF line-ending names. None and any unlisted value give
        /// /None, and Round maps to /Circle.
        /// </summary>
        private static PdfName GetLineEndingStyleName(LineEndingStyle style)
        {
            switch (style)
            {
            default:
            case LineEndingStyle.None:
                return PdfName.None;
            case LineEndingStyle.Diamond:
                return DiamondStyle;
            case LineEndingStyle.Closed:
                return ClosedArrowStyle;
            case LineEndingStyle.Open:
                return OpenArrowStyle;
            case LineEndingStyle.OpenReversed:
                return OpenReversedStyle;
            case LineEndingStyle.Round:
                return PdfName.Circle;
            case LineEndingStyle.Square:
                return PdfName.Square;
            case LineEndingStyle.Slash:
                return SlashStyle;
            case LineEndingStyle.ClosedReversed:
                return CloseReversedStyle;
            case LineEndingStyle.Butt:
                return ButtStyle;
            }
        }

        /// <summary>
        /// Transform image-coordinate rectangles to quad points, which are required for highlight/underline/strikeout annotations.
        /// </summary>
        /// <param name="coords">The coordinate system translation to utilize.</param>
        /// <param name="rectList">The image-coordinate-space rectangles.</param>
        /// <param name="pdfRects">The pdf-coordinate-space rectangles.</param>
        /// <param name="quads">The quad points of the pdf-coordinate-space rectangles.</param>
        /// <returns>A rect enclosing all the input rectangles.</returns>
        private static Rectangle RectsToQuads(LfCoordinates coords, IList<LfRectangle> rectList, TextDirection direct, out Rectangle[] pdfRects, out float[] quads)
        {
            pdfRects = new Rectangle[rectList.Count];
            quads = new float[8 * pdfRects.Length]; //There are 8 points associated with every 1 rectangle.
            // Stays null when rectList is empty; callers check for at least one rectangle before
            // calling.
            Rectangle markRect = null;
            // The rotation is 360 minus the transform's angle, plus a quarter turn per
            // text-direction step, and is reduced once with % 360 below. Example: angle 0 with
            // LeftToRight gives 360 % 360 = 0 and the default corner order; angle 0 with
            // TopToBottom gives 90.
            int textRot = (360 - coords.GetRotationAngle());
            switch (direct)
            {
            case TextDirection.LeftToRight:
                //                     text angle = (360 - ccw source to target angle) mod 360
                //                                = (360 - ccw pg angle) mod 360
                //                                = (360 - (360 - cw pg angle)) mod 360 
                //                                = cw pg angle mod 360
                break;
            case TextDirection.TopToBottom:
                //                     text angle = (360 - ccw source to target angle) mod 360
                //                                = (360 - (ccw pg angle + 90)) mod 360
                //                                = (360 - (360 - cw pg angle + 90)) mod 360 +
                //                                = (cw pg angle + 90) mod 360 
                textRot += 90;
                break;
            case TextDirection.RightToLeft:
                //                     text angle = (360 - ccw source to target angle) mod 360
                //                                = (360 - (ccw pg angle + 180)) mod 360
                //                                = (360 - (360 - cw pg angle + 180)) mod 360 +
                //                                = (cw pg angle + 180) mod 360                 
                textRot += 180;
                break;
            case TextDirection.BottomToTop:
                //                     text angle = (360 - ccw source to target angle) mod 360
                //                                = (360 - (ccw pg angle + 270)) mod 360
                //                                = (360 - (360 - cw pg angle + 270)) mod 360 +
                //                                = (cw pg angle + 270) mod 360  
                textRot += 270;
                break;
            }
            textRot = textRot % 360;

            int i = 0, j = rectList.Count;
            while (i < j)
            {
                // markRect is the same Rectangle object as pdfRects[0], so widening it to the
                // union also widens pdfRects[0]. The quads for index 0 are written in the first
                // pass, before any widening, so they keep that rectangle's own corners.
                pdfRects[i] = coords.TransformToPdf(rectList[i]);
                if (i == 0)
                {
                    markRect = pdfRects[0];
                }
                else
                {
                    // Union in PDF space: the smaller Left and Bottom and the larger Right and Top
                    // are kept, since Bottom is the lower y.
                    if (pdfRects[i].Left < markRect.Left) markRect.Left = pdfRects[i].Left;
                    if (pdfRects[i].Bottom < markRect.Bottom) markRect.Bottom = pdfRects[i].Bottom;
                    if (pdfRects[i].Right > markRect.Right) markRect.Right = pdfRects[i].Right;
                    if (pdfRects[i].Top > markRect.Top) markRect.Top = pdfRects[i].Top;
                }

                int baseIdx = i * 8; //There are 8 quad points to every 1 rectangle.
                // The eight numbers are four corners in an order that follows the text rotation.
                // The default, for 0 or any angle other than 90, 180 or 270, is top-left,
                // top-right, bottom-left, bottom-right. Example: Left 10, Bottom 20, Right 110,
                // Top 40 gives 10 40 110 40 10 20 110 20. At 90 the same rectangle gives 10 40 10
                // 20 110 40 110 20.
                switch (textRot)
                {
                case 90:
                    quads[baseIdx]     = pdfRects[i].Left; //P1.x
                    quads[1 + baseIdx] = pdfRects[i].Top; //P1.y
                    quads[2 + baseIdx] = pdfRects[i].Left; //P2.x
                    quads[3 + baseIdx] = pdfRects[i].Bottom; //P2.y
                    quads[4 + baseIdx] = pdfRects[i].Right; //P3.x
                    quads[5 + baseIdx] = pdfRects[i].Top; //P3.y
                    quads[6 + baseIdx] = pdfRects[i].Right; //P4.x
                    quads[7 + baseIdx] = pdfRects[i].Bottom; //P4.y
                    break;
                case 180:
                    quads[baseIdx]     = pdfRects[i].Left; //P1.x
                    quads[1 + baseIdx] = pdfRects[i].Bottom; //P1.y
                    quads[2 + baseIdx] = pdfRects[i].Right; //P2.x
                    quads[3 + baseIdx] = pdfRects[i].Bottom; //P2.y
                    quads[4 + baseIdx] = pdfRects[i].Left; //P3.x
                    quads[5 + baseIdx] = pdfRects[i].Top; //P3.y
                    quads[6 + baseIdx] = pdfRects[i].Right; //P4.x
                    quads[7 + baseIdx] = pdfRects[i].Top; //P4.y
                    break;
                case 270:
                    quads[baseIdx]     = pdfRects[i].Right; //P1.x
                    quads[1 + baseIdx] = pdfRects[i].Top; //P1.y
                    quads[2 + baseIdx] = pdfRects[i].Right; //P2.x
                    quads[3 + baseIdx] = pdfRects[i].Bottom; //P2.y
                    quads[4 + baseIdx] = pdfRects[i].Left; //P3.x
                    quads[5 + baseIdx] = pdfRects[i].Top; //P3.y
                    quads[6 + baseIdx] = pdfRects[i].Left; //P4.x
                    quads[7 + baseIdx] = pdfRects[i].Bottom; //P4.y
                    break;
                default:
                    quads[baseIdx] = pdfRects[i].Left; //P1.x
                    quads[1 + baseIdx] = pdfRects[i].Top; //P1.y
                    quads[2 + baseIdx] = pdfRects[i].Right; //P2.x
                    quads[3 + baseIdx] = pdfRects[i].Top; //P2.y
                    quads[4 + baseIdx] = pdfRects[i].Left; //P3.x
                    quads[5 + baseIdx] = pdfRects[i].Bottom; //P3.y
                    quads[6 + baseIdx] = pdfRects[i].Right; //P4.x
                    quads[7 + baseIdx] = pdfRects[i].Bottom; //P4.y
                    break;
                }
                i++;
            }
            return markRect;
        }
        #endregion
    }
}
