/*
 * Reports whether a string holds any character from the listed Arabic or Hebrew Unicode blocks,
 * stopping at the first match; empty or Latin-only strings give false.
 */
namespace PdfExporter92.Util
{
    class Text
    {
        public static bool ContainsRTL(string s)
        {
            foreach (char c in s)
            {
                if (IsBetween(c, '\u0600', '\u06FF') || // Arabic
                    IsBetween(c, '\u0750', '\u077F') || // Arabic Supplement
                    IsBetween(c, '\uFB60', '\uFDFF') || // Arabic Presentation Forms-A
                    IsBetween(c, '\uFE70', '\uFEFC') || // Arabic Presentation Forms-B
                    IsBetween(c, '\u0590', '\u05FF') || // Hebrew
                    IsBetween(c, '\uFB1D', '\uFB4F'))   // Hebrew Presentation Forms
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsBetween(char c, char l, char h)
        {
            // Both bounds are inclusive, so the block edges themselves count.
            return (c >= l) && (c <= h);
        }
    }
}
