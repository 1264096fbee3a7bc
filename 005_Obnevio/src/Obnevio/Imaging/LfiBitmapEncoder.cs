using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Media;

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
                        LfiBitmapCodec codec = frame.m_codec;
                        switch (codec)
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
                                PixelFormat format = frame.m_format;
                                return (1 != format.BitsPerPixel) ? LfWicFileFormat.WicLfwicTiffLzwCompression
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
