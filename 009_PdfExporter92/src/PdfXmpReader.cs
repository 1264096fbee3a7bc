using System.IO;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.Xml;
using System.Collections.Generic;


namespace PdfExporter92
{
    /// <summary>
    /// A pasive reader class to read back Dublin Core and any LF schema fields
    /// to get a tag dictionary described by the XMP export from external PDF
    /// document.
    /// </summary>
    /// <seealso cref="http://www.adobe.com/devnet/xmp/pdfs/WP20.xmp" />
    /// <seealso cref="http://www.adobe.com/pdfs/21CFR_Part11.pdf" />
    internal class PdfXmpReader
    {
        /// <summary>
        /// Read Obnevio Fields from PDF metadata, if present.
        /// </summary>
        /// <param name="reader">An initialized iTextSharp reader with non-zero stream length.</param>
        /// <param name="originalName">Reference to original name found in XMP container</param>
        public static List<FieldValueNode> ReadLfXmp(PdfReader reader, out string originalName)
        {
            List<FieldValueNode> fields = new List<FieldValueNode>();
            originalName = null;
            PdfDictionary cat = reader.Catalog;
            // If the catalog has no /Metadata entry, an empty list and a null name are returned.
            PrStream stream = (PrStream)PdfReader.GetPdfObject(cat.Get(PdfName.Metadata));
            if (stream != null)
            {
                byte[] content = PdfReader.GetStreamBytes((PrStream)PdfReader.GetPdfObject(cat.Get(PdfName.Metadata)));
                XmlTextReader xmlReader = new XmlTextReader(new MemoryStream(content));
                // The resolver is cleared so external entities in the embedded XML are never
                // fetched.
                xmlReader.XmlResolver = null;
                while (xmlReader.Read())
                {
                    if (xmlReader.Name == "dc:title" && xmlReader.NodeType == XmlNodeType.Element)
                    {
                        // This skips ahead to the first rdf:li, then moves past it so ReadString
                        // picks up the title text.
                        while (xmlReader.Name != "rdf:li" && !xmlReader.EOF)
                            xmlReader.Read();
                        xmlReader.Read();
                        originalName = xmlReader.ReadString();
                    }
                    else if (xmlReader.Name == "lf:FieldValue" && xmlReader.NodeType == XmlNodeType.Element)
                    {
                        // The attribute is read before moving on, because the reader leaves the
                        // element with the next Read.
                        string name = xmlReader["lf:FieldName"];

                        if (xmlReader.Read())
                        {
                            string value = xmlReader.ReadString();
                            // Duplicate field names are returned as separate entries, in document
                            // order.
                            fields.Add(new FieldValueNode(name, value));
                        }
                    }             
                }
            }
            return fields;
        }
    }
}
