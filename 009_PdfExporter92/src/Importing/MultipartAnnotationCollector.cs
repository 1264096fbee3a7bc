using System.Collections.Generic;
using iTextSharp.text.pdf;

// Some annotation types are represented by multiple PDF objects.  These parts need
// to be merged together into a single annotation in order to create an annotation 
// that can exist in Obnevio.  This class is a container for collecting all those
// parts.
namespace PdfExporter92.Importing
{
    /// <summary>
    /// Groups collected dictionaries by their LFAnnotationID so the parts of one annotation can be
    /// merged.
    /// </summary>
    class MultipartAnnotationCollector
    {
        // The pdf annotation dictionaries collected so far
        List<PdfDictionary> m_seenHighlights = new List<PdfDictionary>();

        public void AddAnnotation(PdfDictionary annotDict)
        {
            m_seenHighlights.Add(annotDict);
        }

        // Come up with a mapping of Obnevio ID -> parts of that annotation found in
        // the PDF dictionaries
        public Dictionary<int, List<PdfDictionary>> Combine()
        {
            var highlightAreas = new Dictionary<int, List<PdfDictionary>>();
            foreach (var dict in m_seenHighlights)
            {
                // Find an LF ID for this annotation
                int lfId = ((PdfNumber)dict.Get(new PdfName("LFAnnotationID"))).IntValue;
                List<PdfDictionary> awList = null;
                // Parts keep the order in which AddAnnotation received them.
                if (!highlightAreas.TryGetValue(lfId, out awList))
                {
                    awList = new List<PdfDictionary>();
                    highlightAreas.Add(lfId, awList);
                }

                // Add this dictionary to the overall list
                awList.Add(dict);
            }

            return highlightAreas;

        }
    }

}
