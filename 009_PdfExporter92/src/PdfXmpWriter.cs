using System.IO;
using LFSO92Lib;
using iTextSharp.text.pdf;
using iTextSharp.text;
using iTextSharp.text.xml;
using iTextSharp.text.xml.xmp;

namespace PdfExporter92
{
    /// <summary>
    /// Based on XMP schema exported by Obnevio, we can write
    /// both standard Adobe and Obnevio XMP data to exported
    /// Adobe PDF file.
    /// </summary>
    /// <seealso cref="http://www.adobe.com/devnet/xmp/pdfs/WP20.xmp" />
    /// <seealso cref="http://www.adobe.com/pdfs/21CFR_Part11.pdf" />
    internal class PdfXmpWriter
    {
        private PdfWriter m_writer;

        /// <summary>
        /// Create a writer to write XMP schema data to an initialized
        /// PDF writer.  
        /// </summary>
        /// <param name="writer">iTextSharp PDF writer.</param>
        public PdfXmpWriter(PdfWriter writer)
        {
            this.m_writer = writer;
        }

        /// <summary>
        /// Writes Dublin Core and field data of the document as XMP metadata,
        /// as selected by the options.
        /// </summary>
        public void WriteXmpData(ILFDocument doc, MetaDataOptions metaDataOptions)
        {
            // XMP is built in memory and attached as the catalog metadata stream only after the
            // writer is closed.
            MemoryStream ms = new MemoryStream();
            XmpWriter writer = new XmpWriter(ms);
            
            // Each option flag is tested on its own, so both schemas can be written, or neither.
            if ((metaDataOptions & MetaDataOptions.DublinCore) == MetaDataOptions.DublinCore)
            {
                // XMP is typically written in  Dublin Core   (dc = http://purl.org/dc/elements/1.1/)
                // since it is the metadata implementation recommended by the w3c.
                XmpSchema meta = new DublinCoreSchema();
                meta.SetProperty(DublinCoreSchema.TITLE, SingleString(doc.Name));
                meta.SetProperty(DublinCoreSchema.DATE, SingleString(XmpDate.Format(doc.CreateDate)));
                writer.AddRdfDescription(meta);
            }

            if ((metaDataOptions & MetaDataOptions.LfFieldData) == MetaDataOptions.LfFieldData)
            {
                LfSchema lfSchema = new LfSchema();
                ILFFieldData fieldData = doc.FieldData;

                // The field collection is indexed from 1, so the loop runs 1..FieldCount
                // inclusive.
                for (int i = 1; i <= fieldData.FieldCount; ++i)
                {
                    string fieldName = fieldData.get_FieldName(i);
                    string fieldValue = fieldData.get_FieldByIndexAsString(i);
                    lfSchema.SetFieldValue(fieldName, fieldValue);
                }

                writer.AddRdfDescription(lfSchema);
            }

            // Close must come before ToArray, or the serialized packet may be incomplete.
            writer.Close();

            // This replaces any XMP metadata already set on the PDF writer.
            this.m_writer.XmpMetadata = ms.ToArray();
        }

        /// <summary>
        /// Dublin Core title and date are written as an unordered array holding one item.
        /// </summary>
        private static XmpArray SingleString(string s)
        {
            XmpArray a = new XmpArray(XmpArray.UNORDERED);
            a.Add(s);
            return a;
        }
    }
}
