using iTextSharp.text.pdf;

namespace Obnevio.DocumentServices
{
    internal static class PdfContentByteExtensions
    {
        /// <summary>
        /// Encodes text in the font set last on cb, so that an embedded (subset) font carries its
        /// glyphs, and leaves cb's content as it was: PdfAnnotater writes that content as a
        /// free-text annotation's default appearance, which the viewer renders the text with.
        /// </summary>
        public static void FormatText(this PdfContentByte cb, string text)
        {
            int size = cb.InternalBuffer.Size;
            cb.ShowText(text);
            cb.InternalBuffer.Size = size;
        }
    }
}
