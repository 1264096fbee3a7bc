using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using msclr.com;

namespace Obnevio.Imaging
{
    /// <summary>
    /// The pixel work is handed on to WPF's own imaging classes: each LfiBitmapSource keeps its pixels
    /// in a WPF bitmap of its own (m_source), which the overrides below read.
    /// </summary>
    public partial class LfiBitmapSource
    {
        internal BitmapSource m_source;

        protected LfiBitmapSource()
        {
            m_pBitmapSrc = new BitmapSourceComPtr();
        }

        public override BitmapPalette Palette { get { return m_palette; } }

        public override void CopyPixels(Int32Rect sourceRect, IntPtr buffer, int bufferSize, int stride)
        {
            m_source.CopyPixels(sourceRect, buffer, bufferSize, stride);
        }

        public override void CopyPixels(Int32Rect sourceRect, Array pixels, int stride, int offset)
        {
            m_source.CopyPixels(sourceRect, pixels, stride, offset);
        }

        public override void CopyPixels(Array pixels, int stride, int offset)
        {
            m_source.CopyPixels(pixels, stride, offset);
        }

        /// <summary>
        /// A clone shares the source's pixels; m_source carries the same size, format, resolution and
        /// palette as the source itself.
        /// </summary>
        private void CloneFrom(LfiBitmapSource source)
        {
            if (source.m_source != null)
                SetSource(source.m_source);
        }

        /// <summary>
        /// Takes bitmap as this one's pixels, with its size, format, resolution and palette.
        /// </summary>
        internal void SetSource(BitmapSource bitmap)
        {
            m_source = bitmap;
            m_format = bitmap.Format;
            m_palette = bitmap.Palette;
            m_dpiX = bitmap.DpiX;
            m_dpiY = bitmap.DpiY;
            m_width = bitmap.PixelWidth;
            m_height = bitmap.PixelHeight;
        }

        /// <summary>
        /// All the pixels of bitmap, each row packed to whole bytes.
        /// </summary>
        internal static byte[] GetPixels(BitmapSource bitmap, out int stride)
        {
            stride = (bitmap.PixelWidth * bitmap.Format.BitsPerPixel + 7) / 8;
            byte[] pixels = new byte[stride * bitmap.PixelHeight];
            bitmap.CopyPixels(pixels, stride, 0);
            return pixels;
        }

        /// <summary>
        /// Copies the pixels of bitmap into a new frozen bitmap at the given resolution, so that the
        /// result keeps no link to the bitmaps it was made from, which the callers dispose.
        /// </summary>
        internal static BitmapSource Snapshot(BitmapSource bitmap, double dpiX, double dpiY)
        {
            int stride;
            byte[] pixels = GetPixels(bitmap, out stride);
            BitmapSource copy = BitmapSource.Create(bitmap.PixelWidth, bitmap.PixelHeight, dpiX, dpiY, bitmap.Format, bitmap.Palette, pixels, stride);
            copy.Freeze();
            return copy;
        }

        /// <summary>
        /// bitmap in the given format; a bitmap already in it is returned as it is. An indexed format
        /// without a palette gets one made from the bitmap's own colours.
        /// </summary>
        internal static BitmapSource ConvertFormat(BitmapSource bitmap, PixelFormat format, BitmapPalette palette)
        {
            if (bitmap.Format == format)
                return bitmap;

            if (palette == null && IsIndexed(format))
                palette = new BitmapPalette(bitmap, 1 << format.BitsPerPixel);
            return new FormatConvertedBitmap(bitmap, format, palette, 0);
        }

        internal static bool IsIndexed(PixelFormat format)
        {
            return format == PixelFormats.Indexed1 || format == PixelFormats.Indexed2 ||
                format == PixelFormats.Indexed4 || format == PixelFormats.Indexed8;
        }

        /// <summary>
        /// Turns source by angle degrees clockwise after scaling it by scaleX and scaleY (-1 flips),
        /// onto a canvas just large enough for the result when expand is set, and of the source's
        /// own size otherwise.
        /// </summary>
        internal void Turn(LfiBitmapSource source, double scaleX, double scaleY, double angle, bool expand, bool interpolate)
        {
            int width = source.m_width;
            int height = source.m_height;
            if (expand)
            {
                double cos = Math.Abs(Math.Cos(angle * Math.PI / 180));
                double sin = Math.Abs(Math.Sin(angle * Math.PI / 180));
                // Rounded to 3 places first, so that a quarter turn does not add a pixel to a side.
                width = (int)Math.Ceiling(Math.Round(source.m_width * cos + source.m_height * sin, 3));
                height = (int)Math.Ceiling(Math.Round(source.m_width * sin + source.m_height * cos, 3));
            }
            Render(source, width, height, scaleX, scaleY, angle, interpolate);
        }

        /// <summary>
        /// Draws source scaled by scaleX and scaleY and turned by angle degrees clockwise about its
        /// centre, centred on a width x height canvas, and takes the result in the source's format
        /// and palette. Canvas the image does not cover is transparent, which reads as black.
        /// </summary>
        internal void Render(LfiBitmapSource source, int width, int height, double scaleX, double scaleY, double angle, bool interpolate)
        {
            TransformGroup transform = new TransformGroup();
            transform.Children.Add(new TranslateTransform(-source.m_width / 2.0, -source.m_height / 2.0));
            transform.Children.Add(new ScaleTransform(scaleX, scaleY));
            transform.Children.Add(new RotateTransform(angle));
            transform.Children.Add(new TranslateTransform(width / 2.0, height / 2.0));

            DrawingVisual visual = new DrawingVisual();
            RenderOptions.SetBitmapScalingMode(visual, interpolate ? BitmapScalingMode.HighQuality : BitmapScalingMode.NearestNeighbor);
            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.PushTransform(transform);
                dc.DrawImage(source.m_source, new Rect(0, 0, source.m_width, source.m_height));
            }
            // At 96 dpi one unit of the drawing is one pixel.
            RenderTargetBitmap target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            target.Render(visual);

            // A quarter turn swaps the two resolutions along with the two sides.
            bool quarter = Math.Abs(Math.IEEERemainder(angle, 180)) == 90;
            SetSource(Snapshot(ConvertFormat(target, source.m_format, source.m_palette),
                quarter ? source.m_dpiY : source.m_dpiX, quarter ? source.m_dpiX : source.m_dpiY));
        }
    }

    public partial class LfiFlippedBitmap
    {
        private void DoFlip(LfiBitmapSource source, int rotationAngle, LfiFlipOptions options)
        {
            Turn(source, (options & LfiFlipOptions.FlipHorizontal) != 0 ? -1 : 1,
                (options & LfiFlipOptions.FlipVertical) != 0 ? -1 : 1, rotationAngle, true, false);
        }
    }

    public partial class LfiResizedBitmap
    {
        private void DoResize(LfiBitmapSource source, int pixelWidth, int pixelHeight, LfiResizeOptions options)
        {
            Render(source, pixelWidth, pixelHeight, (double)pixelWidth / source.PixelWidth, (double)pixelHeight / source.PixelHeight,
                0, (options & LfiResizeOptions.AllowInterpolation) != 0);
        }
    }
} // namespace Obnevio.Imaging
