using System;
using iTextSharp;
using iTextSharp.text;
using iTextSharp.text.xml.xmp;
using System.Collections.Generic;
using System.Text;

namespace PdfExporter92
{
    /// <summary>
    /// Represents a namespace schema added to XMP.
    /// </summary>
    internal class LfSchema : XmpSchema
    {
        /// <summary>
        /// This prefix is hard-coded in PdfXmpReader ("lf:FieldValue", "lf:FieldName"). Renaming it
        /// breaks reading back.
        /// </summary>
        public const string DEFAULT_XPATH_ID = "lf";
        public const string DEFAULT_XPATH_URI = "http://obnevio.com/xmp/schema/1.0/";
        public const string PROP_NODE_NAME = "TemplateField";

        private List<FieldValueNode> m_lfprops;

        public LfSchema()
            :
            base("xmlns:" + DEFAULT_XPATH_ID + "=\"" + DEFAULT_XPATH_URI + "\"")
        {
            this.m_lfprops = new List<FieldValueNode>();
        }

        /// <summary>
        /// Set a field value in the schema.  This saves information on field value until
        /// ToString() is called.
        /// </summary>
        /// <param name="fieldname">Field name.</param>
        /// <param name="fieldvalue">Field value.</param>
        public void SetFieldValue(string fieldname, string fieldvalue)
        {
            this.m_lfprops.Add(new FieldValueNode(fieldname, fieldvalue));
        }

        /// <summary>
        /// Gives the XML schema tree that represents the added value.
        /// </summary>
        public override string ToString()
        {
            // Fields are sorted by name, so the output does not depend on the order they were
            // added. Duplicate names are all kept.
            this.m_lfprops.Sort(delegate(FieldValueNode fvn1, FieldValueNode fvn2)
            {
                return fvn1.FieldName.CompareTo(fvn2.FieldName);
            });
            // The schema header from the base class comes first, and each field node is appended
            // after it.
            StringBuilder bldPropString = new StringBuilder(base.ToString());
            foreach (FieldValueNode node in this.m_lfprops)
            {
                // Fields with a null value are dropped. An empty string is still written.
                if (node.FieldValue != null)
                {
                    // Both name and value are escaped, because they go into an attribute and into
                    // element text.
                    bldPropString.AppendFormat(
                        "<{0}:{1}><{0}:FieldValue {0}:FieldName=\"{2}\">{3}" +
                        "</{0}:FieldValue></{0}:{1}>", DEFAULT_XPATH_ID, PROP_NODE_NAME, Escape(node.FieldName), Escape(node.FieldValue)
                        );
                }
            }
            return bldPropString.ToString();
        }
    }

    /// <summary>
    /// This structure represents a Obnevio field value node in XML.
    /// </summary>
    internal class FieldValueNode
    {
        public string FieldName;
        public string FieldValue;

        public FieldValueNode(string name, string value)
        {
            this.FieldName = name;
            this.FieldValue = value;
        }
    }
}
