/*
 * Holds raw pixel rows of a given width, height and bit depth, and can write them out as an
 * uncompressed BMP or list the distinct colours of 24-bit data. WriteBitmap emits the 14-byte file
 * header, a 40-byte info header, a two-entry palette for 1-bit data, and then rows from bottom to
 * top, each padded to four bytes. The resolution fields come from the rectangle the image
 * occupies, measured in points.
 */
using System;
using System.Collections;
using System.IO;
using System.Drawing;
using iTextSharp.text;

namespace PdfExporter83.Util
{
    /// <summary>
    /// generic bitmap containing 1 or 24-bit pixel data
    /// </summary>
    class Bitmap
    {
        private int m_width;
        private int m_height;
        /// <summary>
        /// Rows are stored top to bottom without padding: (width + 7) / 8 bytes per row at 1 bpp,
        /// three bytes per pixel at 24 bpp.
        /// </summary>
        private byte[] m_pixelData;
        private int m_bpp;

        public Bitmap(int width, int height, int bpp, byte[] pixelData)
        {
            m_width = width;
            m_height = height;
            m_pixelData = pixelData;
            m_bpp = bpp;
        }

        public int Width
        {
            get
            {
                return m_width;
            }
        }

        public int Height
        {
            get
            {
                return m_height;
            }
        }

        public byte[] PixelData
        {
            get
            {
                return m_pixelData;
            }
        }

        /// <summary>
        /// Reads bytes three at a time and keeps each new colour as a hashtable key, passing the
        /// first byte of each triple as red. The loop ends when the third byte of a triple is
        /// missing, so one or two trailing bytes are ignored.
        /// </summary>
        public ICollection GetBitmapColors()
        {
            if (m_bpp != 24)
            {
                throw new Exception("not implemented for B&W");
            }

            Hashtable colors = new Hashtable();
            MemoryStream stream = new MemoryStream(m_pixelData);

            while (true)
            {
                int aByte = stream.ReadByte();
                int gByte = stream.ReadByte();
                int rByte = stream.ReadByte();
                if (rByte == -1) 
                    break;

                iTextSharp.text.Color newColor = new iTextSharp.text.Color(aByte, gByte, rByte);
                if (!colors.ContainsKey(newColor))
                {
                    colors.Add(newColor, null);
                }
            }

            return colors.Keys;
        }

        public void WriteBitmap(iTextSharp.text.Rectangle imageLocation, Stream outStream)
        {
            if ((m_bpp != 1) && (m_bpp != 24))
            {
                throw new ArgumentException("Images must be bitonal or 24 bit");
            }

            BinaryWriter bmpWriter = new BinaryWriter(outStream);
            // The char overloads write 'B' and 'M' as one byte each, since both are ASCII.
            bmpWriter.Write('B');
            bmpWriter.Write('M');
            bmpWriter.Write((int)(m_pixelData.Length + 14));
            bmpWriter.Write((short)0);  // reserved
            bmpWriter.Write((short)0);  // reserved

            // 54 = 14-byte file header + 40-byte info header; 1-bit data adds 8 bytes for its two
            // palette entries, giving 62.
            int dataStart = 54;

            if (m_bpp == 1)
            {
                dataStart += 8;
            }

            bmpWriter.Write((int)dataStart);

            // now the BITMAPINFO block

            bmpWriter.Write((int)40);       // size of this structure in bytes
            bmpWriter.Write((int)m_width);
            bmpWriter.Write((int)m_height);
            bmpWriter.Write((short)1);      // planes
            bmpWriter.Write((short)m_bpp);  // bits per pixel

            bmpWriter.Write((int)0);  // compression (none)
            bmpWriter.Write((int)0);  // length of image data

            // Pixels per inch is pixels / (points / 72), times 39.38 inches per metre: 2550 pixels
            // across 612 points is 300 dpi, written as 11814.
            bmpWriter.Write((int)Math.Round(m_width * 72 * 39.38 / imageLocation.Width));   // x pixels per meter
            bmpWriter.Write((int)Math.Round(m_height * 72 * 39.38 / imageLocation.Height)); // y pixels per meter
            bmpWriter.Write((int)0);  // colors used (none)
            bmpWriter.Write((int)0);  // important colors (none)

            if (m_bpp == 1)
            {
                // Stored little-endian, the first entry's bytes are FF FF FF 00 and the second's
                // are all zero; a 0 bit selects the first entry.
                bmpWriter.Write((int)0x00FFFFFF);  // Black
                bmpWriter.Write((int)0);                      // White

                // Rows are padded to 4 bytes here. Example: width 10 gives 2 bytes per row plus 2 padding bytes.
                int bytesPerScanline = (m_width + 7) / 8;
                int monoPadding = (4 - bytesPerScanline % 4) % 4;
                
                // A positive height means BMP rows run bottom-up, so the last stored row is
                // written first.
                for (int bitmapRow = m_height - 1; bitmapRow >= 0; bitmapRow--)
                {
                    int bitmapStart = bitmapRow * bytesPerScanline;
                    bmpWriter.Write(m_pixelData, bitmapStart, bytesPerScanline);
                    bmpWriter.Write(new byte[monoPadding]);
                }
            }
            else
            {
                // Example: width 5 gives 15 bytes per row, padded with 1 byte to 16.
                int rgbPadding = (4 - (m_width * 3) % 4) % 4;
                for (int rowCounter = m_height - 1; rowCounter >= 0; rowCounter--)
                {
                    for (int colCounter = 0; colCounter < m_width; colCounter++)
                    {
                        int byteCounter = rowCounter * m_width + colCounter;
                        // Each triple is written last byte first, matching BMP's blue, green, red
                        // pixel order.
                        bmpWriter.Write(m_pixelData[3 * byteCounter + 2]);
                        bmpWriter.Write(m_pixelData[3 * byteCounter + 1]);
                        bmpWriter.Write(m_pixelData[3 * byteCounter]);
                    }
                    bmpWriter.Write(new byte[rgbPadding]);
                }
            }
        }
    }
}
