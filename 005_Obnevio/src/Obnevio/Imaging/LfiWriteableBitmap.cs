using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using msclr.com;

namespace Obnevio.Imaging
{
    /// <summary>
    /// Represents a private writeable in-memory &quot;snapshot&quot; of a <seealso cref="LfiBitmapSource"/> or caller-provided image bits.
    /// </summary>
    public sealed partial class LfiWriteableBitmap : LfiBitmapSource
    {
        private readonly BitmapComPtr m_pBitmap;
        private readonly BitmapLockComPtr m_pBMLock;
        private int m_locks;
        private IntPtr m_buffer;
        private int m_cbBuffer;
        private int m_stride;

        /// <summary>
        /// Returns the pixel density in device-independent pixels per inch along the X-axis (in the direction of increasing X coordinate).
        /// </summary>
        public new double DpiX
        {
            get { return base.DpiX; }
        }

        /// <summary>
        /// Returns the pixel density in device-independent pixels per inch along the Y-axis (in the direction of increasing Y coordinate).
        /// </summary>
        public new double DpiY
        {
            get { return base.DpiY; }
        }

        /// <summary>
        /// Pointer to the bits of the bitmap after lock.
        /// </summary>
        public IntPtr Buffer
        {
            get { return m_buffer; }
        }

        /// <summary>
        /// Size of the bitmap pixel bits in bytes.
        /// </summary>
        public int BufferSize
        {
            get { return m_cbBuffer; }
        }

        /// <summary>
        /// Palette of the bitmap.
        /// </summary>
        public new BitmapPalette Palette
        {
            get { return base.Palette; }
            set { SetPalette(value); }
        }

        /// <summary>
        /// Stride of the bitmap image in bytes.
        /// </summary>
        public int Stride
        {
            get { return m_stride; }
        }

        /// <summary>
        /// Write the pixel data using data contained in source buffer to sections of the bitmap.
        /// </summary>
        /// <param name="sourceRect">Rectangle to write.</param>
        /// <param name="sourceBuffer">Buffer of source pixels.</param>
        /// <param name="sourceBufferSize">Size of the source buffer.</param>
        /// <param name="sourceBufferStride">Stride (in bytes) of data in the sourceBuffer.</param>
        /// <param name="destinationX">Local horizontal drawing position of image within destination object.</param>
        /// <param name="destinationY">Local vertical drawing position of image within destination object.</param>
        /// <exception cref="ArgumentNullException">The buffer is null.</exception>
        /// <exception cref="ArgumentOutOfRangeException">destinationX is out of range or destinationY is out of range or source rectangle falls outside the range of source buffer.</exception>
        public void WritePixels(Int32Rect sourceRect, IntPtr sourceBuffer, int sourceBufferSize, int sourceBufferStride, int destinationX, int destinationY)
        {
            // Both buffer-size checks below assume sourceBuffer points at least sourceBufferSize
            // readable bytes; only the null pointer is rejected here.
            if (IntPtr.Zero == sourceBuffer)
            {
                throw new ArgumentNullException("sourceBuffer");
            }

            if (sourceBufferStride < 1)
            {
                throw new ArgumentOutOfRangeException("sourceBufferStride");
            }
            if (destinationX < 0 || destinationX >= m_width)
            {
                throw new ArgumentOutOfRangeException("destinationX");
            }
            if (destinationY < 0 || destinationY >= m_height)
            {
                throw new ArgumentOutOfRangeException("destinationY");
            }
            // sourceRect.X and Y index into the source buffer, so they are not added to the
            // destination bounds; only Width and Height must fit from destinationX and
            // destinationY. A zero-width or zero-height rectangle passes every check.
            if (sourceRect.X < 0 || sourceRect.Y < 0 || sourceRect.Width + destinationX > m_width ||
                    sourceRect.Height + destinationY > m_height)
            {
                throw new ArgumentOutOfRangeException("sourceRect", "sourceRect falls outside the range of the LfiWriteableBitmap.");
            }
            // Rows 0 through Y+Height-1 must lie inside the buffer. For example, Y=10, Height=20
            // and stride 400 need 12000 bytes.
            if ((sourceRect.Y + sourceRect.Height) * sourceBufferStride > sourceBufferSize)
            {
                throw new ArgumentOutOfRangeException("sourceRect", "sourceRect falls outside the range of the sourceBuffer or sourceBufferStride is too small.");
            }
            // Bytes needed to reach the right edge of the rectangle within one source row, rounded
            // up to whole bytes. For example, at 1 bit per pixel with X=3 and Width=10, 13 bits
            // round up to 2 bytes; at 24 bits per pixel with X+Width=100, it is 300 bytes.
            int cbRow = (m_format.BitsPerPixel * (sourceRect.X + sourceRect.Width) + 7) / 8;
            if (cbRow > sourceBufferStride)
            {
                throw new ArgumentOutOfRangeException("sourceRect", "sourceRect falls outside the range of the sourceBuffer or sourceBufferStride is too small.");
            }

            DoWritePixels(sourceRect, sourceBuffer, sourceBufferStride, destinationX, destinationY);
        }

        /// <summary>
        /// Write the pixel data using data contained in source buffer to sections of the bitmap.
        /// </summary>
        /// <param name="sourceRect">Rectangle to write.</param>
        /// <param name="buffer">Buffer of source pixels.</param>
        /// <param name="bufferSize">Size of the source buffer.</param>
        /// <param name="stride">Stride (in bytes) of the image.</param>
        /// <exception cref="ArgumentNullException">The buffer is null.</exception>
        /// <exception cref="ArgumentOutOfRangeException">The rectangle falls out of the bitmap's bounds.</exception>
        /// <exception cref="ArgumentException">Pixel buffer is too small or stride is too small.</exception>
        public void WritePixels(Int32Rect sourceRect, IntPtr buffer, int bufferSize, int stride)
        {
            if (IntPtr.Zero == buffer)
            {
                throw new ArgumentNullException("buffer");
            }

            if (stride < 1)
            {
                throw new ArgumentOutOfRangeException("stride");
            }
            // An empty rectangle means the whole bitmap. The buffer must then hold m_height rows
            // of at least one full bitmap row each.
            if (sourceRect.IsEmpty)
            {
                sourceRect = new Int32Rect(0, 0, m_width, m_height);
            }
            else if (sourceRect.X < 0 || sourceRect.Y < 0 || sourceRect.X + sourceRect.Width > m_width || sourceRect.Y + sourceRect.Height > m_height)
            {
                throw new ArgumentOutOfRangeException("sourceRect", "The rectangle falls out of the bitmap's bounds.");
            }
            // The buffer holds only the rectangle's rows, starting at its first byte, so
            // Height*stride bytes are needed whatever sourceRect.Y is.
            if (sourceRect.Height * stride > bufferSize)
            {
                throw new ArgumentException("Pixel buffer is too small or stride is too small.");
            }
            int cbRow = (m_format.BitsPerPixel * sourceRect.Width + 7) / 8;
            if (cbRow > stride)
            {
                throw new ArgumentException("Pixel buffer is too small or stride is too small.");
            }

            // In this overload sourceRect is the destination area; the source rectangle is rebased
            // to the buffer origin and the offset moves to destinationX and destinationY.
            var rect = new Int32Rect(0, 0, sourceRect.Width, sourceRect.Height);

            DoWritePixels(rect, buffer, stride, sourceRect.X, sourceRect.Y);
        }

        /// <summary>
        /// Mark the bits to be invalid.
        /// </summary>
        public void Unlock()
        {
            // The lock is counted: only the call that brings the count to zero releases the WIC
            // lock and clears Buffer and BufferSize. An extra Unlock throws instead of going
            // negative.
            int locks = m_locks;
            if (locks == 0)
            {
                throw new System.InvalidOperationException("Unlock cannot be called on an unlocked LfiWriteableBitmap.");
            }

            m_locks = --locks;
            if (locks == 0)
            {
                m_writeable.AddDirtyRect(new Int32Rect(0, 0, m_width, m_height));
                m_writeable.Unlock();
                m_pBMLock.Release();
                m_buffer = IntPtr.Zero;
                m_cbBuffer = 0;
            }
        }

        /// <summary>
        /// Creates a new instance of LfiWriteableBitmap.
        /// </summary>
        /// <returns>LfiWriteableBitmap instance.</returns>
        protected sealed override System.Windows.Freezable CreateInstanceCore()
        {
            return new LfiWriteableBitmap();
        }

        #region Private methods

        /// <summary>
        /// Releases the lock and the bitmap and clears the buffer.
        /// </summary>
        private void ReleaseLockAndBitmap()
        {
            // The lock is released before the bitmap it was taken on; Buffer and BufferSize read
            // as zero afterwards.
            this.m_pBMLock.Release();
            this.m_pBitmap.Release();
            this.m_buffer = System.IntPtr.Zero;
            this.m_cbBuffer = 0;
        }

        #endregion Private methods

        /// <summary>
        /// Invokes managed destructor which also calls unmanaged one.
        /// </summary>
        /// <param name="disposing">True if called from Dispose method.</param>
        [HandleProcessCorruptedStateExceptions]
        protected override sealed void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Each step runs in its own finally so that a throw from one still lets the later
            // releases run: the lock and bitmap are released first, then the base disposal, then
            // the lock wrapper is disposed before the bitmap wrapper.
            if (disposing)
            {
                try
                {
                    this.ReleaseLockAndBitmap();
                }
                finally
                {
                    try
                    {
                        base.Dispose(true);
                    }
                    finally
                    {
                        try
                        {
                            this.m_pBMLock.Dispose();
                        }
                        finally
                        {
                            this.m_pBitmap.Dispose();
                        }
                    }
                }
            }
            else
            {
                // On the finalizer path only the base is asked to clean up; the COM pointer
                // wrappers are left alone.
                base.Dispose(false);
            }
        }
    }
}
