using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Obnevio.Imaging;
using Obnevio.RepositoryAccess;

namespace Obnevio.DocumentServices
{
    ///<summary>
    /// General Utility Class
    ///</summary>
    internal static class DSUtil
    {
        private static readonly Regex reSingle = new Regex(@"\s\([1-9]\d*\)");

        public const String LFPrefix = "LF";
        public const String LFNamespace = @"http://obnevio.com/namespaces/cr/";
        public const String LFImportNamespace = @"http://obnevio.com/namespaces/importengine";
        public const String LFImportPrefix = "LF";
        /// <summary>
        /// 128 KiB, used as the starting capacity of the blank TIFF stream and as the exporter's
        /// copy buffer size.
        /// </summary>
        public const int BUFFER_SIZE = 131072;

        /// <summary>
        /// Returns a suggested name for an entry
        /// </summary>
        public static string GetNameSuggestion(string oldName)
        {
            if (oldName == null)
            {
                return null;
            }

            MatchCollection matches = reSingle.Matches(oldName);
            int lastMatchIndex = matches.Count - 1;
            // Only a " (n)" at the very end counts, with n having no leading zero. "Report (3)"
            // becomes "Report (4)". "Report", "Report (3) x" and "Report (0)" all get " (2)"
            // appended, so "Report (0)" becomes "Report (0) (2)".
            if (matches.Count > 0 && matches[lastMatchIndex].Index + matches[lastMatchIndex].Length == oldName.Length)
            {
                // The match looks like " (12)". Skipping the space and "(" and dropping ")" leaves
                // "12". A number too large for int makes int.Parse throw.
                int val = int.Parse(matches[lastMatchIndex].Value.Substring(2, matches[lastMatchIndex].Value.Length - 3), CultureInfo.InvariantCulture);
                return String.Format(CultureInfo.InvariantCulture, "{0} ({1})", oldName.Substring(0, oldName.Length - matches[lastMatchIndex].Length), ++val);
            }
            return oldName + " (2)";
        }

        /// <summary>
        /// Returns the stream itself if it can seek, else a copy of the rest of it in memory, so
        /// that it can be read more than once.
        /// </summary>
        public static Stream GetSeekableStream(Stream stream)
        {
            if (stream.CanSeek)
            {
                return stream;
            }
            MemoryStream buffer = new MemoryStream();
            stream.CopyTo(buffer);
            buffer.Position = 0;
            return buffer;
        }

        /// <summary>
        /// Retrieves the page attributes
        /// </summary>
        /// <returns>A new PageAttributes object filled in with page attributes if successful.
        /// Otherwise an empty PageAttributes object</returns>
        public static PageAttributes GetImageProperty(string srcPath)
        {
            try
            {
                LfiBitmapDecoder source = new LfiBitmapDecoder(new Uri("file:///" + srcPath), BitmapCreateOptions.None);
                if (source.Frames.Count == 0)
                {
                    return new PageAttributes();
                }

                LfiBitmapFrame frame = source.Frames[0];
                PageAttributes attrs = new PageAttributes();
                // The values are truncated by the int casts. For example, a DPI of 299.9 is stored
                // as 299.
                attrs.ImageHeight = (int)frame.Height;
                attrs.ImageWidth = (int)frame.Width;
                attrs.ImageXResolution = (int)frame.DpiX;
                attrs.ImageYResolution = (int)frame.DpiY;
                attrs.ImageDepth = frame.Format.BitsPerPixel;
                return attrs;
            }
            catch (IOException /*e*/)
            { // Image may already be open by scanning/VRS and can throw file already open exception
                return new PageAttributes();
            }
        }

        public static Stream GetBlankTiffImage()
        {
            // Create a white 300 dpi black and white image of 2560 x 3300 pixels
            LfiWriteableBitmap image = new LfiWriteableBitmap(2560, 3300, 300d, 300d, PixelFormats.Indexed1, BitmapPalettes.BlackAndWhite);
            // The whole bitmap is filled so that every pixel is white, whatever the initial pixel
            // values.
            image.FillRectangle(new System.Windows.Int32Rect(0, 0, 2560, 3300), Colors.White);

            MemoryStream bitmapStream = new MemoryStream(BUFFER_SIZE);
            LfiBitmapEncoder encoder = new LfiBitmapEncoder(LfiContainerFormat.Tiff);
            encoder.Append = false;
            LfiBitmapFrame frame = new LfiBitmapFrame(image);
            frame.Codec = LfiBitmapCodec.Tiff4;
            encoder.Frames.Add(frame);
            encoder.Save(bitmapStream);
            // The stream is rewound so the caller can read the TIFF from the start. The caller
            // owns the stream and must dispose it.
            bitmapStream.Seek(0, SeekOrigin.Begin);
            return bitmapStream;
        }

        /// <summary>
        /// Determine if an image is server compatible
        /// </summary>
        /// <param name="decoder">Image Decoder</param>
        /// <param name="index">Frame index to determine</param>
        /// <returns>If the image is compatible with the document server</returns>
        private static bool IsServerCompatible(LfiBitmapDecoder decoder, int index)
        {
            // A negative index, or a container format not listed below, is reported as needing
            // conversion.
            if (index < 0 || index > decoder.Frames.Count)
            {
                return false;
            }

            switch (decoder.ContainerFormat)
            {
                // JPEG and JPEG 2000 containers are accepted without looking at individual frames.
                case LfiContainerFormat.Jpeg:
                case LfiContainerFormat.Jpeg2000:
                    return true;
                case LfiContainerFormat.Tiff:
                    // Check the Codec, for page based image formats
                    switch (decoder.Frames[index].Codec)
                    {
                        case LfiBitmapCodec.Tiff4:
                        case LfiBitmapCodec.Jpeg2000:
                            return true;
                        // A Tiff5 frame counts as compatible unless it is 1 bpp. That 1 bpp case
                        // falls through to conversion and is rewritten as Tiff4.
                        case LfiBitmapCodec.Tiff5:
                            // Check the Format, for Jpeg
                            PixelFormat format = decoder.Frames[index].Format;
                            return (format.BitsPerPixel != 1);
                        default:
                            return false;
                    }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Converts an image to an image readable by the server.
        /// Pages that are already server readable are copied as they are.
        /// </summary>
        /// <param name="srcPath">The path to the non-server-supported image</param>
        /// <param name="destPath">The path to write the converted image to</param>
        public static void ConvertToServerCompatible(string srcPath, string destPath)
        {
            using (FileStream stream = new FileStream(srcPath, FileMode.Open, FileAccess.Read))
            {
                ConvertToServerCompatible(stream, destPath);
            }
        }

        /// <summary>
        /// Converts an image to an image readable by the server.
        /// Pages that are already server readable are copied as they are.
        /// </summary>
        /// <param name="imageStream">The stream containing single or multi-page image</param>
        /// <param name="destPath">The path to write the converted image to</param>
        public static void ConvertToServerCompatible(Stream imageStream, string destPath)
        {
            long originalPosition = imageStream.Position;
            try
            {
                imageStream.Seek(0, SeekOrigin.Begin);
                //Get the info about the source image
                LfiBitmapDecoder imageInfo = new LfiBitmapDecoder(imageStream, BitmapCreateOptions.None);
                if (imageInfo.Frames.Count == 0)
                {
                    // No frames, no conversion.
                    return;
                }
                LfiBitmapEncoder converter = null;

                for (int i = 0; i < imageInfo.Frames.Count; ++i)
                {
                    if (!IsServerCompatible(imageInfo, i))
                    {
                        if (imageInfo.Frames[i].Format.BitsPerPixel == 1)
                        {
                            // The codec is set on the decoder's own frame, which is then added to
                            // the encoder. A 1 bpp frame always ends up Tiff4, including a 1 bpp
                            // Tiff5 frame that was rejected above. All other depths become Tiff5.
                            imageInfo.Frames[i].Codec = LfiBitmapCodec.Tiff4;
                        }
                        else
                        {
                            imageInfo.Frames[i].Codec = LfiBitmapCodec.Tiff5;
                        }
                        if (converter == null)
                        {
                            converter = new LfiBitmapEncoder(LfiContainerFormat.Tiff);
                        }
                    }
                    else if (converter == null)
                    {
                        // The container format is fixed by the first frame. If that frame is
                        // already compatible, the source format is kept for all frames, including
                        // later frames whose codec was just changed above. A TIFF container is
                        // only chosen when the first frame needs conversion.
                        converter = new LfiBitmapEncoder(imageInfo.ContainerFormat);
                    }
                    converter.Frames.Add(imageInfo.Frames[i]);
                }
                converter.Save(destPath);
            }
            finally
            {
                // Runs even when decoding or saving throws, so the caller's stream is always back
                // where it was. The decoder itself reads from offset 0, whatever the incoming
                // position.
                imageStream.Seek(originalPosition, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// Converts a single page of an image file to an image readable by the server. 
        /// </summary>
        /// <param name="srcPath">The path to the non-server-supported image</param>
        /// <param name="destPath">The path to write the converted image to</param>
        public static void ConvertToServerCompatible(string srcPath, int page, string destPath)
        {
            using (FileStream stream = File.OpenRead(srcPath))
            {
                ConvertToServerCompatible(stream, page, destPath);
            }
        }

        /// <summary>
        /// Converts a single page of an image stream to an image readable by the server. 
        /// </summary>
        /// <param name="imageStream">The stream containging single or multi-page image</param>
        /// <param name="page">The page to convert and copy to server compatible page</param>
        /// <param name="destPath">The path to write the converted image to</param>
        public static void ConvertToServerCompatible(Stream imageStream, int page, string destPath)
        {
            if (page < 0)
            {
                throw new ArgumentOutOfRangeException("page");
            }
            long originalPosition = imageStream.Position;
            try
            {
                imageStream.Seek(0, SeekOrigin.Begin);
                //Get the info about the source image
                LfiBitmapDecoder imageInfo = new LfiBitmapDecoder(imageStream, BitmapCreateOptions.None);
                if (imageInfo.Frames.Count == 0)
                {
                    // No frames, no conversion.
                    return;
                }
                // A negative page was already rejected before any reading. An oversized page is
                // only detected here, after the empty-image return. So an image with no frames
                // returns quietly for any page number.
                if (page >= imageInfo.Frames.Count)
                {
                    throw new ArgumentOutOfRangeException("page");
                }
                LfiBitmapEncoder converter;

                if (!IsServerCompatible(imageInfo, page))
                {
                    if (imageInfo.Frames[page].Format.BitsPerPixel == 1)
                    {
                        imageInfo.Frames[page].Codec = LfiBitmapCodec.Tiff4;
                    }
                    else
                    {
                        imageInfo.Frames[page].Codec = LfiBitmapCodec.Tiff5;
                    }
                    converter = new LfiBitmapEncoder(LfiContainerFormat.Tiff);
                }
                else
                {
                    converter = new LfiBitmapEncoder(imageInfo.ContainerFormat);
                }
                converter.Frames.Add(imageInfo.Frames[page]);
                converter.Save(destPath);
            }
            finally
            {
                imageStream.Seek(originalPosition, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// Returns the number of frames there are in an image of a valid supported image type (including multi-page tiff)
        /// </summary>
        /// <param name="srcPath">Full path to the image file</param>
        /// <returns>Number of pages in this image</returns>
        public static int GetImagePageCount(string srcPath)
        {
            // Unlike GetImageProperty, decoder errors here are not caught and reach the caller.
            LfiBitmapDecoder bitmapDecoder = new LfiBitmapDecoder(new Uri("File:///" + srcPath), BitmapCreateOptions.None);
            return bitmapDecoder.Frames.Count;
        }

        /// <summary>
        /// The relative path to a page based on its ID, computed from its integer
        /// representation. Example: 0x12345678 becomes 12\34\56\12345678
        /// </summary>
        public static string GetPageStorePath(int storeId)
        {
            // Eight uppercase hex digits with leading zeros. For example, id 255 gives
            // 00\00\00\000000FF.
            return GetPageStoreDirectory(storeId) + String.Format(CultureInfo.InvariantCulture, "{0:X08}", storeId);
        }

        /// <summary>
        /// The folder location for a page based on its ID, computed from its integer
        /// representation. Example: 0x12345678 becomes 12\34\56\
        /// </summary>
        public static string GetPageStoreDirectory(int storeId)
        {
            if (storeId < 1)
            {
                throw new ArgumentOutOfRangeException("storeId");
            }

            int mask = 0x00000000000000ff;
            // Each level is one byte of the id, as two uppercase hex digits. The low byte appears
            // only in the file name, so one folder holds at most 256 ids. For example, ids 1 to
            // 255 all go to 00\00\00\. Since storeId is at least 1, the top byte is 00 to 7F, and
            // the arithmetic shift never brings in sign bits.
            return String.Format(CultureInfo.InvariantCulture, "{0:X02}\\{1:X02}\\{2:X02}\\",
                (storeId >> 24) & mask,
                (storeId >> 16) & mask,
                (storeId >> 8) & mask);
        }

        /// <summary>
        /// The relative location for an edoc based on its ID, computed from its integer
        /// representation. Example: 0x12345678 becomes e12\34\56\12345678
        /// </summary>
        public static string GetEdocStorePath(int storeId)
        {
            return GetEdocStoreDirectory(storeId) + String.Format(CultureInfo.InvariantCulture, "{0:X08}", storeId);
        }

        /// <summary>
        /// The folder location for an edoc based on its ID, computed from its integer
        /// representation. Example: 0x12345678 becomes e12\34\56\
        /// </summary>
        public static string GetEdocStoreDirectory(int storeId)
        {
            if (storeId < 1)
            {
                throw new ArgumentOutOfRangeException("storeId");
            }

            int mask = 0x00000000000000ff;
            // Same layout as the page directory. The leading "e" keeps edoc folders apart from
            // page folders that have the same id bytes.
            return String.Format(CultureInfo.InvariantCulture, "e{0:X02}\\{1:X02}\\{2:X02}\\",
                (storeId >> 24) & mask,
                (storeId >> 16) & mask,
                (storeId >> 8) & mask);
        }

        /// <summary>
        /// Converts the given text file into a Unicode text file
        /// </summary>
        /// <param name="srcPath">Path to the file to be converted</param>
        /// <param name="destPath">Path for the converted text file</param>
        /// <param name="preferred">Encoding of the source; if null, the encoding is detected</param>
        /// <exception cref="System.IO.FileNotFoundException">Thrown when the file doesn't exist</exception>
        public static void ConvertToUnicodeEncoding(string srcPath, string destPath, Encoding preferred)
        {
            using (FileStream s = new FileStream(srcPath, FileMode.Open, FileAccess.Read))
            {
                ConvertToUnicodeEncoding(s, destPath, preferred);
            }
        }

        /// <summary>
        /// Converts the given text stream into a Unicode text file
        /// </summary>
        /// <param name="txtStream">Stream to convert</param>
        /// <param name="destPath">Path for the converted text file</param>
        /// <param name="preferred">Encoding of the source; if null, the encoding is detected</param>
        public static void ConvertToUnicodeEncoding(Stream txtStream, string destPath, Encoding preferred)
        {
            // Detect the encoding of the text file
            Encoding enc = preferred ?? DetectBOM(txtStream);

            // Convert to Unicode
            using (StreamReader rdr = new StreamReader(txtStream, enc))
            {
                // Writes little-endian UTF-16 with no BOM and overwrites any existing destPath.
                using (StreamWriter wtr = new StreamWriter(destPath, false, new UnicodeEncoding(false, false)))
                {
                    char[] buffer = new char[32768]; // arbitrary, but whatever
                    int actual = 0;
                    while ((actual = rdr.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        wtr.Write(buffer, 0, actual);
                    }
                }
            }
        }

        /// <summary>
        /// Tries to find the encoding of the text file.
        /// </summary>
        /// <param name="txtStream">Stream to convert</param>
        /// <returns>First BOM that is detected, otherwise Encoding.Default</returns>
        public static Encoding DetectBOM(Stream txtStream)
        {
            // On .NET Framework, Encoding.Default is the system ANSI code page. It is returned
            // unchanged for non-seekable streams, which are never read here.
            Encoding enc = Encoding.Default;
            if (txtStream.CanSeek)
            {
                long prevPos = txtStream.Position;
                txtStream.Seek(0, SeekOrigin.Begin);
                byte[] marker = new byte[4];
                // Up to 4 bytes are read, but only the first 2 or 3 are tested. A file shorter
                // than the marker falls through to Encoding.Default.
                int count = txtStream.Read(marker, 0, marker.Length);
                if (count >= 3 && marker[0] == 0xef && marker[1] == 0xbb && marker[2] == 0xbf)
                {
                    enc = Encoding.UTF8;
                }
                else if (count >= 2 && marker[0] == 0xff && marker[1] == 0xfe)
                {
                    enc = Encoding.Unicode;
                }
                else if (count >= 2 && marker[0] == 0xfe && marker[1] == 0xff)
                {
                    enc = Encoding.BigEndianUnicode;
                }
                // Restores the caller's position so the BOM is still there for the reader to
                // consume.
                txtStream.Seek(prevPos, SeekOrigin.Begin);
            }
            return enc;
        }

        /// <summary>
        /// Returns the storage path of a page part for a given base path
        /// </summary>
        public static string GetPagePartStorePath(string basePath, PagePart pagePart)
        {
            switch (pagePart)
            {
                case PagePart.Image:
                    return basePath + ".tif";
                case PagePart.Locations:
                    return basePath + ".loc";
                case PagePart.Text:
                    return basePath + ".txt";
                case PagePart.Thumbnail:
                    return basePath + ".lft";
                default:
                    // Any PagePart value not listed has no storage extension and is refused.
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Returns the storage path of a page part for a given page storage id
        /// </summary>
        public static string GetPagePartStorePath(int storeId, PagePart pagePart)
        {
            // For example, 0x12345678 with PagePart.Image gives 12\34\56\12345678.tif. A storeId
            // below 1 throws from GetPageStoreDirectory before any part is looked at.
            return GetPagePartStorePath(GetPageStorePath(storeId), pagePart);
        }

        public static void ConvertFromWMPosition(WatermarkPosition wmPosition, out int xPos, out int yPos)
        {
            switch (wmPosition)
            {
                // This maps to a 3 x 3 grid. x is the column (0 left, 2 right) and y is the row (0
                // top, 2 bottom).
                case WatermarkPosition.TopLeft:
                    xPos = 0;
                    yPos = 0;
                    break;
                case WatermarkPosition.TopCenter:
                    xPos = 1;
                    yPos = 0;
                    break;
                case WatermarkPosition.TopRight:
                    xPos = 2;
                    yPos = 0;
                    break;
                case WatermarkPosition.MiddleLeft:
                    xPos = 0;
                    yPos = 1;
                    break;
                case WatermarkPosition.DeadCenter:
                    xPos = 1;
                    yPos = 1;
                    break;
                case WatermarkPosition.MiddleRight:
                    xPos = 2;
                    yPos = 1;
                    break;
                case WatermarkPosition.BottomLeft:
                    xPos = 0;
                    yPos = 2;
                    break;
                case WatermarkPosition.BottomCenter:
                    xPos = 1;
                    yPos = 2;
                    break;
                case WatermarkPosition.BottomRight:
                    xPos = 2;
                    yPos = 2;
                    break;
                // Values outside the 3 x 3 grid are rejected.
                default:
                    throw new ArgumentException("Invalid WatermarkPosition", "wmPosition");
            }
        }

        public static bool IsGrayscale(LfiBitmapSource image)
        {
            PixelFormat format = image.Format;

            // Only the 1, 4 and 8-bit gray formats count. Other formats, including wider gray
            // formats, fall to the final false.
            if (format == PixelFormats.BlackWhite ||
                format == PixelFormats.Gray4 ||
                format == PixelFormats.Gray8)
            {
                return true;
            }
            else if (format == PixelFormats.Indexed1 ||
                format == PixelFormats.Indexed4 ||
                format == PixelFormats.Indexed8)
            {
                BitmapPalette bmPal = image.Palette;
                if (bmPal == BitmapPalettes.BlackAndWhite)
                {
                    return false; //Em, pretty sure B&W isn't grayscale, but doesn't matter anyway since 1 BPP
                }
                // An indexed image is grayscale only if every palette entry has R = G = B.
                foreach (System.Windows.Media.Color color in bmPal.Colors)
                {
                    if (color.R != color.G || color.G != color.B)
                    {
                        return false;
                    }
                }
                return true;
            }

            return false;
        }

        public static bool IsGrayscale(LfiBitmapFrame image)
        {
            PixelFormat format = image.Format;

            if (format == PixelFormats.BlackWhite ||
                format == PixelFormats.Gray4 ||
                format == PixelFormats.Gray8)
            {
                return true;
            }
            else if (format == PixelFormats.Indexed1 ||
                format == PixelFormats.Indexed4 ||
                format == PixelFormats.Indexed8)
            {
                BitmapPalette bmPal = image.Palette;
                if (bmPal == BitmapPalettes.BlackAndWhite)
                {
                    return false; //Em, pretty sure B&W isn't grayscale, but doesn't matter anyway since 1 BPP
                }
                foreach (System.Windows.Media.Color color in bmPal.Colors)
                {
                    if (color.R != color.G || color.G != color.B)
                    {
                        return false;
                    }
                }
                return true;
            }

            return false;
        }

        public static double PixelsToDiu(double pixels, double dpi)
        {
            // WPF device-independent units are 1/96 inch. For example, 300 px at 300 dpi is 96
            // DIU.
            return pixels / (double)dpi * 96.0;
        }

        public static double DiuToPixels(double diu, double dpi)
        {
            // This is the inverse of PixelsToDiu. For example, 96 DIU at 200 dpi is 200 px.
            return diu / 96.0 * (double)dpi;
        }

        public static string HexEncodeFile(int offset, string path)
        {
            using (System.IO.FileStream stream = System.IO.File.OpenRead(path))
            {
                // The offset is applied before encoding, so bytes before it are left out of the
                // result.
                stream.Seek(offset, System.IO.SeekOrigin.Begin);
                return HexEncodeFile(stream);
            }
        }

        public static string HexEncodeFile(System.IO.Stream stream)
        {
            // The output is "0x" followed by two lowercase hex digits per byte, from the current
            // position to the end. For example, bytes 0A FF give "0x0aff", and an empty stream
            // gives "0x".
            StringBuilder sb = new StringBuilder(2 + ((int)stream.Length) * 2);
            sb.Append("0x");
            byte[] buf = new byte[8192];
            int actual = 0;
            while ((actual = stream.Read(buf, 0, buf.Length)) > 0)
            {
                for (int i = 0; i < actual; i++)
                {
                    sb.Append(buf[i].ToString("x2"));
                }
            }

            return sb.ToString();
        }

        public static FlowDirection GetTextDirection(string line, FlowDirection defDirection)
        {
            if (string.IsNullOrEmpty(line))
            {
                return defDirection;
            }

            int numRTL = 0;
            int numChars = 0;
            foreach (char c in line)
            {
                if (!(char.IsWhiteSpace(c) || char.IsControl(c)))
                {
                    ++numChars;
                    // These are the Hebrew and Arabic blocks and their presentation forms.
                    // Whitespace and control characters are counted in neither total.
                    if ((c >= 0x590 && c <= 0x5FF) || (c >= 0xFB1D && c <= 0xFB4F) ||
                        (c >= 0x600 && c <= 0x6FF) || (c >= 0x750 && c <= 0x77F) ||
                        (c >= 0xFB50 && c <= 0xFDFF) || (c >= 0xFE70 && c <= 0xFEFC))
                    {
                        ++numRTL;
                    }
                }
            }

            // The check uses integer division. With 5 counted chars, the threshold is 2, so 2 RTL
            // chars already give RightToLeft. A line of only whitespace or control chars counts 0
            // of 0, so 0 < 0 is false and it returns RightToLeft, not defDirection.
            if (numRTL < (numChars / 2))
            {
                return FlowDirection.LeftToRight;
            }
            else
            {
                return FlowDirection.RightToLeft;
            }
        }

        ///<summary>
        /// Gets the coordinates of the top left corner of the bounding rectangle of the annotation
        ///</summary>
        ///<param name="ann">Annotation</param>
        ///<returns>The x + y coordinates of the left top corner of the bounding rectangle of the annotation</returns>
        public static int GetAnnotationLeftTopPosition(AnnotationBase ann)
        {
            /// Start from the largest value so any coordinate is smaller
            int left = Int32.MaxValue, top = Int32.MaxValue;
            switch (ann.AnnotationType)
            {
                case AnnotationType.Redaction:
                case AnnotationType.Highlight:
                    { /// Annotation based on ITextRedaction and TextAnnotationBase
                        TextAnnotation text = (TextAnnotation)ann;
                        if (text.ImageRectangles.Count == 0)
                        {
                            // Int32.MaxValue is the key for annotations with no geometry and for
                            // unknown types, so they sort after every positioned annotation.
                            return Int32.MaxValue;
                        }

                        /// Get the left and top offset of the rectangle
                        foreach (Obnevio.RepositoryAccess.Common.LfRectangle rect in text.ImageRectangles)
                        {
                            left = Math.Min(rect.Left, left);
                            top = Math.Min(rect.Top, top);
                        }
                        return left + top;
                    }
                case AnnotationType.Note:
                    { /// Notes
                        NoteAnnotation note = (NoteAnnotation)ann;
                        /// Note is 16x16, basically only use the position
                        return note.Position.X + note.Position.Y;
                    }
                case AnnotationType.Attachment:
                    { /// Embedded object
                        AttachmentAnnotation emb = (AttachmentAnnotation)ann;
                        /// We don't know the size of the embedded object, basically use position
                        return emb.Position.X + emb.Position.Y;
                    }
                case AnnotationType.TextBox:
                    { /// Text box
                        TextBoxAnnotation text = (TextBoxAnnotation)ann;
                        /// Just use the two offset of the rectangle. We don't have caching
                        /// functionality thus we cannot compute the exact bounding box
                        return text.Coordinates.Left + text.Coordinates.Top;
                    }
                case AnnotationType.Stamp:
                    { /// Stamp
                        BitmapAnnotation image = (BitmapAnnotation)ann;
                        /// Image annotation, basically use the two offset of position.
                        return image.Position.X + image.Position.Y;
                    }
                case AnnotationType.Line:
                    { /// Line
                        LineAnnotation line = (LineAnnotation)ann;
                        /// So it doesn't matter if the line cross the center of paper.
                        return Math.Min(line.BeginPosition.X, line.EndPosition.X) +
                            Math.Min(line.BeginPosition.Y, line.EndPosition.Y);
                    }
                case AnnotationType.Rectangle:
                    { /// Rectangle
                        RectangleAnnotation rect = (RectangleAnnotation)ann;
                        /// Use the two offset of rectangle
                        return rect.Coordinates.Left + rect.Coordinates.Top;
                    }
                case AnnotationType.Polyline:
                case AnnotationType.FreeHand:
                    { /// Polyline
                        MultipointAnnotation multipoint = (MultipointAnnotation)ann;
                        if (multipoint.PointCount == 0)
                        {
                            return Int32.MaxValue;
                        }
                        /// Get the left and top offset of the points
                        foreach (Obnevio.RepositoryAccess.Common.LfPoint pt in multipoint.Points)
                        {
                            left = Math.Min(pt.X, left);
                            top = Math.Min(pt.Y, top);
                        }
                        return left + top;
                    }
                case AnnotationType.Callout:
                    { /// Callout
                        CalloutAnnotation c = (CalloutAnnotation)ann;

                        // The key takes the nearer of the box corner and the focus point on each
                        // axis, whichever lies further up or to the left.
                        return Math.Min(c.BoxCoordinates.Left, c.FocusPosition.X)
                            + Math.Min(c.BoxCoordinates.Top, c.FocusPosition.Y);
                    }
            }
            return Int32.MaxValue;
        }

        public static string GetTempFile()
        {
            // Only a random name is produced. No file is created, so two calls can in principle
            // return paths that are then used concurrently.
            return System.IO.Path.Combine(GetTempPath(), System.IO.Path.GetRandomFileName());
        }

        public static string GetTempPath()
        {
            return System.IO.Path.GetTempPath();
        }

        /// <summary>
        /// All exceptions are swallowed, and a null or missing path does nothing. The caller cannot
        /// tell whether the file was removed.
        /// </summary>
        public static void SafeDeleteFile(string path)
        {
            try
            {
                if (path != null && System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }
            }
            catch
            {
            }
        }
    }
}
