using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using iTextSharp.text.pdf;

namespace PdfExporter92
{
    /// <summary>
    /// Ordered collection of fonts.
    /// </summary>
    public class LfFonts
    {
        /// <summary>
        /// Helvetica is always the first font, so lookups start with a built-in font that needs no
        /// file.
        /// </summary>
        private LfFonts()
        {
            BaseFont defaultFont = BaseFont.CreateFont("Helvetica", "Cp1252", false);
            fonts.Add(defaultFont);
            names.Add(defaultFont.PostscriptFontName);
        }

        /// <summary>
        /// This is a lazy singleton with no locking. Concurrent first calls could create two
        /// instances.
        /// </summary>
        public static LfFonts GetInstance()
        {
            if (null != instance)
            {
                return instance;
            }
            instance = new LfFonts();
            return instance;
        }

        /// <summary>
        /// Add a TrueTypeCollection to the end of the list of
        /// fonts that should be used.
        /// </summary>
        /// <param name="path">Path to TTC file.</param>
        public void AddTTC(string path, bool embedded)
        {
            // A missing collection file is skipped silently, so fallback order depends on which
            // fonts are installed.
            if (!File.Exists(path))
            {
                return;
            }

            string[] ttcNames = BaseFont.EnumerateTtcNames(path);
            if (null != ttcNames)
            {
                for (int i = 0; i < ttcNames.Length; i++)
                {
                    // The ",i" suffix selects the i-th face inside the collection, so every face
                    // is added in file order.
                    AddFont(path + ',' + i, embedded);
                }
            }
        }

        public void AddFont(string name, bool embedded)
        {
            // Identity-H encoding lets these fonts draw any glyph they contain, unlike the Cp1252
            // default.
            BaseFont bf = BaseFont.CreateFont(name, "Identity-H", embedded);
            fonts.Add(bf);
            names.Add(bf.PostscriptFontName);
        }

        /// <summary>
        /// Add a TrueTypeCollection to the end of the list of
        /// fonts that should be used.  The fonts will be embedded.
        /// </summary>
        /// <param name="path">Path to TTC file.</param>
        public void AddTTC(string path)
        {
            AddTTC(path, true);
        }

        /// <summary>
        /// Returns an enumerator containing the names of the
        /// fonts, in the order they were passed in.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return names.GetEnumerator();
        }

        /// <summary>Adds a new fallback font to list of fonts.  Always succeeds unless
        /// not embedded is requested and previously one of the fallback fonts was added.
        /// </summary>
        /// <param name="embedded">Whether the fallback font should be embedded.</param>
        /// <returns>true if configured correctly and was added, false otherwise.</returns>
        internal bool AddBackupFont(bool embedded)
        {
            // Each call moves to the next fallback in a fixed order. After five calls it always
            // returns false.
            if (index >= BACKUP_FONT_COUNT)
            {
                // No more fallback fonts available!
                return false;
            }

            // Any embedded font can go after the non embedded arial case.
            if (this.finishNotEmbedded && !embedded)
            {
                return false;
            }

            switch (index)
            {
                case 0: // Times new roman embedded most likely to be just one we need.
                    AddFontByPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "..\\fonts\\times.ttf"), true);
                    break;

                case 1: // CJK embedded.
                    AddTTC(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "..\\fonts\\simsun.ttc"), true);
                    break;

                case 2: // Arial embedded
                    AddFontByPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "..\\fonts\\arial.ttf"), true);
                    break;

                case 3: // Arial uni.  embedded desirable.
                    AddFontByPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "..\\fonts\\arialuni.ttf"), embedded);
                    if (!embedded)
                    {
                        // terminal on nonembedded.
                        this.finishNotEmbedded = true;
                    }
                    break;

                case 4: // Last fallback, embedded.
                    AddFontByPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "..\\fonts\\simhei.ttf"), true);
                    break;
            }

            // The index advances even when the font file is missing, so an absent font still uses
            // up its slot.
            index++;
            return true;
        }

        /// <summary>
        /// Adds a Truetype font by path to the list of fonts.
        /// </summary>
        internal void AddFontByPath(string fontPath, bool embedded)
        {
            if (File.Exists(fontPath))
            {
                this.AddFont(fontPath, embedded);
            }
        }

        /// <summary>
        /// This must equal the number of cases in the switch above.
        /// </summary>
        static int BACKUP_FONT_COUNT = 5;

        static private LfFonts instance = null;

        /// <summary>
        /// Names stay parallel to fonts: each add appends to both lists in the same order.
        /// </summary>
        private ArrayList names = new ArrayList();
        private int index = 0;
        private bool finishNotEmbedded = false;

        internal List<BaseFont> fonts = new List<BaseFont>();
    }
}
