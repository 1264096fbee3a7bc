using System;
using System.Collections.Generic;

using LfRectangle = Obnevio.RepositoryAccess.Common.LfRectangle;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Object used to associate positions in PageText with LfRectangle values
    /// </summary>
    /// <remarks>
    /// <para>
    /// In PageTextWord, rectangles stored correspond to words in the page text.  However, it is
    /// often useful to associate smaller groups of characters, or the location of a find result
    /// in a page.  TextLinker exists by to provide a bridge between text range and rectangle associations.
    /// </para>
    /// <para>This class should be used to create an association serially.</para>
    /// <para>
    /// NOTE:  This class is meant to keep a "running list" of rectangle/position pairs. Thus, it is
    /// built to access the associations in a serial fashion.
    /// </para>
    /// </remarks>
    [Serializable]
    public sealed class TextLinker
    {
        /// <summary>
        /// Location in text where a string begins and ends, and the rectangle where
        /// that location in text lies.
        /// </summary>
        [Serializable]
        struct TextLocation
        {
            /// <summary>
            /// Inclusive positions copied from PageTextWord, stored in reading order; the range
            /// searches depend on that order.
            /// </summary>
            public int textStart;
            public int textEnd;
            public LfRectangle rect;
        }
        private List<TextLocation> links = new List<TextLocation>(); 

        /// <summary>
        /// Pixel tolerances for merging rectangles: a horizontal gap up to 22 and a vertical gap up
        /// to 10 on the top or the bottom edge.
        /// </summary>
        const int COMBINED_RECT_X_THRESH = 22;
        const int COMBINED_RECT_Y_THRESH = 10;
        
        /// <summary>
        /// Constructor for a text linker.
        /// </summary>
        public TextLinker(WordsReader text, WordLocationsReader locations)
        {
            CreateLink(text, locations);
        }

        /// <summary>
        /// Gets the count of all string positions in the text linker.
        /// </summary>
        public int WordCount
        {
            get { return links.Count; }
        }

        private void CreateLink(WordsReader wordsReader, WordLocationsReader locationsReader)
        {            
            bool read = true;
            PageTextWord word = null;
            while (read)
            {
                // The word and the location streams are paired by position. A location is used up
                // even when no word is left, so extra locations are dropped; extra words without a
                // location are left out too.
                read = wordsReader.Read(out word); //while loop needs rect also
                if (!locationsReader.EndOfStream)
                {
                    LfRectangle rect = locationsReader.Read();
                    if (read)
                    {
                        links.Add(new TextLocation() { rect=rect, 
                                                        textStart = word.StartPosition,
                                                        textEnd = word.EndPosition });
                    }
                }
            }
        }

        /// <summary>
        /// Method for getting a list of rectangles that span a begin and end-position in the text file.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This method will "collapse" rectangles that lie on the same line to reduce the overall number of returned
        /// rectangles.  Thus, for pages with lots of search results, such as legal pages, this method should
        /// work to dramatically reduce overall time spent in jarring.
        /// </para>
        /// </remarks>        
        /// <returns>List of rectangles.</returns>
        public IList<LfRectangle> GetRectanglesInRange( int begin, int end )
        {
            List<LfRectangle> rects = new List<LfRectangle>( 16 );   // Guess that most searches will not return more many results.

            if ( begin > end )
                return rects;

            //Find the first intersecting rectangle and add it
            int i = 0;
            // Skips words that end before begin. This relies on the links being sorted by text
            // position.
            while( i < links.Count && links[i].textEnd < begin )
                i++;

            if ( i == links.Count )
                return rects;

            rects.Add( links[i++].rect );
            // The condition is textStart < end, so a word that starts exactly at end is not
            // included.
            for ( ; i < links.Count && links[i].textStart < end; i++ )
            {
                int lastIdx = rects.Count - 1;
                LfRectangle newRect;
                // A negative horizontal gap also passes this test, so a word that overlaps or lies
                // to the left on the same line is merged as well.
                if ( ( links[i].rect.Left - rects[lastIdx].Right ) <= COMBINED_RECT_X_THRESH
                    && ( Math.Abs( links[i].rect.Top - rects[lastIdx].Top ) <= COMBINED_RECT_Y_THRESH
                    || Math.Abs( links[i].rect.Bottom - rects[lastIdx].Bottom ) <= COMBINED_RECT_Y_THRESH ) )
                {
                    newRect = new LfRectangle();
                    newRect.X = rects[lastIdx].X;
                    newRect.Y = Math.Min( rects[lastIdx].Y, links[i].rect.Y );
                    // The width is measured from the left edge of the earlier rectangle to the
                    // right edge of the new one. For example, left 10 and right 80 give a width of
                    // 70.
                    newRect.Width = links[i].rect.Right - rects[lastIdx].Left;
                    int height = Math.Max( rects[lastIdx].Bottom, links[i].rect.Bottom ) - Math.Min( rects[lastIdx].Top, links[i].rect.Top );
                    newRect.Height = height;

                    // The merged rectangle is added before the old one is removed, so it ends up
                    // last and the next word is compared with it.
                    rects.Add( newRect );
                    rects.RemoveAt( lastIdx );
                }
                else
                    rects.Add( links[i].rect );
            }

            return rects;
        }

        /// <summary>
        /// Gets a list of rectangles that span the positions of a text range.
        /// </summary>
        /// <returns>List of rectangles.</returns>
        public IList<LfRectangle> GetRectanglesInRange(TextRange range)
        {
            return GetRectanglesInRange(range.StartPosition, range.EndPosition);
        }

        /// <summary>
        /// Gets the text range that spans a specific rectangle.
        /// </summary>
        /// <param name="rectangleNumber">The zero-indexed rectangle to use to find a spanning text range.</param>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="rectangleNumber"/> is out of range.</exception>
        public void GetSpanningTextRange(int rectangleNumber, out int startPos, out int endPos)
        {
            GetSpanningTextRange(rectangleNumber, rectangleNumber, out startPos, out endPos);
        }

        public TextRange GetSpanningTextRange(int rectangleNumber)
        {
            int startPos, endPos;
            GetSpanningTextRange(rectangleNumber, rectangleNumber, out startPos, out endPos);
            return new TextRange(startPos, endPos);
        }

        /// <summary>
        /// Gets a text range that spans two different rectangles.
        /// </summary>
        /// <param name="startingRectNumber">The first rectangle to search.</param>
        /// <param name="endingRectNumber">The second rectangle to search.</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// If <paramref name="startingRectNumber"/> is greater than <paramref name="endingRectNumber"/>, or
        /// the supplied start- or end rect number is out of bounds.
        /// </exception>
        public void GetSpanningTextRange(int startingRectNumber, int endingRectNumber,
                                        out int startPos, out int endPos)
        {
            if ( startingRectNumber < 0 )
                throw new ArgumentOutOfRangeException("startRectNumber");

            // The same index for start and end is allowed; that gives the range of a single word.
            if ( startingRectNumber > endingRectNumber || endingRectNumber >= this.WordCount )
                throw new ArgumentOutOfRangeException("endRectNumber");

            startPos = links[startingRectNumber].textStart;
            endPos = links[endingRectNumber].textEnd;
        }

        public TextRange GetSpanningTextRange(int startingRectNumber, int endingRectNumber)
        {
            int startPos, endPos;

            GetSpanningTextRange(startingRectNumber, endingRectNumber, out startPos, out endPos);
            return new TextRange(startPos, endPos);
        }


        #region TextRange Extension Methods

        /// <summary>
        /// Allows GetTextRanges to operate on a single rectangle.
        /// </summary>
        /// <returns>A list of text ranges.</returns>
        public IList<TextRange> GetTextRanges(LfRectangle rectangle)
        {
            return GetTextRanges(new LfRectangle[] { rectangle });
        }

        /// <summary>
        /// Transforms a collection of rectangles to a collection of TextRange objects.
        /// </summary>
        /// <returns>A list of text ranges.</returns>
        public IList<TextRange> GetTextRanges(IEnumerable<LfRectangle> rectangles)
        {
            if (rectangles == null)
                throw new ArgumentNullException("rectangles");

            int start = -1, end = -1;
            bool found;
            List<TextRange> ranges = new List<TextRange>();
            // Consecutive words that touch any given rectangle form one range; the first word that
            // does not touch one closes the range. So one rectangle can give several ranges.
            for (int i = 0; i < links.Count; ++i)
            {
                found = false;
                foreach (LfRectangle rect in rectangles)
                {
                    if (links[i].rect.IntersectsWith(rect))
                    {
                        if (start == -1)
                            start = links[i].textStart;
                        end = links[i].textEnd;
                        found = true;
                        break;
                    }
                }
                if (!found && start != -1)
                {
                    // StartPosition is set before EndPosition, so the setter check against the
                    // default start of 0 cannot fail for valid positions.
                    ranges.Add(new TextRange() { StartPosition = start, EndPosition = end });
                    start = end = -1;
                }
            }
            if (start != -1)
                ranges.Add(new TextRange() { StartPosition = start, EndPosition = end });
            return ranges;
        }
        #endregion     
    }
}
