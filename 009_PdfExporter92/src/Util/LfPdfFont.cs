/*
 * Converts text taken from a PDF font back to Unicode, and picks the first font in an LfFonts
 * collection that can draw a string, asking it for backup fonts when none held is enough.
 */
using System;

using iTextSharp.text;
using iTextSharp.text.pdf;

namespace PdfExporter92.Util
{
    class LfPdfFont
    {
        private CMap m_map;
        private string m_encoding;

        public LfPdfFont(PdfName encoding, CMap map)
        {
            m_map = map;

            // Only WinAnsi (as code page Cp1252) and Identity-H are accepted; any other encoding
            // makes the constructor throw.
            if (PdfName.WinAnsiEncoding.Equals(encoding))
            {
                m_encoding = "Cp1252";
            }
            else if (new PdfName("Identity-H").Equals(encoding))
            {
                m_encoding = "Identity-H";
            }
            else
                throw new Exception("can't handle encoding: " + encoding);
        }

        public string Decode(string text)
        {
            if (m_map == null)
            {
                // Without a CMap each char is cut to its low byte and the bytes are decoded with
                // the stored encoding.
                byte[] bytes = new byte[text.Length];
                for(int i=0;i<text.Length;i++)
                {
                    bytes[i] = (byte)text[i];
                }
                return PdfEncodings.ConvertToString(bytes, m_encoding);
            }

            return m_map.ToUnicode(text);
        }
        
        
        /// <summary>
        /// Needs the embedded state to match exactly and every char except CR and LF to exist; an
        /// empty string passes.
        /// </summary>
        public static bool FontIsSufficient(BaseFont f, string s, bool embedded)
        {
            if (f.IsEmbedded() != embedded)
                return false;

            foreach (char c in s)
            {
                if (c == '\n' || c == '\r')
                    continue;

                if (!f.CharExists(c))
                    return false;
            }

            return true;
        }

        public static BaseFont SelectFont(LfFonts lfFonts, string s, bool embedded)
        {
            for (int i = 0; i < lfFonts.fonts.Count; i++)
            {
                if (FontIsSufficient(lfFonts.fonts[i], s, embedded))
                    return lfFonts.fonts[i];
            }

            int lastFont = lfFonts.fonts.Count;
            // Each growth of the list is checked once at index lastFont; if one call adds several,
            // only the first is tested. Returns null once AddBackupFont gives false.
            while (lfFonts.AddBackupFont(embedded))
            {
                if (lfFonts.fonts.Count > lastFont)
                {
                    if (FontIsSufficient(lfFonts.fonts[lastFont], s, embedded))
                        return lfFonts.fonts[lastFont];

                    lastFont = lfFonts.fonts.Count;
                }
            }

            return null;
        }
    }
}
