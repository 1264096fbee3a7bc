using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Media.Imaging;

namespace Obnevio.Imaging
{
    public sealed partial class LfiBitmapDecoder
    {
        /// <summary>
        /// WPF's decoder of the same image, which gives the frame count and each frame's properties.
        /// </summary>
        private BitmapDecoder m_decoder;

        /// <summary>
        /// The stream must stay open while the frames are read.
        /// </summary>
        public LfiBitmapDecoder(Stream stream, BitmapCreateOptions createOptions)
        {
            m_stream = stream;
            Initialize(Open(stream, createOptions));
        }

        public LfiBitmapDecoder(Uri uri, BitmapCreateOptions createOptions)
        {
            // GetBitmap turns the string back into a Uri. OnLoad reads the file whole, so it is not
            // kept open.
            m_path = uri.OriginalString;
            Initialize(BitmapDecoder.Create(uri, createOptions | BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad));
        }

        public LfiBitmapDecoder(byte[] buffer, BitmapCreateOptions createOptions)
        {
            m_buffer = buffer;
            Initialize(Open(new MemoryStream(buffer), createOptions));
        }

        /// <summary>
        /// WPF's decoder of the image in stream, read from the stream's start whatever its position,
        /// with the frames in the pixel format they are stored in.
        /// </summary>
        internal static BitmapDecoder Open(Stream stream, BitmapCreateOptions createOptions)
        {
            stream.Seek(0, SeekOrigin.Begin);
            return BitmapDecoder.Create(stream, createOptions | BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
        }

        private void Initialize(BitmapDecoder decoder)
        {
            m_decoder = decoder;
            // The decoder's type gives the format code that TranslateFormatCode reads; 4 is ICO.
            int code = decoder is BmpBitmapDecoder ? (int)LfWicFileFormat.WicLfwicBmpFile
                : decoder is GifBitmapDecoder ? (int)LfWicFileFormat.WicLfwicGifFile
                : decoder is IconBitmapDecoder ? 4
                : decoder is PngBitmapDecoder ? (int)LfWicFileFormat.WicLfwicPngFile
                : decoder is JpegBitmapDecoder ? (int)LfWicFileFormat.WicLfwicJpegFile
                : decoder is WmpBitmapDecoder ? (int)LfWicFileFormat.WicLfwicJpegXrFile
                : decoder is TiffBitmapDecoder ? (int)LfWicFileFormat.WicLfwicTiffRawCompression
                : 0;
            TranslateFormatCode(code);
            m_frames = new ReadOnlyCollection<LfiBitmapFrame>(new FrameCollection(this, decoder.Frames.Count));
        }

        internal LfiBitmapFrame GetFrame(int frameIndex)
        {
            BitmapFrame source = m_decoder.Frames[frameIndex];
            LfiBitmapFrame frame = new LfiBitmapFrame();
            frame.m_decoder = this;
            frame.m_frameIndex = frameIndex;
            frame.m_format = source.Format;
            frame.m_dpiX = source.DpiX;
            frame.m_dpiY = source.DpiY;
            frame.m_width = source.PixelWidth;
            frame.m_height = source.PixelHeight;
            frame.m_codec = GetCodec(source);
            return frame;
        }

        internal BitmapPalette GetPalette(int frameIndex)
        {
            return m_decoder.Frames[frameIndex].Palette;
        }

        /// <summary>
        /// A TIFF frame's codec is read from its Compression tag (259); the other containers have a
        /// codec of their own.
        /// </summary>
        private LfiBitmapCodec GetCodec(BitmapFrame frame)
        {
            switch (m_format)
            {
                case LfiContainerFormat.Tiff:
                    BitmapMetadata metadata = frame.Metadata as BitmapMetadata;
                    switch (Convert.ToInt32(metadata == null ? null : metadata.GetQuery("/ifd/{ushort=259}")))
                    {
                        case 1:
                            return LfiBitmapCodec.TiffRaw;
                        case 2:
                        case 3:
                            return LfiBitmapCodec.FaxGroup3;
                        case 4:
                            return LfiBitmapCodec.FaxGroup4;
                        case 5:
                            return LfiBitmapCodec.TiffLzw;
                        case 6:
                        case 7:
                            return LfiBitmapCodec.Jpeg;
                        case 8:
                        case 32946:
                            return LfiBitmapCodec.TiffFlate;
                        case 32773:
                            return LfiBitmapCodec.PackBits;
                        default:
                            return LfiBitmapCodec.Unknown;
                    }
                case LfiContainerFormat.Bmp:
                    return LfiBitmapCodec.Bmp;
                case LfiContainerFormat.Gif:
                    return LfiBitmapCodec.Gif;
                case LfiContainerFormat.Ico:
                    return LfiBitmapCodec.Ico;
                case LfiContainerFormat.Png:
                    return LfiBitmapCodec.Png;
                case LfiContainerFormat.Jpeg:
                    return LfiBitmapCodec.Jpeg;
                case LfiContainerFormat.JpegXR:
                    return LfiBitmapCodec.JpegXR;
                default:
                    return LfiBitmapCodec.Unknown;
            }
        }
    }
}
