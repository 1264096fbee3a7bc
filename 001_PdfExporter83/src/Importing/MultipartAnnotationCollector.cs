/*
 * Collects annotation dictionaries one at a time, then groups them by their LFAnnotationID number
 * so parts sharing an id end up in one list.
 */
using System.Collections.Generic;

using iTextSharp.text.pdf;

namespace PdfExporter83.Importing
{
    class MultipartAnnotationCollector
    {
        /// <summary>
        /// Only stores the dictionary; the id is read in Combine, so a missing or non-numeric id
        /// fails there, not here.
        /// </summary>
        public void AddAnnotation(PdfDictionary annotDict)
        {
            m_seenHighlights.Add(annotDict);
        }

        /// <summary>
        /// coalesce annotations with same id into a list per id
        /// </summary>
        public Dictionary<int, List<PdfDictionary>> Combine()
        {
            Dictionary<int, List<PdfDictionary>> ret = new Dictionary<int, List<PdfDictionary>>();

            foreach (PdfDictionary annotDict in m_seenHighlights)
            {
                int id = ((PdfNumber)annotDict.Get(new PdfName("LFAnnotationID"))).IntValue;

                List<PdfDictionary> annots = null;
                if (!ret.TryGetValue(id, out annots))
                {
                    annots = new List<PdfDictionary>();
                    ret.Add(id, annots);
                }
                // Lists keep insertion order: adds with ids 5, 7, 5 give {5: [first, third], 7:
                // [second]}.
                annots.Add(annotDict);
            }

            return ret;
        }

        private List<PdfDictionary> m_seenHighlights = new List<PdfDictionary>();
    }
}
