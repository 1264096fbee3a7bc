/*
 * Describes one image frame: its pixel size, DPI, pixel format, palette and codec. The public
 * constructors wrap an existing bitmap and copy its metrics once. The internal constructor leaves
 * everything at default, so the caller must fill in m_decoder and m_frameIndex, which DecodeBitmap
 * and Palette then use to load pixels and palette on demand and cache them.
 */
using System;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Obnevio.Imaging;

namespace Obnevio.Imaging
{
    #region LfiBitmapFrame Class

    public sealed class LfiBitmapFrame
    {
        #region Constructors

        /// <summary>
        /// Fields stay at default; if m_bitmap and m_decoder are both left null, DecodeBitmap
        /// throws a NullReferenceException.
        /// </summary>
        internal LfiBitmapFrame()
        {
        }

        public LfiBitmapFrame(LfiBitmapSource bitmap, LfiBitmapCodec codec)
        {
            // The fields are assigned before the null check, but the throw still keeps any caller
            // from receiving the object.
            m_bitmap = bitmap;
            m_codec = codec;
            if (bitmap == null)
                throw new ArgumentNullException("bitmap");
            GetPropertiesFromBitmap();
        }

        public LfiBitmapFrame(LfiBitmapSource bitmap)
        {
            m_bitmap = bitmap;
            m_codec = LfiBitmapCodec.Unknown;
            if (bitmap == null)
                throw new ArgumentNullException("bitmap");
            GetPropertiesFromBitmap();
        }

        #endregion
        #region Internal Members
        internal LfiBitmapDecoder m_decoder;
        internal LfiBitmapSource m_bitmap;
        internal BitmapPalette m_palette;
        internal PixelFormat m_format;
        internal LfiBitmapCodec m_codec;
        internal double m_dpiX;
        internal double m_dpiY;
        internal int m_width;
        internal int m_height;
        internal int m_frameIndex;

        #endregion

        #region Public Properties

        public int PixelWidth
        {
            get { return m_width; }
        }

        public int PixelHeight
        {
            get { return m_height; }
        }

        public double DpiX
        {
            get { return m_dpiX; }
        }

        public double DpiY
        {
            get { return m_dpiY; }
        }

        /// <summary>
        /// Converts pixels to 1/96-inch units: 300 px at 150 dpi gives (300 / 150) * 96 = 192. A
        /// DPI of zero gives Infinity, or NaN when the size is also zero.
        /// </summary>
        public double Width { get { return (m_width / m_dpiX) * 96; } }
        public double Height { get { return (m_height / m_dpiY) * 96; } }

        public PixelFormat Format
        {
            get { return m_format; }
        }

        /// <summary>
        /// Tries in order: the cached palette, then null for formats above 8 bits per pixel, then
        /// the wrapped bitmap's palette (not cached), and last a decoder fetch, which is cached.
        /// </summary>
        public BitmapPalette Palette
        {
            get
            {
                if (m_palette != null)
                    return m_palette;

                if (m_format.BitsPerPixel > 8)
                    return null;

                if (m_bitmap != null)
                    return m_bitmap.Palette;

                BitmapPalette palette = m_decoder.GetPalette(m_frameIndex);
                m_palette = palette;
                return palette;
            }
        }

        public LfiBitmapCodec Codec
        {
            get { return m_codec; }
            set { m_codec = value; }
        }

        public int FrameIndex
        {
            get { return m_frameIndex; }
        }

        public LfiBitmapDecoder Decoder
        {
            get { return m_decoder; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// The first call decodes through the decoder and caches the result, so later calls return
        /// the same instance.
        /// </summary>
        public LfiBitmapSource DecodeBitmap()
        {
            LfiBitmapSource bitmap = m_bitmap;
            if (bitmap != null)
                return bitmap;

            bitmap = m_decoder.GetBitmap(m_frameIndex);
            m_bitmap = bitmap;

            return bitmap;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Metrics are a snapshot taken at construction and are not refreshed if the bitmap changes
        /// later.
        /// </summary>
        private void GetPropertiesFromBitmap()
        {
            m_format = m_bitmap.Format;
            m_dpiX = m_bitmap.DpiX;
            m_dpiY = m_bitmap.DpiY;
            m_width = m_bitmap.PixelWidth;
            m_height = m_bitmap.PixelHeight;
        }

        #endregion
    }

    #endregion

}
