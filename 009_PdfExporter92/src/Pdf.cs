/*
 * Converts iText PDF objects into values used elsewhere: a null-safe string form, and a mapping
 * from an annotation's border style entries to a Line_Style. GetLineStyle starts from solid and
 * refines it by reading S, then the D dash array, then a BE border effect dictionary.
 */
using System;
using System.Runtime.InteropServices;

using LFSO92Lib;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace PdfExporter92
{
    [Guid("E2752187-9252-41CC-B156-01EFF8419CE2")]
    public class Pdf
    {
        /// <summary>
        /// PDF user space measures 72 units per inch.
        /// </summary>
        public const float PDF_UNITS = 72F;

        public static string ToString(PdfObject obj)
        {
            // A null object yields null instead of throwing.
            if (null == obj)
            {
                return null;
            }
            else
            {
                return obj.ToString();
            }
        }

        /// <summary>
        /// Read Line Style from PDF. 
        /// </summary>
        public static LFSO92Lib.Line_Style GetLineStyle(PdfDictionary annotDict)
        {
            // Solid stays the result whenever S is absent or names neither S nor D.
            Line_Style lineStyle = Line_Style.LFSO_LSTYLE_SOLID;
            PdfName borderStyleName = (PdfName)annotDict.Get(PdfName.S);
            if (borderStyleName != null)
            {
                if (borderStyleName.Equals(PdfName.S))
                {
                    lineStyle = Line_Style.LFSO_LSTYLE_SOLID;
                }
                else if (borderStyleName.Equals(PdfName.D))
                {
                    PdfArray borderPattern = (PdfArray)annotDict.Get(PdfName.D);

                    // BorderPattern is sometimes missing, even if D is set.
                    if (borderPattern != null && borderPattern.ArrayList.Count > 0) // might be an integer array
                    {
                        // The first dash-array entry chooses the style: values 1 to 6 index the
                        // table below, so 3 gives DASH_DOT, and any other value keeps solid.
                        int si = ((PdfNumber)borderPattern.ArrayList[0]).IntValue;
                        if (si > 0 && si <= 6)
                        {
                            Line_Style[] arrLineStyle = { Line_Style.LFSO_LSTYLE_DASHED, Line_Style.LFSO_LSTYLE_DOTTED, Line_Style.LFSO_LSTYLE_DASH_DOT, Line_Style.LFSO_LSTYLE_DASH_DOT_DOT, Line_Style.LFSO_LSTYLE_NULL, Line_Style.LFSO_LSTYLE_INSIDE_FRAME };
                            lineStyle = arrLineStyle[si - 1];
                        }

                        PdfDictionary borderEffect = (PdfDictionary)annotDict.Get(new PdfName("BE"));
                        // A BE dictionary whose S is C overrides the dash style: si 1 becomes
                        // cloud and si 2 thin cloud, while other values keep the earlier result.
                        if (borderEffect != null && PdfName.C.Equals(borderEffect.Get(PdfName.S)))
                        {
                            //BorderEffect is only available when BorderStyle is Solid, so we don't have to
                            //check |S|

                            if (si == 1)
                            {
                                lineStyle = Line_Style.LFSO_LSTYLE_CLOUD;
                            }
                            else if (si == 2)
                            {
                                lineStyle = Line_Style.LFSO_LSTYLE_CLOUD_THIN;
                            }
                        }
                    }
                }
            }

            return lineStyle;
        }
    }
}
