/*
 * Wraps JPEG bytes in a minimal little-endian TIFF: an 8-byte header, one directory of ten 12-byte
 * entries, two resolution rationals, then the JPEG data as a single strip. Width and height come
 * from the Columns and Rows entries of the decode parameters, and the strip offset of 152 is the
 * sum of everything written before the data.
 */
using System;
using System.IO;

using iTextSharp.text.pdf;

namespace PdfExporter83.Util
{
    class Tiff
    {
        private const short TYPE_BYTE = 1;
        private const short TYPE_ASCII = 2;
        private const short TYPE_SHORT = 3;
        private const short TYPE_LONG = 4;
        private const short TYPE_RATIONAL = 5;

        private const short TAG_WIDTH = 256;
        private const short TAG_HEIGHT = 257;
        private const short TAG_COMPRESSION = 259;
        private const short TAG_PHOTOMETRICINTERP = 262;
        private const short TAG_STRIPOFFSETS = 273;
        private const short TAG_ROWSPERSTRIP = 278;
        private const short TAG_STRIPBYTECOUNTS = 279;
        private const short TAG_XRESOLUTION = 282;
        private const short TAG_YRESOLUTION = 283;
        private const short TAG_RESOLUTIONUNIT = 296;
        
        /// <summary>
        /// constructs a tiff from the decodeParams and jpeg data
        /// </summary>
        public static void MakeTiffJpeg(PdfDictionary decodeParams, byte[] jpegdata, Stream outStream)
        {
            // A missing Rows or Columns entry makes Get return null and ToString throw; the
            // numbers are parsed from their text form.
            int height = Int32.Parse(decodeParams.Get(PdfName.ROWS).ToString());
            int width = Int32.Parse(decodeParams.Get(PdfName.COLUMNS).ToString());

            BinaryWriter outWriter = new BinaryWriter(outStream);
            // 'II' marks little-endian byte order, matching BinaryWriter; 42 is the TIFF
            // identifier, and 8 is where the directory starts, right after this header.
            outWriter.Write('I');
            outWriter.Write('I');
            outWriter.Write((short)42);
            outWriter.Write((int)8);  // pointer to dirs

            // Entries are written in ascending tag order, as TIFF directories require; each one is
            // tag, type, count, and a 4-byte value or offset.
            outWriter.Write((short)10); // number of dir entries

            outWriter.Write((short)TAG_WIDTH);
            outWriter.Write((short)TYPE_LONG);
            outWriter.Write((int)1);
            outWriter.Write((int)width);

            outWriter.Write((short)TAG_HEIGHT);
            outWriter.Write((short)TYPE_LONG);
            outWriter.Write((int)1);
            outWriter.Write((int)height);

            outWriter.Write((short)TAG_COMPRESSION);
            outWriter.Write((short)TYPE_LONG);
            outWriter.Write((int)1);
            outWriter.Write((int)6);

            outWriter.Write((short)TAG_PHOTOMETRICINTERP);
            outWriter.Write((short)TYPE_LONG);
            outWriter.Write((int)1);
            // Photometric 6 means YCbCr, the colour space of JPEG data; 1 (black is zero) for gray.
            outWriter.Write(PdfName.DEVICEGRAY.Equals(PdfReader.GetPdfObject(decodeParams.Get(PdfName.COLORSPACE))) ? 1 : 6);

            outWriter.Write((short)TAG_STRIPOFFSETS);
            outWriter.Write((short)TYPE_LONG);
            outWriter.Write((int)1);
            // 152 = 8 header + 2 count + 120 entries + 4 next-directory + 16 for the two rationals
            // + 2 padding bytes.
            outWriter.Write((int)152);

            outWriter.Write((short)TAG_ROWSPERSTRIP);
            outWriter.Write((short)TYPE_LONG);
            outWriter.Write((int)1);
            // One strip covers the whole image, so rows per strip equals the height and the strip
            // byte count is the JPEG length.
            outWriter.Write((int)height);

            outWriter.Write((short)TAG_STRIPBYTECOUNTS);
            outWriter.Write((short)TYPE_LONG);
            outWriter.Write((int)1);
            outWriter.Write((int)jpegdata.Length);

            outWriter.Write((short)TAG_XRESOLUTION);
            outWriter.Write((short)TYPE_RATIONAL);
            outWriter.Write((int)1);
            // Rationals take 8 bytes and do not fit the value field, so these entries hold
            // offsets: 134 is just past the directory and next-directory pointer, and 142 is 8
            // bytes later.
            outWriter.Write((int)134);

            outWriter.Write((short)TAG_YRESOLUTION);
            outWriter.Write((short)TYPE_RATIONAL);
            outWriter.Write((int)1);
            outWriter.Write((int)142);

            outWriter.Write((short)TAG_RESOLUTIONUNIT);
            outWriter.Write((short)TYPE_LONG);
            outWriter.Write((int)1);
            // Resolution unit 2 means inches, so the two 300/1 rationals below declare 300 dpi in
            // each direction.
            outWriter.Write((int)2);

            // next iFD
            outWriter.Write((int)0);

            // data
            outWriter.Write((int)300);
            outWriter.Write((int)1);
            outWriter.Write((int)300);
            outWriter.Write((int)1);
            // Two padding bytes move the JPEG start from 150 to 152, the strip offset.
            outWriter.Write((short)0);

            outWriter.Write((byte[])jpegdata, 0, jpegdata.Length);
        }
    }
}
