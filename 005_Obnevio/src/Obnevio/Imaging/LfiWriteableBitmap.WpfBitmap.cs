using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using msclr.com;

namespace Obnevio.Imaging
{
    public sealed partial class LfiWriteableBitmap
    {
        /// <summary>
        /// The WPF bitmap that holds the pixels; m_source is the same object.
        /// </summary>
        private WriteableBitmap m_writeable;

        private LfiWriteableBitmap()
        {
            m_pBitmap = new BitmapComPtr();
            m_pBMLock = new BitmapLockComPtr();
        }

        /// <summary>
        /// Creates a writeable copy of the pixels of source.
        /// </summary>
        /// <param name="source">Any bitmap, an LfiBitmapSource or one of WPF's own.</param>
        /// <exception cref="ArgumentNullException">source is null.</exception>
        public LfiWriteableBitmap(BitmapSource source)
            : this()
        {
            if (null == source) { throw new ArgumentNullException("source"); }

            LfiBitmapSource bitmap = source as LfiBitmapSource;
            SetWriteable(new WriteableBitmap(bitmap != null ? bitmap.m_source : source));
        }

        /// <summary>
        /// Creates a bitmap of the given size, resolution, format and palette, with every bit zero.
        /// </summary>
        public LfiWriteableBitmap(int pixelWidth, int pixelHeight, double dpiX, double dpiY, PixelFormat pixelFormat, BitmapPalette palette)
            : this()
        {
            SetWriteable(new WriteableBitmap(pixelWidth, pixelHeight, dpiX, dpiY, pixelFormat, palette));
        }

        /// <summary>
        /// Decodes frame frameIndex of the image in stream, which is read from its start.
        /// </summary>
        public LfiWriteableBitmap(Stream stream, int frameIndex)
            : this(LfiBitmapDecoder.Open(stream, BitmapCreateOptions.None).Frames[frameIndex])
        {
        }

        public LfiWriteableBitmap(Uri uri, int frameIndex)
            : this(BitmapDecoder.Create(uri, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[frameIndex])
        {
        }

        public LfiWriteableBitmap(byte[] buffer, int frameIndex = 0)
            : this(new MemoryStream(buffer), frameIndex)
        {
        }

        /// <summary>
        /// Locks the bits for direct access through Buffer, BufferSize and Stride until the matching
        /// Unlock. Locks are counted, so only the first one takes the WPF lock.
        /// </summary>
        public void Lock()
        {
            if (m_locks == 0)
            {
                m_writeable.Lock();
                m_buffer = m_writeable.BackBuffer;
                m_cbBuffer = m_stride * m_height;
            }
            m_locks++;
        }

        /// <summary>
        /// Fills rect with color, or with the nearest colour the format and palette give. The part of
        /// rect outside the bitmap is left out.
        /// </summary>
        public void FillRectangle(Int32Rect rect, Color color)
        {
            rect = Clip(rect.X, rect.Y, rect.Width, rect.Height);
            if (rect.IsEmpty)
                return;

            byte[] pixels = new byte[rect.Width * rect.Height * 4];
            for (int i = 0; i < pixels.Length; i += 4)
            {
                pixels[i] = color.B;
                pixels[i + 1] = color.G;
                pixels[i + 2] = color.R;
                pixels[i + 3] = color.A;
            }
            WriteBgra32(rect, pixels);
        }

        /// <summary>
        /// Blends sourceRect of source into this bitmap at destinationX, destinationY. The gray level
        /// of mask, read from maskX, maskY, weighs each pixel: 0 keeps this bitmap's pixel, 255 takes
        /// the source's. The part that falls outside this bitmap is left out.
        /// </summary>
        /// <exception cref="ArgumentNullException">source or mask is null.</exception>
        public void BlendPixels(Int32Rect sourceRect, LfiBitmapSource source, int maskX, int maskY, LfiBitmapSource mask, int destinationX, int destinationY)
        {
            if (null == source) { throw new ArgumentNullException("source"); }
            if (null == mask) { throw new ArgumentNullException("mask"); }

            Int32Rect rect = Clip(destinationX, destinationY, sourceRect.Width, sourceRect.Height);
            if (rect.IsEmpty)
                return;

            // Cutting off the left or top edge moves the source and mask origins along with it.
            int dx = rect.X - destinationX;
            int dy = rect.Y - destinationY;
            byte[] src = ReadPixels(source, new Int32Rect(sourceRect.X + dx, sourceRect.Y + dy, rect.Width, rect.Height), PixelFormats.Bgra32);
            byte[] alpha = ReadPixels(mask, new Int32Rect(maskX + dx, maskY + dy, rect.Width, rect.Height), PixelFormats.Gray8);
            byte[] dst = ReadPixels(this, rect, PixelFormats.Bgra32);
            for (int i = 0; i < alpha.Length; i++)
            {
                for (int c = i * 4; c < i * 4 + 3; c++)
                {
                    dst[c] = (byte)((dst[c] * (255 - alpha[i]) + src[c] * alpha[i]) / 255);
                }
            }
            WriteBgra32(rect, dst);
        }

        private void DoWritePixels(Int32Rect sourceRect, IntPtr sourceBuffer, int sourceBufferStride, int destinationX, int destinationY)
        {
            // The callers have checked that the buffer holds the rows down to the rectangle's bottom.
            m_writeable.WritePixels(sourceRect, sourceBuffer, (sourceRect.Y + sourceRect.Height) * sourceBufferStride, sourceBufferStride, destinationX, destinationY);
        }

        /// <summary>
        /// WPF fixes a bitmap's palette when the bitmap is made, so the pixels move to a new bitmap
        /// that carries the new palette.
        /// </summary>
        private void SetPalette(BitmapPalette palette)
        {
            int stride;
            byte[] pixels = GetPixels(m_writeable, out stride);
            SetWriteable(new WriteableBitmap(BitmapSource.Create(m_width, m_height, m_dpiX, m_dpiY, m_format, palette, pixels, stride)));
        }

        private void SetWriteable(WriteableBitmap bitmap)
        {
            m_writeable = bitmap;
            m_stride = bitmap.BackBufferStride;
            SetSource(bitmap);
        }

        /// <summary>
        /// The part of the width x height area at x, y that lies on this bitmap; empty when none does.
        /// </summary>
        private Int32Rect Clip(int x, int y, int width, int height)
        {
            int left = Math.Max(x, 0);
            int top = Math.Max(y, 0);
            int right = Math.Min(x + width, m_width);
            int bottom = Math.Min(y + height, m_height);
            return (right > left && bottom > top) ? new Int32Rect(left, top, right - left, bottom - top) : Int32Rect.Empty;
        }

        /// <summary>
        /// The pixels of rect in bitmap, in a format of whole bytes per pixel.
        /// </summary>
        private static byte[] ReadPixels(LfiBitmapSource bitmap, Int32Rect rect, PixelFormat format)
        {
            int stride;
            return GetPixels(ConvertFormat(new CroppedBitmap(bitmap.m_source, rect), format, null), out stride);
        }

        /// <summary>
        /// Writes a block of Bgra32 pixels at rect, in this bitmap's own format and palette.
        /// </summary>
        private void WriteBgra32(Int32Rect rect, byte[] pixels)
        {
            BitmapSource block = BitmapSource.Create(rect.Width, rect.Height, 96, 96, PixelFormats.Bgra32, null, pixels, rect.Width * 4);
            int stride;
            byte[] bits = GetPixels(ConvertFormat(block, m_format, m_palette), out stride);
            m_writeable.WritePixels(new Int32Rect(0, 0, rect.Width, rect.Height), bits, stride, rect.X, rect.Y);
        }
    }
}
