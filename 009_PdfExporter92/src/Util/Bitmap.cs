using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using iTextSharp.text;
 
namespace PdfExporter92.Util
{
	/// <summary>
	/// Represents a in memory bitmap.
	/// </summary>
	class Bitmap
	{
		private int m_width;
		private int m_height;
		private Byte[] m_pixelData;
		private int m_bpp;
 
		/// <summary>
		/// Bitmap constructor
		/// </summary>
		/// <param name="width">width of the bitmap in pixels</param>
		/// <param name="height">height of the bitmap in pixels</param>
		/// <param name="bpp">bits per pixel of the bitmap</param>
		/// <param name="pixelData">the bitmap pixel data which should be in GDI format</param>
		public Bitmap(int width, int height, int bpp, Byte[] pixelData)
		{
			m_width = width;
			m_height = height;
			m_pixelData = pixelData;
			m_bpp = bpp;
		}
 
		/// <summary>
		/// Width of the bitmap in pixels
		/// </summary>
		public int Width
		{
			get { return m_width; }
		}
 
		/// <summary>
		/// Height of the bitmap in pixels
		/// </summary>
		public int Height
		{
			get { return m_height; }
		}
 
		/// <summary>
		/// The bitmap's pixel data arranged in screen format.
		/// </summary>
		public Byte[] PixelData
		{
			get { return m_pixelData; }
		}
 
		/// <summary>
		/// Get a list of the colors represented in the image.
		/// </summary>
		/// <returns>A collection of color values representing all the color in the image</returns>
		public ICollection GetBitmapColors()
		{
			// only works for 24 bit images
			if (m_bpp != 24)
				throw new Exception("not implemented for B&W");
 
			Hashtable c = new Hashtable();
			MemoryStream mem = new MemoryStream(m_pixelData);
			// Pixels are read as three-byte triples. A trailing triple missing its third byte ends
			// the loop and is not counted.
			while (true)
			{
				// next we read through all the data, 
				int blue, green, red;
				red = mem.ReadByte();
				green = mem.ReadByte();
				blue = mem.ReadByte();
				if (blue == -1)
					break;
 
				BaseColor draw = new BaseColor(red, green, blue);
 
				// The Hashtable is used only as a set, so each distinct colour appears once among
				// the keys.
				if (!c.ContainsKey(draw))
					c.Add(draw, null);
			}
 
			// return a collection of color objects.
			return c.Keys;
		}
 
		/// <summary>
		/// Write the image in BMP format. This format seems to be the best to use because it is the one
		/// that stores the vertical resolution of the image.
		/// </summary>
		/// <param name="imageLocation">the location of the image on the page</param>
		/// <param name="outStream">the bitmap output stream</param>
		public void WriteBitmap(Rectangle imageLocation, System.IO.Stream outStream)
		{
			if ((m_bpp != 1) && (m_bpp != 24))
				throw new ArgumentException("Images must be bitonal or 24 bit");
 
			BinaryWriter wtr = new BinaryWriter(outStream);
 
			// first write the bitmap file header.
			wtr.Write((byte)'B');
			wtr.Write((byte)'M');
			wtr.Write(m_pixelData.Length + 14);
			wtr.Write((short)0);// reserved;
			wtr.Write((short)0);  // reserved;
			// 14-byte file header plus 40-byte info header; a 1 bpp image also has a two-entry,
			// 8-byte palette before the pixels.
			int offBits = 54;
			if (m_bpp == 1)
				offBits += 8;
			wtr.Write(offBits);
			wtr.Write(40);
			wtr.Write((int)m_width);
			wtr.Write(m_height);
			wtr.Write((short)1);
			wtr.Write((short)m_bpp);
			wtr.Write(0);
			wtr.Write(0);
			// Pixels per metre: pixels / (points / 72) gives DPI, and 39.38 inches make a metre.
			// For example, 2550 px over 612 pt is 300 DPI, written as 11814.
			wtr.Write((int)Math.Round(m_width * 72 * 39.38 / imageLocation.Width));
			wtr.Write((int)Math.Round(m_height * 72 * 39.38 / imageLocation.Height));
			wtr.Write(0); // colors used
			wtr.Write(0); // colors important
 
			if (m_bpp == 1)
			{
				// Palette entry 0 is white and entry 1 is black, so a set bit in the source data
				// is drawn black.
				wtr.Write(0x00ffffff);
				wtr.Write(0x00000000);
				// Each 1 bpp source row is taken as the width rounded up to whole bytes, e.g. 10
				// px gives 2 bytes.
				int byteWidth = (m_width+7)/8;
 
				// BMP rows are stored bottom-up, so source rows are emitted from the last one back
				// to the first.
				for (int y = m_height - 1; y >= 0; y--)
				{
					int offset = y*byteWidth;
					wtr.Write(m_pixelData,offset, byteWidth);
					for (int p = byteWidth; p % 4 != 0; p++)
						wtr.Write((byte)0);
				}
				return;
			}
			// then write the data
			for (int y = m_height-1; y >= 0; y--)
			{
				for (int x = 0; x < m_width; x++)
				{
					int offset = y * m_width + x;
					// Each three-byte pixel is written in reverse order, because BMP stores blue,
					// green and red.
					wtr.Write(m_pixelData[offset * 3 + 2]);
					wtr.Write(m_pixelData[offset * 3 + 1]);
					wtr.Write(m_pixelData[offset * 3 + 0]);
				}
				for (int p = m_width * 3; p % 4 != 0; p++)
					wtr.Write((byte)0);
			}
		}
	}
}
