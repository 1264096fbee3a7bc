using System;
using System.Collections.Generic;
using LFSO92Lib;
using iTextSharp.text;
using iTextSharp.text.pdf;
using PdfExporter92.Util;
using Dimension = System.Drawing.Dimension;

namespace PdfExporter92
{  
    /// <summary>
    /// Helper class to either render text visible or invisible depending
    /// on which write method is called.
    /// </summary>
    internal class LfText
    {
        public LfText()
        {
        }

        public bool EmbeddedText { get; set; }

        /// <summary>
        /// Write page text visible.
        /// </summary>
        /// <param name="page">A page.</param>
        /// <param name="writer">the iTextSharp PDF document writer</param>
        public void WritePageTextVisible(ILFPage page, Image img, PdfWriter writer, bool applyRedactions, float percentX, float percentY)
        {
           IEnumerable<TextPosition> textPositions = applyRedactions
                ? new TextRedacter(page).GetPositions()
                : TextPosition.GetPositions(page);

            // The order matters. Sizes are evened out across a line before merging, because
            // merging needs equal FontSize values.
            List<PdfWord> words = GetPdfWords(textPositions, img, writer, page, percentX, percentY);
            TweakFontSizes(words);
            words = MergeWords(words);

            PdfContentByte cb = writer.DirectContent;

            cb.BeginText();
            foreach (PdfWord pw in words)
                pw.Write(cb);
            cb.EndText();
        }

        /// <summary>
        /// Write page text invisible.
        /// </summary> 
        /// <param name="page">A page.</param> 
        /// <param name="writer">the iTextSharp PDF document writer</param> 
        public void WritePageTextHidden(ILFPage page, Image img, PdfWriter writer, bool applyRedactions, float percentX, float percentY)
        {
            PdfContentByte cb = writer.DirectContent;

            cb.BeginText();
            // Invisible render mode keeps the text searchable and selectable without covering the
            // page image.
            cb.SetTextRenderingMode(PdfContentByte.TEXT_RENDER_MODE_INVISIBLE);

            IEnumerable<TextPosition> textPositions = applyRedactions
                ? new TextRedacter(page).GetPositions()
                : TextPosition.GetPositions(page);

            foreach (TextPosition text in textPositions)
            {
                // Empty words and words with no font that can render them are left out of the
                // output.
                if (text.Text == "")
                {
                    continue;
                }

                BaseFont bf = LfPdfFont.SelectFont(LfFonts.GetInstance(), text.Text, false);
                if (null == bf)
                {
                    continue;
                }

                // The text is placed first, then scaled by percentage. For example, 50 gives a
                // factor of 0.5 on that axis.
                Rectangle r = Scale(TransformRect(text, page.Image), percentX / 100f, percentY / 100f);
                // A zero width or height would make the scaling below divide by zero, so those
                // words are skipped.
                if (r.Width == 0 || r.Height == 0)
                {
                    continue;
                }

                // This flips from top-down coordinates to the PDF's bottom-up y, where the
                // baseline sits at the rectangle's lower edge.
                float ypos = writer.PageSize.Height - (r.Height + r.Bottom);
                cb.SetTextMatrix(r.Left, ypos);
                cb.SetFontAndSize(bf, r.Height);
                // Glyph widths come in 1/1000 em, so this value is 1000 times the width in points.
                // Multiplying by 1000 below cancels that, and the result is 100 when the text
                // exactly fills the rectangle.
                float realWidth = bf.GetWidth(text.Text) * r.Height;
                float horizontalScale = (r.Width * 100f / realWidth);
                cb.SetHorizontalScaling((float)(int)(horizontalScale * 1000));

                // Only printable delimiters are kept after the text. A delimiter made only of
                // spaces adds nothing.
                cb.ShowText(text.Text + FilterDelimiters(text.Delimeters));
            }

            cb.EndText();
        }

        private List<PdfWord> GetPdfWords(IEnumerable<TextPosition> words, Image img, PdfWriter writer, ILFPage page, float percentX, float percentY)
        {
            List<PdfWord> ret = new List<PdfWord>();
            foreach (TextPosition wordPosition in words)
            {
                if (wordPosition.Text == "")
                {
                    continue;
                }

                BaseFont bf = LfPdfFont.SelectFont(LfFonts.GetInstance(), wordPosition.Text, EmbeddedText);
                if (null == bf)
                {
                    continue;
                }

                Rectangle r = Scale(TransformRect(wordPosition, page.Image), percentX / 100f, percentY / 100f);

                float ypos = writer.PageSize.Height - (r.Height + r.Bottom);

                // Put the alphaNumeric string at the position (x,ypos)
                Dimension wordDim = GetWordDimensions(wordPosition.Text, bf, out int descendAmount);

                // Temp fontsize in document units, from the entire letter height.
                int tempFontSize = (int)Math.Round((float)(r.Height) * 1000 / wordDim.height);

                // The baseline is raised by the descender height, so letters that drop below the
                // line stay inside the box.
                if (descendAmount > 0)
                {
                    ypos += tempFontSize * descendAmount / 1000f;
                }

                float horizontalScale = 0;
                // Horizontal scaling is set only for words at least one em wide. Narrower words
                // keep 0, which means no scaling.
                if (wordDim.width >= 1000)
                {
                    // Horizontal scaling represented as number*100% of requested width.
                    float actualPdfWidth = (((float)wordDim.width) * tempFontSize / 1000f); // PDF coordinate space eqv.
                    horizontalScale = r.Width / actualPdfWidth;
                }

                PdfWord pw = new PdfWord(
                    tempFontSize,
                    wordPosition.Text + wordPosition.Delimeters,
                    r.Left,
                    ypos,
                    bf,
                    horizontalScale);
                pw.WordRect = r;
                ret.Add(pw);
            }

            return ret;
        }

        /// <summary>
        /// Combine words that are side by side, into one word.  This will make searching easier later.
        /// </summary>
        private List<PdfWord> MergeWords(List<PdfWord> words)
        {
            List<PdfWord> ret = new List<PdfWord>();
            PdfWord prev = null;
            foreach (PdfWord word in words)
            {
                bool merged = false;
                // Words are merged only when font, size and baseline match, with the baseline
                // within 1 unit.
                if (prev != null
                    && prev.Font == word.Font
                    && prev.FontSize == word.FontSize
                    && Math.Abs(prev.Y - word.Y) <= 1)
                {
                    int i = 0;

                    // Check in how much space before the previous word ends, and this word begins.
                    // If a significant space is between them, don't merge them, since this is
                    // most likely a different column or table entry, not continuation of previous
                    // word.
                    for (; i < prev.Text.Length && Char.IsWhiteSpace(prev.Text[prev.Text.Length - 1 - i]); i++)
                    {                        
                    }

                    //if i == 0 then there are no spaces in prev.text
                    //if i != 0 then there's at least 1 space, so the length of the space is FontSize * (i + 1)/2;                    

                    if (word.WordRect.Left - prev.WordRect.Right < word.FontSize * (i + 1) / 2)
                    {
                        prev.Merge(word);
                        merged = true;
                    }
                }

                if (!merged)
                {
                    prev = word;
                    ret.Add(word);
                }
            }
            return ret;
        }

        /// <summary>
        /// Honor hints that a word in a sentance (same height Y) should be a particular
        /// height.  Similar to automatic lining in Windows TrueType would be written.
        /// </summary>
        private static void TweakFontSizes(List<PdfWord> words)
        {
            // This counts how often each font size occurs on the page. The rarer size gives way to
            // the more common one.
            Dictionary<int, int> sizes = new Dictionary<int, int>();
            foreach (PdfWord word in words)
            {
                if (!sizes.ContainsKey(word.FontSize))
                {
                    sizes[word.FontSize] = 1;
                }
                else
                {
                    sizes[word.FontSize]++;
                }
            }

            // The first and last words have no neighbour on both sides, so they are never
            // adjusted.
            for (int i = 1; i < words.Count - 1; i++)
            {
                // If three words in a row line up,
                PdfWord word = words[i];
                PdfWord prev = words[i - 1];
                PdfWord next = words[i + 1];
                bool nextLined = Math.Abs(word.Y - next.Y) <= 1;
                bool prevLined = Math.Abs(word.Y - prev.Y) <= 1;
                // If this was only one letter off.  Don't correct if it means the height is
                // only used for about one letter in the set.
                if (nextLined && Math.Abs(word.FontSize - prev.FontSize) <= 1 && sizes[word.FontSize] < sizes[prev.FontSize])
                {
                    word.FontSize = prev.FontSize;
                }
                else if (prevLined && Math.Abs(word.FontSize - next.FontSize) <= 1 && sizes[word.FontSize] < sizes[next.FontSize])
                {
                    word.FontSize = next.FontSize;
                }
            }
        }

        static private Dimension GetWordDimensions(string text, BaseFont bf, out int descendAmount)
        {
            // GetDescent is negative or zero, so negating it gives a positive depth below the
            // baseline.
            descendAmount = -bf.GetDescent(text); // Include letter descender for ypos.
            return new Dimension(bf.GetWidth(text), bf.GetAscent(text) + descendAmount);
        }

        static private Rectangle Scale(Rectangle r, float xs, float ys)
        {
            return new Rectangle(r.Left * xs, r.Bottom * ys, r.Right * xs, r.Top * ys);
        }

        private static string FilterDelimiters(string delimiter)
        {
            string result = "";

            bool seenNonSpace = false;

            foreach (char c in delimiter.ToCharArray())
            {
                // Output stops at the first control character or non-space whitespace, such as a
                // tab or newline.
                if ((Char.IsWhiteSpace(c) && c != ' ')
                    || Char.IsControl(c))
                {
                    break;
                }
                if (c != ' ')
                {
                    seenNonSpace = true;
                }
                result += c;
            }

            if (!seenNonSpace)
            {
                return "";
            }
            else
            {
                return result;
            }
        }

        private static Rectangle TransformRect(TextPosition loc, ILFImage image)
        {
            // Only the vertical coordinates are rescaled, to square pixels. This changes the
            // caller's rectangle in place.
            if (image.XDotsPerInch != image.YDotsPerInch && image.XDotsPerInch != 0 && image.YDotsPerInch != 0)
            {
                // Image has non-square pixels, but to keep things simple.
                // always scale to square to avoid oblong letters.
                loc.Rect.Top = loc.Rect.Top * image.XDotsPerInch / image.YDotsPerInch;
                loc.Rect.Bottom = loc.Rect.Bottom * image.XDotsPerInch / image.YDotsPerInch;
            }

            Rectangle returnRect = new Rectangle(loc.Rect);
            float width = loc.Rect.Width;
            float height = loc.Rect.Height;
            switch (image.Rotation)
            {
                case Rotation_Amount.Rot_90:
                    // Each rotation maps the box into the rotated page, clamping coordinates to 0.
                    // For 90 and 270 degrees, width and height swap.
                    returnRect.Left = Math.Max((float)image.Height - loc.Rect.Bottom - height, 0);
                    returnRect.Top = Math.Max((float)loc.Rect.Left + width, 0);
                    returnRect.Right = Math.Max(returnRect.Left + height, 0);
                    returnRect.Bottom = Math.Max(returnRect.Top - width, 0);
                    break;

                case Rotation_Amount.Rot_180:
                    returnRect.Left = Math.Max((float)image.Width - loc.Rect.Right, 0);
                    returnRect.Top = Math.Max((float)image.Height - loc.Rect.Bottom, 0);
                    returnRect.Right = Math.Max((float)returnRect.Left + width, 0);
                    returnRect.Bottom = Math.Max(returnRect.Top - height, 0);
                    break;

                case Rotation_Amount.Rot_270:
                    returnRect.Left = Math.Max((float)loc.Rect.Top - height, 0);
                    returnRect.Top = Math.Max((float)image.Width - loc.Rect.Right + width, 0);
                    returnRect.Right = Math.Max((float)returnRect.Left + height, 0);
                    returnRect.Bottom = Math.Max(returnRect.Top - width, 0);
                    break;
            }
            return returnRect;
        }
    }
}
