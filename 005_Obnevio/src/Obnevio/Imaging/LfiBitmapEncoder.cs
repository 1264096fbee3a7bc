using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BitMiracle.LibTiff.Classic;

namespace Obnevio.Imaging
{
    /// <summary>
    /// Encodes Windows Imaging Component (WIC) objects to image files.
    /// </summary>
    public sealed class LfiBitmapEncoder
    {
        private IList<LfiBitmapFrame> m_frames;
        private LfiContainerFormat m_cformat;
        private int m_quality;
        private Boolean m_overwrite;
        private Boolean m_append;

        /// <summary>
        /// Initializes an instance of <seealso cref="LfiBitmapEncoder "/> class.
        /// </summary>
        /// <param name="cformat"><seealso cref="LfiContainerFormat"/>.</param>
        /// <exception cref="ArgumentOutOfRangeException">cformat is out of range.</exception>
        public LfiBitmapEncoder(LfiContainerFormat cformat)
        {
            m_cformat = cformat;
            // The default quality is 70 here, while LfiImageConverter starts at 80.
            m_quality = 70;
            m_overwrite = false;
            m_append = false;
            // The fields are assigned before the check, but the throw leaves the constructor, so
            // no instance with Unknown is ever handed out.
            if (cformat == LfiContainerFormat.Unknown)
            {
                throw new ArgumentOutOfRangeException("cformat", "Unknown is not an acceptable format.");
            }
        }

        /// <summary>
        /// Gets the frames to encode.
        /// </summary>
        public IList<LfiBitmapFrame> Frames
        {
            // The list is created lazily on first read. The setter rejects null, so once assigned
            // this never returns null.
            get
            {
                IList<LfiBitmapFrame> frames = m_frames;
                if (frames != null) { return frames; }

                frames = new List<LfiBitmapFrame>();
                m_frames = frames;
                return frames;
            }
            set
            {
                if (value == null) { throw new ArgumentNullException("frames"); }
                m_frames = value;
            }
        }

        /// <summary>
        /// Gets the encoder container format.
        /// </summary>
        public LfiContainerFormat ContainerFormat { get { return m_cformat; } }

        /// <summary>
        /// Gets a value indicating whether the encoder can support multiple frame encoding. 
        /// </summary>
        public Boolean SupportsMultipleFrames
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                switch (m_cformat)
                {
                    // Jpx counts as multi-frame here, although TranslateFileFormat throws
                    // NotImplementedException for Jpx.
                    case LfiContainerFormat.Tiff:
                    case LfiContainerFormat.Gif:
                    case LfiContainerFormat.Jpx:
                        return true;
                    default:
                        return false;
                }
            }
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
        /// The default is 70. This property is ignored if the encoded image does not 
        /// use a JPEG compression algorithm.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">Quality is out of range.</exception>
        public Int32 Quality
        {
            get { return m_quality; }
            set
            {
                // The unsigned cast turns any negative value into one above 100, so a single
                // comparison checks both ends of 0 to 100.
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
        /// Encodes the frames to the stream. With Append set, TIFF frames are added to the TIFF file
        /// that the stream already holds.
        /// </summary>
        /// <param name="stream">The stream to write to; TIFF needs it readable and seekable.</param>
        /// <exception cref="ArgumentNullException">stream is null.</exception>
        public void Save(Stream stream)
        {
            if (stream == null) { throw new ArgumentNullException("stream"); }

            IList<LfiBitmapFrame> frames = Frames;
            LfWicFileFormat[] formats = new LfWicFileFormat[frames.Count];
            LfiBitmapSource[] bitmaps = new LfiBitmapSource[frames.Count];
            for (int i = 0; i < frames.Count; i++)
            {
                formats[i] = TranslateFileFormat(frames[i]);
                bitmaps[i] = frames[i].DecodeBitmap();
            }
            Write(stream, formats, bitmaps, m_quality, m_append);
        }

        /// <summary>
        /// Encodes the frames to a file.
        /// </summary>
        /// <param name="path">The file to write. An existing file is replaced only when Overwrite is
        /// set, and added to when Append is set.</param>
        /// <exception cref="IOException">The file exists and neither Overwrite nor Append is set.</exception>
        public void Save(String path)
        {
            using (FileStream stream = OpenFile(path, m_overwrite, m_append))
            {
                Save(stream);
            }
        }

        internal static FileStream OpenFile(String path, Boolean overwrite, Boolean append)
        {
            if (!overwrite && !append && File.Exists(path))
            {
                throw new IOException("The destination file already exists.");
            }
            return new FileStream(path, append ? FileMode.OpenOrCreate : FileMode.Create, FileAccess.ReadWrite);
        }

        /// <summary>
        /// Writes each bitmap in its format: WPF's encoders take all their frames before one save,
        /// while TIFF pages and PCX files are written one at a time.
        /// </summary>
        internal static void Write(Stream stream, LfWicFileFormat[] formats, LfiBitmapSource[] bitmaps, Int32 quality, Boolean append)
        {
            BitmapEncoder encoder = null;
            for (int i = 0; i < bitmaps.Length; i++)
            {
                switch (formats[i])
                {
                    case LfWicFileFormat.WicLfwicBmpFile:
                        encoder = encoder ?? new BmpBitmapEncoder();
                        break;
                    case LfWicFileFormat.WicLfwicGifFile:
                        encoder = encoder ?? new GifBitmapEncoder();
                        break;
                    case LfWicFileFormat.WicLfwicPngFile:
                        encoder = encoder ?? new PngBitmapEncoder();
                        break;
                    case LfWicFileFormat.WicLfwicJpegFile:
                        // WPF's JPEG quality starts at 1.
                        encoder = encoder ?? new JpegBitmapEncoder { QualityLevel = Math.Max(quality, 1) };
                        break;
                    case LfWicFileFormat.WicLfwicJpegXrFile:
                        encoder = encoder ?? new WmpBitmapEncoder { ImageQualityLevel = quality / 100f };
                        break;
                    case LfWicFileFormat.WicLfwicPcxFile:
                        WritePcx(stream, bitmaps[i].m_source);
                        continue;
                    default:
                        WriteTiff(stream, formats[i], bitmaps[i].m_source, quality, append || i > 0);
                        continue;
                }
                encoder.Frames.Add(BitmapFrame.Create(bitmaps[i].m_source));
            }
            if (encoder != null)
            {
                encoder.Save(stream);
            }
        }

        /// <summary>
        /// Writes one TIFF page through LibTiff, as a new file or, with append, as a page added to the
        /// TIFF file the stream holds. Fax4 pages are bitonal. The others keep a bitonal or palette
        /// image as it is, except JPEG, which takes only gray or RGB; gray images become 8-bit gray
        /// and all others RGB.
        /// </summary>
        private static void WriteTiff(Stream stream, LfWicFileFormat format, BitmapSource bitmap, Int32 quality, Boolean append)
        {
            Compression compression = format == LfWicFileFormat.WicLfwicTiffFax4Compression ? Compression.CCITTFAX4
                : format == LfWicFileFormat.WicLfwicTiffLzwCompression ? Compression.LZW
                : format == LfWicFileFormat.WicLfwicTiffFlateCompression ? Compression.ADOBE_DEFLATE
                : format == LfWicFileFormat.WicLfwicTiffJpegCompression ? Compression.JPEG
                : Compression.NONE;
            bool jpeg = compression == Compression.JPEG;
            PixelFormat source = bitmap.Format;
            PixelFormat target = PixelFormats.Rgb24;
            Photometric photometric = jpeg ? Photometric.YCBCR : Photometric.RGB;
            if (compression == Compression.CCITTFAX4 || (!jpeg && source == PixelFormats.BlackWhite))
            {
                target = PixelFormats.BlackWhite;
                photometric = Photometric.MINISBLACK;
            }
            else if (!jpeg && LfiBitmapSource.IsIndexed(source))
            {
                target = source;
                photometric = Photometric.PALETTE;
            }
            else if (source == PixelFormats.BlackWhite || source == PixelFormats.Gray2 || source == PixelFormats.Gray4 ||
                source == PixelFormats.Gray8 || source == PixelFormats.Gray16 || source == PixelFormats.Gray32Float)
            {
                target = PixelFormats.Gray8;
                photometric = Photometric.MINISBLACK;
            }
            int stride;
            byte[] pixels = LfiBitmapSource.GetPixels(LfiBitmapSource.ConvertFormat(bitmap, target, null), out stride);

            // LibTiff reads and writes the file at offsets from the stream's start.
            stream.Seek(0, SeekOrigin.Begin);
            using (Tiff tiff = Tiff.ClientOpen("page", (append && stream.Length > 0) ? "a" : "w", stream, new KeepOpenTiffStream()))
            {
                bool rgb = target == PixelFormats.Rgb24;
                tiff.SetField(TiffTag.IMAGEWIDTH, bitmap.PixelWidth);
                tiff.SetField(TiffTag.IMAGELENGTH, bitmap.PixelHeight);
                tiff.SetField(TiffTag.BITSPERSAMPLE, rgb ? 8 : target.BitsPerPixel);
                tiff.SetField(TiffTag.SAMPLESPERPIXEL, rgb ? 3 : 1);
                tiff.SetField(TiffTag.PHOTOMETRIC, photometric);
                tiff.SetField(TiffTag.COMPRESSION, compression);
                tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                tiff.SetField(TiffTag.ROWSPERSTRIP, bitmap.PixelHeight);
                tiff.SetField(TiffTag.XRESOLUTION, bitmap.DpiX);
                tiff.SetField(TiffTag.YRESOLUTION, bitmap.DpiY);
                tiff.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
                if (jpeg)
                {
                    tiff.SetField(TiffTag.JPEGQUALITY, quality);
                    tiff.SetField(TiffTag.JPEGCOLORMODE, JpegColorMode.RGB);
                }
                if (photometric == Photometric.PALETTE)
                {
                    // TIFF colour maps hold 16 bits per channel and one entry for every index.
                    int count = 1 << target.BitsPerPixel;
                    ushort[] red = new ushort[count], green = new ushort[count], blue = new ushort[count];
                    IList<Color> colors = bitmap.Palette.Colors;
                    for (int i = 0; i < colors.Count && i < count; i++)
                    {
                        red[i] = (ushort)(colors[i].R * 257);
                        green[i] = (ushort)(colors[i].G * 257);
                        blue[i] = (ushort)(colors[i].B * 257);
                    }
                    tiff.SetField(TiffTag.COLORMAP, red, green, blue);
                }
                for (int row = 0; row < bitmap.PixelHeight; row++)
                {
                    tiff.WriteScanline(pixels, row * stride, row, 0);
                }
                tiff.WriteDirectory();
            }
        }

        /// <summary>
        /// Keeps the caller's stream open when LibTiff closes the file.
        /// </summary>
        private sealed class KeepOpenTiffStream : TiffStream
        {
            public override void Close(object clientData) { }
        }

        /// <summary>
        /// Writes a 24-bit PCX file: version 5, run-length encoded, with a red, a green and a blue
        /// plane for each row.
        /// </summary>
        private static void WritePcx(Stream stream, BitmapSource bitmap)
        {
            int width = bitmap.PixelWidth;
            int height = bitmap.PixelHeight;
            int stride;
            byte[] pixels = LfiBitmapSource.GetPixels(LfiBitmapSource.ConvertFormat(bitmap, PixelFormats.Rgb24, null), out stride);
            // Each plane row is padded to an even number of bytes.
            int bytesPerLine = (width + 1) & ~1;

            byte[] header = new byte[128];
            header[0] = 10;     // manufacturer
            header[1] = 5;      // version
            header[2] = 1;      // run-length encoding
            header[3] = 8;      // bits per pixel in each plane
            ushort[] window = { 0, 0, (ushort)(width - 1), (ushort)(height - 1), (ushort)bitmap.DpiX, (ushort)bitmap.DpiY };
            Buffer.BlockCopy(window, 0, header, 4, 12);
            header[65] = 3;     // planes
            header[66] = (byte)bytesPerLine;
            header[67] = (byte)(bytesPerLine >> 8);
            header[68] = 1;     // colour palette information
            stream.Write(header, 0, header.Length);

            byte[] line = new byte[bytesPerLine];
            for (int y = 0; y < height; y++)
            {
                for (int plane = 0; plane < 3; plane++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        line[x] = pixels[y * stride + x * 3 + plane];
                    }
                    for (int x = 0; x < bytesPerLine; )
                    {
                        int run = 1;
                        while (run < 63 && x + run < bytesPerLine && line[x + run] == line[x])
                        {
                            run++;
                        }
                        // A run, or a single byte that would read as a run count, goes as a count byte
                        // followed by the value.
                        if (run > 1 || line[x] >= 0xC0)
                        {
                            stream.WriteByte((byte)(0xC0 | run));
                        }
                        stream.WriteByte(line[x]);
                        x += run;
                    }
                }
            }
        }

        #region Private methods

        /// <summary>
        /// Translate LfiContainerFormat into WICFileFormat.
        /// </summary>
        /// <param name="frame">The frame to be encoded.</param>
        /// <returns>WICFileFormat.</returns>
        private LfWicFileFormat TranslateFileFormat(LfiBitmapFrame frame)
        {
            switch (m_cformat)
            {
                case LfiContainerFormat.Tiff:
                    {
                        switch (frame.m_codec)
                        {
                            // Group 3 and Group 4 both map to the Fax4 format, so a request for
                            // Group 3 is written as Group 4.
                            case LfiBitmapCodec.FaxGroup4:
                            case LfiBitmapCodec.FaxGroup3:
                                return LfWicFileFormat.WicLfwicTiffFax4Compression;
                            case LfiBitmapCodec.TiffLzw:
                                return LfWicFileFormat.WicLfwicTiffLzwCompression;                                
                            case LfiBitmapCodec.TiffFlate:
                                return LfWicFileFormat.WicLfwicTiffFlateCompression;                            
                            case LfiBitmapCodec.TiffRaw:
                                return LfWicFileFormat.WicLfwicTiffRawCompression;                                                      
                            case LfiBitmapCodec.Jpeg:
                                return LfWicFileFormat.WicLfwicTiffJpegCompression;                            
                            // With no recognized codec the choice follows the bit depth: 1-bit
                            // frames get the Fax4 format and every other depth gets LZW.
                            default:
                                return (1 != frame.m_format.BitsPerPixel) ? LfWicFileFormat.WicLfwicTiffLzwCompression
                                    : LfWicFileFormat.WicLfwicTiffFax4Compression;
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
                case LfiContainerFormat.Ico:
                    throw new System.NotImplementedException("ICO file format not supported.");
                case LfiContainerFormat.Jpx:
                    throw new System.NotImplementedException("JPX file format not supported.");
                // The encoder maps JpegXR and Pcx, while LfiImageConverter throws
                // NotImplementedException for both.
                case LfiContainerFormat.JpegXR:
                    return LfWicFileFormat.WicLfwicJpegXrFile;
                case LfiContainerFormat.Pcx:
                    return LfWicFileFormat.WicLfwicPcxFile; // 5
                default:
                    throw new InvalidOperationException("Unrecognized file format.");
            }
        }

        #endregion Private methods
    }
}
