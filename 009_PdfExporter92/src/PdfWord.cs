using System;
using LFSO92Lib;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace PdfExporter92
{
    /// <summary>
    /// Structure describing likely plain text to put into the PDF document.
    /// Basically, one word that is likely to be consistent with the font that
    /// it was extracted in.  Since modifiers like bold are only set at field/paragraph
    /// level, it's very likely that most words will share a single representative
    /// font.
    /// </summary>
    class PdfWord
    {
        /// <summary>
        /// Construct a PDF Word, with horizontal scaling to fit.  This works
        /// for left to right text.  
        /// </summary>
        /// <param name="fontSize">  In PDF units. </param>
        /// <param name="text">      text to render. </param>
        public PdfWord(int fontSize, string text, float x, float y, BaseFont bf, float scale)
        {
            this.FontSize = fontSize;
            this.Text = text;
            this.X = x;
            this.Y = y;
            this.Font = bf;
            this.HorizontalScale = scale;
        }

        /// <summary>Write this to a PDF content buffer.</summary>
        /// <param name="cb">iTextSharp content buffer</param>
        public void Write(PdfContentByte cb)
        {
            // A scale of 0 means "not set". The writer then keeps whatever scaling was last set on
            // the content stream.
            if (HorizontalScale > 0)
            {
                // The percentage is truncated. For example, 0.857 becomes 85.
                cb.SetHorizontalScaling((int)(HorizontalScale * 100));
            }
            cb.SetTextMatrix(X, Y);
            cb.SetFontAndSize(Font, FontSize);
            cb.ShowText(Text);
        }

        /// <summary>
        /// The merged word keeps the first word's position and font size. Only the text, the box
        /// and the scale change.
        /// </summary>
        public void Merge(PdfWord other)
        {
            if (HorizontalScale > 0 && other.HorizontalScale > 0)
            {
                // The scale is averaged, weighted by each box's width. For example, 1.0 over 30
                // and 0.8 over 10 gives 0.95.
                HorizontalScale = (HorizontalScale * WordRect.Width + other.HorizontalScale * other.WordRect.Width) / (WordRect.Width + other.WordRect.Width);
            }
            else
            {
                // If either scale is unset (0), whichever scale is set wins.
                HorizontalScale = Math.Max(HorizontalScale, other.HorizontalScale);
            }
            Text += other.Text;
            WordRect = Combine(WordRect, other.WordRect);
        }

        /// <summary>
        /// This returns the smallest rectangle that contains both boxes.
        /// </summary>
        public static Rectangle Combine(Rectangle r1, Rectangle r2)
        {
            float newLeft = Math.Min(r1.Left, r2.Left);
            float newRight = Math.Max(r1.Right, r2.Right);
            float newTop = Math.Max(r1.Top, r2.Top);
            float newBottom = Math.Min(r1.Bottom, r2.Bottom);
            return new Rectangle(newLeft, newBottom, newRight, newTop);
        }

        public int FontSize;
        public string Text;
        public float X, Y;
        public BaseFont Font;
        public float HorizontalScale;
        public Rectangle WordRect;
    }
}
