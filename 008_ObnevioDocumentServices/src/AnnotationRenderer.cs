/*
 * Draws annotations into one page bitmap given to the constructor and returned by GetImage,
 * changing it in place so later calls paint over earlier ones. Shape, line, freehand and text
 * annotations are rasterised twice, once in their colours and once as a gray mask whose level is
 * the opacity scaled to 0–255. AddBitmapToImage converts both to the page format, stretches them
 * when horizontal and vertical DPI differ, and blends them in. Stamps and embedded bitmaps are
 * blended with their own masks, while highlight, redaction, strikeout and underline write straight
 * into the page. Shared helpers remap coordinates and stroke widths for page rotation and unequal
 * DPI.
 */
using System;
using System.Collections.Generic;

using System.IO;
using System.Text.RegularExpressions;

using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Common;
using Obnevio.Imaging;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Obnevio.DocumentServices
{
   /// <summary>
   /// Renders annotations onto an image.
   /// </summary>
   internal class AnnotationRenderer
    {
        #region Fields
        /// <summary>
        /// The page being drawn on. Every Draw method writes into it and every DPI and rotation
        /// helper reads its size and resolution. It is set only by the constructor and never
        /// replaced afterwards.
        /// </summary>
        private LfiWriteableBitmap image;
        #endregion

        #region Property
        /// <summary>
        /// True when the page's horizontal and vertical DPI differ. The LfRectangle and LfSize
        /// conversions then rescale vertical values: with DpiX 200 and DpiY 100, Y and Height are
        /// halved.
        /// </summary>
        private bool NeedAdjustTopLeftPoint
        {
            get
            {
                return (image.DpiX == image.DpiY) ? false : true;
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Stores the page bitmap that all later Draw calls modify.
        /// </summary>
        public AnnotationRenderer(LfiWriteableBitmap lfiImage)
        {
            image = lfiImage;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Get the image with adding annotation.
        /// </summary>
        /// <returns></returns>
        public LfiBitmapSource GetImage()
        {
            // Returns the page bitmap field, carrying whatever annotations have been drawn on it
            // so far.
            return image;
        }

        /// <summary>
        /// Draw a bitmap annotation.
        /// </summary>
        /// <param name="bitmapAnn"></param>
        public void DrawBitmapAnnotation(BitmapAnnotation bitmapAnn)
        {
            // ImageData is decoded as an encoded image. Only its first frame is used, and data
            // with no frames draws nothing.
            LfiBitmapDecoder decoder = new LfiBitmapDecoder(bitmapAnn.ImageData, BitmapCreateOptions.None);
            if (decoder.Frames.Count < 1)
                return;

            // Opacity is a percentage turned into a gray level: 50 gives 50*255/100 = 127, 100
            // gives 255 and 0 gives 0.
            byte sourceOpacity = (byte)(bitmapAnn.Opacity * 255 / 100);
            // Two-entry palette for the 1-bit mask: index 0 is the opacity gray and index 1 is
            // black.
            BitmapPalette grayPalette = new BitmapPalette(new Color[] { Color.FromRgb(sourceOpacity, sourceOpacity, sourceOpacity), Color.FromRgb(0, 0, 0) });

            using (LfiBitmapSource sourceImage = decoder.Frames[0].DecodeBitmap())
            using (LfiWriteableBitmap drawingImage = new LfiWriteableBitmap(sourceImage.PixelWidth, sourceImage.PixelHeight, sourceImage.DpiX, sourceImage.DpiY, PixelFormats.Indexed1, grayPalette))
            {
                Int32Rect rectget = new Int32Rect(0, 0, sourceImage.PixelWidth, sourceImage.PixelHeight);
                // Covers the whole mask with the opacity gray, so every source pixel blends at the
                // same level. The mask is then rotated alongside the image.
                drawingImage.FillRectangle(rectget, Color.FromRgb(sourceOpacity, sourceOpacity, sourceOpacity));

                // Image and mask get the same rotation without expanding the canvas, so they keep
                // the same size and stay aligned pixel for pixel.
                using (LfiRotatedBitmap overlayImage = new LfiRotatedBitmap(sourceImage, bitmapAnn.Rotation, LfiRotationOptions.DoNotExpandCanvas))
                using (LfiRotatedBitmap maskImage = new LfiRotatedBitmap(drawingImage, bitmapAnn.Rotation, LfiRotationOptions.DoNotExpandCanvas))
                using (LfiBitmapSource resizedOverlay = ResizeBitmapImage(bitmapAnn, overlayImage))
                using (LfiBitmapSource resizedMask = ResizeBitmapImage(bitmapAnn, maskImage))
                {
                    // ResizeBitmapImage yields null when the annotation's Size has a zero or
                    // negative side, and then nothing is drawn.
                    if (resizedOverlay == null || resizedMask == null)
                        return;

                    // Vertical position is scaled by DpiY/DpiX when the DPIs differ: DpiX 200,
                    // DpiY 100 and Position.Y 400 give 200.
                    double dpiRatio = 1.0f;
                    if (image.DpiY != image.DpiX && image.DpiY > 0.0f && image.DpiX > 0.0f)
                        dpiRatio = (double)image.DpiY / (double)image.DpiX;
                    // top holds Position.X and left holds the DPI-scaled Position.Y. BlendPixels
                    // receives them in that order, the same order in which AddBitmapToImage passes
                    // destination X then Y.
                    int top = bitmapAnn.Position.X;
                    int left = (int)(bitmapAnn.Position.Y * dpiRatio);
                    Int32Rect rect = new Int32Rect(0, 0, resizedOverlay.PixelWidth, resizedOverlay.PixelHeight);
                    // Blends the whole resized image, starting at its origin, together with the
                    // resized mask into the page.
                    image.BlendPixels(rect, resizedOverlay, 0, 0, resizedMask, top, left);
                }
            }
        }

        /// <summary>
        /// Draw a Highlight annotation.
        /// </summary>
        /// <param name="highlightAnn"></param>
        public void DrawHighlightAnnotation(HighlightAnnotation highlightAnn)
        {
            // No rectangles means there is nothing to draw.
            if (highlightAnn.ImageRectangles.Count == 0)
                return;

            // Alpha is copied, but DrawHighlight only reads the R, G and B channels and ANDs them
            // into the page pixels.
            Color overlayColor = Color.FromArgb(highlightAnn.Color.A, highlightAnn.Color.R, highlightAnn.Color.G, highlightAnn.Color.B);

            // Draw rectangles
            for (int i = 0, s = highlightAnn.ImageRectangles.Count; i < s; i++)
                DrawHighlight(LfRectangleToInt32Rect(highlightAnn.ImageRectangles[i]), overlayColor);
        }

        /// <summary>
        /// Draw a Line annotation.
        /// </summary>
        /// <param name="lineAnn"></param>
        public void DrawLineAnnotation(LineAnnotation lineAnn)
        {
            // Line annotations go through the shared arrow routine with no page rotation, so their
            // begin and end decorations come from BeginStyle and EndStyle.
            DrawArrow(lineAnn);
        }

        /// <summary>
        /// Draw a polyline annoatation.
        /// </summary>
        /// <param name="polyAnn"></param>
        public void DrawPolylineAnnotation(PolylineAnnotation polyAnn)
        {
            // At least two entries are required, and any break markers in Points count toward that
            // number.
            if (polyAnn.PointCount < 2)
                return;

            // Gray level for the mask, derived from the opacity percentage in the same way as for
            // the other shapes.
            byte sourceOpacity = (byte)(polyAnn.Opacity * 255 / 100);
            // Thickness is rescaled for unequal DPI and never drops below 1.
            int thickness = AdjustThickness(polyAnn.Thickness);

            IList<LfPoint> pointlist = polyAnn.Points;
            // Points holds several strokes separated by LfPoint.Break markers. They are split into
            // allpointlist, one list per stroke.
            List<List<LfPoint>> allpointlist = new List<List<LfPoint>>();
            List<LfPoint> singlelist = new List<LfPoint>();

            // Find the topleft and bottomright corner of the polyline
            int topleftX = Int32.MaxValue, topleftY = Int32.MaxValue;
            // Bounding box over all non-break points. It starts inverted so that the first point
            // sets it.
            int btmrightX = 0, btmrightY = 0;
            foreach (LfPoint pt in pointlist)
            {
                if (pt.Equals(LfPoint.Break))
                {
                    // A break with nothing collected yet, such as a leading break or two breaks in
                    // a row, adds no empty stroke.
                    if (singlelist.Count > 0) // not ignoring the first break.
                    {
                        allpointlist.Add(singlelist);
                        singlelist = new List<LfPoint>();
                    }
                }
                else
                {
                    if (pt.X < topleftX)
                        topleftX = pt.X;

                    if (pt.Y < topleftY)
                        topleftY = pt.Y;

                    if (pt.X > btmrightX)
                        btmrightX = pt.X;

                    if (pt.Y > btmrightY)
                        btmrightY = pt.Y;

                    singlelist.Add(pt);
                }
            }
            // The last stroke has no trailing break, so it is added here.
            if (singlelist.Count > 0)
                allpointlist.Add(singlelist);

            // A bounding box with a negative corner or zero width or height draws nothing. A
            // perfectly horizontal or vertical polyline also ends here.
            if (topleftX < 0 || topleftY < 0 || btmrightX <= topleftX || btmrightY <= topleftY)
                return;


            // Working area is the bounding box grown by half the pen width on every side. Points
            // (10,20) and (50,80) with thickness 4 give a box at (8,18) sized 44x64.
            Rect smallRectArea = new Rect(topleftX, topleftY, btmrightX - topleftX, btmrightY - topleftY);
            smallRectArea.Inflate(thickness / 2, thickness / 2);

            // Overlay and mask are created with the page's DpiX on both axes, so the
            // overlayImage.DpiY used below equals the page DpiX.
            RenderTargetBitmap overlayImage = new RenderTargetBitmap((int)smallRectArea.Width, (int)smallRectArea.Height, image.DpiX, image.DpiX, PixelFormats.Pbgra32);
            RenderTargetBitmap maskImage = new RenderTargetBitmap((int)smallRectArea.Width, (int)smallRectArea.Height, image.DpiX, image.DpiX, PixelFormats.Pbgra32);
            {
                Color annotColor = Color.FromRgb(polyAnn.Color.R, polyAnn.Color.G, polyAnn.Color.B);

                Brush brushAnnotColor = new SolidColorBrush(annotColor);
                // Pen width is the pixel thickness converted with DSUtil.PixelsToDiu at the
                // bitmap's DPI. Round caps and joins shape the stroke ends, dashes and corners.
                Pen penAnnot = new Pen(brushAnnotColor, DSUtil.PixelsToDiu(thickness, overlayImage.DpiX));
                penAnnot.StartLineCap = PenLineCap.Round;
                penAnnot.EndLineCap = PenLineCap.Round;
                penAnnot.DashCap = PenLineCap.Round;
                penAnnot.LineJoin = PenLineJoin.Round;
                // Line style maps to a WPF dash pattern, and styles that are not listed give a
                // solid line.
                penAnnot.DashStyle = LineStyleToDashStyle(polyAnn.Style);

                Brush brushSourceOpacity = new SolidColorBrush(Color.FromRgb(sourceOpacity, sourceOpacity, sourceOpacity));
                // The mask pen is a clone of the colour pen with only its brush changed to the
                // opacity gray. Both pens therefore share width, caps and dashes and cover the
                // same pixels.
                Pen penForSource = penAnnot.Clone();
                penForSource.Brush = brushSourceOpacity;

                Color polyFillColor = Color.FromRgb(polyAnn.FillColor.R, polyAnn.FillColor.G, polyAnn.FillColor.B);
                Brush fillBrush = new SolidColorBrush(polyFillColor);
                // sourceDrawingVisual receives the coloured drawing and is rendered into
                // overlayImage. overlayDrawingVisual receives the gray drawing and is rendered
                // into maskImage.
                DrawingVisual overlayDrawingVisual = new DrawingVisual();
                DrawingVisual sourceDrawingVisual = new DrawingVisual();
                using (DrawingContext overlayDrawingContext = overlayDrawingVisual.RenderOpen())
                using (DrawingContext sourceDrawingContext = sourceDrawingVisual.RenderOpen())
                {
                    PathFigureCollection pFigCollection = new PathFigureCollection();

                    for (int j = 0; j < allpointlist.Count; j++)
                    {
                        List<LfPoint> pts = allpointlist[j];
                        PathSegmentCollection pSegCollection = new PathSegmentCollection();
                        // Each point is moved into the working area by subtracting the box's
                        // top-left and adding half the thickness. With top-left (10,20) and
                        // thickness 4, the point (10,20) lands at pixel (2,2) before conversion.
                        Point point1 = new Point(DSUtil.PixelsToDiu(pts[0].X - topleftX + thickness / 2, overlayImage.DpiX), DSUtil.PixelsToDiu(pts[0].Y - topleftY + thickness / 2, overlayImage.DpiY));
                        for (int i = 1; i < pts.Count; i++)
                        {
                            Point point = new Point(DSUtil.PixelsToDiu(pts[i].X - topleftX + thickness / 2, overlayImage.DpiX), DSUtil.PixelsToDiu(pts[i].Y - topleftY + thickness / 2, overlayImage.DpiY));
                            pSegCollection.Add(new LineSegment(point, true));
                        }

                        // Each stroke becomes an open figure starting at its first point, so
                        // strokes are neither joined to each other nor closed.
                        pFigCollection.Add(new PathFigure(point1, pSegCollection, false));
                    }

                    PathGeometry polyGeometry = new PathGeometry(pFigCollection);
                    // With a fill style, the interior is filled with FillColor in the colour
                    // drawing and with the opacity gray in the mask, so the fill blends at the
                    // same level as the outline.
                    if (polyAnn.FillStyle != FillStyle.None)
                    {
                        sourceDrawingContext.DrawGeometry(fillBrush, penAnnot, polyGeometry);
                        overlayDrawingContext.DrawGeometry(brushSourceOpacity, penForSource, polyGeometry);
                    }
                    else
                    {
                        sourceDrawingContext.DrawGeometry(null, penAnnot, polyGeometry);
                        overlayDrawingContext.DrawGeometry(null, penForSource, polyGeometry);
                    }
                }

                // Rendering happens after the using block has closed both drawing contexts, which
                // is what commits their drawing commands to the visuals.
                overlayImage.Render(sourceDrawingVisual);
                maskImage.Render(overlayDrawingVisual);
                // Blends at the inflated box's top-left with no page rotation.
                AddBitmapToImage(overlayImage, maskImage, smallRectArea);
            }
        }

        /// <summary>
        /// Draws one freehand stroke, free of break markers, as a single open polyline. It builds
        /// the same pair of coloured image and gray mask as the polyline path, but converts both to
        /// the page format before calling AddBitmapToImage.
        /// </summary>
        private void DrawRawFreeHandAnnotation(FreeHandAnnotation freehandAnn, LfPoint[] ptList)
        {
            byte sourceOpacity = (byte)(freehandAnn.Opacity * 255 / 100);

            int thickness = AdjustThickness(freehandAnn.Thickness);

            // Box corners start at int.MaxValue and -1 so that the first point sets all four.
            int topleftX = int.MaxValue;
            int topleftY = int.MaxValue;
            int btmrightX = -1;
            int btmrightY = -1;
            foreach (LfPoint singlePt in ptList)
            {
                if (singlePt.X < topleftX)
                    topleftX = singlePt.X;
                if (singlePt.Y < topleftY)
                    topleftY = singlePt.Y;
                if (singlePt.X > btmrightX)
                    btmrightX = singlePt.X;
                if (singlePt.Y > btmrightY)
                    btmrightY = singlePt.Y;
            }
            // A stroke with a negative coordinate, or with no horizontal or vertical extent, draws
            // nothing. A single point or a perfectly horizontal stroke ends here.
            if (topleftX < 0 || topleftY < 0 || btmrightX <= topleftX || btmrightY <= topleftY)
                return;

            Rect smallRectArea = new Rect(topleftX, topleftY, btmrightX - topleftX, btmrightY - topleftY);
            smallRectArea.Inflate(thickness / 2, thickness / 2);

            PathGeometry overlayGeometry = new PathGeometry();
            PathSegmentCollection pSegCollection = new PathSegmentCollection();
            PolyLineSegment pLineSegment = new PolyLineSegment();
            for (int i = 0; i < ptList.Length; i++)
            {
                // Both coordinates are converted with the page's DpiX. With thickness 6 and box
                // corner (100,40), the point (100,40) becomes pixel (3,3).
                double lineEndX = DSUtil.PixelsToDiu(ptList[i].X - topleftX + thickness / 2, image.DpiX);
                double lineEndY = DSUtil.PixelsToDiu(ptList[i].Y - topleftY + thickness / 2, image.DpiX);
                pLineSegment.Points.Add(new Point(lineEndX, lineEndY));
            }

            pSegCollection.Add(pLineSegment);
            // The figure starts at the first point, and the PolyLineSegment also begins with that
            // point, which adds a zero-length first segment.
            overlayGeometry.Figures.Add(new PathFigure(pLineSegment.Points[0], pSegCollection, false));
            RenderTargetBitmap overlayImage = new RenderTargetBitmap((int)smallRectArea.Width, (int)smallRectArea.Height, image.DpiX, image.DpiX, PixelFormats.Pbgra32);
            RenderTargetBitmap maskImage = new RenderTargetBitmap((int)smallRectArea.Width, (int)smallRectArea.Height, image.DpiX, image.DpiX, PixelFormats.Pbgra32);
            {
                Brush brushAnnotColor = new SolidColorBrush(Color.FromRgb(freehandAnn.Color.R, freehandAnn.Color.G, freehandAnn.Color.B));
                Brush brushSourceOpacity = new SolidColorBrush(Color.FromRgb(sourceOpacity, sourceOpacity, sourceOpacity));

                Pen penAnnotColor1 = new Pen(brushAnnotColor, DSUtil.PixelsToDiu(thickness, overlayImage.DpiX));
                penAnnotColor1.StartLineCap = PenLineCap.Round;
                penAnnotColor1.EndLineCap = PenLineCap.Round;
                penAnnotColor1.DashCap = PenLineCap.Round;
                penAnnotColor1.LineJoin = PenLineJoin.Round;

                DrawingVisual overlayDrawingVisual = new DrawingVisual();
                using (DrawingContext overlayDrawingContext = overlayDrawingVisual.RenderOpen())
                {
                    overlayDrawingContext.DrawGeometry(null, penAnnotColor1, overlayGeometry);
                }
                // The colour pass is rendered into overlayImage before the visual variable is
                // reused for the mask pass.
                overlayImage.Render(overlayDrawingVisual);

                // The mask pen copies the colour pen and only swaps in the opacity gray, so width,
                // caps and joins stay identical.
                Pen penAnnotColor2 = penAnnotColor1.Clone();
                penAnnotColor2.Brush = brushSourceOpacity;

                overlayDrawingVisual = new DrawingVisual();
                using (DrawingContext overlayDrawingContext = overlayDrawingVisual.RenderOpen())
                {
                    overlayDrawingContext.DrawGeometry(null, penAnnotColor2, overlayGeometry);
                }
                maskImage.Render(overlayDrawingVisual);

                // Both images are converted to the page pixel format here, and AddBitmapToImage
                // converts them to that format once more.
                FormatConvertedBitmap croppedSource = new FormatConvertedBitmap();
                croppedSource.BeginInit();
                croppedSource.Source = overlayImage;
                croppedSource.DestinationFormat = image.Format;
                croppedSource.EndInit();

                FormatConvertedBitmap croppedMask = new FormatConvertedBitmap();
                croppedMask.BeginInit();
                croppedMask.Source = maskImage;
                croppedMask.DestinationFormat = image.Format;
                croppedMask.EndInit();

                AddBitmapToImage(croppedSource, croppedMask, smallRectArea);
            }
        }

        /// <summary>
        /// Draw a freehand annotation.
        /// </summary>
        /// <param name="freehandAnn"></param>
        public void DrawFreeHandAnnotation(FreeHandAnnotation freehandAnn)
        {
            // Splits Points at LfPoint.Break markers into separate strokes. Each stroke is drawn
            // through DrawRawFreeHandAnnotation, which computes its own bounding box and blends it
            // separately.
            List<LfPoint[]> allptlist = new List<LfPoint[]>();
            List<LfPoint> singleptlist = new List<LfPoint>();
            foreach (LfPoint pt in freehandAnn.Points)
            {
                if (pt.Equals(LfPoint.Break))
                {
                    // ToArray copies the collected points, so clearing the list afterwards leaves
                    // the stored stroke intact. Empty runs caused by repeated breaks are skipped.
                    if (singleptlist.Count > 0)
                    {
                        allptlist.Add(singleptlist.ToArray());
                    }
                    singleptlist.Clear();
                }
                else
                {
                    singleptlist.Add(pt);
                }
            }
            // Adds the final stroke, which has no trailing break.
            if (singleptlist.Count > 0)
            {
                allptlist.Add(singleptlist.ToArray());
            }

            foreach (LfPoint[] ptlist in allptlist)
            {
                DrawRawFreeHandAnnotation(freehandAnn, ptlist);
            }
        }

        /// <summary>
        /// Draw a rectangle annotation.
        /// </summary>
        /// <param name="rectAnn"></param>
        public void DrawRectangleAnnotation(RectangleAnnotation rectAnn)
        {
            byte sourceOpacity = (byte)(rectAnn.Opacity * 255 / 100);

            // BorderThickness is used as given, without the DPI adjustment that polylines,
            // freehand strokes and arrows apply.
            int thickness = rectAnn.BorderThickness;

            // Canvas is the shape size plus a margin of one thickness on every side, so a 100x50
            // shape with thickness 3 gets a 106x56 canvas. This leaves room for the border stroke,
            // which is centred on the shape edge.
            RenderTargetBitmap overlayImage = new RenderTargetBitmap(rectAnn.Coordinates.Width + thickness * 2, rectAnn.Coordinates.Height + thickness * 2, image.DpiX, image.DpiX, PixelFormats.Pbgra32);
            RenderTargetBitmap maskImage = new RenderTargetBitmap(rectAnn.Coordinates.Width + thickness * 2, rectAnn.Coordinates.Height + thickness * 2, image.DpiX, image.DpiX, PixelFormats.Pbgra32);
            {
                Brush brushAnnotColor = new SolidColorBrush(Color.FromRgb(rectAnn.BorderColor.R, rectAnn.BorderColor.G, rectAnn.BorderColor.B));
                Brush brushFillColor = new SolidColorBrush(Color.FromRgb(rectAnn.FillColor.R, rectAnn.FillColor.G, rectAnn.FillColor.B));
 
                Pen penAnnotColor = new Pen(brushAnnotColor, DSUtil.PixelsToDiu(thickness, image.DpiX));
                penAnnotColor.StartLineCap = PenLineCap.Round;
                penAnnotColor.EndLineCap = PenLineCap.Round;
                penAnnotColor.DashCap = PenLineCap.Round;
                penAnnotColor.LineJoin = PenLineJoin.Round;
                penAnnotColor.DashStyle = LineStyleToDashStyle(rectAnn.BorderStyle);

                Brush brushSourceOpacity = new SolidColorBrush(Color.FromRgb(sourceOpacity, sourceOpacity, sourceOpacity));
                Pen penForSource = penAnnotColor.Clone();
                penForSource.Brush = brushSourceOpacity;


                DrawingVisual overlayDrawingVisual = new DrawingVisual();
                DrawingVisual maskDrawingVisual = new DrawingVisual();
                using (DrawingContext overlayDrawingContext = overlayDrawingVisual.RenderOpen())
                using (DrawingContext maskDrawingContext = maskDrawingVisual.RenderOpen())
                {
                    // The shape sits one thickness in from the canvas corner, and each axis is
                    // converted with DSUtil.PixelsToDiu at that axis's DPI.
                    Rect rect = new Rect(thickness, thickness, rectAnn.Coordinates.Width, rectAnn.Coordinates.Height);
                    rect.X = DSUtil.PixelsToDiu(rect.X, overlayImage.DpiX);
                    rect.Width = DSUtil.PixelsToDiu(rect.Width, overlayImage.DpiX);
                    rect.Y = DSUtil.PixelsToDiu(rect.Y, overlayImage.DpiY);
                    rect.Height = DSUtil.PixelsToDiu(rect.Height, overlayImage.DpiY);

                    // A BoxStyle value that is not listed draws nothing, but the empty images are
                    // still blended below.
                    switch (rectAnn.Style)
                    {
                        case BoxStyle.Ellipse:
                            {
                                // The ellipse is inscribed in rect: its centre is at the middle of
                                // rect, and its radii are half the width and half the height.
                                double xRadius = rect.Width / 2.0;
                                double yRadius = rect.Height / 2.0;
                                Point center = new Point(rect.X + xRadius, rect.Y + yRadius);

                                overlayDrawingContext.DrawEllipse(brushFillColor, penAnnotColor, center, xRadius, yRadius);
                                // A transparent FillColor leaves the mask interior unpainted, so
                                // only the border blends in. Any other fill gets the opacity gray
                                // in the mask as well.
                                if (rectAnn.FillColor == LfColor.TRANSPARENT)
                                    maskDrawingContext.DrawEllipse(null, penForSource, center, xRadius, yRadius);
                                else
                                    maskDrawingContext.DrawEllipse(brushSourceOpacity, penForSource, center, xRadius, yRadius);
                                break;
                            }
                        case BoxStyle.Rectangle:
                            {
                                overlayDrawingContext.DrawRectangle(brushFillColor, penAnnotColor, rect);
                                if (rectAnn.FillColor == LfColor.TRANSPARENT)
                                    maskDrawingContext.DrawRectangle(null, penForSource, rect);
                                else
                                    maskDrawingContext.DrawRectangle(brushSourceOpacity, penForSource, rect);
                                break;
                            }
                        case BoxStyle.RoundedRectangle:
                            {
                                // Corner radius is one eighth of the shorter side, so an 80x40
                                // rect gives 5.
                                double radius = Math.Min(rect.Width, rect.Height) / 8.0;
                                overlayDrawingContext.DrawRoundedRectangle(brushFillColor, penAnnotColor, rect, radius, radius);
                                if (rectAnn.FillColor == LfColor.TRANSPARENT)
                                    maskDrawingContext.DrawRoundedRectangle(null, penForSource, rect, radius, radius);
                                else
                                    maskDrawingContext.DrawRoundedRectangle(brushSourceOpacity, penForSource, rect, radius, radius);
                                break;
                            }
                    }
                }
                overlayImage.Render(overlayDrawingVisual);
                maskImage.Render(maskDrawingVisual);

                // Destination is moved up and left by the thickness margin so that the shape lands
                // at Coordinates. AddBitmapToImage uses only the X and Y of this rectangle to
                // place the image.
                Rect rectImagePos = new Rect(rectAnn.Coordinates.X - thickness, rectAnn.Coordinates.Y - thickness, rectAnn.Coordinates.Width + thickness, rectAnn.Coordinates.Height + thickness);

                AddBitmapToImage(overlayImage, maskImage, rectImagePos);
            }
        }

        /// <summary>
        /// Draw a redaction annotation.
        /// </summary>
        /// <param name="redactionAnn"></param>
        public void DrawRedactionAnnotation(RedactionAnnotation redactionAnn)
        {
            if (redactionAnn.ImageRectangles.Count == 0)
                return;

            // Whiteout paints solid white, otherwise solid black. No opacity or mask is involved;
            // the rectangles are filled directly.
            Color color = redactionAnn.IsWhiteout ? Colors.White : Colors.Black;

            // Draw rectangles
            for (int i = 0, s = redactionAnn.ImageRectangles.Count; i < s; i++)
            {
                // The rectangle is converted with PageRotation.None, so with unequal DPI its Y and
                // height are scaled by DpiY/DpiX.
                Int32Rect imageRect = LfRectangleToInt32Rect(redactionAnn.ImageRectangles[i]);
                image.FillRectangle(imageRect, color);
            }
        }


        /// <summary>
        /// Draw a Stamp annotation on image.
        /// </summary>
        /// <param name="stampAnn"></param>
        public void DrawStampAnnotation(StampAnnotation stampAnn)
        {
#pragma warning disable 168
            // Both images are tracked here so that the finally block disposes whichever bitmaps
            // the variables hold when the method exits.
            LfiBitmapSource stampImage = null;
            LfiBitmapSource maskImage = null;
#pragma warning restore 168
            try
            {
                // Decodes the stamp's raw 1-bit bitmap data so that set pixels take the stamp
                // colour. Unsupported data yields null, and nothing is drawn.
                stampImage = LoadStampImage(stampAnn.Bitmap, stampAnn.Color);
                if (stampImage == null)
                    return;
                // CreateStampMask keeps the stamp's pixels but reads index 0 as the opacity gray
                // and index 1 as black. In LoadStampImage's palette, those indices are the stamp
                // colour and white.
                maskImage = CreateStampMask(stampImage, (byte)(stampAnn.Opacity * 255 / 100));

                if (stampImage == null || maskImage == null)
                    return;


                // Rotation is applied only when it is non-zero, and it is applied to both images
                // alike without expanding the canvas.
                if (stampAnn.Rotation != 0)
                {
                    stampImage = ImageExporter.RotateImage(stampImage, stampAnn.Rotation, LfiRotationOptions.DoNotExpandCanvas);
                    maskImage = ImageExporter.RotateImage(maskImage, stampAnn.Rotation, LfiRotationOptions.DoNotExpandCanvas);
                }

                // Scales both images to Coordinates.Size. A zero or negative side returns null and
                // stops the drawing.
                stampImage = ResizeBitmapImage(stampAnn, stampImage);
                maskImage = ResizeBitmapImage(stampAnn, maskImage);

                if (stampImage == null || maskImage == null)
                    return;

                // Same DPI correction as for bitmap annotations: Position.Y is scaled by DpiY/DpiX
                // when the DPIs differ.
                double dpiRatio = 1.0f;
                if (image.DpiX != image.DpiY && image.DpiX > 0 && image.DpiY > 0)
                    dpiRatio = (double)image.DpiY / (double)image.DpiX;

                Rect rect = new Rect(stampAnn.Position.X, (int)(stampAnn.Position.Y * dpiRatio), stampImage.PixelWidth, stampImage.PixelHeight);
                image.BlendPixels(new Int32Rect(0, 0, stampImage.PixelWidth, stampImage.PixelHeight), stampImage, 0, 0, maskImage, (int)rect.X, (int)rect.Y);
            }
            finally
            {
                if (stampImage != null)
                    stampImage.Dispose();
                if (maskImage != null)
                    maskImage.Dispose();
            }
        }

        /// <summary>
        /// Draw a strikeout annotation.
        /// </summary>
        public void DrawStrikeoutAnnotation(StrikeoutAnnotation strikeoutAnn, PageRotation rotation)
        {
            if (strikeoutAnn.ImageRectangles.Count == 0)
                return;

            // Strikeouts are opaque fills in the annotation colour, with no mask or opacity
            // applied.
            Color color = Color.FromRgb(strikeoutAnn.Color.R, strikeoutAnn.Color.G, strikeoutAnn.Color.B);

            // Draw rectangles
            for (int i = 0; i < strikeoutAnn.ImageRectangles.Count; i++)
            {
                // Each text rectangle is rotated into page orientation, corrected for DPI, and
                // then narrowed to a thin band through its middle.
                Rect rect = RotateRectangle(new Rect(strikeoutAnn.ImageRectangles[i].X, strikeoutAnn.ImageRectangles[i].Y, strikeoutAnn.ImageRectangles[i].Width, strikeoutAnn.ImageRectangles[i].Height), rotation);
                rect = AdjustRectForDpi(rect, rotation);
                // Band thickness is a fixed 2 pixels, reduced for DPI but never below 1.
                int thickness = AdjustThickness(2, rotation);
                rect = GetStrikeoutRectangle(rect, rotation, strikeoutAnn.Direction, thickness);

                Int32Rect imageRect = new Int32Rect((int)rect.X, (int)rect.Y, (int)rect.Width, (int)rect.Height);

                image.FillRectangle(imageRect, color);
            }
        }

        /// <summary>
        /// Picks a band across the middle of the text box: horizontal for a total angle of 0° or
        /// 180°, vertical for 90° or 270°. For example, Y 100, bottom 120 and thickness 2 give Y =
        /// 10 + 100 - 1 = 109 and height 2. A box 3 pixels tall or less, or of zero width in the
        /// vertical case, is returned unchanged and filled whole.
        /// </summary>
        private static Rect GetStrikeoutRectangle(Rect baseRect, PageRotation rotation, TextDirection direction, int thickness)
        {
            Rect resultRect = baseRect;

            // The total angle combines page rotation and text direction, so vertical text on an
            // unrotated page also gets a vertical band.
            int totalRotation = GetAngleFromRotationAndTextDirection(rotation, direction);

            switch (totalRotation)
            {
                case 90:
                case 270:
                    if (baseRect.Left != baseRect.Right)
                    {
                        resultRect.X = (baseRect.Right - baseRect.Left) / 2.0 + baseRect.Left - thickness / 2;
                        resultRect.Width = thickness;
                    }
                    break;
                case 0:
                case 180:
                default:
                    if (baseRect.Bottom - baseRect.Top > 3)
                    {
                        resultRect.Y = (baseRect.Bottom - baseRect.Top) / 2.0 + baseRect.Top - thickness / 2;
                        resultRect.Height = thickness;
                    }
                    break;
            }
            return resultRect;
        }

        /// <summary>
        /// Draw a underline annotation.
        /// </summary>
        public void DrawUnderlineAnnotation(UnderlineAnnotation ulineAnn, PageRotation rotation)
        {
            if (ulineAnn.ImageRectangles.Count == 0)
                return;

            Color color = Color.FromRgb(ulineAnn.Color.R, ulineAnn.Color.G, ulineAnn.Color.B);

            // Draw rectangles
            for (int i = 0; i < ulineAnn.ImageRectangles.Count; i++)
            {
                LfRectangle ulRect = ulineAnn.ImageRectangles[i];
                // Same rotate-then-DPI pipeline as strikeout, followed by GetUnderlineRectangle
                // instead of the middle band.
                Rect rect = RotateRectangle(new Rect(ulRect.X, ulRect.Y, ulRect.Width, ulRect.Height), rotation);
                rect = AdjustRectForDpi(rect, rotation);
                int thickness = AdjustThickness(2, rotation);
                rect = GetUnderlineRectangle(rect, rotation, ulineAnn.Direction, thickness);    

                Int32Rect imageRect = new Int32Rect((int)rect.X, (int)rect.Y, (int)rect.Width, (int)rect.Height);
                image.FillRectangle(imageRect, color);
            }
        }

        /// <summary>
        /// Places a band thickness*3/2 from the edge that lies under the text for the combined
        /// angle; with thickness 2 that offset is 3. At 0°, bottom 120 gives Y 117, inside the box.
        /// At 90°, X = Right - 3, also inside. At 180° and 270°, the band starts 3 before the top
        /// or left edge, outside the box.
        /// </summary>
        private static Rect GetUnderlineRectangle(Rect baseRect, PageRotation rotation, TextDirection direction, int thickness)
        {
            Rect resultRect = baseRect;
            int totalRotation = GetAngleFromRotationAndTextDirection(rotation, direction);

            switch (totalRotation)
            {
                case 90:
                    if (baseRect.Left != baseRect.Right)
                    {
                        resultRect.X = baseRect.Right - (thickness * 3 / 2);
                        resultRect.Width = thickness;
                    }
                    break;
                case 180:
                    if (baseRect.Top != baseRect.Bottom) // Ignore 0 length underlines
                    {
                        resultRect.Y = (baseRect.Y - (thickness * 3 / 2));
                        resultRect.Height = thickness;
                    }
                    break;
                case 270:
                    if (baseRect.Left != baseRect.Right)
                    {
                        resultRect.X = (baseRect.X - (thickness * 3 / 2));
                        resultRect.Width = thickness;
                    }
                    break;
                case 0:
                default:
                    // A zero-height box keeps its original rectangle, which then fills nothing.
                    if (baseRect.Top != baseRect.Bottom)
                    {
                        resultRect.Y = baseRect.Bottom - (thickness * 3 / 2);
                        resultRect.Height = thickness;
                    }
                    break;
            }
            return resultRect;
        }

        /// <summary>
        /// Draw a textbox annotation.
        /// </summary>
        /// <param name="textboxAnn"></param>
        public void DrawTextBoxAnnotation(TextBoxAnnotation textboxAnn, PageRotation rotation)
        {
            // Text boxes are drawn using their own text direction together with the page rotation.
            DrawTextBox(textboxAnn, rotation, textboxAnn.Direction);
        }

        /// <summary>
        /// Draw a callout annotation.
        /// </summary>
        /// <param name="calloutAnn"></param>
        public void DrawCalloutAnnotation(CalloutAnnotation calloutAnn, PageRotation rotation)
        {
            // The box is drawn first and the connecting arrow afterwards, so the arrow is blended
            // over the box.
            DrawTextBox(calloutAnn, rotation, calloutAnn.Direction);
            DrawArrow(calloutAnn, rotation);
        }

        #endregion

        #region Private Methods
        #region Add Annotation

        /// <summary>
        /// Add BitmapSource Annotation to image.
        /// </summary>
        /// <param name="annotImage"></param>
        /// <param name="maskImage"></param>
        /// <param name="rectDest"></param>
        private void AddBitmapToImage(BitmapSource annotImage, BitmapSource maskImage, Rect rectDest)
        {
            // Shorthand for an unrotated page.
            AddBitmapToImage(annotImage, maskImage, rectDest, PageRotation.None);
        }

        /// <summary>
        /// Converts the overlay and mask to the page pixel format and wraps them as writeable
        /// bitmaps. When the DPIs differ, it stretches them and moves the destination before
        /// BlendPixels. With DpiX 100 and DpiY 200 on an unrotated page, a 40x50 overlay becomes
        /// 40x100 and a destination Y of 30 becomes 60. On quarter-turned pages, the width is
        /// stretched by DpiX/DpiY instead.
        /// </summary>
        private void AddBitmapToImage(BitmapSource annotImage, BitmapSource maskImage, Rect rectDest, PageRotation rotation)
        {
            FormatConvertedBitmap croppedSource = new FormatConvertedBitmap();
            croppedSource.BeginInit();
            croppedSource.Source = annotImage;
            croppedSource.DestinationFormat = image.Format;
            croppedSource.EndInit();

            FormatConvertedBitmap croppedMask = new FormatConvertedBitmap();
            croppedMask.BeginInit();
            croppedMask.Source = maskImage;
            croppedMask.DestinationFormat = image.Format;
            croppedMask.EndInit();
#pragma warning disable 168
            // Declared outside the try so the finally block can dispose whatever the variables
            // reference at exit, including the resized replacements.
            LfiBitmapSource resizedSource = null;
            LfiBitmapSource resizedMask = null;
#pragma warning restore 168
            try
            {
                resizedSource = new LfiWriteableBitmap(croppedSource);
                resizedMask = new LfiWriteableBitmap(croppedMask);

                // Equal DPI, or a non-positive DPI, skips all stretching, and the images are
                // blended at their rendered size.
                if (image.DpiX != image.DpiY && image.DpiX > 0 && image.DpiY > 0)
                {
                    rectDest = AdjustRectForDpi(rectDest, rotation);
                    int height = annotImage.PixelHeight;
                    int width = annotImage.PixelWidth;
                    if (rotation == PageRotation.None || rotation == PageRotation.UpsideDown)
                        height = (int)(height * image.DpiY / image.DpiX);
                    else
                        if (rotation == PageRotation.Counterclockwise || rotation == PageRotation.Clockwise)
                            width = (int)(width * image.DpiX / image.DpiY);

                    LfiResizedBitmap resizedSourceTmp = new LfiResizedBitmap(resizedSource, width, height, LfiResizeOptions.None);
                    // Each original is disposed once its resized replacement exists, and the
                    // variable is repointed so that finally disposes the replacement.
                    resizedSource.Dispose();
                    resizedSource = resizedSourceTmp;
                    LfiResizedBitmap resizedMaskTmp = new LfiResizedBitmap(resizedMask, width, height, LfiResizeOptions.None);
                    resizedMask.Dispose();
                    resizedMask = resizedMaskTmp;
                }


                image.BlendPixels(
                    new Int32Rect(0, 0, resizedSource.PixelWidth, resizedSource.PixelHeight),
                    resizedSource, 0, 0, resizedMask, (int)rectDest.X, (int)rectDest.Y);
            }
            finally
            {
                if (resizedSource != null)
                    resizedSource.Dispose();
                if (resizedMask != null)
                    resizedMask.Dispose();
            }
        }

        #endregion

        #region Draw Primitive Annotation

        /// <summary>
        /// Draws the box and wrapped text of a text box or callout into an upright overlay and gray
        /// mask. Both are then rotated by the text-direction angle and blended at the box position
        /// mapped for page rotation. Any other annotation type returns without drawing.
        /// </summary>
        private void DrawTextBox(AnnotationBase annotation, PageRotation rotation, TextDirection direction)
        {
            LfRectangle coordinates;
            int opacity;
            int thickness;
            LfColor fillColor;
            string text;
            int textSize;

            Brush borderBrush = null, fillBrush = null;
            Pen borderPen = null;
            Brush maskBorderBrush = null;
            Pen maskBorderPen = null;

            // The two branches gather the same values; callouts take their rectangle from
            // BoxCoordinates instead of Coordinates.
            if (annotation is TextBoxAnnotation)
            {
                var textboxAnn = (TextBoxAnnotation)annotation;

                coordinates = textboxAnn.Coordinates;
                opacity = textboxAnn.Opacity;
                thickness = textboxAnn.BorderThickness;
                fillColor = textboxAnn.FillColor;
                text = textboxAnn.Text;
                textSize = textboxAnn.TextSize;

                borderBrush = new SolidColorBrush(Color.FromRgb(textboxAnn.BorderColor.R, textboxAnn.BorderColor.G, textboxAnn.BorderColor.B));
                fillBrush = new SolidColorBrush(Color.FromRgb(textboxAnn.FillColor.R, textboxAnn.FillColor.G, textboxAnn.FillColor.B));

                borderPen = new Pen(borderBrush, DSUtil.PixelsToDiu(thickness, image.DpiX));
                borderPen.StartLineCap = PenLineCap.Round;
                borderPen.EndLineCap = PenLineCap.Round;
                borderPen.DashCap = PenLineCap.Round;
                borderPen.LineJoin = PenLineJoin.Round;
                borderPen.DashStyle = LineStyleToDashStyle(textboxAnn.BorderStyle);
            }
            else if (annotation is CalloutAnnotation)
            {
                var calloutAnn = (CalloutAnnotation)annotation;

                coordinates = calloutAnn.BoxCoordinates;
                opacity = calloutAnn.Opacity;
                thickness = calloutAnn.BorderThickness;
                fillColor = calloutAnn.FillColor;
                text = calloutAnn.Text;
                textSize = calloutAnn.TextSize;

                borderBrush = new SolidColorBrush(Color.FromRgb(calloutAnn.BorderColor.R, calloutAnn.BorderColor.G, calloutAnn.BorderColor.B));
                fillBrush = new SolidColorBrush(Color.FromRgb(calloutAnn.FillColor.R, calloutAnn.FillColor.G, calloutAnn.FillColor.B));

                borderPen = new Pen(borderBrush, DSUtil.PixelsToDiu(thickness, image.DpiX));
                borderPen.StartLineCap = PenLineCap.Round;
                borderPen.EndLineCap = PenLineCap.Round;
                borderPen.DashCap = PenLineCap.Round;
                borderPen.LineJoin = PenLineJoin.Round;
                borderPen.DashStyle = LineStyleToDashStyle(calloutAnn.BorderStyle);
            }
            else
            {
                return;
            }
            byte sourceOpacity = (byte)(opacity * 255 / 100);
            maskBorderBrush = new SolidColorBrush(Color.FromRgb(sourceOpacity, sourceOpacity, sourceOpacity));
            // The mask border pen clones the colour pen and swaps in the opacity gray, so both
            // borders cover the same pixels.
            maskBorderPen = borderPen.Clone();
            maskBorderPen.Brush = maskBorderBrush;

            // Rotates the box into page orientation. For quarter turns this swaps width and
            // height.
            Rect drawRect = RotateRectangle(new Rect(coordinates.X, coordinates.Y, coordinates.Width, coordinates.Height), rotation);

            // Get the rotation editing direction of the text
            int angle = GetAngleFromRotationAndTextDirection(PageRotation.None, direction);

            Rect rtImage = drawRect;

            // Text running at 90° or 270° is laid out on an upright canvas with width and height
            // swapped, so a 200x80 box becomes 80x200 here. The later rotation by -angle turns it
            // back.
            if (angle == 90 || angle == 270)
            {
                double temp = rtImage.Width;
                rtImage.Width = rtImage.Height;
                rtImage.Height = temp;
            }

            // The canvas has a margin of one thickness on each side for the border stroke.
            RenderTargetBitmap overlayImage = new RenderTargetBitmap((int)rtImage.Width + thickness * 2, (int)rtImage.Height + thickness * 2, image.DpiX, image.DpiX, PixelFormats.Pbgra32);
            RenderTargetBitmap maskImage = new RenderTargetBitmap((int)rtImage.Width + thickness * 2, (int)rtImage.Height + thickness * 2, image.DpiX, image.DpiX, PixelFormats.Pbgra32);
            {
                // The box is redrawn inset from the canvas corner by the thickness, in
                // DSUtil.PixelsToDiu units at the page DpiX.
                rtImage = new Rect(DSUtil.PixelsToDiu(thickness, image.DpiX),
                                    DSUtil.PixelsToDiu(thickness, image.DpiX),
                                    DSUtil.PixelsToDiu(rtImage.Width, image.DpiX),
                                    DSUtil.PixelsToDiu(rtImage.Height, image.DpiX));

                DrawingVisual overlayDrawingVisual = new DrawingVisual();
                DrawingVisual maskDrawingVisual = new DrawingVisual();
                using (DrawingContext overlayDrawingContext = overlayDrawingVisual.RenderOpen())
                using (DrawingContext maskDrawingContext = maskDrawingVisual.RenderOpen())
                {
                    overlayDrawingContext.DrawRectangle(fillBrush, borderPen, rtImage);
                    // A transparent fill leaves the mask interior unpainted, so only the border
                    // and the text blend in.
                    if (fillColor == LfColor.TRANSPARENT)
                        maskDrawingContext.DrawRectangle(null, maskBorderPen, rtImage);
                    else
                        maskDrawingContext.DrawRectangle(maskBorderBrush, maskBorderPen, rtImage);

                    // Draw text
                    // get text directionn
                    FlowDirection flowDirection = DSUtil.GetTextDirection(text, FlowDirection.LeftToRight);

                    // Splits the text on whitespace runs so that each word can be measured alone
                    // in Arial at TextSize.
                    string[] items = Regex.Split(text, @"\s+");

                    for (int i = 0; i < items.Length; i++)
                    {
                        FormattedText formattedString = new FormattedText(items[i], System.Globalization.CultureInfo.CurrentCulture, flowDirection,
                            new Typeface("Arial"), textSize, Brushes.Black);
                        // Explicit line break is necessary in case of MaxTextWidth less than a word width, because FormattedText is not breaking that word
                        if (formattedString.Width > rtImage.Width)
                        {
                            // A word wider than the box is rebuilt as a newline followed by each
                            // character plus a zero-width space. For example, "abc" becomes
                            // newline, a, ZWSP, b, ZWSP, c, ZWSP, and every occurrence of the word
                            // in text is replaced.
                            char[] chars = items[i].ToCharArray();
                            string str = "\n";
                            for (int j = 0; j < chars.Length; j++)
                            {
                                str = str + chars[j];
                                // ZWSP (Zero-Width Space) is added to explicitly allow line breaking inside a word
                                str = str + "\u200B";
                            }
                            text = text.Replace(items[i], str);
                        }
                    }
                    // Text starts at the same inset point as the box.
                    double pointX = DSUtil.PixelsToDiu(thickness, image.DpiX);
                    FormattedText originalTextMask = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, flowDirection,
                        new Typeface("Arial"), textSize, Brushes.Black);
                    // Wrapping width and maximum height are the box's inner size, in
                    // DSUtil.PixelsToDiu units.
                    originalTextMask.MaxTextWidth = rtImage.Width;
                    originalTextMask.MaxTextHeight = rtImage.Height;
                    overlayDrawingContext.DrawText(originalTextMask, new Point(pointX, pointX));
                    // The text is drawn in black into the overlay first. The same FormattedText is
                    // then drawn into the mask with its foreground switched to the opacity gray.
                    originalTextMask.SetForegroundBrush(maskBorderBrush);
                    maskDrawingContext.DrawText(originalTextMask, new Point(pointX, pointX));
                }
                overlayImage.Render(overlayDrawingVisual);
                maskImage.Render(maskDrawingVisual);

                // Rorate image
                LfiBitmapSource overlayImageLBS = new LfiWriteableBitmap(overlayImage);
                LfiBitmapSource maskImageLBS = new LfiWriteableBitmap(maskImage);

                // Rotating by -angle with an expanding canvas turns upright text back to its
                // direction. The expanded size then defines the placement rectangle.
                overlayImageLBS = ImageExporter.RotateImage(overlayImageLBS, -angle, LfiRotationOptions.ExpandCanvas);
                maskImageLBS = ImageExporter.RotateImage(maskImageLBS, -angle, LfiRotationOptions.ExpandCanvas);
                // Top-left is the box position minus the border margin. The whole rectangle is
                // mapped through RotateRectangle and then blended with PageRotation.None for the
                // DPI step.
                Rect rectImagePos = new Rect(coordinates.X - thickness, coordinates.Y - thickness, overlayImageLBS.PixelWidth, overlayImageLBS.PixelHeight);
                AddBitmapToImage(overlayImageLBS, maskImageLBS, RotateRectangle(rectImagePos, rotation));
            }
        }

        /// <summary>
        /// Unrotated shorthand used by line annotations.
        /// </summary>
        private void DrawArrow(AnnotationBase annot)
        {
            DrawArrow(annot, PageRotation.None);
        }

        /// <summary>
        /// Draws a straight line with decorated ends for callouts and line annotations into a
        /// working area around the two points. It then blends the result, passing the page rotation
        /// to the DPI stretching step. pt2 is the end that gets the main decoration: the focus
        /// point for callouts and EndPosition for lines.
        /// </summary>
        private void DrawArrow(AnnotationBase annotation, PageRotation rotation)
        {
            Point pt1, pt2;
            int opacity;
            LineStyle style;
            int thickness;
            Color color, endColor;
            LfColor endLfColor;
            LineEndingStyle endStyle;

            if (annotation is CalloutAnnotation)
            {
                var calloutAnn = (CalloutAnnotation)annotation;

                pt2 = new Point(calloutAnn.FocusPosition.X, calloutAnn.FocusPosition.Y);
                // The callout arrow leaves the box at whichever corner or edge midpoint is nearest
                // the focus point, chosen before rotation.
                pt1 = FindFocusConnectionPoint(new Rect(calloutAnn.BoxCoordinates.X,
                    calloutAnn.BoxCoordinates.Y, calloutAnn.BoxCoordinates.Width, calloutAnn.BoxCoordinates.Height), pt2);
                // Both ends are mapped into rotated page coordinates. Line annotations skip this
                // step because they are drawn unrotated.
                pt2 = RotatePoint(pt2, rotation);
                pt1 = RotatePoint(pt1, rotation);

                opacity = calloutAnn.Opacity;
                style = calloutAnn.BorderStyle;
                // Thickness is adjusted for DPI using the page rotation.
                thickness = AdjustThickness(calloutAnn.BorderThickness, rotation);
                color = Color.FromRgb(calloutAnn.BorderColor.R, calloutAnn.BorderColor.G, calloutAnn.BorderColor.B);
                // Callout end decorations are filled with the box's fill colour.
                endLfColor = calloutAnn.FillColor;
                endColor = Color.FromRgb(endLfColor.R, endLfColor.G, endLfColor.B);
                endStyle = calloutAnn.FocusStyle;
            }
            else if (annotation is LineAnnotation)
            {
                var lineAnn = (LineAnnotation)annotation;

                pt2 = new Point(lineAnn.EndPosition.X, lineAnn.EndPosition.Y);
                pt1 = new Point(lineAnn.BeginPosition.X, lineAnn.BeginPosition.Y);
                opacity = lineAnn.Opacity;
                style = lineAnn.Style;
                thickness = AdjustThickness(lineAnn.Thickness, rotation);
                color = Color.FromRgb(lineAnn.Color.R, lineAnn.Color.G, lineAnn.Color.B);
                endLfColor = lineAnn.EndColor;
                endColor = Color.FromRgb(endLfColor.R, endLfColor.G, endLfColor.B);
                endStyle = lineAnn.EndStyle;
            }
            else
            {
                return;
            }
            // Pen width and decoration size both derive from this DSUtil.PixelsToDiu value at the
            // page DpiX.
            double thicknessDiu = DSUtil.PixelsToDiu(thickness, image.DpiX);

            // The working area is the points' bounding box grown by 15 thicknesses per side,
            // leaving room for end decorations sized at five thicknesses. With thickness 2, this
            // adds 30 pixels on each side.
            Rect rect = new Rect((int)Math.Min(pt2.X, pt1.X), (int)Math.Min(pt2.Y, pt1.Y), (int)Math.Abs(pt2.X - pt1.X), (int)Math.Abs(pt2.Y - pt1.Y));
            rect.Inflate(15 * thickness, 15 * thickness);
            // The origin is clamped at 0 so the canvas never starts left of or above the page;
            // width and height stay as computed.
            if (rect.X < 0)
                rect.X = 0;
            if (rect.Y < 0)
                rect.Y = 0;
            byte sourceOpacity = (byte)(opacity * 255 / 100);
            Color sourceOpacityColor = Color.FromRgb(sourceOpacity, sourceOpacity, sourceOpacity);

            Brush brush = new SolidColorBrush(color);
            Brush brushDarkColor = new SolidColorBrush(sourceOpacityColor);
            Brush brushEndColor = new SolidColorBrush(endColor);

            Pen penBmpPen = new Pen(brush, thicknessDiu);
            penBmpPen.StartLineCap = PenLineCap.Round;
            penBmpPen.EndLineCap = PenLineCap.Round;
            penBmpPen.DashCap = PenLineCap.Round;
            penBmpPen.LineJoin = PenLineJoin.Round;
            penBmpPen.DashStyle = LineStyleToDashStyle(style);
            Pen penRenderingPen = penBmpPen.Clone();
            penRenderingPen.Brush = brushDarkColor;

            RenderTargetBitmap renderingOverlayImage = new RenderTargetBitmap((int)rect.Width, (int)rect.Height, image.DpiX, image.DpiX, PixelFormats.Pbgra32);
            RenderTargetBitmap renderingMaskImage = new RenderTargetBitmap((int)rect.Width, (int)rect.Height, image.DpiX, image.DpiX, PixelFormats.Pbgra32);
            {
                DrawingVisual drawingVisualOverlay = new DrawingVisual();
                DrawingVisual drawingVisualMask = new DrawingVisual();
                using (DrawingContext renderingOverlayContext = drawingVisualOverlay.RenderOpen())
                using (DrawingContext renderingMaskContext = drawingVisualMask.RenderOpen())
                {
                    // Points are made relative to the working area before they are converted with
                    // DSUtil.PixelsToDiu.
                    pt2.X -= rect.X;
                    pt2.Y -= rect.Y;
                    pt1.X -= rect.X;
                    pt1.Y -= rect.Y;

                    Point pt2local = new Point(DSUtil.PixelsToDiu(pt2.X, image.DpiX), DSUtil.PixelsToDiu(pt2.Y, image.DpiX));
                    Point pt1local = new Point(DSUtil.PixelsToDiu(pt1.X, image.DpiX), DSUtil.PixelsToDiu(pt1.Y, image.DpiX));

                    // The same line is drawn with the colour pen and the gray pen, so overlay and
                    // mask match.
                    renderingOverlayContext.DrawLine(penBmpPen, pt1local, pt2local);
                    renderingMaskContext.DrawLine(penRenderingPen, pt1local, pt2local);
                    // Draw arrow
                    if (endLfColor == LfColor.TRANSPARENT)
                    {
                        // A transparent end colour leaves the decoration unfilled in both images.
                        // Otherwise the overlay is filled with the end colour and the mask with
                        // the opacity gray.
                        DrawEnd(renderingOverlayContext, penBmpPen, endStyle, thicknessDiu, pt1local, pt2local, null);
                        DrawEnd(renderingMaskContext, penRenderingPen, endStyle, thicknessDiu, pt1local, pt2local, null);
                    }
                    else
                    {
                        DrawEnd(renderingOverlayContext, penBmpPen, endStyle, thicknessDiu, pt1local, pt2local, brushEndColor);
                        DrawEnd(renderingMaskContext, penRenderingPen, endStyle, thicknessDiu, pt1local, pt2local, brushDarkColor);
                    }
                    // Line
                    if (annotation is LineAnnotation)
                    {
                        // Draw begin end
                        if (endLfColor == LfColor.TRANSPARENT)
                        {
                            // The begin decoration is drawn with the points swapped so that it
                            // sits at pt1 facing outward. Its fill also follows EndColor.
                            DrawEnd(renderingOverlayContext, penBmpPen, ((LineAnnotation)annotation).BeginStyle, thicknessDiu, pt2local, pt1local, null);
                            DrawEnd(renderingMaskContext, penRenderingPen, ((LineAnnotation)annotation).BeginStyle, thicknessDiu, pt2local, pt1local, null);
                        }
                        else
                        {
                            DrawEnd(renderingOverlayContext, penBmpPen, ((LineAnnotation)annotation).BeginStyle, thicknessDiu, pt2local, pt1local, brushEndColor);
                            DrawEnd(renderingMaskContext, penRenderingPen, ((LineAnnotation)annotation).BeginStyle, thicknessDiu, pt2local, pt1local, brushDarkColor);
                        }
                    }
                }
                renderingOverlayImage.Render(drawingVisualOverlay);
                renderingMaskImage.Render(drawingVisualMask);
                // Unlike the other shapes, the arrow passes the page rotation, so DPI stretching
                // uses the matching axis.
                AddBitmapToImage(renderingOverlayImage, renderingMaskImage, rect, rotation);
            }
        }

        #endregion

        #region Annotation Helpers

        /// <summary>
        /// Scales a stamp or embedded bitmap to its annotation's size, rounding to whole pixels, so
        /// 10.6 becomes 11 and 10.4 stays 10. Sizes pass through LfSizeToSize, so with unequal DPI
        /// the height is scaled by DpiY/DpiX. Returns null for a zero or negative side and for any
        /// other annotation type; callers treat null as nothing to draw.
        /// </summary>
        private LfiBitmapSource ResizeBitmapImage(AnnotationBase annotation, LfiBitmapSource annImage)
        {
            if (annotation is StampAnnotation)
            {
                var stampAnn = (StampAnnotation)annotation;

                if (stampAnn.Coordinates.Width <= 0 || stampAnn.Coordinates.Height <= 0)
                    return null;

                Size size = LfSizeToSize(stampAnn.Coordinates.Size);
                return new LfiResizedBitmap(annImage, (int)(size.Width + 0.5f), (int)(size.Height + 0.5f), LfiResizeOptions.None);
            }

            if (annotation is BitmapAnnotation)
            {
                var bAnnotation = (BitmapAnnotation)annotation;

                if (bAnnotation.Size.Height <= 0 || bAnnotation.Size.Width <= 0)
                    return null;

                Size size = LfSizeToSize(bAnnotation.Size);
                return new LfiResizedBitmap(annImage, (int)(size.Width + 0.5f), (int)(size.Height + 0.5f), LfiResizeOptions.None);
            }

            return null;
        }

        /// <summary>
        /// Unrotated shorthand.
        /// </summary>
        private int AdjustThickness(int thickness)
        {
            return AdjustThickness(thickness, PageRotation.None);
        }

        /// <summary>
        /// Returns a stroke width in page pixels that is at least 1. With equal or non-positive
        /// DPI, the width is returned as is, with 0 raised to 1. Otherwise it shrinks only along
        /// the denser axis: on an unrotated page with DpiX 100 and DpiY 200, a width of 5 becomes
        /// (int)(5*100/200) = 2. A quarter-turned page shrinks the width only when DpiX exceeds
        /// DpiY.
        /// </summary>
        private int AdjustThickness(int thickness, PageRotation rotation)
        {
            int iThickness = thickness;
            if (image.DpiX == image.DpiY || image.DpiX <= 0.0f || image.DpiY <= 0.0f)
            {
                if (iThickness == 0)
                    iThickness = 1;

                return iThickness;
            }

            if (rotation == PageRotation.Counterclockwise || rotation == PageRotation.Clockwise)
                if (image.DpiX > image.DpiY)
                    iThickness = (int)(iThickness * image.DpiY / image.DpiX);
            if (rotation == PageRotation.None || rotation == PageRotation.UpsideDown)
                if (image.DpiX < image.DpiY)
                    iThickness = (int)(iThickness * image.DpiX / image.DpiY);
            // Truncation can reach 0, so the minimum of 1 is applied again.
            if (iThickness == 0)
                iThickness = 1;

            return iThickness;
        }

        /// <summary>
        /// Maps a point in unrotated page coordinates into the page's rotated frame. On a 1000x800
        /// page at equal DPI, (100,50) becomes (950,100) counterclockwise, (900,750) upside down
        /// and (50,700) clockwise, while PageRotation.None returns it unchanged. When the DPIs
        /// differ, the counterclockwise width term is scaled by DpiY/DpiX and the upside-down
        /// height term by DpiX/DpiY.
        /// </summary>
        private Point RotatePoint(Point pt, PageRotation rotation)
        {
            double xDpiRatio = 1.0f;
            double yDpiRatio = 1.0f;
            if (image.DpiX != image.DpiY && image.DpiX > 0 && image.DpiY > 0)
            {
                xDpiRatio = image.DpiY / image.DpiX;
                yDpiRatio = image.DpiX / image.DpiY;
            }

            switch (rotation)
            {
                case PageRotation.Counterclockwise:
                    {
                        return new Point((int)(image.PixelWidth * xDpiRatio - pt.Y), pt.X);
                    }
                case PageRotation.UpsideDown:
                    {
                        return new Point(image.PixelWidth - pt.X, (int)(image.PixelHeight * yDpiRatio - pt.Y));
                    }
                case PageRotation.Clockwise:
                    {
                        return new Point((pt.Y), (image.PixelHeight - pt.X));
                    }
                default:
                    break;
            }
            return pt;
        }


        /// <summary>
        /// Maps a rectangle as RotatePoint maps a point, swapping width and height for quarter
        /// turns. On a 1000x800 page at equal DPI, (100,50) sized 20x10 becomes (940,100) sized
        /// 10x20 counterclockwise, (880,740) sized 20x10 upside down and (50,680) sized 10x20
        /// clockwise. The DPI ratio scales the width term counterclockwise and the height term
        /// upside down.
        /// </summary>
        private Rect RotateRectangle(Rect rect, PageRotation rotation)
        {
            switch (rotation)
            {
                case PageRotation.Counterclockwise:
                    return new Rect(image.PixelWidth * image.DpiY / image.DpiX - rect.Y - rect.Height, rect.X, rect.Height, rect.Width);
                case PageRotation.UpsideDown:
                    return new Rect(image.PixelWidth - rect.X - rect.Width, image.PixelHeight * image.DpiX / image.DpiY - rect.Y - rect.Height, rect.Width, rect.Height);
                case PageRotation.Clockwise:
                    return new Rect(rect.Y, image.PixelHeight - rect.X - rect.Width, rect.Height, rect.Width);
                default:
                    break;
            }
            return rect;
        }

        /// <summary>
        /// Scales a rectangle for unequal DPI along one axis. Unrotated and upside-down pages scale
        /// Y and height by DpiY/DpiX, while quarter turns scale X and width by DpiX/DpiY. With DpiX
        /// 200 and DpiY 100, an unrotated Y of 400 and height of 40 become 200 and 20. Scaled
        /// values are truncated to whole pixels, and equal or non-positive DPI returns the
        /// rectangle unchanged.
        /// </summary>
        private Rect AdjustRectForDpi(Rect rect, PageRotation rotation)
        {
            if (image.DpiX != image.DpiY && image.DpiX > 0 && image.DpiY > 0)
            {
                if (rotation == PageRotation.None || rotation == PageRotation.UpsideDown)
                {
                    return new Rect(rect.X, (int)(rect.Y * image.DpiY / image.DpiX), rect.Width, (int)(rect.Height * image.DpiY / image.DpiX));
                }
                else if (rotation == PageRotation.Counterclockwise || rotation == PageRotation.Clockwise)
                {
                    return new Rect((int)(rect.X * image.DpiX / image.DpiY), rect.Y, (int)(rect.Width * image.DpiX / image.DpiY), rect.Height);
                }
            }
            return rect;
        }

        /// <summary>
        /// Keeps X and rescales Y, truncating to whole pixels: by DpiX/DpiY on quarter turns and by
        /// DpiY/DpiX otherwise. Any other rotation value throws ArgumentOutOfRangeException. Equal
        /// DPI returns the point untouched.
        /// </summary>
        private Point AdjustTopLeftPoint(Point point, PageRotation rotation)
        {
            if (!NeedAdjustTopLeftPoint)
                return point;

            double x;
            double y;
            switch (rotation)
            {
                case PageRotation.Clockwise:
                case PageRotation.Counterclockwise:
                    {
                        x = point.X;
                        y = (int)(point.Y * image.DpiX / image.DpiY);
                        break;
                    }
                case PageRotation.None:
                case PageRotation.UpsideDown:
                    {
                        x = point.X;
                        y = (int)(point.Y * image.DpiY / image.DpiX);
                        break;
                    }
                default:
                    throw new ArgumentOutOfRangeException("rotation");
            }
            return new Point(x, y);
        }

        /// <summary>
        /// Applies the AdjustTopLeftPoint rule to a size: the width is kept and the height is
        /// rescaled and truncated.
        /// </summary>
        private Size AdjustTopLeftSize(Size size, PageRotation rotation)
        {
            if (!NeedAdjustTopLeftPoint)
                return size;

            double x;
            double y;
            switch (rotation)
            {
                case PageRotation.Clockwise:
                case PageRotation.Counterclockwise:
                    {
                        x = size.Width;
                        y = (int)(size.Height * image.DpiX / image.DpiY);
                        break;
                    }
                case PageRotation.None:
                case PageRotation.UpsideDown:
                    {
                        x = size.Width;
                        y = (int)(size.Height * image.DpiY / image.DpiX);
                        break;
                    }
                default:
                    throw new ArgumentOutOfRangeException("rotation");
            }
            return new Size(x, y);
        }

        /// <summary>
        /// Combines the point and size adjustments for a Rect.
        /// </summary>
        private Rect AdjustTopLeftRect(Rect rect, PageRotation rotate)
        {
            if (!NeedAdjustTopLeftPoint)
                return rect;

            Point ptLocation = AdjustTopLeftPoint(rect.Location, rotate);
            Size size = AdjustTopLeftSize(rect.Size, rotate);

            return new Rect(ptLocation, size);
        }
        /// <summary>
        /// Int32Rect version of the same adjustment. Results are cast back to int, so fractional
        /// parts are dropped.
        /// </summary>
        private Int32Rect AdjustTopLeftRect(Int32Rect rect, PageRotation rotate)
        {
            if (!NeedAdjustTopLeftPoint)
                return rect;

            Point ptLocation = AdjustTopLeftPoint(new Point(rect.X, rect.Y), rotate);
            Size size = AdjustTopLeftSize(new Size(rect.Width, rect.Height), rotate);

            return new Int32Rect((int)ptLocation.X, (int)ptLocation.Y, (int)size.Width, (int)size.Height);
        }

        /// <summary>
        /// Unrotated shorthand.
        /// </summary>
        private Rect LfRectangleToRect(LfRectangle lfRect)
        {
            return LfRectangleToRect(lfRect, PageRotation.None);
        }

        /// <summary>
        /// Converts to a Rect and, when the DPIs differ, rescales its Y and height for the given
        /// rotation.
        /// </summary>
        private Rect LfRectangleToRect(LfRectangle lfRect, PageRotation rotation)
        {
            Rect rect = new Rect(lfRect.X, lfRect.Y, lfRect.Width, lfRect.Height);
            if (!NeedAdjustTopLeftPoint)
                return rect;

            return AdjustTopLeftRect(rect, rotation);
        }

        private Int32Rect LfRectangleToInt32Rect(LfRectangle lfRect)
        {
            return LfRectangleToInt32Rect(lfRect, PageRotation.None);
        }

        /// <summary>
        /// Used for highlight and redaction rectangles. With DpiX 100 and DpiY 200, Y 30 and height
        /// 10 become 60 and 20.
        /// </summary>
        private Int32Rect LfRectangleToInt32Rect(LfRectangle lfRect, PageRotation rotation)
        {
            Int32Rect rect = new Int32Rect(lfRect.X, lfRect.Y, lfRect.Width, lfRect.Height);
            if (!NeedAdjustTopLeftPoint)
                return rect;

            return AdjustTopLeftRect(rect, rotation);
        }

        private Size LfSizeToSize(LfSize lfSize)
        {
            return LfSizeToSize(lfSize, PageRotation.None);
        }

        /// <summary>
        /// Size conversion used by ResizeBitmapImage; the height is rescaled when the DPIs differ.
        /// </summary>
        private Size LfSizeToSize(LfSize lfSize, PageRotation rotation)
        {
            Size size = new Size(lfSize.Width, lfSize.Height);
            if (!NeedAdjustTopLeftPoint)
                return size;

            return AdjustTopLeftSize(size, rotation);
        }

        #endregion

        #region Draw Arrow Helpers

        /// <summary>
        /// Convert LineStyle to DashStyle.
        /// </summary>
        /// <param name="lineStyle"></param>
        /// <returns></returns>
        private static DashStyle LineStyleToDashStyle(LineStyle lineStyle)
        {
            // Any style that is not listed, including solid, gives a solid line.
            switch (lineStyle)
            {
                case LineStyle.Dashes:
                    return DashStyles.Dash;
                case LineStyle.Dots:
                    return DashStyles.Dot;
                case LineStyle.DashDot:
                    return DashStyles.DashDot;
                case LineStyle.DashDotDot:
                    return DashStyles.DashDotDot;
                default:
                    return DashStyles.Solid;
            }
        }

        /// <summary>
        /// Find the focus connection point.
        /// </summary>
        /// <param name="rect"></param>
        /// <param name="focusPt"></param>
        /// <returns></returns>
        private static Point FindFocusConnectionPoint(Rect rect, Point focusPt)
        {
            // Chooses, among the four corners and four edge midpoints of the box, the one nearest
            // the focus point by squared distance; ties keep the earlier candidate. For a box at
            // (0,0) sized 100x50 and focus (200,25), the right midpoint (100,25) wins with 10000
            // against 10625 for either right corner.
            double middleX = (rect.Left + rect.Right) / 2.0;
            double middleY = (rect.Top + rect.Bottom) / 2.0;

            Point[] ptCollection = new Point[]{new Point(rect.Left, rect.Top),
								new Point(rect.Right, rect.Top),
								new Point(rect.Left, rect.Bottom),
								new Point(rect.Right, rect.Bottom),
								new Point(middleX, rect.Top),
								new Point(middleX, rect.Bottom),
								new Point(rect.Left, middleY),
								new Point(rect.Right, middleY)};

            int ptIdx = 0;
            int minDist = GetDistance2(ptCollection[0], focusPt);
            for (int i = 1; i < ptCollection.Length; i++)
            {
                int currentDist = GetDistance2(ptCollection[i], focusPt);
                if (currentDist < minDist)
                {
                    minDist = currentDist;
                    ptIdx = i;
                }
            }
            return ptCollection[ptIdx];
        }
        private static int GetDistance2(Point p1, Point p2)
        {
            // Differences are truncated to int before squaring, so fractional positions compare as
            // whole pixels.
            int xDiff = (int)(p1.X - p2.X);
            int yDiff = (int)(p1.Y - p2.Y);

            return xDiff * xDiff + yDiff * yDiff; // no need for squre root because it is only used for comparison
        }

        /// <summary>
        /// Draw line end.
        /// </summary>
        /// <param name="imageContext"></param>
        /// <param name="pen"></param>
        /// <param name="style"></param>
        /// <param name="thickness"></param>
        /// <param name="from"></param>
        /// <param name="end"></param>
        private static void DrawEnd(DrawingContext imageContext, Pen pen, LineEndingStyle style, double thickness, Point from, Point end, Brush fillBrush)
        {
            // None draws nothing. Every other style is drawn at end and oriented by the direction
            // from from to end.
            if (style == LineEndingStyle.None)
                return;

            // r is five line thicknesses, and (deltaX, deltaY) is a vector of length r along the
            // line from from to end. If the two points coincide, line is 0 and the deltas become
            // NaN.
            double r = thickness * 5;// radius;
            double x = end.X - from.X;
            double y = end.Y - from.Y;
            double line = Math.Sqrt(x * x + y * y);
            double deltaX = r * x / line;
            double deltaY = r * y / line;


            PointCollection points = new PointCollection();
            double x1, y1, x2 = 0, y2 = 0;
            switch (style)
            {
                case LineEndingStyle.Closed:
                    {
                        // Closed arrowhead is a triangle with its tip at end. For a line pointing
                        // right (deltaX r, deltaY 0), the back corners are (end.X-1.732r, end.Y-r)
                        // and (end.X-1.732r, end.Y+r).
                        x1 = end.X + (deltaY - deltaX * 1.732);
                        y2 = end.Y - (deltaY * 1.732 + deltaX);
                        x2 = end.X - (deltaX * 1.732 + deltaY);
                        y1 = end.Y - (deltaY * 1.732 - deltaX);
                        points.Add(new Point(x1, y2));
                        points.Add(new Point(x2, y1));
                        points.Add(end);
                    }
                    break;
                case LineEndingStyle.ClosedReversed:
                    {
                        // The reversed version places both corners beyond end. For a rightward
                        // line they are (end.X+1.732r, end.Y-r) and (end.X+1.732r, end.Y+r).
                        x1 = end.X + (deltaY + deltaX * 1.732);
                        y2 = end.Y + (deltaY * 1.732 - deltaX);
                        x2 = end.X + (deltaX * 1.732 - deltaY);
                        y1 = end.Y + (deltaY * 1.732 + deltaX);
                        points.Add(new Point(x1, y2));
                        points.Add(new Point(x2, y1));
                        points.Add(end);
                    }
                    break;
                case LineEndingStyle.Diamond:
                    {
                        // Diamond vertices lie r from end along and across the line. A rightward
                        // line gives (end.X, end.Y-r), (end.X-r, end.Y), (end.X, end.Y+r) and
                        // (end.X+r, end.Y).
                        points.Add(new Point(end.X + deltaY, end.Y - deltaX));
                        points.Add(new Point(end.X - deltaX, end.Y - deltaY));
                        points.Add(new Point(end.X - deltaY, end.Y + deltaX));
                        points.Add(new Point(end.X + deltaX, end.Y + deltaY));
                    }
                    break;
                case LineEndingStyle.Open:
                    {
                        // Open arrowhead uses the Closed corners but draws only the two sides that
                        // meet at end, with no fill.
                        x1 = end.X + (deltaY - deltaX * 1.732);
                        y2 = end.Y - (deltaY * 1.732 + deltaX);
                        x2 = end.X - (deltaX * 1.732 + deltaY);
                        y1 = end.Y - (deltaY * 1.732 - deltaX);
                        imageContext.DrawLine(pen, new Point(x1, y2), end);
                        imageContext.DrawLine(pen, new Point(x2, y1), end);
                    }
                    break;
                case LineEndingStyle.OpenReversed:
                    {
                        // OpenReversed uses the ClosedReversed corners and draws only the two
                        // lines to end.
                        x1 = end.X + (deltaY + deltaX * 1.732);
                        y2 = end.Y + (deltaY * 1.732 - deltaX);
                        x2 = end.X + (deltaX * 1.732 - deltaY);
                        y1 = end.Y + (deltaY * 1.732 + deltaX);
                        imageContext.DrawLine(pen, new Point(x1, y2), end);
                        imageContext.DrawLine(pen, new Point(x2, y1), end);
                    }
                    break;
                case LineEndingStyle.Slash:
                    {
                        // Slash is a segment through end whose halves each have length r, tilted
                        // from the perpendicular. A rightward line gives (end.X+0.5r,
                        // end.Y-0.866r) and its mirror through end.
                        x1 = end.X + (deltaY * 0.866 + deltaX / 2);
                        y2 = end.Y + (deltaY / 2 - deltaX * 0.866);
                        imageContext.DrawLine(pen, new Point(x1, y2), new Point(2 * end.X - x1, 2 * end.Y - y2));
                    }
                    break;
                case LineEndingStyle.Butt:
                    {
                        // Butt is a segment of length 2r across the line, centred on end.
                        imageContext.DrawLine(pen, new Point(end.X + deltaY, end.Y - deltaX), new Point(end.X - deltaY, end.Y + deltaX));
                    }
                    break;
                case LineEndingStyle.Round:
                    {
                        x1 = end.X;
                        y1 = end.Y;
                        // Round is a circle of radius r centred on end, filled with fillBrush,
                        // which may be null.
                        imageContext.DrawEllipse(fillBrush, pen, new Point(x1, y1), r, r);
                    }
                    break;
                case LineEndingStyle.Square:
                    {
                        // Square is a 2r-by-2r square centred on end and aligned with the line. A
                        // rightward line gives corners (end.X±r, end.Y±r).
                        points.Add(new Point(end.X + deltaY - deltaX, end.Y - deltaX - deltaY));
                        points.Add(new Point(end.X - deltaY - deltaX, end.Y + deltaX - deltaY));
                        points.Add(new Point(end.X - deltaY + deltaX, end.Y + deltaX + deltaY));
                        points.Add(new Point(end.X + deltaY + deltaX, end.Y - deltaX + deltaY));
                    }
                    break;
            }

            // Polygon styles collected vertices, which are drawn as one closed figure filled with
            // fillBrush. Open, slash, butt and round styles leave points empty and were already
            // drawn above.
            if (points.Count > 0)
            {
                PathGeometry polyGeometry = new PathGeometry();
                PathSegmentCollection pSegCollection = new PathSegmentCollection();
                PolyLineSegment pLineSegment = new PolyLineSegment();
                pLineSegment.Points = points;
                pSegCollection.Add(pLineSegment);
                polyGeometry.Figures.Add(new PathFigure(points[0], pSegCollection, true));
                imageContext.DrawGeometry(fillBrush, pen, polyGeometry);
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// Draw a highlight with the specified color.
        /// The rect must be guarateed to be inside image area.
        /// </summary>
        /// <param name="rect"></param>
        /// <param name="color"></param>
        private unsafe void DrawHighlight(Int32Rect rect, Color color)
        {
            // Clips the rectangle to the page, using long for the sums so that X plus Width cannot
            // overflow int.
            int left = Math.Max(rect.X, 0);
            int top = Math.Max(rect.Y, 0);
            int right = (int)Math.Min((long)rect.X + rect.Width, (long)image.PixelWidth);
            int bottom = (int)Math.Min((long)rect.Y + rect.Height, (long)image.PixelHeight);
            // A rectangle that lies entirely outside the page, or is empty after clipping, draws
            // nothing.
            if (left >= image.PixelWidth || top >= image.PixelHeight ||
                right <= left || bottom <= top)
                return;

            System.Windows.Media.PixelFormat pixelFormat = image.Format;
            // Pages below 24 bits per pixel, such as 1-bit or 8-bit images, are left unchanged.
            if (pixelFormat.BitsPerPixel < 24)
                return;
            int cropWidth = right - left;
            int cropHeight = bottom - top;
            // The pixel buffer is written directly between Lock and Unlock.
            image.Lock();
            byte* pbuff = (byte*)(void*)image.Buffer;

            int bytesPerPixel = image.Format.BitsPerPixel / 8;
            int cropByteSize = cropWidth * bytesPerPixel;
            // Offset of the first pixel: rows advance by Stride and pixels by whole bytes. With 3
            // bytes per pixel, left 10 and top 2 start at 2*Stride + 30.
            int index = top * image.Stride + left * bytesPerPixel;

            for (int row = 0; row < cropHeight; ++row)
            {
                for (int col = index; col < index + cropByteSize; col += bytesPerPixel)
                {
                    // Each channel is ANDed with the colour, so the page can only get darker. A
                    // white pixel under yellow (R 255, G 255, B 0) becomes yellow, and black text
                    // stays black. Bytes are treated as B, G, R in that order, and any fourth byte
                    // is left as is.
                    pbuff[col] = (byte)(pbuff[col] & color.B);
                    pbuff[col + 1] = (byte)(pbuff[col + 1] & color.G);
                    pbuff[col + 2] = (byte)(pbuff[col + 2] & color.R);
                }

                index += image.Stride;
            }

            image.Unlock();
        }

        /// <summary>
        /// Convert image data to bitmapsource.
        /// </summary>
        /// <param name="imageData"></param>
        /// <param name="stampColor"></param>
        /// <returns></returns>
        public static unsafe LfiBitmapSource LoadStampImage(byte[] imageData, LfColor stampColor)
        {
            // Data of 48 bytes or fewer is rejected.
            if (imageData.Length <= 48)
                return null;

            // Reads a Windows DIB info header from the start of the data: size, width, height,
            // planes, bit count, compression, image size and the two resolution fields.
            BinaryReader reader = new BinaryReader(new MemoryStream(imageData));
            int headerSize = reader.ReadInt32();
            // Header sizes under 40 bytes are rejected.
            if (headerSize < 40)
                return null;

            int width = reader.ReadInt32();
            int height = reader.ReadInt32();
            short planes = reader.ReadInt16();
            short bitCount = reader.ReadInt16();
            int compression = reader.ReadInt32();
            int imageSize = reader.ReadInt32();
            reader.ReadInt32();//  // biXPelsPerMeter;
            reader.ReadInt32();//  // biYPelsPerMeter;
            reader.Close();

            bool flip = false;

            // A positive height marks rows stored bottom-up, which are flipped below; a negative
            // height means the rows are top-down.
            if (height < 0)
                height = -height;
            else
                flip = true;
            // Only uncompressed, single-plane, 1-bit images are accepted.
            if (width < 1 || height == 0 || planes != 1 || bitCount != 1 || compression != 0)
                return null;

            // 32 bits boundary
            int bitwidth = ((width + 7) / 8 + 3) & (~3);

            // Rows are padded to a multiple of 4 bytes: width 33 needs 5 bytes per row and is
            // stored in 8, and width 100 needs 13 and is stored in 16. A declared image size of 0
            // is replaced by row size times height, and a smaller non-zero size is rejected.
            if (imageSize == 0)
                imageSize = bitwidth * height; //reasonable default
            else
                if (imageSize < bitwidth * height)
                    return null;

            // Pixel data starts 8 bytes after the header, past the two-entry colour table of a
            // 1-bit DIB, and must fit inside the array.
            if ((headerSize + 8 + imageSize) > imageData.Length)
                return null;

            // Palette index 0 takes the stamp colour and index 1 takes white, whatever colours the
            // data stores.
            List<Color> colorList = new List<Color>(2);
            colorList.Add(Color.FromRgb(stampColor.R, stampColor.G, stampColor.B));
            colorList.Add(Colors.White);
            BitmapPalette grayPalette = new BitmapPalette(colorList);
            LfiWriteableBitmap bitmap = new LfiWriteableBitmap(width, height, 96.0, 96.0, PixelFormats.Indexed1, grayPalette);
            byte[] bitsArray = new byte[imageSize];
            // Source stride is derived from the image size: 8-byte rows and height 10 give an
            // image size of 80 and a stride of 8.
            int srcstride = imageSize / height;
            int dataStart = headerSize + 8;

            // Bottom-up rows are copied in reverse order so that row 0 of bitsArray is the top of
            // the stamp.
            if (flip)
            {
                for (int i = height - 1; i >= 0; i--)
                    Buffer.BlockCopy(imageData, i * srcstride + dataStart, bitsArray, (height - i - 1) * srcstride, srcstride);
            }
            else
            {
                Buffer.BlockCopy(imageData, dataStart, bitsArray, 0, imageSize);
            }

            // The managed array is pinned while WritePixels reads from its address.
            fixed (byte* pbitsArray = bitsArray)
            {
                bitmap.WritePixels(new Int32Rect(0, 0, width, height), (IntPtr)pbitsArray, imageSize, srcstride);
            }
            return bitmap;
        }

        /// <summary>
        /// Builds a mask with the stamp's pixels: the image is copied, converted to 1-bit indexed,
        /// copied again, and given a palette with the opacity gray at index 0 and black at index 1.
        /// On failure, the current copy is disposed and the exception is rethrown. On success, the
        /// caller owns the returned bitmap.
        /// </summary>
        public static LfiBitmapSource CreateStampMask(LfiBitmapSource stampImage, byte opacity)
        {
            LfiWriteableBitmap writeable = null;
            try
            {
                writeable = new LfiWriteableBitmap(stampImage);
                LfiFormatConvertedBitmap stampImageIndexed = new LfiFormatConvertedBitmap(writeable, PixelFormats.Indexed1);
                writeable.Dispose();
                writeable = new LfiWriteableBitmap(stampImageIndexed);

                List<Color> colorList = new List<Color>(2);
                colorList.Add(Color.FromRgb(opacity, opacity, opacity));
                colorList.Add(Colors.Black);
                BitmapPalette grayPalette = new BitmapPalette(colorList);

                writeable.Palette = grayPalette;
            }
            catch (Exception)
            {
                if (writeable != null)
                    writeable.Dispose();
                throw;
            }

            return writeable;
        }

        /// <summary>
        /// Adds the page rotation (clockwise 90, upside down 180, counterclockwise 270) to the text
        /// direction (bottom-to-top 90, right-to-left 180, top-to-bottom 270) and wraps the sum
        /// into 0–270. Clockwise with top-to-bottom gives 90 + 270 = 360, which becomes 0. Values
        /// that are not listed count as 0.
        /// </summary>
        private static int GetAngleFromRotationAndTextDirection(PageRotation rotation, TextDirection direction)
        {
            int angle;
            switch (rotation)
            {
                case PageRotation.Clockwise:
                    angle = 90;
                    break;
                case PageRotation.UpsideDown:
                    angle = 180;
                    break;
                case PageRotation.Counterclockwise:
                    angle = 270;
                    break;
                case PageRotation.None:
                default:
                    angle = 0;
                    break;
            }
            switch (direction)
            {
                case TextDirection.BottomToTop:
                    angle += 90;
                    break;
                case TextDirection.RightToLeft:
                    angle += 180;
                    break;
                case TextDirection.TopToBottom:
                    angle += 270;
                    break;
                case TextDirection.LeftToRight:
                default:
                    break;
            }
            return angle % 360;
        }
    }
}
