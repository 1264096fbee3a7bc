/*
 * Builds System.Drawing images for stamp and bitmap annotations; stamp data gets a 14-byte BMP
 * file header in front and its first palette entry replaced by the stamp colour before GDI+
 * decodes it.
 */
using System.Drawing;
using System.IO;

using LFSO83Lib;

namespace PdfExporter83
{
    class StampMaker
    {
        /// <summary>
        /// Palette entry 1 is made transparent unless pdfa is set, so PDF/A output stays opaque.
        /// </summary>
        public static Image GetImage(ILFStampAnnotation stamp, bool pdfa)
        {
            Stream stampbmp = GetStampStream(stamp);
            Bitmap bitmap = new Bitmap(stampbmp);
            if (!pdfa)
                bitmap.MakeTransparent(bitmap.Palette.Entries[1]);  // Stamps have a white background
            return bitmap;
        }

        public static Image GetImage(ILFBitmapAnnotation lfbmp)
        {
            // The bytes must already form a complete image file; the stream is left open because
            // GDI+ may read it during the image's lifetime.
            MemoryStream ms = new MemoryStream((byte[])lfbmp.Bitmap);
            return System.Drawing.Image.FromStream(ms);
        }

        static Stream GetStampStream(ILFStampAnnotation stamp)
        {
            MemoryStream mem = new MemoryStream();
            BinaryWriter w = new BinaryWriter(mem);
            w.Write((byte)'B');
            w.Write((byte)'M');
            byte[] data = (byte[])stamp.Data;
            w.Write((int)data.Length + 0x0E);
            w.Write((short)0);
            w.Write((short)0);
            // 0x3E is 62 = 14 header bytes + a 40-byte info header + two 4-byte palette entries,
            // where the pixels are taken to start.
            w.Write((int)0x3E);
            w.Write(data, 0, data.Length);
            uint clr = stamp.Color;
            // Offset 54 = 14 + 40 is the first palette entry; bits 16-23 of the colour are written
            // first, so 0x00112233 writes 11 22 33 00.
            w.Seek(54, SeekOrigin.Begin);
            w.Write((byte)((clr >> 0x10) & 0xFF));
            w.Write((byte)((clr >> 0x08) & 0xFF));
            w.Write((byte)((clr >> 0x00) & 0xFF));
            w.Write((byte)0);
            mem.Seek(0, SeekOrigin.Begin);
            return mem;
        }

        static Stream GetStampStream(ILFBitmapAnnotation lfbmp)
        {
            MemoryStream mem = new MemoryStream();
            BinaryWriter w = new BinaryWriter(mem);
            w.Write((byte)'B');
            w.Write((byte)'M');
            byte[] data = (byte[])lfbmp.Bitmap;
            w.Write((int)data.Length + 0x0E);
            w.Write((short)0);
            w.Write((short)0);
            // 0x436 is 1078 = 14 + 40 + 256 four-byte palette entries.
            w.Write((int)0x436);
            w.Write(data, 0, data.Length);
            mem.Seek(0, SeekOrigin.Begin);
            return mem;
        }
    }
}
