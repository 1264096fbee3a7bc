/*
 * Wraps raw JPEG bytes in a minimal little-endian TIFF: an 8-byte header, one IFD of ten entries,
 * two resolution rationals and one strip holding the JPEG unchanged. Width, height and
 * gray-or-colour come from the image dictionary.
 */
using System.IO;

using iTextSharp;
using iTextSharp.text.pdf;

namespace PdfExporter92.Util
{
	class Tiff
	{
		const short TYPE_BYTE = 1;
		const short TYPE_ASCII = 2;
		const short TYPE_SHORT = 3;
		const short TYPE_LONG = 4;
		const short TYPE_RATIONAL =5;

		const short TAG_WIDTH = 0x100;
		const short TAG_HEIGHT = 0x101;
		const short TAG_COMPRESSION = 0x103;
		const short TAG_PHOTOMETRICINTERP = 0x106;
		const short TAG_STRIPOFFSETS = 0x111;
		const short TAG_ROWSPERSTRIP = 0x116;
		const short TAG_STRIPBYTECOUNTS = 0x117;
		const short TAG_XRESOLUTION = 0x11A;
		const short TAG_YRESOLUTION = 0x11B;
		const short TAG_RESOLUTIONUNIT = 0x128;

		public static void MakeTiffJpeg(PdfDictionary decodeParams, byte[] jpegdata, Stream outStream)
		{
			// decodeParams is the image's own dictionary, which holds its Height and Width.
			int height = int.Parse(decodeParams.Get(PdfName.Height).ToString());
			int width = int.Parse(decodeParams.Get(PdfName.Width).ToString());

			BinaryWriter bw = new BinaryWriter(outStream);
			// II marks little-endian byte order, matching BinaryWriter, and 42 is the TIFF magic
			// number.
			bw.Write((byte)'I'); bw.Write((byte)'I');bw.Write((short)42);
			bw.Write((int)8); // first ifd byte offset
			// 10 entries per ifd
			bw.Write((short)10);

			// Each entry is tag, type, count and value: 2+2+4+4 = 12 bytes.
			bw.Write(TAG_WIDTH); bw.Write(TYPE_LONG); bw.Write((int)1); bw.Write(width);
			bw.Write(TAG_HEIGHT); bw.Write(TYPE_LONG); bw.Write((int)1); bw.Write(height);
			bw.Write(TAG_COMPRESSION); bw.Write(TYPE_LONG); bw.Write((int)1); bw.Write((int)6); // compression = 6 -> jpeg
			bw.Write(TAG_PHOTOMETRICINTERP); bw.Write(TYPE_LONG); bw.Write((int)1); bw.Write(PdfName.Devicegray.Equals(PdfReader.GetPdfObject(decodeParams.Get(PdfName.Colorspace))) ? 1 : 6); // black is zero; YCbCr for colour
			// 152 = 8 header + 2 count + 120 entries + 4 next-IFD + 16 for two rationals + 2
			// padding, where the strip begins.
			bw.Write(TAG_STRIPOFFSETS); bw.Write(TYPE_LONG); bw.Write((int)1); bw.Write((int)152); // jpeg data strip offset = 152
			bw.Write(TAG_ROWSPERSTRIP); bw.Write(TYPE_LONG); bw.Write((int)1); bw.Write((int)height);
			bw.Write(TAG_STRIPBYTECOUNTS); bw.Write(TYPE_LONG); bw.Write((int)1); bw.Write((int)jpegdata.Length);
			// Rationals are too large for an entry, so it stores their offset: 8+2+120+4 = 134 for
			// X, and 134+8 = 142 for Y.
			bw.Write(TAG_XRESOLUTION); bw.Write(TYPE_RATIONAL); bw.Write((int)1); bw.Write((int)134);
			bw.Write(TAG_YRESOLUTION); bw.Write(TYPE_RATIONAL); bw.Write((int)1); bw.Write((int)142);
			// Unit 2 means inches, so the 300/1 rationals below give 300 dpi.
			bw.Write(TAG_RESOLUTIONUNIT); bw.Write(TYPE_LONG); bw.Write((int)1); bw.Write((int)2);
			bw.Write((int)0); // offset to next ifd = none
			bw.Write((int)300); bw.Write((int)1);
			bw.Write((int)300); bw.Write((int)1);
			bw.Write((short)0); // fill to 152
			bw.Write(jpegdata, 0, jpegdata.Length);
		}
	}
}
