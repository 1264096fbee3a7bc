/*
 * A WPF BitmapSource subclass that reports its format, size and DPI from its own fields and holds
 * a wrapper around a WIC bitmap-source COM pointer. The Freezable copy hooks each run the base
 * copy first and then CloneFrom for this class's state. Download and decode events are routed to
 * protected events, and progress subscriptions are dropped. Dispose releases the COM object and
 * then disposes its wrapper.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows;
using msclr.com;

namespace Obnevio.Imaging
{
    public partial class LfiBitmapSource : BitmapSource, IDisposable
    {
        protected BitmapPalette m_palette;
        protected PixelFormat m_format;

        protected double m_dpiX;
        protected double m_dpiY;
        protected int m_width;
        protected int m_height;

        /// <summary>
        /// Readonly, so the wrapper object stays the same for the lifetime of the instance; its COM
        /// object is released only in Dispose.
        /// </summary>
        internal readonly BitmapSourceComPtr m_pBitmapSrc;

        /// <summary>
        /// Freezable copies start from this factory, so each subclass overrides it to return its
        /// own type, as LfiAlphaMaskBitmap does.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return new LfiBitmapSource();
        }

        protected override void CloneCore(Freezable sourceFreezable)
        {
            // The base copies dependency-property state first; the cast throws
            // InvalidCastException if the source is not an LfiBitmapSource.
            base.CloneCore(sourceFreezable);
            CloneFrom((LfiBitmapSource)sourceFreezable);
        }

        protected override void CloneCurrentValueCore(Freezable sourceFreezable)
        {
            base.CloneCurrentValueCore(sourceFreezable);
            CloneFrom((LfiBitmapSource)sourceFreezable);
        }

        protected override void GetAsFrozenCore(Freezable sourceFreezable)
        {
            base.GetAsFrozenCore(sourceFreezable);
            CloneFrom((LfiBitmapSource)sourceFreezable);
        }

        protected override void GetCurrentValueAsFrozenCore(Freezable sourceFreezable)
        {
            base.GetCurrentValueAsFrozenCore(sourceFreezable);
            CloneFrom((LfiBitmapSource)sourceFreezable);
        }

        /// <summary>
        /// Runs once, before the type is first used, so PixelFormatTable is filled before any
        /// lookup.
        /// </summary>
        static LfiBitmapSource()
        {
            // Holds 25 formats at indexes 0 through 24; any lookup depends on these positions, so
            // inserting or reordering entries shifts every later format.
            PixelFormatTable = new PixelFormat[] {
                PixelFormats.BlackWhite,
                PixelFormats.Bgr24,
                PixelFormats.Bgra32,
                PixelFormats.Gray8,
                PixelFormats.Bgr32,
                PixelFormats.Rgb24,
                PixelFormats.Indexed8,
                PixelFormats.Indexed4,
                PixelFormats.Pbgra32,
                PixelFormats.Bgr101010,
                PixelFormats.Bgr555,
                PixelFormats.Bgr565,
                PixelFormats.Cmyk32,
                PixelFormats.Gray16,
                PixelFormats.Gray2,
                PixelFormats.Gray32Float,
                PixelFormats.Gray4,
                PixelFormats.Indexed1,
                PixelFormats.Indexed2,
                PixelFormats.Prgba128Float,
                PixelFormats.Prgba64,
                PixelFormats.Rgb128Float,
                PixelFormats.Rgb48,
                PixelFormats.Rgba128Float,
                PixelFormats.Rgba64
            };
        }

        internal static PixelFormat[] PixelFormatTable;

        #region BitmapSourceOverrides

        public override PixelFormat Format { get { return m_format; } }
        public override int PixelWidth { get { return m_width; } }
        public override int PixelHeight { get { return m_height; } }
        public override double DpiX { get { return m_dpiX; } }
        public override double DpiY { get { return m_dpiY; } }
        /// <summary>
        /// Always false: the source never reports a download in progress.
        /// </summary>
        public override bool IsDownloading { get { return false; } }

        public override event EventHandler DownloadCompleted
        {
            add { OnDownloadCompleted += value; }
            remove { OnDownloadCompleted -= value; }
        }

        /// <summary>
        /// Subscriptions are discarded, so these handlers are never called.
        /// </summary>
        public override event EventHandler<DownloadProgressEventArgs> DownloadProgress
        {
            add { }
            remove { }
        }

        public override event EventHandler<ExceptionEventArgs> DownloadFailed
        {
            add { OnDownloadFailed += value; }
            remove { OnDownloadFailed -= value; }
        }

        public override event EventHandler<ExceptionEventArgs> DecodeFailed
        {
            add { OnDecodeFailed += value; }
            remove { OnDecodeFailed -= value; }
        }

        #endregion

        #region Events


        protected event EventHandler OnDownloadCompleted;
        protected event EventHandler<ExceptionEventArgs>     OnDownloadFailed;
        protected event EventHandler<ExceptionEventArgs>     OnDecodeFailed;

        #endregion
        #region IDisposable

        void ReleaseResources()
        {
            m_pBitmapSrc.Release();
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            // Nothing is released when disposing is false.
            if (disposing)
            {
                // The try/finally disposes the wrapper even if releasing the COM object throws.
                try {
                    ReleaseResources();
                } finally {
                    m_pBitmapSrc.Dispose();
                }
            }
        } // Dispose

        public void Dispose()
        {
            this.Dispose(true);
            // Explicit disposal has already run, so finalization is suppressed.
            GC.SuppressFinalize(this);
        }

        #endregion

    } // LfiBitmapSource
} // namespace Obnevio.Imaging
