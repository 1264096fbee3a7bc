/*
 * Exports a set of page images to one output stream in a chosen raster format. ExportImages reads
 * each page's stored image through the DocumentExporter. It uses GetImageFormat and
 * CheckTransforms to decide whether the stored bytes can be copied unchanged. Otherwise it decodes
 * the page and runs it through a fixed pipeline of bit-depth promotion, annotation burn-in, page
 * rotation, watermark burn-in, crop/rotate/scale and a final bit-depth change before encoding.
 * Most image helpers dispose the bitmap they are given and return a new one, so callers keep only
 * the returned reference. Settings come from public properties set before ExportImages runs, and a
 * progress event after each handled page lets the caller stop early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Obnevio.Imaging;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Common;

namespace Obnevio.DocumentServices
{
    /// <summary>
    /// Holds the settings for one image export and carries it out through ExportImages; an instance
    /// is configured only through its properties.
    /// </summary>
    internal class ImageExporter
    {
        /// <summary>
        /// Pages to export, in output order; null or empty makes ExportImages throw, and more than
        /// one page needs a multi-page format.
        /// </summary>
        public IImageSource[] Pages { get; set; }

        /// <summary>
        /// Source of each page's stored image stream and receiver of the per-page progress events.
        /// </summary>
        public DocumentExporter Exporter { get; set; }

        /// <summary>
        /// Target format; it selects container and codec in GetImageFormat and decides whether
        /// several pages are allowed.
        /// </summary>
        public DocumentPageFormat PageFormat { get; set; }

        /// <summary>
        /// Requested output bit depth; 0 lets GetImageFormat derive a depth from the source frame
        /// and the format, and pages flagged NeedTruecolor then get 24.
        /// </summary>
        public int BitsPerPixel { get; set; }

        /// <summary>
        /// Passed to the encoder as its quality for every frame; any value other than 0 and 100
        /// forces a page to be decoded and re-encoded.
        /// </summary>
        public int CompressionQuality { get; set; }

        /// <summary>
        /// Extra rotation in hundredths of a degree, applied by ApplyTransformations after the
        /// page's own rotation; 9000 means 90 degrees and 4500 means 45.
        /// </summary>
        public int RotationAngle { get; set; }

        /// <summary>
        /// Scale in hundredths of a percent: 10000 is 1.0 and 5000 halves each side; 0 and 10000
        /// both mean no scaling.
        /// </summary>
        public int ScaleFactor { get; set; }

        /// <summary>
        /// When true, no PageExported events are raised, so the caller cannot stop the loop early.
        /// </summary>
        public bool IgnoreProgressReport { get; set; }

        /// <summary>
        /// Writes the pages to outputStream, either as a raw stream copy or as an encoded frame per
        /// page, with frames after the first appended. Pages whose stored stream is empty or has no
        /// frames are skipped without a progress event.
        /// </summary>
        internal void ExportImages(Stream outputStream)
        {
            // Rejects a null or empty page list before anything is written.
            if (this.Pages == null || this.Pages.Length == 0)
            {
                throw new InvalidOperationException("No pages have been selected for (image) export.");
            }

            // Only the TIFF-based formats accepted by IsMultiPageCapable may hold several pages;
            // for example two pages with Png throw here before any output.
            if ((this.Pages.Length > 1) && !IsMultiPageCapable(this.PageFormat))
            {
                throw new InvalidOperationException("The selected image format is not multi-page capable.");
            }

            // Tracks whether a frame has already gone to the output, so later frames are appended
            // instead of starting a new image.
            bool frameWritten = false;
            for (int pageNumber = 0; pageNumber < this.Pages.Length; pageNumber++)
            {
                IImageSource page = this.Pages[pageNumber];
                // The page's stored image bytes come from the exporter; the stream is disposed at
                // the end of each iteration.
                using (Stream imageStream = Exporter.ReadBufferImage(page))
                {
                    // An empty stream has nothing to decode, so the page is skipped and no
                    // progress is reported for it.
                    if (imageStream.Length == 0)
                    {
                        continue;
                    }

                    // Rewinds the stream so the decoder starts at the first byte.
                    imageStream.Seek(0, SeekOrigin.Begin);
                    // Only the first frame of each stored image is used.
                    LfiBitmapDecoder decoder = new LfiBitmapDecoder(imageStream, BitmapCreateOptions.None);
                    if (decoder.Frames.Count == 0)
                    {
                        continue;
                    }

                    // decode image
                    LfiBitmapSource decodedBitmap = null;
                    try
                    {
                        LfiBitmapFrame image = decoder.Frames[0];

                        // get the desired export format
                        int desiredBpp = this.BitsPerPixel;
                        // With no explicit bit depth, pages needing true colour are exported at 24
                        // bpp; BitsPerPixel 0 with NeedTruecolor yields desiredBpp 24.
                        if ((desiredBpp == 0) && page.NeedTruecolor)
                        {
                            desiredBpp = 24;
                        }

                        int bpp = 0;
                        // Chooses container, codec and the final depth bpp for this page.
                        LfImageFormat format = GetImageFormat(image, desiredBpp, out bpp, decoder.Frames[0].Codec);
                        // Every page of a multi-page export is decoded, because each frame must be
                        // encoded into the shared output; a single page is decoded only when
                        // CheckTransforms finds a change.
                        bool requiresDecoding = this.CheckTransforms(image, page, format, bpp) || this.Pages.Length > 1;

                        // no page manipulations and single-page document?
                        // => just copy the image stream to the output stream
                        if (requiresDecoding)
                        {
                            // decode image
                            decodedBitmap = image.DecodeBitmap();

                            // Decoded pages pass through a fixed order: true-colour promotion,
                            // annotations, page rotation, watermarks, then crop, extra rotation
                            // and scale, and finally the target bit depth. Annotations are burned
                            // in before the page rotation so they turn with the page, and
                            // watermarks after it so they sit on the rotated page.
                            if (page.NeedTruecolor)
                            {
                                // A page needing true colour but decoded below 24 bpp is converted
                                // to Bgr24 here, so annotations are drawn on a 24-bit image.
                                if (decodedBitmap.Format.BitsPerPixel < 24)
                                {
                                    decodedBitmap = ChangeImageBpp(decodedBitmap, 24, LfiContainerFormat.Bmp);
                                }
                            }

                            // draw annotations
                            decodedBitmap = this.DrawAnnotations(page, decodedBitmap);

                            // rotate if needed
                            decodedBitmap = RotateImage(decodedBitmap, page.Rotation);

                            // draw watermarks
                            decodedBitmap = this.DrawWatermarks(page, decodedBitmap);

                            // apply crop, rotation and scale
                            decodedBitmap = this.ApplyTransformations(decodedBitmap, page);

                            // change bit depth if needed
                            decodedBitmap = ChangeImageBpp(decodedBitmap, bpp, format.Format);

                            // now convert the image to the appropriate format
                            LfiBitmapEncoder encoder = new LfiBitmapEncoder(format.Format);

                            // for multipage image formats: set the append flag for all
                            // frames except for the first one
                            if (this.Pages.Length > 1 && frameWritten)
                            {
                                // Append is set only once a frame has been written, so the first
                                // written frame starts the image and later ones are added to it.
                                encoder.Append = true;
                            }

                            encoder.Quality = this.CompressionQuality;
                            // The new frame carries the codec chosen by GetImageFormat, which can
                            // differ from the container's own, such as JPEG frames in a TIFF
                            // container.
                            LfiBitmapFrame newFrame = new LfiBitmapFrame(decodedBitmap);
                            newFrame.Codec = format.Codec;
                            encoder.Frames.Add(newFrame);
                            // Each frame is saved straight to outputStream as soon as it is
                            // encoded.
                            encoder.Save(outputStream);
                            frameWritten = true;
                        }
                        else
                        {
                            // Unchanged single-page images are copied byte for byte in chunks of
                            // 0x20000 (131072) bytes, keeping the stored encoding.
                            byte[] buffer = new byte[0x20000];
                            int count = 0;
                            // Rewinds again so the copy starts at the first byte whatever position
                            // the decoder left.
                            imageStream.Seek(0, SeekOrigin.Begin);
                            while ((count = imageStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                outputStream.Write(buffer, 0, count);
                            }
                        }
                    }
                    finally
                    {
                        // Disposes whatever bitmap the pipeline ended with; the earlier ones were
                        // disposed by the helpers that replaced them.
                        if (decodedBitmap != null)
                        {
                            decodedBitmap.Dispose();
                        }
                    }

                    // add the history entry for the exported image
                    if (!IgnoreProgressReport)
                    {
                        // Page numbers in the event are 1-based: the third page of five reports 3
                        // of 5.
                        PageExportedEventArgs e = new PageExportedEventArgs(pageNumber + 1, this.Pages.Length);
                        Exporter.OnPageExported(e);
                        // A handler can set StopProcessing to end the export after this page;
                        // output already written stays in the stream.
                        if (e.StopProcessing)
                        {
                            break;
                        }
                    }
                } // stream reader
            } // for loop
        }

        /// <summary>
        /// Determines if transformations will be necessary
        /// </summary>
        bool CheckTransforms(LfiBitmapFrame image, IImageSource page, LfImageFormat desiredFormat, int disiredBpp)
        {
            // check if a page format change is required
            if (image.Codec != desiredFormat.Codec) return true;

            // check if the export bit depth is the same as the original
            PixelFormat format = image.Format;
            // Any difference between source and target depth forces decoding, for example a 1 bpp
            // scan exported at 8 bpp.
            if (format.BitsPerPixel != disiredBpp) return true;

            // if the image needs 24-bit format for annotations
            if (page.NeedTruecolor)
            {
                // True-colour pages below 24 bpp need conversion before annotations can be drawn.
                format = image.Format;
                if (format.BitsPerPixel < 24)
                {
                    return true;
                }
            }

            format = image.Format;
            // Sub-8-bit grayscale images need conversion to 8 bpp before a rotation other than 0,
            // 90, 180 or 270 degrees (0, 9000, 18000, 27000 in hundredths) or before any scaling.
            if (format.BitsPerPixel < 8)
            {
                if (DSUtil.IsGrayscale(image))
                {
                    // bitonal images have to be converted to 8bpp to be rotated or scaled
                    if (RotationAngle != 0 && RotationAngle != 9000 && RotationAngle != 18000 && RotationAngle != 27000) return true;
                    if (ScaleFactor != 10000 && ScaleFactor != 0) return true;
                }
            }

            // are any cropping parameters specified?
            if (page.CropRectangle.Width != 0 && page.CropRectangle.Height != 0) return true;

            // are there any annotations for this page and will they be burned into the
            // image independently of document saving semantics (i.e. we don't need to
            // worry about IncludeAnnotations and SaveMode settings)?
            if (page.GetAnnotations().Count != 0) return true;

            // are there any watermarks?
            if (page.Watermarks != null && page.Watermarks.Count > 0) return true;

            // scaling factor specified?
            if (ScaleFactor != 10000 && ScaleFactor != 0) return true;

            // page rotation specified?
            if (page.Rotation != 0) return true;

            // additional rotation specified?
            if (RotationAngle != 0) return true;

            // compression quality specified?
            if (this.CompressionQuality != 0 && this.CompressionQuality != 100) return true;
            // Reaching here means codec, depth, crop, annotations, watermarks, rotation, scale and
            // quality all leave the stored image as it is, so a single-page export copies its
            // bytes raw.
            return false;
        }

        /// <summary>
        /// Tiff and TiffJpeg are the only formats accepted for more than one page.
        /// </summary>
        static bool IsMultiPageCapable(DocumentPageFormat format)
        {
            return format == DocumentPageFormat.Tiff || format == DocumentPageFormat.TiffJpeg;
        }

        /// <summary>
        /// Pairs the output container with the codec used for frames inside it; for TIFF containers
        /// the codec can be CciTtFax4, LzwTt, Jpeg or Flate.
        /// </summary>
        struct LfImageFormat
        {
            public LfiContainerFormat Format { get; set; }

            public LfiBitmapCodec Codec { get; set; }
        }

        /// <summary>
        /// Applies the export-wide crop, extra rotation and scale in that order, each step
        /// replacing and disposing the previous bitmap; settings that mean no change leave the
        /// image untouched.
        /// </summary>
        LfiBitmapSource ApplyTransformations(LfiBitmapSource image, IImageSource page)
        {
            // crop?
            if (page.CropRectangle.Width != 0 && page.CropRectangle.Height != 0)
            {
                // Crop applies only when both width and height are nonzero; the rectangle is in
                // pixels of the image as it stands after annotations, page rotation and
                // watermarks.
                Int32Rect cropRect = new Int32Rect(page.CropRectangle.X,
                    page.CropRectangle.Y, page.CropRectangle.Width, page.CropRectangle.Height);
                image = CropImage(image, cropRect);
            }

            // line arts have to be converted to 8bpp to be rotated or scaled
            if (image.Format.BitsPerPixel == 1 || image.Format.BitsPerPixel < 8)
            {
                // Sub-8-bit grayscale images go to 8 bpp before a non-right-angle rotation or any
                // scaling, matching the same test in CheckTransforms.
                if (DSUtil.IsGrayscale(image))
                {
                    if ((RotationAngle != 0 && RotationAngle != 9000 && RotationAngle != 18000 && RotationAngle != 27000)
                        || (ScaleFactor != 10000 && ScaleFactor != 0))
                    {
                        image = ChangeImageBpp(image, 8, LfiContainerFormat.Bmp);
                    }
                }
            }

            // rotate?
            if (RotationAngle != 0)
            {
                // RotationAngle is in hundredths of a degree: 4500 rotates by 45.0 degrees.
                image = RotateImage(image, RotationAngle / 100.0, LfiRotationOptions.None);
            }

            // scale?
            if (ScaleFactor != 10000 && ScaleFactor != 0)
            {
                // For example, ScaleFactor 5000 gives 0.5, turning 2480 x 3508 pixels into 1240 x
                // 1754.
                double scaleFactor = ScaleFactor / 10000.0;
                image = ResizeImage(image, image.PixelWidth * scaleFactor, image.PixelHeight * scaleFactor, LfiResizeOptions.None);
            }

            return image;
        }

        /// <summary>
        /// Maps PageFormat to a container and codec and sets bpp, the depth the encoded frame will
        /// have; desiredBpp 0 means derive it from the source frame. Every case assigns bpp, and an
        /// unknown format throws.
        /// </summary>
        LfImageFormat GetImageFormat(LfiBitmapFrame image, int desiredBpp, out int bpp, LfiBitmapCodec origCodec)
        {
            LfImageFormat format = new LfImageFormat();
            switch (PageFormat)
            {
                // Plain TIFF: 1 bpp grayscale, or an explicit 1, uses CciTtFax4, and any other
                // depth uses LzwTt.
                case DocumentPageFormat.Tiff:
                    format.Format = LfiContainerFormat.Tiff;
                    if (desiredBpp == 0)
                    {
                        // For example, a 1 bpp grayscale scan with desiredBpp 0 stays 1 bpp with
                        // CciTtFax4, while a 24 bpp photo keeps 24 bpp with LzwTt.
                        if (image.Format.BitsPerPixel == 1 && DSUtil.IsGrayscale(image))
                        {
                            bpp = 1;
                            format.Codec = LfiBitmapCodec.CciTtFax4;
                        }
                        else
                        {
                            bpp = image.Format.BitsPerPixel;
                            format.Codec = LfiBitmapCodec.LzwTt;
                        }
                    }
                    else if (desiredBpp == 1)
                    {
                        bpp = 1;
                        format.Codec = LfiBitmapCodec.CciTtFax4;
                    }
                    else
                    {
                        bpp = desiredBpp;
                        format.Codec = LfiBitmapCodec.LzwTt;
                    }

                    // prefer original codec in case of JPEG
                    if (origCodec == LfiBitmapCodec.Jpeg)
                    {
                        // A JPEG-coded source whose depth stays the same keeps the Jpeg codec
                        // instead of LzwTt; a 24 bpp JPEG with desiredBpp 0 is one such case.
                        if (bpp == image.Format.BitsPerPixel)
                        {
                            format.Codec = LfiBitmapCodec.Jpeg;
                        }
                    }
                    break;
                case DocumentPageFormat.Png:
                    // Png and Bmp keep the source depth unless a depth is requested.
                    bpp = (desiredBpp == 0) ? image.Format.BitsPerPixel : desiredBpp;
                    format.Format = LfiContainerFormat.Png;
                    format.Codec = LfiBitmapCodec.Png;
                    break;
                case DocumentPageFormat.Bmp:
                    bpp = (desiredBpp == 0) ? image.Format.BitsPerPixel : desiredBpp;
                    format.Format = LfiContainerFormat.Bmp;
                    format.Codec = LfiBitmapCodec.Bmp;
                    break;
                case DocumentPageFormat.Jpeg:
                    format.Format = LfiContainerFormat.Jpeg;
                    format.Codec = LfiBitmapCodec.Jpeg;
                    // With no requested depth, JPEG output is 8 bpp for grayscale sources of 8 bpp
                    // or less and 24 bpp for everything else; a 1 bpp grayscale scan becomes 8.
                    if (desiredBpp == 0)
                    {
                        if (image.Format.BitsPerPixel <= 8 && DSUtil.IsGrayscale(image))
                        {
                            bpp = 8;
                        }
                        else
                        {
                            bpp = 24;
                        }
                    }
                    else
                    {
                        bpp = desiredBpp;
                    }
                    break;
                // TiffJpeg chooses depth the same way as Jpeg but writes JPEG frames into a TIFF
                // container.
                case DocumentPageFormat.TiffJpeg:
                    format.Format = LfiContainerFormat.Tiff;
                    format.Codec = LfiBitmapCodec.Jpeg;
                    if (desiredBpp == 0)
                    {
                        if (image.Format.BitsPerPixel <= 8 && DSUtil.IsGrayscale(image))
                        {
                            bpp = 8;
                        }
                        else
                        {
                            bpp = 24;
                        }
                    }
                    else
                    {
                        bpp = desiredBpp;
                    }
                    break;
                case DocumentPageFormat.Gif:
                    // GIF depth is capped at 8, so a 24 bpp source becomes 8 bpp.
                    bpp = Math.Min(desiredBpp == 0 ? image.Format.BitsPerPixel : desiredBpp, 8);
                    format.Format = LfiContainerFormat.Gif;
                    format.Codec = LfiBitmapCodec.Gif;
                    break;
                case DocumentPageFormat.JpegXR:
                    // JPEG XR depth is raised to at least 8, so a 1 bpp source becomes 8 bpp.
                    bpp = Math.Max(desiredBpp == 0 ? image.Format.BitsPerPixel : desiredBpp, 8);
                    format.Format = LfiContainerFormat.Wdp;
                    format.Codec = LfiBitmapCodec.JpegXR;
                    break;
                case DocumentPageFormat.Pcx:
                    // PCX depth is capped at 24, so a 32 bpp source becomes 24.
                    bpp = Math.Min(desiredBpp == 0 ? image.Format.BitsPerPixel : desiredBpp, 24);
                    format.Format = LfiContainerFormat.Pcx;
                    format.Codec = LfiBitmapCodec.Pcx;
                    break;

                case DocumentPageFormat.TiffFlate:
                    // TiffFlate also caps depth at 24 and writes Flate frames into a TIFF
                    // container.
                    bpp = Math.Min(desiredBpp == 0 ? image.Format.BitsPerPixel : desiredBpp, 24);
                    format.Format = LfiContainerFormat.Tiff;
                    format.Codec = LfiBitmapCodec.Flate;
                    break;

                default:
                    // An unknown PageFormat fails here, before this page's frame is written.
                    throw new InvalidOperationException("Invalid image format.");
            }
            return format;
        }

        /// <summary>
        /// Merges the page's watermarks by position and burns each merged one into the image; with
        /// no watermarks the input comes back unchanged.
        /// </summary>
        LfiBitmapSource DrawWatermarks(IImageSource page, LfiBitmapSource image)
        {
            // any watermarks to burn in?
            if (page.Watermarks == null || page.Watermarks.Count == 0)
            {
                return image;
            }

            // Watermarks are blended on an image of 24 bpp or more; lower depths are converted
            // first and the original is disposed.
            if (image.Format.BitsPerPixel < 24)
            {
                image = ChangeImageBpp(image, 24, LfiContainerFormat.Bmp);
            }

            // if they are in the same position then merge them together
            for (WatermarkPosition position = WatermarkPosition.TopLeft; position <= WatermarkPosition.BottomRight; position++)
            {
                // One merged specification per position; the loop covers each enum value from
                // TopLeft to BottomRight in numeric order.
                WatermarkSpecification watermark = new WatermarkSpecification();
                watermark.Position = position;
                bool found = false;
                foreach (WatermarkSpecification wm in page.Watermarks)
                {
                    // Watermarks with Span 0 or less are ignored. The first match supplies span,
                    // angle, header, footer and scales, and later ones at the same position add
                    // only their text on a new line, so texts A and B become A, newline, B with
                    // A's settings.
                    if (wm.Position == position && wm.Span > 0)
                    {
                        if (!found)
                        {
                            watermark.Text = wm.Text;
                            watermark.Span = wm.Span;
                            watermark.Angle = wm.Angle;
                            watermark.HeaderScale = wm.HeaderScale;
                            watermark.FooterScale = wm.FooterScale;
                            watermark.HeaderText = wm.HeaderText;
                            watermark.FooterText = wm.FooterText;
                            found = true;
                        }
                        else
                        {
                            watermark.Text = watermark.Text + "\n" + wm.Text;
                        }
                    }
                }

                // A position with no matching watermark, or only empty text, draws nothing.
                if (!string.IsNullOrEmpty(watermark.Text))
                {
                    image = DrawWatermark(page, image, watermark);
                }
            }

            return image;
        }

        /// <summary>
        /// Renders one watermark's header, body and footer centred in a text block and sizes the
        /// block so that, once rotated, it fits Span percent of the image. It then rotates the
        /// block and blends it at its position; the returned writeable bitmap replaces image.
        /// </summary>
        LfiBitmapSource DrawWatermark(IImageSource page, LfiBitmapSource image, WatermarkSpecification watermark)
        {
            // calculate text scale factor
            double scaleFactorH = watermark.Span / 100.0;
            // Span is a percentage of the image size: Span 50 gives 0.5 for both axes before any
            // DPI correction.
            double scaleFactorV = scaleFactorH;

            //If the image is not squared, we need to consider the aspect ratio. 
            double headerScale = watermark.HeaderScale / 100.0;
            // HeaderScale and FooterScale are percentages of the body font size; 0 or less leaves
            // that section out.
            double footerScale = watermark.FooterScale / 100.0;

            // Determine the text flow based on the text contents. We need to determine the direction
            // individually for the header, body and footer section. This ensures that the alignment
            // within the watermark is determined correctly (e.g. a text watermark with Arabic header
            // and Latin text body/footer needs two different flow directions).
            FlowDirection headerFlowDirection = DSUtil.GetTextDirection(watermark.HeaderText, FlowDirection.LeftToRight);
            FlowDirection textFlowDirection = DSUtil.GetTextDirection(watermark.Text, FlowDirection.LeftToRight);
            FlowDirection footerFlowDirection = DSUtil.GetTextDirection(watermark.FooterText, FlowDirection.LeftToRight);

            // With unequal DPI the vertical fit is widened by DpiX/DpiY because the block is later
            // squeezed back by DpiY/DpiX; 200 x 100 DPI doubles scaleFactorV.
            if (image.DpiX != image.DpiY && image.DpiX != 0 && image.DpiY != 0)
            {
                scaleFactorV = scaleFactorV * image.DpiX / image.DpiY;
            }

            Rect headerRect = new Rect(0, 0, 0, 0);
            Rect textRect = new Rect(0, 0, 0, 0);
            Rect footerRect = new Rect(0, 0, 0, 0);
            FormattedText headerText = null;
            FormattedText text = null;
            FormattedText footerText = null;

            // Font size of the first, measuring pass; the text is laid out at this size only to
            // learn the block's proportions.
            const double multaplier = 10;

            // The header is measured only when it has text and a positive scale; otherwise its
            // rectangle stays 0 x 0.
            if (!string.IsNullOrEmpty(watermark.HeaderText) && headerScale > 0)
            {

                headerText = new FormattedText(watermark.HeaderText, System.Globalization.CultureInfo.CurrentCulture, headerFlowDirection, new Typeface("Arial"), multaplier * headerScale, Brushes.Black);
                headerRect = new Rect(0, 0, headerText.Width, headerText.Height);
                
            }

            text = new FormattedText(watermark.Text, System.Globalization.CultureInfo.CurrentCulture, textFlowDirection, new Typeface("Arial"), multaplier, Brushes.Black);
            textRect = new Rect(0, 0, text.Width, text.Height);

            if (!string.IsNullOrEmpty(watermark.FooterText) && footerScale > 0)
            {

                footerText = new FormattedText(watermark.FooterText, System.Globalization.CultureInfo.CurrentCulture, footerFlowDirection, new Typeface("Arial"), multaplier * footerScale, Brushes.Black);
                footerRect = new Rect(0, 0, footerText.Width, footerText.Height);

            }

            // max text bounding box for horizontal text
            double watermarkWidth = Math.Max(textRect.Width, Math.Max(headerRect.Width, footerRect.Width));
            // Block width is the widest section and height the sum of all three, since the
            // sections stack vertically.
            double watermarkHeight = textRect.Height + headerRect.Height + footerRect.Height;

            // Both sizes use the horizontal DPI because the block is rendered at DpiX in both
            // directions.
            watermarkWidth = DSUtil.DiuToPixels(watermarkWidth, image.DpiX);
            watermarkHeight = DSUtil.DiuToPixels(watermarkHeight, image.DpiX);

            // The rectangle starts at the origin, which GetBoundingBox needs to rotate it about
            // its own centre.
            Rect startBoundingBox = new Rect(0, 0, watermarkWidth, watermarkHeight);

            // calculate rotated rectangle
            Rect boundingBox = GetBoundingBox(startBoundingBox, watermark.Angle);

            // choose smaller scale factor to fit the watermark into the image dimensions
            double scale = Math.Min(image.PixelWidth * scaleFactorH / boundingBox.Width, image.PixelHeight * scaleFactorV / boundingBox.Height);

            // then determine the text size
            double fontSize = multaplier * scale;

            // Text size grows linearly with font size, so relaying out at multaplier times scale
            // fills the target. For example, image width 2480, Span 50 and a rotated box 400
            // pixels wide give 2480 x 0.5 / 400 = 3.1 and font size 31, unless the height ratio is
            // smaller.
            if (!string.IsNullOrEmpty(watermark.HeaderText) && headerScale > 0)
            {

                headerText = new FormattedText(watermark.HeaderText, System.Globalization.CultureInfo.CurrentCulture, headerFlowDirection, new Typeface("Arial"), fontSize * headerScale, Brushes.Black);
                headerRect = new Rect(0, 0, headerText.Width, headerText.Height);

            }

            text = new FormattedText(watermark.Text, System.Globalization.CultureInfo.CurrentCulture, textFlowDirection, new Typeface("Arial"), fontSize, Brushes.Black);
            textRect = new Rect(0, 0, text.Width, text.Height);

            if (!string.IsNullOrEmpty(watermark.FooterText) && footerScale > 0)
            {

                footerText = new FormattedText(watermark.FooterText, System.Globalization.CultureInfo.CurrentCulture, footerFlowDirection, new Typeface("Arial"), fontSize * footerScale, Brushes.Black);
                footerRect = new Rect(0, 0, footerText.Width, footerText.Height);
            }

            // max text bounding box for horizontal text
            double watermarkFloatWidth = Math.Ceiling(Math.Max(textRect.Width, Math.Max(headerRect.Width, footerRect.Width)));
            // Sizes are rounded up so the render targets are never smaller than the laid-out text.
            double watermarkHeightFloat = Math.Ceiling(textRect.Height + headerRect.Height + footerRect.Height);
            int watermarkWidthInt = (int)Math.Ceiling(DSUtil.DiuToPixels(watermarkFloatWidth, image.DpiX));
            int watermarkHeightInt = (int)Math.Ceiling(DSUtil.DiuToPixels(watermarkHeightFloat, image.DpiX));

            // Mask gray level comes from WatermarkItensity as a percentage: 50 gives 50 x 255 /
            // 100 = 127 on each channel.
            Brush textBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, (byte)(page.WatermarkItensity * 255 / 100), (byte)(page.WatermarkItensity * 255 / 100), (byte)(page.WatermarkItensity * 255 / 100)));

            // Create a RenderTargetBitmap with the desired size
            RenderTargetBitmap targetBitmap = new RenderTargetBitmap(
                    watermarkWidthInt, watermarkHeightInt, image.DpiX, image.DpiX, PixelFormats.Pbgra32);
            // Both targets have the same size and use DpiX on both axes. targetBitmap gets the
            // text in black and maskTargetBitmap the same text in the gray brush, and both go to
            // BlendPixels.
            RenderTargetBitmap maskTargetBitmap = new RenderTargetBitmap(
                    watermarkWidthInt, watermarkHeightInt, image.DpiX, image.DpiX, PixelFormats.Pbgra32);

            // Each section is drawn twice from the same FormattedText, first in black for
            // targetBitmap and then, after SetForegroundBrush, in the gray brush for the mask.
            if (!string.IsNullOrEmpty(watermark.HeaderText) && watermark.HeaderScale > 0)
            {
                DrawingVisual dvHeader = new DrawingVisual();
                using (DrawingContext dc = dvHeader.RenderOpen())
                {
                    // Sections are centred horizontally at (block width - section width) / 2, so a
                    // 300 wide block and a 200 wide header put the header at 50.
                    dc.DrawText(headerText, new Point((watermarkFloatWidth - headerRect.Width) / 2.0, 0));
                }
                targetBitmap.Render(dvHeader);

                headerText.SetForegroundBrush(textBrush);
                dvHeader = new DrawingVisual();
                using (DrawingContext dc = dvHeader.RenderOpen())
                {
                    dc.DrawText(headerText, new Point((watermarkFloatWidth - headerRect.Width) / 2.0, 0));
                }
                maskTargetBitmap.Render(dvHeader);

            }

            {
                DrawingVisual dvText = new DrawingVisual();
                using (DrawingContext dc = dvText.RenderOpen())
                {
                    // The body starts directly under the header; with no header headerRect.Height
                    // is 0 and the body starts at the top.
                    dc.DrawText(text, new Point((watermarkFloatWidth - textRect.Width) / 2.0, headerRect.Height));
                }
                targetBitmap.Render(dvText);

                text.SetForegroundBrush(textBrush);
                dvText = new DrawingVisual();
                using (DrawingContext dc = dvText.RenderOpen())
                {
                    dc.DrawText(text, new Point((watermarkFloatWidth - textRect.Width) / 2.0, headerRect.Height));
                }
                maskTargetBitmap.Render(dvText);

                if (!string.IsNullOrEmpty(watermark.FooterText) && watermark.FooterScale > 0)
                {

                    DrawingVisual dvFooter = new DrawingVisual();
                    using (DrawingContext dc = dvFooter.RenderOpen())
                    {
                        // The footer is aligned to the bottom edge of the block.
                        dc.DrawText(footerText, new Point((watermarkFloatWidth - footerRect.Width) / 2.0, watermarkHeightFloat - footerRect.Height));
                    }
                    targetBitmap.Render(dvFooter);

                    footerText.SetForegroundBrush(textBrush);
                    dvFooter = new DrawingVisual();
                    using (DrawingContext dc = dvFooter.RenderOpen())
                    {
                        dc.DrawText(footerText, new Point((watermarkFloatWidth - footerRect.Width) / 2.0, watermarkHeightFloat - footerRect.Height));
                    }
                    maskTargetBitmap.Render(dvFooter);
                }

                // Declared outside the try so the finally block can dispose both intermediate
                // bitmaps even when blending fails.
                LfiBitmapSource rotatedTextBitmap = null;
                LfiBitmapSource rotatedTextMaskBitmap = null;

                try
                {
                    // Convert the texts to the target pixel format
                    FormatConvertedBitmap convertedTextBitmap = new FormatConvertedBitmap();
                    // Converts the rendered text to the page image's pixel format before it is
                    // blended into that image.
                    convertedTextBitmap.BeginInit();
                    convertedTextBitmap.Source = targetBitmap;
                    convertedTextBitmap.DestinationFormat = image.Format;
                    convertedTextBitmap.EndInit();

                    FormatConvertedBitmap convertedTextMaskBitmap = new FormatConvertedBitmap();
                    convertedTextMaskBitmap.BeginInit();
                    convertedTextMaskBitmap.Source = maskTargetBitmap;
                    convertedTextMaskBitmap.DestinationFormat = image.Format;
                    convertedTextMaskBitmap.EndInit();

                    // and rotate
                    rotatedTextBitmap = new LfiWriteableBitmap(convertedTextBitmap);
                    rotatedTextMaskBitmap = new LfiWriteableBitmap(convertedTextMaskBitmap);

                    // Angle 0 skips rotation; otherwise text and mask are rotated by the same
                    // angle, with RotateImage disposing the unrotated ones, so the two stay
                    // aligned.
                    if (watermark.Angle != 0)
                    {
                        rotatedTextBitmap = RotateImage(rotatedTextBitmap, watermark.Angle);
                        rotatedTextMaskBitmap = RotateImage(rotatedTextMaskBitmap, watermark.Angle);
                    }

                    if (image.DpiX != image.DpiY && image.DpiX != 0 && image.DpiY != 0)
                    {
                        // Squeezes text and mask vertically by DpiY/DpiX, undoing the widened
                        // vertical fit; at 200 x 100 DPI a 300-row block becomes 150 rows.
                        int newHeight = (int)(rotatedTextBitmap.PixelHeight * image.DpiY / image.DpiX);
                        LfiResizedBitmap vertStretched = new LfiResizedBitmap(rotatedTextBitmap,
                            rotatedTextBitmap.PixelWidth, newHeight, 
                            LfiResizeOptions.None);
                        // Each replaced bitmap is disposed at once, and the finally block then
                        // owns the stretched one.
                        rotatedTextBitmap.Dispose();
                        rotatedTextBitmap = vertStretched;
                        LfiResizedBitmap vertStretchedMask = new LfiResizedBitmap(rotatedTextMaskBitmap, 
                            rotatedTextMaskBitmap.PixelWidth, newHeight, 
                            LfiResizeOptions.None);
                        rotatedTextMaskBitmap.Dispose();
                        rotatedTextMaskBitmap = vertStretchedMask;
                    }

                    // Calculate coordinates
                    Rect rotatedRect = new Rect(0, 0, rotatedTextBitmap.PixelWidth, rotatedTextBitmap.PixelHeight);
                    // Margins are 2% of each side by integer division, so an image 2480 pixels
                    // wide gets a 49-pixel margin.
                    int xMargin = image.PixelWidth * 2 / 100;
                    int yMargin = image.PixelHeight * 2 / 100;
                    switch (watermark.Position)
                    {
                        case WatermarkPosition.TopLeft:
                            rotatedRect.X = xMargin;
                            rotatedRect.Y = yMargin;
                            break;
                        case WatermarkPosition.TopCenter:
                            // Centred positions subtract half the text size from half the image
                            // size, each half rounded down by integer division.
                            rotatedRect.X = image.PixelWidth / 2 - rotatedTextBitmap.PixelWidth / 2;
                            rotatedRect.Y = yMargin;
                            break;
                        case WatermarkPosition.TopRight:
                            // Right and bottom positions keep the margin from the far edge of the
                            // image.
                            rotatedRect.X = image.PixelWidth - xMargin - rotatedTextBitmap.PixelWidth;
                            rotatedRect.Y = yMargin;
                            break;
                        case WatermarkPosition.MiddleLeft:
                            rotatedRect.X = xMargin;
                            rotatedRect.Y = image.PixelHeight / 2 - rotatedTextBitmap.PixelHeight / 2;
                            break;
                        case WatermarkPosition.DeadCenter:
                            rotatedRect.X = image.PixelWidth / 2 - rotatedTextBitmap.PixelWidth / 2;
                            rotatedRect.Y = image.PixelHeight / 2 - rotatedTextBitmap.PixelHeight / 2;
                            break;
                        case WatermarkPosition.MiddleRight:
                            rotatedRect.X = image.PixelWidth - xMargin - rotatedTextBitmap.PixelWidth;
                            rotatedRect.Y = image.PixelHeight / 2 - rotatedTextBitmap.PixelHeight / 2;
                            break;
                        case WatermarkPosition.BottomLeft:
                            rotatedRect.X = xMargin;
                            rotatedRect.Y = image.PixelHeight - yMargin - rotatedTextBitmap.PixelHeight;
                            break;
                        case WatermarkPosition.BottomCenter:
                            rotatedRect.X = image.PixelWidth / 2 - rotatedTextBitmap.PixelWidth / 2;
                            rotatedRect.Y = image.PixelHeight - yMargin - rotatedTextBitmap.PixelHeight;
                            break;
                        case WatermarkPosition.BottomRight:
                            rotatedRect.X = image.PixelWidth - xMargin - rotatedTextBitmap.PixelWidth;
                            rotatedRect.Y = image.PixelHeight - yMargin - rotatedTextBitmap.PixelHeight;
                            break;
                    }

                    // modify the original image
                    LfiWriteableBitmap writeableImage = null;
                    // An image that is already writeable is reused; otherwise a writeable copy
                    // replaces it and the input is disposed.
                    if (image is LfiWriteableBitmap)
                    {
                        writeableImage = (LfiWriteableBitmap)image;
                    }
                    else
                    {
                        writeableImage = new LfiWriteableBitmap(image);
                        image.Dispose();
                    }
                    // Blends the whole text bitmap through its mask, with its top-left corner at
                    // the computed position.
                    writeableImage.BlendPixels(new Int32Rect(0, 0, rotatedTextBitmap.PixelWidth, rotatedTextBitmap.PixelHeight), rotatedTextBitmap, 0, 0, rotatedTextMaskBitmap, (int)rotatedRect.X, (int)rotatedRect.Y);
                    // The caller keeps this bitmap in place of image; the finally block disposes
                    // only the text and mask bitmaps.
                    return writeableImage;
                }
                finally
                {
                    if (rotatedTextBitmap != null)
                    {
                        rotatedTextBitmap.Dispose();
                    }

                    if (rotatedTextMaskBitmap != null)
                    {
                        rotatedTextMaskBitmap.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Burns the page's annotations into the image in z-order and returns the renderer's
        /// result; with none the input is returned unchanged.
        /// </summary>
        LfiBitmapSource DrawAnnotations(IImageSource page, LfiBitmapSource image)
        {
            List<AnnotationBase> annotations = page.GetAnnotations().ToList();
            if (annotations.Count == 0)
            {
                return image;
            }

            LfiWriteableBitmap writeableImage = null;
            // The renderer works on a writeable bitmap, so a non-writeable input is copied and
            // then disposed.
            if (image is LfiWriteableBitmap)
            {
                writeableImage = (LfiWriteableBitmap)image;
            }
            else
            {
                writeableImage = new LfiWriteableBitmap(image);
                image.Dispose();
            }

            AnnotationRenderer renderer = new AnnotationRenderer(writeableImage);
            // Sorts by ZOrder ascending and breaks ties by the difference of the
            // DSUtil.GetAnnotationLeftTopPosition values, so lower z-orders are drawn first.
            annotations.Sort((ann1, ann2) =>
                {
                    return ann1.ZOrder == ann2.ZOrder ?
                        DSUtil.GetAnnotationLeftTopPosition(ann1) - DSUtil.GetAnnotationLeftTopPosition(ann2)
                        : ann1.ZOrder - ann2.ZOrder;
                });

            foreach (AnnotationBase annotation in annotations)
            {
                // Non-redaction annotations are drawn only when IncludeAnnotations is set.
                // Redactions pass this first test in every case but are drawn only when
                // BlackoutRedactions is set, whatever IncludeAnnotations says.
                if (page.IncludeAnnotations || annotation.AnnotationType == AnnotationType.Redaction)
                {
                    if (page.BlackoutRedactions || annotation.AnnotationType != AnnotationType.Redaction)
                    {
                        // Annotation types without a case here are skipped.
                        switch (annotation.AnnotationType)
                        {
                            case AnnotationType.Bitmap:
                                renderer.DrawBitmapAnnotation((BitmapAnnotation)annotation);
                                break;
                            case AnnotationType.Highlight:
                                renderer.DrawHighlightAnnotation((HighlightAnnotation)annotation);
                                break;
                            case AnnotationType.Line:
                                renderer.DrawLineAnnotation((LineAnnotation)annotation);
                                break;
                            case AnnotationType.Polyline:
                                renderer.DrawPolylineAnnotation((PolylineAnnotation)annotation);
                                break;
                            case AnnotationType.Rectangle:
                                renderer.DrawRectangleAnnotation((RectangleAnnotation)annotation);
                                break;
                            case AnnotationType.Redaction:
                                renderer.DrawRedactionAnnotation((RedactionAnnotation)annotation);
                                break;
                            case AnnotationType.Stamp:
                                renderer.DrawStampAnnotation((StampAnnotation)annotation);
                                break;
                            case AnnotationType.FreeHand:
                                renderer.DrawFreeHandAnnotation((FreeHandAnnotation)annotation);
                                break;
                            case AnnotationType.TextBox:
                                // Text-bearing annotations get PageRotation.None because they are
                                // drawn before ExportImages applies the page rotation.
                                renderer.DrawTextBoxAnnotation((TextBoxAnnotation)annotation, PageRotation.None);
                                break;
                            case AnnotationType.Callout:
                                renderer.DrawCalloutAnnotation((CalloutAnnotation)annotation, PageRotation.None);
                                break;
                            case AnnotationType.Strikeout:
                                renderer.DrawStrikeoutAnnotation((StrikeoutAnnotation)annotation, PageRotation.None);
                                break;
                            case AnnotationType.Underline:
                                renderer.DrawUnderlineAnnotation((UnderlineAnnotation)annotation, PageRotation.None);
                                break;
                        }
                    }
                }
            }

            // The renderer's image replaces the input for the caller.
            return renderer.GetImage();
        }

        /// <summary>
        /// Maps a bit depth to a WPF pixel format, wraps image in a format converter and disposes
        /// the input. Depths 1, 2, 4, 8, 16, 24 and 32 are handled; any other value returns image
        /// untouched and undisposed.
        /// </summary>
        static LfiBitmapSource ChangeImageBpp(LfiBitmapSource image, int newBpp, LfiContainerFormat targetFormat)
        {
            PixelFormat pixelFormat;
            switch (newBpp)
            {
                case 1:
                    // 1 bpp uses a palette for GIF and fixed black and white for every other
                    // container.
                    if (targetFormat == LfiContainerFormat.Gif)
                    {
                        pixelFormat = PixelFormats.Indexed1;
                    }
                    else
                    {
                        pixelFormat = PixelFormats.BlackWhite;
                    }
                    break;
                case 2:
                    pixelFormat = PixelFormats.Indexed2;
                    break;
                case 4:
                    pixelFormat = PixelFormats.Indexed4;
                    break;
                case 8:
                    // 8 bpp becomes gray for JPEG and Wdp containers and an 8-bit palette
                    // otherwise.
                    if (targetFormat == LfiContainerFormat.Jpeg || targetFormat == LfiContainerFormat.Wdp)
                    {
                        pixelFormat = PixelFormats.Gray8;
                    }
                    else
                    {
                        pixelFormat = PixelFormats.Indexed8;
                    }
                    break;
                case 16:
                    // 16 bpp maps to 5-5-5 BGR; 32 bpp below maps to premultiplied BGRA.
                    pixelFormat = PixelFormats.Bgr555;
                    break;
                case 24:
                    pixelFormat = PixelFormats.Bgr24;
                    break;
                case 32:
                    pixelFormat = PixelFormats.Pbgra32;
                    break;
                default:
                    // A depth such as 48 ends here, so the image keeps its current format.
                    return image;
            }
            LfiFormatConvertedBitmap converted = new LfiFormatConvertedBitmap(image, pixelFormat);
            image.Dispose();
            return converted;
        }

        /// <summary>
        /// Maps the page's quarter-turn setting to 90, 180 or 270 degrees and rotates; any other
        /// value, such as None, returns the image unchanged.
        /// </summary>
        public static LfiBitmapSource RotateImage(LfiBitmapSource image, PageRotation rotation)
        {
            int angle = 0;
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
                default:
                    return image;
            }

            return RotateImage(image, angle);
        }

        public static LfiBitmapSource RotateImage(LfiBitmapSource image, double angle)
        {
            // Uses LfiRotationOptions.Resize, while ApplyTransformations passes None through the
            // three-argument overload; the input is disposed.
            LfiRotatedBitmap rotatedImage = new LfiRotatedBitmap(image, angle, LfiRotationOptions.Resize);
            image.Dispose();
            return rotatedImage;
        }

        /// <summary>
        /// Returns the axis-aligned box around startingRect rotated by angle degrees, found by
        /// rotating all four corners and taking their extremes. DrawWatermark passes a rectangle at
        /// the origin and uses only the width and height.
        /// </summary>
        static Rect GetBoundingBox(Rect startingRect, double angle)
        {
            // Calc center
            double cY = startingRect.Y;
            double cX = startingRect.X;
            double cY2 = cY + startingRect.Height;
            double cX2 = cX + startingRect.Width;
            // For a rectangle at the origin this is the middle: 100 x 50 gives (50, 25).
            double centerX = cX + cX2 / 2;
            double centerY = cY + cY2 / 2;

            // Converts degrees to radians.
            double times = Math.PI / 180 * angle;
            double cos = Math.Cos(times);
            double sin = Math.Sin(times);

            // Each corner is rotated about the centre; at 90 degrees a 100 x 50 rectangle's
            // corners land at x 25 or 75 and y -25 or 75.
            double x1 = centerX + (cX - centerX) * cos + (cY - centerY) * sin;
            double y1 = centerY - (cX - centerX) * sin + (cY - centerY) * cos;
            double x2 = centerX + (cX2 - centerX) * cos + (cY - centerY) * sin;
            double y2 = centerY - (cX2 - centerX) * sin + (cY - centerY) * cos;

            double x3 = centerX + (cX2 - centerX) * cos + (cY2 - centerY) * sin;
            double y3 = centerY - (cX2 - centerX) * sin + (cY2 - centerY) * cos;

            double x4 = centerX + (cX - centerX) * cos + (cY2 - centerY) * sin;
            double y4 = centerY - (cX - centerX) * sin + (cY2 - centerY) * cos;

            double minY = Math.Min(y1, Math.Min(y2, Math.Min(y3, y4)));
            double minX = Math.Min(x1, Math.Min(x2, Math.Min(x3, x4)));
            // Height and width span the extremes of the rotated corners, so the 100 x 50 example
            // becomes 50 wide and 100 high.
            double h = Math.Max(y1, Math.Max(y2, Math.Max(y3, y4))) - minY;
            double w = Math.Max(x1, Math.Max(x2, Math.Max(x3, x4))) - minX;
            return new Rect(minX, minY, w, h);
        }

        /// <summary>
        /// Crops to cropRect and disposes the input.
        /// </summary>
        static LfiBitmapSource CropImage(LfiBitmapSource image, Int32Rect cropRect)
        {
            LfiCroppedBitmap croppedImage = new LfiCroppedBitmap(image, cropRect);
            image.Dispose();
            return croppedImage;
        }

        static LfiBitmapSource ResizeImage(LfiBitmapSource image, double newWidth, double newHeight, LfiResizeOptions opts)
        {
            // Sizes are rounded to the nearest pixel by adding 0.5 before truncation, so 1240.6
            // becomes 1241.
            LfiResizedBitmap resizedImage = new LfiResizedBitmap(image, (int)(newWidth + 0.5), (int)(newHeight + 0.5), opts);
            image.Dispose();
            return resizedImage;
        }

        /// <summary>
        /// Rotation with options chosen by the caller; ApplyTransformations passes None. The input
        /// is disposed.
        /// </summary>
        public static LfiBitmapSource RotateImage(LfiBitmapSource image, double angle, LfiRotationOptions opts)
        {
            LfiRotatedBitmap rotatedImage = new LfiRotatedBitmap(image, angle, opts);
            image.Dispose();
            return rotatedImage;
        }
    }
}
