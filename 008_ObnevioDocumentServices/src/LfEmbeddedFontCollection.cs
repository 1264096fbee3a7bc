/*
 * Collects fonts for PDF export and splits text into runs that each use one of those fonts. Each
 * font that is added goes both into a name list, exposed by enumeration, and into an
 * EmbeddedFontSelector, whose font order sets priority. ProcessEmbedded gives each character the
 * first font that has its glyph and starts a new chunk whenever that font changes.
 * PageExportedEventArgs carries a page position and count plus a writable stop flag.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Obnevio.DocumentServices
{
    /// <summary>
    /// Represents a collection of embedded fonts for PDF export.
    /// This class do not support multithreads for multi documents.
    /// use one instance for each document.
    /// </summary>
    public class LfEmbeddedFontCollection : IEnumerable<string>
    {
        /// <summary>
        /// Names in the order the fonts were added, matching the selector's font order; entries
        /// from a font collection carry a ",index" suffix.
        /// </summary>
        private List<string> names = new List<string>();
        private EmbeddedFontSelector selector = new EmbeddedFontSelector();

        /// <summary>
        /// Builds the collection from font files in a fonts folder beside the system folder, each
        /// at size 12. Files that do not exist are skipped, and the call order decides which font
        /// wins when several have a glyph.
        /// </summary>
        public static LfEmbeddedFontCollection GetDefault()
        {
            string fontFolder = Environment.GetFolderPath(Environment.SpecialFolder.System);
            LfEmbeddedFontCollection collection = new LfEmbeddedFontCollection();
            collection.AddFont(Path.Combine(fontFolder, @"..\fonts\times.ttf"));
            collection.AddOpenTypeFont(Path.Combine(fontFolder, @"..\fonts\simsun.ttc"), 12);
            collection.AddFont(Path.Combine(fontFolder, @"..\fonts\arial.ttf"));
            collection.AddFont(Path.Combine(fontFolder, @"..\fonts\arialuni.ttf"));
            collection.AddFont(Path.Combine(fontFolder, @"..\fonts\simhei.ttf"));
            return collection;
        }

        public void AddOpenTypeFont(string ttcPath, float size) 
        {
            if (ttcPath == null) throw new ArgumentNullException("ttcPath");
            if (!File.Exists(ttcPath)) return;
            // Each face in the collection is addressed as path,index, so a file with three faces
            // yields path,0 through path,2.
            string[] names = BaseFont.EnumerateTtcNames(ttcPath);
            if(names != null) 
            {
                for(int i = 0; i < names.Length; ++i) 
                {
                    AddFont(ttcPath + "," + i, size);
                }
            }

        }

        public void AddFont(string name, float size)
        {
            if (name == null) throw new ArgumentNullException("name");
            // The font is opened for Identity-H encoding with embedding; if it is not embedded,
            // neither the selector nor the name list gets it.
            BaseFont baseFont = BaseFont.CreateFont(name, BaseFont.IDENTITY_H, BaseFont.EMBEDDED);
            if (!baseFont.IsEmbedded()) 
            {
                return;
            }
            selector.AddFont(new iTextSharp.text.Font(baseFont, size));
            names.Add(name);
        }

        /// <summary>
        /// Unlike the public overload, a missing file is ignored instead of passed on, and the size
        /// is fixed at 12.
        /// </summary>
        internal void AddFont(string fontPath) 
        {
            if (File.Exists(fontPath))
            {
                AddFont(fontPath, 12);
            }
        }

        #region IEnumerable<string> Members

        public IEnumerator<string> GetEnumerator()
        {
            return names.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return names.GetEnumerator();
        }

        #endregion


        internal EmbeddedFontSelector GetSelector() {
            return selector;
        }
    }

    /// <summary>
    /// This class will find the right font to display the text. 
    /// So that iTextSharp will not embed the whole pf instead of used glyphs.
    /// This will greatly reduce the output file size.
    /// </summary>
    internal class EmbeddedFontSelector : FontSelector 
    {
        /// <summary>
        /// Process the text and return a Phrase split into chunks by font.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public Phrase ProcessEmbedded(string text) 
        {
            // The final chunk and every run need at least one font to render with.
            if (Fonts.Count == 0)
                throw new InvalidOperationException("No font is defined.");
            char[] cc = text.ToCharArray();
            int len = cc.Length;
            //To be determined font
            int specialFontIndex = -1;
            // Holds the current run, which belongs to the font at specialFontIndex.
            StringBuilder tempBuffer = new StringBuilder();
            Phrase result = new Phrase();

            for (int k = 0; k < len; ++k) 
            {
                char c = cc[k];
                // Line breaks join the current run whatever its font, so they never split a chunk.
                if (c == '\n' || c == '\r') 
                {
                    tempBuffer.Append(c);
                    continue;
                }
                // A surrogate pair is looked up by its full code point and both halves are
                // appended together; the ++k below skips the low half.
                if (Utilities.IsSurrogatePair(cc, k)) 
                {
                    int u = Utilities.ConvertToUtf32(cc, k);
                    for (int f = 0, size = Fonts.Count; f < size; ++f) 
                    {
                        iTextSharp.text.Font font = (iTextSharp.text.Font)Fonts[f];
                        if (font.BaseFont.CharExists(u)) 
                        {
                            if (specialFontIndex != f) 
                            {
                                if (tempBuffer.Length > 0 && specialFontIndex != -1) 
                                {
                                    Chunk specialChunk = new Chunk(tempBuffer.ToString(), (iTextSharp.text.Font)Fonts[specialFontIndex]);
                                    result.Add(specialChunk);
                                    tempBuffer.Length = 0;
                                }
                                specialFontIndex = f;
                            }
                            tempBuffer.Append(c);
                            tempBuffer.Append(cc[++k]);
                            break;
                        }
                    }
                }
                else 
                {
                    // The first font that has the character wins. When it differs from the run's
                    // font, the run so far is flushed as a chunk in its own font. For example,
                    // with font 0 covering 'a' only and font 1 covering 'あ', "aあ" yields "a" in
                    // font 0, then "あ" in font 1. A character no font has is left out.
                    for (int f = 0; f < Fonts.Count; ++f) 
                    {
                        iTextSharp.text.Font font =  (iTextSharp.text.Font) Fonts[f];
                        if (font.BaseFont.CharExists(c)) 
                        {
                            if (specialFontIndex != f) 
                            {
                                if (tempBuffer.Length > 0 && specialFontIndex != -1) 
                                {
                                    Chunk specialChunk = new Chunk(tempBuffer.ToString(), (iTextSharp.text.Font)Fonts[specialFontIndex]);
                                    result.Add(specialChunk);
                                    tempBuffer.Length = 0;
                                }
                                specialFontIndex = f;
                            }
                            tempBuffer.Append(c);
                            break;
                        }
                    }
                }
            }
            // Flushes the last run; when no character matched any font, as with text made only of
            // line breaks, font 0 is used.
            if (tempBuffer.Length > 0) 
            {
                Chunk specialChunk = new Chunk(tempBuffer.ToString(), (iTextSharp.text.Font)Fonts[specialFontIndex == -1 ? 0 : specialFontIndex]);
                result.Add(specialChunk);
            }
            return result;
        }
    }


    /// <summary>
    /// Event args with the page index exported later.
    /// It is a 0-based index.
    /// </summary>
    [Serializable]
    public class PageExportedEventArgs : EventArgs
    {
        public int PageIndex { get; private set; }
        public int PageCount { get; private set; }

        /// <summary>
        /// The only settable member, so an event handler can set it on the args it receives.
        /// </summary>
        public bool StopProcessing { get; set; }
        
        public PageExportedEventArgs(int pageIndex, int pageCount)
        {
            this.PageIndex = pageIndex;
            this.PageCount = pageCount;
        }
    }
}
