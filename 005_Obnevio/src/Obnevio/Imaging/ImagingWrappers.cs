/*
 * Wraps WPF bitmap work in types derived from LfiBitmapSource. Cropping and format conversion take
 * the source's m_source, pass it through WPF or the shared helpers ConvertFormat, GetPixels and
 * Snapshot, and then store the result with SetSource, keeping the source's DPI. Flips, resizes and
 * turns check the arguments and then hand off to DoFlip, DoResize or Turn. LfiImageConverter maps
 * a container format and codec to an LfWicFileFormat and passes one decoded frame to
 * LfiBitmapEncoder.Write. The remaining classes hold COM pointers, streams and web responses for
 * disposal, carry module-load errors, and run pushed handlers when the domain unloads or the
 * process exits.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Obnevio.Imaging
{
    /// <summary>
    /// Holds only the protected parameterless constructor and the Freezable factory.
    /// </summary>
    public class LfiBorderAdjustedBitmap : LfiBitmapSource
    {
        #region Private methods

        protected LfiBorderAdjustedBitmap()
        { }

        /// <summary>
        /// Freezable cloning calls CreateInstanceCore and then copies state into the blank instance
        /// it returns, so each subclass must return its own type here or a clone would change type.
        /// </summary>
        protected override System.Windows.Freezable CreateInstanceCore()
        {
            return new LfiBorderAdjustedBitmap();
        }

        #endregion Private methods
    }

    public class LfiBrightnessContrastAdjustedBitmap : LfiBitmapSource
    {
        #region Private methods

        protected LfiBrightnessContrastAdjustedBitmap()
        { }

        protected override System.Windows.Freezable CreateInstanceCore()
        {
            return new LfiBrightnessContrastAdjustedBitmap();
        }

        #endregion Private methods
    }

    /// <summary>
    /// Copies a pixel rectangle of the source into a new bitmap that keeps the source's resolution.
    /// </summary>
    public class LfiCroppedBitmap : LfiBitmapSource
    {
        #region Private methods

        protected LfiCroppedBitmap()
        { }

        protected override System.Windows.Freezable CreateInstanceCore()
        {
            return new LfiCroppedBitmap();
        }

        #endregion Private methods

        /// <summary>
        /// Copies sourceRect of source, which must lie within the source.
        /// </summary>
        public LfiCroppedBitmap(LfiBitmapSource source, Int32Rect sourceRect)
        {
            // The null check comes before any use of source.m_source, so a null argument gives
            // ArgumentNullException and not a NullReferenceException.
            if (null == source) { throw new ArgumentNullException("source"); }

            // sourceRect is in pixels. For example, (10, 20, 100, 50) copies a 100×50 block that
            // starts at column 10, row 20. The cropped view goes through Snapshot with the
            // source's DpiX and DpiY before SetSource stores it.
            SetSource(Snapshot(new CroppedBitmap(source.m_source, sourceRect), source.DpiX, source.DpiY));
        }
    }

    public partial class LfiFlippedBitmap : LfiBitmapSource
    {
        #region Private methods

        protected LfiFlippedBitmap()
        { }

        #endregion Private methods

        /// <summary>
        /// Passes both the angle and the options to DoFlip, which does the pixel work.
        /// </summary>
        public LfiFlippedBitmap(LfiBitmapSource source, int rotationAngle, LfiFlipOptions options)
        {
            // succeeded turns true only after DoFlip returns. If the null check or DoFlip throws,
            // the finally block runs base.Dispose(true), because the caller never receives the
            // half-built object and could not dispose it.
            bool succeeded = false;
            try
            {
                if (null == source) { throw new ArgumentNullException("source"); }

                this.DoFlip(source, rotationAngle, options);
                succeeded = true;
            }
            finally
            {
                if (!succeeded)
                {
                    base.Dispose(true);
                }
            }
        }
        /// <summary>
        /// Same as the overload above, with the angle fixed at 0.
        /// </summary>
        public LfiFlippedBitmap(LfiBitmapSource source, LfiFlipOptions options)
        {
            bool succeeded = false;
            try
            {
                if (null == source) { throw new ArgumentNullException("source"); }

                this.DoFlip(source, 0, options);
                succeeded = true;
            }
            finally
            {
                if (!succeeded)
                {
                    base.Dispose(true);
                }
            }
        }

        #region Private methods

        protected override System.Windows.Freezable CreateInstanceCore()
        {
            return new LfiFlippedBitmap();
        }

        #endregion Private methods
    }

    /// <summary>
    /// Re-encodes a source in another pixel format, with an optional colour that is made
    /// transparent first.
    /// </summary>
    public class LfiFormatConvertedBitmap : LfiBitmapSource
    {
        #region Private methods

        protected LfiFormatConvertedBitmap()
        { }

        protected override System.Windows.Freezable CreateInstanceCore()
        {
            return new LfiFormatConvertedBitmap();
        }

        #endregion Private methods

        /// <summary>
        /// Converts source to destinationFormat; an indexed format gets a palette made from the
        /// source's colours, or the source's own palette when the format does not change.
        /// </summary>
        public LfiFormatConvertedBitmap(LfiBitmapSource source, PixelFormat destinationFormat)
        {
            if (null == source) { throw new ArgumentNullException("source"); }

            // The third argument of ConvertFormat is null, so the helper picks the palette as the
            // summary describes.
            SetSource(Snapshot(ConvertFormat(source.m_source, destinationFormat, null), source.DpiX, source.DpiY));
        }

        /// <summary>
        /// Converts as above, with the pixels of transparentColor made fully transparent first.
        /// </summary>
        public LfiFormatConvertedBitmap(LfiBitmapSource source, PixelFormat destinationFormat, Color transparentColor)
        {
            if (null == source) { throw new ArgumentNullException("source"); }

            int stride;
            // Converting to Bgra32 first gives every pixel four bytes in blue, green, red, alpha
            // order, which is why the loop below steps by 4 and reads offsets 0 to 3.
            byte[] pixels = GetPixels(ConvertFormat(source.m_source, PixelFormats.Bgra32, null), out stride);
            // Only blue, green and red are compared, so the key colour's alpha is ignored. For
            // example, a key of R=255, G=0, B=255 matches bytes [255, 0, 255, a] for any a and
            // sets a to 0.
            for (int i = 0; i < pixels.Length; i += 4)
            {
                if (pixels[i] == transparentColor.B && pixels[i + 1] == transparentColor.G && pixels[i + 2] == transparentColor.R)
                    pixels[i + 3] = 0;
            }
            // Builds a new Bgra32 bitmap from the edited bytes with the source's pixel size, DPI
            // and the stride returned by GetPixels. The palette is null because Bgra32 is not
            // indexed.
            BitmapSource keyed = BitmapSource.Create(source.PixelWidth, source.PixelHeight, source.DpiX, source.DpiY, PixelFormats.Bgra32, null, pixels, stride);
            // The keyed bitmap is converted a second time to the requested format and then stored
            // in the same way as the two-argument constructor.
            SetSource(Snapshot(ConvertFormat(keyed, destinationFormat, null), source.DpiX, source.DpiY));
        }
    }

    /// <summary>
    /// Holds only the protected parameterless constructor and the Freezable factory.
    /// </summary>
    public class LfiGrayscaleThresholdBitmap : LfiBitmapSource
    {
        #region Private methods

        protected LfiGrayscaleThresholdBitmap()
        { }

        protected override System.Windows.Freezable CreateInstanceCore()
        {
            return new LfiGrayscaleThresholdBitmap();
        }

        #endregion Private methods
    }

    /// <summary>
    /// Converts Windows Imaging Component (WIC) objects into image files.
    /// </summary>
    public sealed class LfiImageConverter
    {
        /// <summary>
        /// m_quality and m_append go to LfiBitmapEncoder.Write on every stream conversion.
        /// m_overwrite and m_append decide how the path overload opens the destination.
        /// </summary>
        private Int32 m_quality;
        private Int32 m_compression;
        private Boolean m_overwrite;
        private Boolean m_append;

        /// <summary>
        /// Initializes an instance of <seealso cref="LfiImageConverter"/> class.
        /// </summary>
        public LfiImageConverter()
        {
            // The defaults convert at quality 80 and refuse to touch an existing destination file.
            m_quality = 80;
            m_compression = 80;
            m_overwrite = false;
            m_append = false;
        }

        /// <summary>
        /// Gets or sets a value that specifies to warn about overwriting if destination exists.
        /// </summary>
        public Boolean Overwrite
        {
            [return: MarshalAs(UnmanagedType.U1)] get { return m_overwrite; }
            [param: MarshalAs(UnmanagedType.U1)] set { m_overwrite = value; }
        }

        /// <summary>
        /// Gets or sets a value that specifies to append to file if destination exists.
        /// </summary>
        public Boolean Append
        {
            [return: MarshalAs(UnmanagedType.U1)] get { return m_append; }
            [param: MarshalAs(UnmanagedType.U1)] set { m_append = value; }
        }

        /// <summary>
        /// Gets or sets the quality of the encoded image in the range of 0 and 100. 
        /// The default is 80. This property is ignored if the encoded image does not 
        /// use a JPEG compression algorithm.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">Quality is out of range.</exception>
        public Int32 Quality
        {
            get { return m_quality; }
            set
            {
                // The cast to uint turns a negative value into a huge one, for example -1 becomes
                // 4294967295, so one comparison rejects both negatives and values above 100.
                if ((uint)value <= 100U)
                {
                    m_quality = value;
                }
                else
                {
                    throw new ArgumentOutOfRangeException("value", "Quality must be in the range 0-100.");
                }
            }
        }

        /// <summary>
        /// Converts frame frameIndex of the image in source into the given format and codec and
        /// writes it to destination. With Append set, a TIFF page is added to the TIFF file that
        /// destination already holds.
        /// </summary>
        public void ConvertFile(Stream source, Int32 frameIndex, Stream destination, LfiContainerFormat format, LfiBitmapCodec codec)
        {
            // Translating first means an unsupported format or codec throws before the source
            // stream is decoded.
            LfWicFileFormat fileFormat = TranslateFileFormat(format, codec);
            // The decoded frame lives only for the write. The using block disposes it even when
            // writing fails.
            using (LfiWriteableBitmap bitmap = new LfiWriteableBitmap(source, frameIndex))
            {
                // Write accepts parallel arrays of formats and bitmaps, so a single frame is
                // wrapped in one-element arrays. m_append lets a TIFF page be added to the file
                // rather than starting a new one.
                LfiBitmapEncoder.Write(destination, new LfWicFileFormat[] { fileFormat }, new LfiBitmapSource[] { bitmap }, m_quality, m_append);
            }
        }

        /// <summary>
        /// Converts as above from one file to another. An existing destination is replaced only when
        /// Overwrite is set, and added to when Append is set.
        /// </summary>
        public void ConvertFile(String source, Int32 frameIndex, String destination, LfiContainerFormat format, LfiBitmapCodec codec)
        {
            // OpenFile throws IOException when the destination exists and neither Overwrite nor
            // Append is set. With Append, it opens the file with OpenOrCreate and read/write
            // access so the existing TIFF can be read while the page is added.
            using (FileStream input = File.OpenRead(source))
            using (FileStream output = LfiBitmapEncoder.OpenFile(destination, m_overwrite, m_append))
            {
                // Both files are closed by the using blocks after the stream overload returns or
                // throws. The output is closed first.
                ConvertFile(input, frameIndex, output, format, codec);
            }
        }

        #region Private methods

        /// <summary>
        /// Translate LfiContainerFormat into LfWicFileFormat.
        /// </summary>
        /// <param name="format">The LfiContainerFormat.</param>
        /// <param name="codec">The LfiBitmapCodec.</param>
        /// <returns>LfWicFileFormat</returns>
        private LfWicFileFormat TranslateFileFormat(LfiContainerFormat format, LfiBitmapCodec codec)
        {
            // The codec only matters inside a TIFF container. For every other container it is
            // ignored.
            switch (format)
            {
                case LfiContainerFormat.Tiff:
                    {
                        switch (codec)
                        {
                            // FaxGroup3 and FaxGroup4 both produce Fax4 compression, so a Group 3
                            // request still gives Group 4 pages.
                            case LfiBitmapCodec.FaxGroup3:
                            case LfiBitmapCodec.FaxGroup4:
                                return LfWicFileFormat.WicLfwicTiffFax4Compression;
                            case LfiBitmapCodec.TiffLzw:
                                return LfWicFileFormat.WicLfwicTiffLzwCompression;
                            case LfiBitmapCodec.TiffRaw:
                                return LfWicFileFormat.WicLfwicTiffRawCompression;
                            // Jpeg selects TIFF JPEG compression. Any other codec, TiffFlate
                            // included, falls back to LZW.
                            default:
                                return (LfiBitmapCodec.Jpeg == codec) ? LfWicFileFormat.WicLfwicTiffJpegCompression
                                    : LfWicFileFormat.WicLfwicTiffLzwCompression;
                        }
                    }
                case LfiContainerFormat.Jpeg:
                    return LfWicFileFormat.WicLfwicJpegFile; // 30
                case LfiContainerFormat.Bmp:
                    return LfWicFileFormat.WicLfwicBmpFile; // 1
                case LfiContainerFormat.Png:
                    return LfWicFileFormat.WicLfwicPngFile; // 20
                case LfiContainerFormat.Gif:
                    return LfWicFileFormat.WicLfwicGifFile; // 3
                // These four listed formats throw NotImplementedException, while a value outside
                // the listed cases reaches the default and throws InvalidOperationException.
                case LfiContainerFormat.Ico:
                    throw new System.NotImplementedException("ICO file format not supported.");
                case LfiContainerFormat.Jpx:
                    throw new System.NotImplementedException("JPX file format not supported.");
                case LfiContainerFormat.JpegXR:
                    throw new System.NotImplementedException("JPEG XR file format not supported.");
                case LfiContainerFormat.Pcx:
                    throw new System.NotImplementedException("PCX file format not supported.");
                default:
                    throw new InvalidOperationException("Unrecognized file format.");
            }
        }

        #endregion Private methods
    }

    /// <summary>
    /// Holds only the protected parameterless constructor and the Freezable factory.
    /// </summary>
    public class LfiInvertedColorBitmap : LfiBitmapSource
    {
        #region Private methods

        protected LfiInvertedColorBitmap()
        { }

        protected override System.Windows.Freezable CreateInstanceCore()
        {
            return new LfiInvertedColorBitmap();
        }

        #endregion Private methods
    }

    public partial class LfiResizedBitmap : LfiBitmapSource
    {
        #region Private methods

        protected LfiResizedBitmap()
        { }

        #endregion Private methods

        /// <summary>
        /// Takes the new size in device-independent units, each 1/96 inch, and turns it into pixels
        /// at the source's DPI.
        /// </summary>
        public LfiResizedBitmap(LfiBitmapSource source, Double newWidth, double newHeight, LfiResizeOptions options)
        {
            // Same failure cleanup as the flip constructors: base.Dispose(true) runs unless
            // DoResize has completed.
            bool succeeded = false;
            try
            {                
                if (null == source) { throw new ArgumentNullException("source"); }

                // The 0.5 makes the cast round to nearest. At 150 DPI, a width of 10 gives 150 ×
                // 10 / 96 = 15.625, plus 0.5 is 16.125, which becomes 16 pixels. At 96 DPI the
                // units equal pixels.
                int pixelWidth = (int)(source.DpiX * newWidth / 96.0 + 0.5);
                int pixelHeight = (int)(source.DpiY * newHeight / 96.0 + 0.5);
                // The check runs after rounding, so a width below about half a pixel rounds to 0
                // and throws. The accepted range is 1 to 65536 pixels for each side.
                if (pixelWidth <= 0 || pixelWidth > 65536) { throw new ArgumentOutOfRangeException("newWidth"); }
                if (pixelHeight <= 0 || pixelHeight > 65536) { throw new ArgumentOutOfRangeException("newHeight"); }

                DoResize(source, pixelWidth, pixelHeight, options);
                succeeded = true;
            }
            finally
            {
                if (!succeeded)
                {
                    base.Dispose(true);
                }
            }
        }
        /// <summary>
        /// Takes the size directly in pixels, so no DPI conversion or rounding happens before the
        /// same 1 to 65536 range check.
        /// </summary>
        public LfiResizedBitmap(LfiBitmapSource source, Int32 newPixelWidth, Int32 newPixelHeight, LfiResizeOptions options)
        {
            bool succeeded = false;
            try
            {
                if (null == source) { throw new ArgumentNullException("source"); }

                if (newPixelWidth <= 0 || newPixelWidth > 65536) { throw new ArgumentOutOfRangeException("newPixelWidth"); }
                if (newPixelHeight <= 0 || newPixelHeight > 65536) { throw new ArgumentOutOfRangeException("newPixelHeight"); }

                DoResize(source, newPixelWidth, newPixelHeight, options);
                succeeded = true;
            }
            finally
            {
                if (!succeeded)
                {
                    base.Dispose(true);
                }
            }
        }

        #region Private methods

        protected override System.Windows.Freezable CreateInstanceCore()
        {
            return new LfiResizedBitmap();
        }

        #endregion Private methods
    }

    /// <summary>
    /// Turns a source by an arbitrary angle through Turn.
    /// </summary>
    public class LfiRotatedBitmap : LfiBitmapSource
    {
        #region Private methods

        protected LfiRotatedBitmap()
        { }

        protected override System.Windows.Freezable CreateInstanceCore()
        {
            return new LfiRotatedBitmap();
        }

        #endregion Private methods

        /// <summary>
        /// Turns source by angle degrees clockwise about its centre. AllowResize grows the canvas to
        /// hold the whole turned image; without it the canvas keeps the source's size and the
        /// corners are cut off.
        /// </summary>
        public LfiRotatedBitmap(LfiBitmapSource source, double angle, LfiRotationOptions options)
        {
            if (null == source) { throw new ArgumentNullException("source"); }

            // The two flags are tested separately in the options bitmask, so AllowResize and
            // AllowInterpolation can be combined or used alone.
            Turn(source, 1, 1, angle, (options & LfiRotationOptions.AllowResize) != 0, (options & LfiRotationOptions.AllowInterpolation) != 0);
        }
    }
}

namespace msclr.com
{
    /// <summary>
    /// Owns a runtime callable wrapper for a COM IStream pointer and releases it on Dispose.
    /// </summary>
    internal class ComStreamHolder : IDisposable
    {
        private object obj_rcw;
        public unsafe ComStreamHolder(IStream* p)
        {
            obj_rcw = null;
            if (p != null)
            {
                // GetUniqueObjectForIUnknown makes a wrapper of its own rather than reusing the
                // runtime's cached one, so releasing it here does not affect other managed
                // wrappers of the same COM object. A null pointer leaves the field null.
                obj_rcw = System.Runtime.InteropServices.Marshal.GetUniqueObjectForIUnknown(new System.IntPtr(p));
            }
        }
        /// <summary>
        /// The null check and the reset to null make a second call do nothing.
        /// </summary>
        private void ReleaseObject()
        {
            if (this.obj_rcw != null)
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(this.obj_rcw);
                this.obj_rcw = null;
            }
        }
        private void destroy()
        {
            System.Runtime.InteropServices.Marshal.ReleaseComObject(this.obj_rcw);
            this.obj_rcw = null;
        }
        /// <summary>
        /// valid reports whether a wrapper is currently held.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool valid()
        {
            return this.obj_rcw != null;
        }
        /// <summary>
        /// A null pointer leaves the current wrapper in place.
        /// </summary>
        private unsafe void assign(IStream* p)
        {
            if (p != null)
            {
                this.obj_rcw = System.Runtime.InteropServices.Marshal.GetUniqueObjectForIUnknown(new System.IntPtr(p));
            }
        }
        /// <summary>
        /// Releases only on the disposing path. With false, nothing is touched.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                // The field is read into a local, released through that local and then cleared, so
                // a later Dispose finds null and skips the release.
                object rcw = this.obj_rcw;
                if (rcw != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(rcw);
                    this.obj_rcw = null;
                }
            }
        }
        /// <summary>
        /// Runs the disposing path and then suppresses finalization.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
namespace msclr._detail
{
    internal partial class BitmapSourcePointer : IDisposable
    {
        /// <summary>
        /// Holds a raw IWICBitmapSource pointer. op_MemberSelection returns it unchanged, and
        /// Dispose forwards to Dispose(true).
        /// </summary>
        private unsafe IWICBitmapSource* ptr;
        public unsafe BitmapSourcePointer(IWICBitmapSource* p)
        {
            this.ptr = p;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public unsafe IWICBitmapSource* op_MemberSelection()
        {
            return this.ptr;
        }
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
namespace msclr._detail
{
    internal partial class BitmapPointer : IDisposable
    {
        /// <summary>
        /// Holds a raw IWICBitmap pointer, with the same accessor and Dispose forwarding as
        /// BitmapSourcePointer.
        /// </summary>
        private unsafe IWICBitmap* ptr;
        public unsafe BitmapPointer(IWICBitmap* p)
        {
            this.ptr = p;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public unsafe IWICBitmap* op_MemberSelection()
        {
            return this.ptr;
        }
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
    internal partial class BitmapLockPointer : IDisposable
    {
        /// <summary>
        /// Holds a raw IWICBitmapLock pointer, with the same accessor and Dispose forwarding.
        /// </summary>
        private unsafe IWICBitmapLock* ptr;
        public unsafe BitmapLockPointer(IWICBitmapLock* p)
        {
            this.ptr = p;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public unsafe IWICBitmapLock* op_MemberSelection()
        {
            return this.ptr;
        }
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
namespace msclr
{
    /// <summary>
    /// Owns a WebResponse. op_MemberSelection hands it out, and Dispose(true) disposes it if one is
    /// held.
    /// </summary>
    internal class WebResponseHolder : IDisposable
    {
        private WebResponse m_handle;
        public WebResponseHolder(WebResponse response)
        {
            this.m_handle = response;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public WebResponse op_MemberSelection()
        {
            return this.m_handle;
        }
        private void DisposeHandle()
        {
            IDisposable handle = this.m_handle;
            if (handle != null)
            {
                handle.Dispose();
            }
        }
        [return: MarshalAs(UnmanagedType.U1)]
        private bool valid()
        {
            return this.m_handle != null;
        }
        /// <summary>
        /// Only the disposing path disposes the response. The finalizer path, with false, leaves it
        /// alone.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                IDisposable handle = this.m_handle;
                if (handle != null)
                {
                    handle.Dispose();
                }
            }
        }
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
    /// <summary>
    /// Owns a Stream in the same way WebResponseHolder owns a response: Dispose(true) disposes it
    /// when it is not null.
    /// </summary>
    internal class StreamHolder : IDisposable
    {
        private Stream m_handle;
        public StreamHolder(Stream stream)
        {
            this.m_handle = stream;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public Stream op_MemberSelection()
        {
            return this.m_handle;
        }
        private void DisposeHandle()
        {
            IDisposable handle = this.m_handle;
            if (handle != null)
            {
                handle.Dispose();
            }
        }
        [return: MarshalAs(UnmanagedType.U1)]
        private bool valid()
        {
            return this.m_handle != null;
        }
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                IDisposable handle = this.m_handle;
                if (handle != null)
                {
                    handle.Dispose();
                }
            }
        }
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
namespace b
{
    /// <summary>
    /// Thrown when a C++ module fails to load. The protected constructor lets the exception be
    /// deserialized.
    /// </summary>
    [Serializable]
    internal class ModuleLoadException : Exception
    {
        /// <summary>
        /// Nested is a fixed message text for the case where a second exception follows the first
        /// load failure.
        /// </summary>
        public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";
        public ModuleLoadException(string message)
          : base(message)
        {
        }

        public ModuleLoadException(string message, Exception innerException)
          : base(message, innerException)
        {
        }

        protected ModuleLoadException(SerializationInfo info, StreamingContext context)
          : base(info, context)
        {
        }
    }
    /// <summary>
    /// Carries two exceptions: the primary failure as InnerException and a later one as
    /// NestedException.
    /// </summary>
    [Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        /// <summary>
        /// The placeholders are filled in this order: the exception's type, its message, the
        /// primary exception's text and the nested exception's text, each exception framed by start
        /// and end lines.
        /// </summary>
        private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";
        private Exception nestedException;
        public Exception NestedException
        {
            get
            {
                return this.nestedException;
            }
            set
            {
                this.nestedException = value;
            }
        }

        public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
          : base(message, innerException)
        {
            this.NestedException = nestedException;
        }

        protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context)
          : base(info, context)
        {
            // Reads the same "NestedException" key that GetObjectData writes, so the two names
            // must stay identical for a round trip.
            this.NestedException = (Exception)info.GetValue("NestedException", typeof(Exception));
        }

        public override string ToString()
        {
            // A missing primary or nested exception, or a null message, becomes an empty string,
            // so its framed section prints empty.
            string innerText = this.InnerException != null ? this.InnerException.ToString() : string.Empty;
            string nestedText = this.NestedException != null ? this.NestedException.ToString() : string.Empty;
            object[] args = new object[4];
            args[0] = this.GetType();
            args[1] = this.Message != null ? this.Message : string.Empty;
            args[2] = innerText;
            args[3] = nestedText;
            return string.Format(formatString, args);
        }

        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The base fields are written first, then the extra nested exception is added under
            // its own key.
            base.GetObjectData(info, context);
            info.AddValue("NestedException", this.NestedException, typeof(Exception));
        }
    }
    /// <summary>
    /// A singleton stack of cleanup handlers that all run when the application domain unloads or
    /// the process exits.
    /// </summary>
    internal class ModuleUninitializer : System.Collections.Stack
    {
        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            // Monitor.Enter with ref lockTaken sets the flag only once the lock is held, so the
            // finally block never exits a lock it did not take.
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref lockTaken);
                // PrepareDelegate prepares the handler ahead of time so it can run inside the
                // constrained region at shutdown.
                RuntimeHelpers.PrepareDelegate(handler);
                this.Push(handler);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }
        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            // One delegate is subscribed to both DomainUnload and ProcessExit, so either event
            // walks the stack.
            EventHandler handler = new EventHandler(this.SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += handler;
            AppDomain.CurrentDomain.ProcessExit += handler;
        }
        [PrePrepareMethod, SecurityCritical]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(@lock, ref lockTaken);
                // A Stack enumerator yields the most recently pushed item first, so handlers run
                // in reverse order of registration. Its enumerator throws if the stack changes
                // during the walk, so a handler must not call AddHandler.
                System.Collections.IEnumerator enumerator = this.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        ((EventHandler)enumerator.Current)(source, arguments);
                    }
                }
                finally
                {
                    // The cast guard disposes the enumerator only when it implements IDisposable.
                    IDisposable disposable = enumerator as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }
        [SecurityCritical]
        static ModuleUninitializer()
        {
            // The static constructor creates the lock before the singleton, so both exist before
            // any AddHandler call can reach them.
            @lock = new object();
            _ModuleUninitializer = new ModuleUninitializer();
        }
        private static object @lock;
        internal static ModuleUninitializer _ModuleUninitializer;
    }
}
