/*
 * Converts annotation properties between an LF annotation wrapper and an iTextSharp PDF annotation
 * dictionary, in both directions. LfToPdf turns the wrapper's annotation type into a single MyType
 * flag and writes only the dictionary entries that type uses: colors, border, border style and
 * cloud effect, opacity, text appearance, rotation, rich text, line endings, callout line and an
 * LF id entry. PdfToLf reads a subset of those entries back into the wrapper. It relies on the
 * shapes LfToPdf writes, such as a Border array of at least three numbers and a BE dictionary
 * holding I. Both methods work on the same dictionary and wrapper handed to the constructor.
 */
using System;

using iTextSharp.text;
using iTextSharp.text.pdf;
using LFSO92Lib;
using System.Runtime.InteropServices;
using System.Drawing;

namespace PdfExporter92.Util
{
    /// <summary>
    /// Maps one annotation's properties between a PDF annotation dictionary and an LF annotation
    /// wrapper. Each instance is bound to one dictionary/wrapper pair for its lifetime.
    /// </summary>
    class LfAnnotationPropertyMap
    {
        /// <summary>
        /// Key of the custom dictionary entry that LfToPdf fills with the wrapper's ID.
        /// </summary>
        public const string LFAnnotationIdPdfName = "LFAnnotationID";

        // Conversion factor between PDF and LF thickness units.
        internal const float ThicknessConversion = 0.25f; // 4 LF units = 1 PDF unit

        /// <summary>
        /// Target of LfToPdf and source of PdfToLf. Entries are put into and read from it directly.
        /// </summary>
        PdfDictionary m_annotDict;
        /// <summary>
        /// Source of LfToPdf and target of PdfToLf. It supplies the annotation type that selects
        /// which entries are handled.
        /// </summary>
        LfAnnotationWrapper m_wrapper;

        /// <summary>
        /// Win32 call used to test whether the process default layout is right-to-left (bit 0x1 of
        /// the result). The answer decides whether rich text is written for note and text
        /// annotations.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetProcessDefaultLayout")]
        private static extern bool GetProcessDefaultLayout(out uint pdwDefaultLayout);

        /// <summary>
        /// When true, LfToPdf forces opacity to 1.0 and replaces dark text box and callout fills
        /// with white. It also skips the DA, DS, Contents and Rotate entries for those two types.
        /// </summary>
        public bool PDFAConformance
        {
            get;
            set;
        }

        //
        // Initialize the property map with the PDF dictionary, which is the
        // native format, and the LF annotation wrapper.
        //
        public LfAnnotationPropertyMap(PdfDictionary annotDict, LfAnnotationWrapper wrapper)
        {
            m_annotDict = annotDict;
            m_wrapper = wrapper;
        }

        /// <summary>
        /// Wraps the raw LF annotation object in an LfAnnotationWrapper and sets the PDF/A flag
        /// after the main constructor has run.
        /// </summary>
        public LfAnnotationPropertyMap(PdfDictionary annotDict, object lfannot, bool pdfa)
            : this(annotDict, new LfAnnotationWrapper(lfannot))
        {
            PDFAConformance = pdfa;
        }

        /// <summary>
        /// Each value is 1 shifted left by the wrapper's AnnotationType number, so shift 0 gives
        /// HIGHLIGHT, shift 2 gives BLACKOUT and shift 4 gives STRIKEOUT. Because the shifts are
        /// even, the odd bits are unused. One annotation maps to exactly one flag, so tests may use
        /// either masks or equality.
        /// </summary>
        [Flags]
        enum MyType
        {
            NONE       = 0,
            HIGHLIGHT  = 1,
            BLACKOUT   = 4,
            STRIKEOUT  = 16,
            UNDERLINE  = 64,
            STICKYNOTE = 256,
            ATTACHMENT = 512,
            TEXTBOX    = 1024,
            BITMAP     = 2048,
            LINE       = 4096,
            RECTANGLE  = 8192,
            POLYGON    = 16384,
            CALLOUT    = 32768,
            STAMP      = 65536,
            FREEHAND   = 131072,
            UNKNOWN    = 262144,
        }

        /// <summary>
        /// Line-ending names shared by both GetEndingStyle overloads, so that one name maps back to
        /// one Line_Ending value. Circle and Square reuse the library's built-in names.
        /// </summary>
        private static PdfName Diamond = new PdfName("Diamond");
        private static PdfName OpenArrow = new PdfName("OpenArrow");
        private static PdfName ClosedArrow = new PdfName("ClosedArrow");
        private static PdfName Butt = new PdfName("Butt");
        private static PdfName Circle = PdfName.Circle;
        private static PdfName Square = PdfName.Square;
        private static PdfName OpenReversed = new PdfName("ROpenArrow");
        private static PdfName ClosedReversed = new PdfName("RClosedArrow");
        private static PdfName Slash = new PdfName("Slash");

        /// <summary>
        /// Writes the wrapper's properties into the dictionary. The order of steps matters: the
        /// Border array is created before the thickness is appended to it. A rectangle's C and IC
        /// are set after the generic color block, which does not cover rectangles.
        /// </summary>
        public void LfToPdf(LfCoordinates coords)
        {
            // For example, AnnotationType 6 gives 1 << 6 = 64, which is UNDERLINE.
            MyType annotType = (MyType)(1 << (int)m_wrapper.AnnotationType);

            // M receives the modification date of every annotation type.
            m_annotDict.Put(PdfName.M, new PdfDate(m_wrapper.LastModified));

            if ((annotType & (MyType.STRIKEOUT | MyType.UNDERLINE)) != 0)
            {
                // Color specifies the intensity of the line itself.                
                m_annotDict.Put(PdfName.C, ColorToFloat(m_wrapper.Color));
            }
            else if ((annotType & (MyType.HIGHLIGHT | MyType.BLACKOUT | MyType.STICKYNOTE | MyType.LINE | MyType.POLYGON | MyType.FREEHAND)) != 0)
            {
                // Color specifies the bg color.
                m_annotDict.Put(PdfName.C, ColorToFloat(m_wrapper.Color));

                // For lines the interior color is the end color, for polygons the fill color.
                bool haveIC = true;
                // Black is only a placeholder. Each branch below either overwrites it or turns IC
                // off.
                uint bgfillColor = 0x000000;
                if ((annotType & MyType.LINE) != 0)
                {
                    bgfillColor = m_wrapper.EndColor;
                }
                else if ((annotType & MyType.POLYGON) != 0)
                {
                    // A polygon without a fill style gets no IC entry at all, so it has no
                    // interior color.
                    if (m_wrapper.FillStyle == Fill_Style.LFSO_FSTYLE_NONE)
                    {
                        haveIC = false;
                    }
                    else
                    {
                        bgfillColor = m_wrapper.FillColor;
                    }
                }
                else
                {
                    // Highlight, blackout, sticky note and freehand annotations reuse the main
                    // color as their interior color.
                    bgfillColor = m_wrapper.Color;
                }

                if (haveIC)
                {
                    m_annotDict.Put(new PdfName("IC"), ColorToFloat(bgfillColor));
                }
            }

            // Setting BORDER to 0, 0 will prevent the viewer from drawing
            // a small border around the annotation.
            if ((annotType & (MyType.TEXTBOX | MyType.LINE | MyType.POLYGON | MyType.CALLOUT | MyType.FREEHAND)) != 0)
            {
                // Starts Border as [0 0]. The thickness step below appends a third number, for
                // example [0 0 2].
                PdfArray barr = new PdfArray();
                barr.Add(new PdfNumber(0));
                barr.Add(new PdfNumber(0));
                m_annotDict.Put(PdfName.Border, barr);
            }
            else if (annotType == MyType.RECTANGLE)
            {
                PdfArray barr = new PdfArray();
                Box_Style style = m_wrapper.BoxStyle;
                // An extruded rectangle gets a Border of [10 10]. PdfToLf reads this nonzero first
                // entry back as EXTRUDED.
                if (style == LFSO92Lib.Box_Style.LFSO_BSTYLE_EXTRUDED)
                {
                    barr.Add(new PdfNumber(10));
                    barr.Add(new PdfNumber(10));
                }
                else
                {
                    barr.Add(new PdfNumber(0));
                    barr.Add(new PdfNumber(0));
                }
                m_annotDict.Put(PdfName.Border, barr);
            }

            // Opacity is set as the alpha channel of the color.
            try // This may fail if opacity is undefined.
            {
                // Highlights get a fixed opacity of 0.5, or 1.0 under PDF/A; other types use the
                // wrapper's opacity. If Opacity throws, the exception is swallowed and CA is left
                // unset.
                if ((annotType & MyType.HIGHLIGHT) != 0)
                {
                    m_annotDict.Put(PdfName.CA, new PdfNumber(this.PDFAConformance ? 1.0 : 0.5));
                }
                else
                {
                    m_annotDict.Put(PdfName.CA, new PdfNumber(this.PDFAConformance ? 1.0 : m_wrapper.Opacity));
                }
            }
            catch (Exception ex)
            {
            }

            // Set the line thickness.
            if ((annotType & (MyType.TEXTBOX | MyType.LINE |
                MyType.RECTANGLE | MyType.POLYGON | MyType.CALLOUT | MyType.FREEHAND)) != 0)
            {
                // Border was created above for every type in this mask. A rectangle qualifies
                // because annotType equals RECTANGLE whenever its bit is set. For example,
                // Thickness 8 becomes 8 * 0.25 = 2.
                PdfArray barr = (PdfArray)m_annotDict.Get(PdfName.Border);
                barr.Add(new PdfNumber(m_wrapper.Thickness * ThicknessConversion));
            }

            // Set the line style.
            if ((annotType & (MyType.TEXTBOX | MyType.LINE | MyType.RECTANGLE | MyType.POLYGON | MyType.CALLOUT | MyType.FREEHAND)) != 0)
            {
                Line_Style lineStyle = m_wrapper.LineStyle;
                // BS takes the width and dash pattern built by GetDashDictionary from the same
                // thickness.
                PdfDictionary bsupdict = GetDashDictionary(lineStyle, m_wrapper.Thickness);
                m_annotDict.Put(PdfName.Bs, bsupdict);

                // Clouds are a special PDF 1.6 "BE" type of annotation.
                if (lineStyle == Line_Style.LFSO_LSTYLE_CLOUD || lineStyle == Line_Style.LFSO_LSTYLE_CLOUD_THIN)
                {
                    PdfDictionary cloudUpDict = new PdfDictionary();
                    cloudUpDict.Put(PdfName.S, PdfName.C);
                    cloudUpDict.Put(PdfName.I, new PdfNumber(lineStyle == Line_Style.LFSO_LSTYLE_CLOUD ? 0 : 1));
                    m_annotDict.Put(new PdfName("BE"), cloudUpDict);
                }
            }

            // Defaults used by the DS and rich-text entries. Sticky notes, and text boxes or
            // callouts under PDF/A, keep black 12pt.
            string fontColor = "#000000";
            int fontSize = 12;

            // Overrides the generic color choice: C becomes the line color and IC the fill color.
            if (annotType == MyType.RECTANGLE)
            {
                m_annotDict.Put(PdfName.C, ColorToFloat(m_wrapper.LineColor));
                m_annotDict.Put(new PdfName("IC"), ColorToFloat(m_wrapper.FillColor));
            }
            else if (annotType == MyType.CALLOUT || annotType == MyType.TEXTBOX)
            {
                uint fillColor = m_wrapper.FillColor;
                // Lightness ranges from 0 to 255; see ComputeLightness.
                uint lightness = ComputeLightness(fillColor);

                // Validators complain about background colors that are too dark.
                if (this.PDFAConformance)
                {
                    // For example, fill 0x202020 has lightness 32, which is at most 40, so white
                    // is written instead.
                    if (lightness <= 40)
                    {
                        fillColor = 0xFFFFFF;
                    }

                    m_annotDict.Put(PdfName.C, ColorToFloat(fillColor));
                }
                else
                {
                    m_annotDict.Put(PdfName.C, ColorToFloat(fillColor));

                    // Apparently this is required to get x-change to display the text
                    PdfArray ca = ColorToFloat(m_wrapper.LineColor == 0xFFFFFFFF ? 0u : m_wrapper.LineColor);
                    // The three color components are written one by one into the DA operator
                    // string, so ColorToFloat must give three entries here; a "no color" LineColor
                    // is written as black.
                    PdfString da = new PdfString(String.Format("{0} {1} {2} rg /helv {3} Tf",
                        ca.ArrayList[0], ca.ArrayList[1], ca.ArrayList[2],
                        m_wrapper.TextSize));
                    // DA carries the text color and font size in PDF operator form. DS below
                    // carries the same information as a CSS-style string.
                    m_annotDict.Put(PdfName.Da, da);

                    // Text on a dark fill (lightness at most 80) is made white in DS and in any
                    // rich text.
                    if (lightness <= 80)
                    {
                        fontColor = "#FFFFFF";
                    }
                    fontSize = m_wrapper.TextSize;
                    da = new PdfString(String.Format("font: Helvetica,sans-serif {0}pt; text-align:left; color:{1}",
                        m_wrapper.TextSize, fontColor));
                    m_annotDict.Put(PdfName.Ds, da);

                    // Contents holds the plain annotation text.
                    m_annotDict.Put(PdfName.Contents, new PdfString(m_wrapper.Text, PdfObject.TEXT_UNICODE));

                    // text rotation
                    int rotation = (360 - (int)coords.GetRotationAmount()) % 360;
                    // Undoes the page rotation, then adds the text direction. For example, page
                    // rotation 90 gives 270, and LFSO_DIRECTION_0 leaves it at 270. With no page
                    // rotation, LFSO_DIRECTION_90 gives 0 + 270 = 270. Directions not listed add
                    // nothing.
                    switch (m_wrapper.Direction)
                    {
                        case Direction.LFSO_DIRECTION_0: rotation += 0; break;
                        case Direction.LFSO_DIRECTION_180: rotation += 180; break;
                        case Direction.LFSO_DIRECTION_270: rotation += 90; break;
                        case Direction.LFSO_DIRECTION_90: rotation += 270; break;
                    }
                    m_annotDict.Put(PdfName.Rotate, new PdfNumber(rotation));
                }
            }

            if (annotType == MyType.STICKYNOTE)
            {
                // Sticky notes store their text here. Text boxes and callouts receive Contents in
                // the branch above, but only when not under PDF/A.
                m_annotDict.Put(PdfName.Contents, new PdfString(m_wrapper.Text, PdfObject.TEXT_UNICODE));
            }

            if (annotType == MyType.STICKYNOTE || annotType == MyType.CALLOUT || annotType == MyType.TEXTBOX)
            {
                bool isRTL = false;
                uint result = 0;

                // If the call fails, isRTL stays false and no rich text is written.
                if (GetProcessDefaultLayout(out result))
                {
                    isRTL = ((result & 0x1) > 0);
                }

                if (isRTL)
                {
                    // PDF 1.6 feature.
                    // The text must be encoded in HTML for this entry to take effect.
                    string untransformed = m_wrapper.Text;
                    string transformed = "";
                    // Every character except the four escaped ones becomes a numeric entity, e.g.
                    // 'A' gives "&#65;", so the text cannot break the XHTML markup.
                    for (int i = 0; i < untransformed.Length; i++)
                    {
                        char c = untransformed[i];
                        switch (c)
                        {
                            case '&':
                                {
                                    transformed += ("&amp;");
                                    break;
                                }
                            case '<':
                                {
                                    transformed += ("&lt;");
                                    break;
                                }
                            case '>':
                                {
                                    transformed += ("&gt;");
                                    break;
                                }
                            case '\"':
                                {
                                    transformed += ("&quot;");
                                    break;
                                }
                            case '=':
                            default:
                                {
                                    transformed += "&#" + Convert.ToInt32(untransformed[i]) + ";";
                                    break;
                                }
                        }
                    }

                    // RC holds XHTML rich text with a right-to-left paragraph. The font size and
                    // color are the values chosen earlier, and the body is the escaped text.
                    PdfString pdfs = new PdfString(String.Format("<?xml version=\"1.0\"?>"+
                        "<body xmlns=\"http://www.w3.org/1999/xhtml\" xmlns:xfa=\"http://www.xfa.org/schema/xfa-data/1.0/\" xfa:APIVersion=\"Acrobat:11.0.10\" xfa:spec=\"2.0.2\" "+
                        "style=\"font-size:{0}.0pt;text-align:left;color:{1};font-weight:normal;font-style:normal;font-family:Helvetica,sans-serif;font-stretch:normal\">"+
                        "<p dir=\"rtl\"><span style=\"font-family:Helvetica;text-align:right\">{2}</span></p></body>",
                        fontSize, fontColor, transformed), PdfObject.TEXT_UNICODE);                

                    m_annotDict.Put(PdfName.Rc, pdfs);
                }
            }

            if (annotType == MyType.LINE)
            {
                PdfArray lineEndingStyle = new PdfArray();
                lineEndingStyle.Add(GetEndingStyle(m_wrapper.BeginStyle));
                lineEndingStyle.Add(GetEndingStyle(m_wrapper.EndStyle));
                // LE for a line is a two-name array in the order [begin, end]. PdfToLf reads it
                // back in that same order.
                m_annotDict.Put(new PdfName("LE"), lineEndingStyle);
            }

            if (annotType == MyType.CALLOUT)
            {
                // For a callout, LE is a single name for the focus end, not an array. PdfToLf
                // casts it to PdfName accordingly.
                m_annotDict.Put(new PdfName("LE"), GetEndingStyle(m_wrapper.FocusStyle));
            }

            if (annotType == MyType.CALLOUT)
            {
                // Both the focus point and the box are converted into PDF page coordinates before
                // the connection point is chosen.
                Point fp = coords.TransformToPdf(m_wrapper.FocusPosition);

                iTextSharp.text.Rectangle um = coords.TransformToPdf(m_wrapper.Rectangle);


                // The knee is the box corner or edge midpoint nearest to the focus, so the callout
                // line joins the box at that point.
                Point npt = FindFocusConnectionPoint(um, fp);

                PdfArray plwithknee = new PdfArray();
                plwithknee.Add(new PdfNumber(fp.X));
                plwithknee.Add(new PdfNumber(fp.Y));
                plwithknee.Add(new PdfNumber(npt.X));
                plwithknee.Add(new PdfNumber(npt.Y));
                // CL is written as four numbers: the focus point followed by the knee point.
                m_annotDict.Put(new PdfName("CL"), plwithknee);

                // IT FreeTextCallout marks the annotation as a callout-style free text annotation.
                m_annotDict.Put(new PdfName("IT"), new PdfName("FreeTextCallout"));
            }

            if (annotType == MyType.ATTACHMENT)
            {
                m_annotDict.Put(new PdfName("MimeType"), new PdfString(m_wrapper.MimeType));
            }            

            // Written for every type, after all other entries.
            m_annotDict.Put(new PdfName(LFAnnotationIdPdfName), new PdfNumber(m_wrapper.ID));
        }

        /// <summary>
        /// Manhattan distance, the sum of the absolute x and y differences. For example, (100,25)
        /// to (120,30) is 20 + 5 = 25.
        /// </summary>
        private static int Distance(Point p1, Point p2)
        {
            return Math.Abs(p1.X - p2.X) + Math.Abs(p1.Y - p2.Y);
        }

        /// <summary>
        /// Picks from eight candidates: four corners and four edge midpoints. The midpoints use
        /// integer division after truncating the summed coordinates.
        /// </summary>
        private static Point FindFocusConnectionPoint(iTextSharp.text.Rectangle rect, Point focusPosition)
        {
            // Find the closest connector.
            Point[] connectors = new Point[]{
                // Corners.
                new Point((int)rect.Left,(int)rect.Top),
                new Point((int)rect.Right, (int)rect.Top),
                new Point((int)rect.Left, (int)rect.Bottom),
                new Point((int)rect.Right, (int)rect.Bottom),

                // Mid-Points.
                new Point((int)(rect.Left + rect.Right) / 2, (int)rect.Top),
                new Point((int)(rect.Left + rect.Right) / 2, (int)rect.Bottom),
                new Point((int)rect.Left, (int)(rect.Top + rect.Bottom) / 2),
                new Point((int)rect.Right, (int)(rect.Top + rect.Bottom) / 2),
            };

            // For example, with a box from (0,0) to (100,50) and focus (120,30), the right
            // midpoint (100,25) scores 25 and the top-right corner scores 40. The right midpoint
            // wins.
            int nearestIndex = 0;
            int nearestDistance = Distance(connectors[0], focusPosition);

            for (int i = 1; i < connectors.Length; i++)
            {
                int curDistance = Distance(connectors[i], focusPosition);
                // The comparison is strict, so on a tie the earlier connector in the array order
                // is kept.
                if (curDistance < nearestDistance)
                {
                    nearestDistance = curDistance;
                    nearestIndex = i;
                }
            }

            return connectors[nearestIndex];
        }

        /// <summary>
        /// Reads the dictionary back into the wrapper for the same type flags as LfToPdf. Its casts
        /// expect the entry shapes LfToPdf produces.
        /// </summary>
        public void PdfToLf(LfCoordinates coords)
        {
            MyType annotType = (MyType)(1 << (int)m_wrapper.AnnotationType);

            if ((annotType & (MyType.HIGHLIGHT | MyType.BLACKOUT | MyType.STRIKEOUT | 
                MyType.UNDERLINE | MyType.STICKYNOTE | MyType.LINE | MyType.POLYGON | MyType.FREEHAND)) != 0)
            {
                // If C is missing, FloatToColor receives null and returns 0.
                uint color = FloatToColor((PdfArray)m_annotDict.Get(PdfName.C));

                m_wrapper.Color = color;
            }

            if ((annotType & (MyType.TEXTBOX | MyType.LINE |
                MyType.RECTANGLE | MyType.POLYGON | MyType.CALLOUT | MyType.FREEHAND)) != 0)
            {
                // Solid is the result unless a cloud effect or a dash pattern is found below.
                Line_Style ls = Line_Style.LFSO_LSTYLE_SOLID;

                PdfArray bs = (PdfArray)m_annotDict.Get(PdfName.Border);
                PdfDictionary bsupDict = (PdfDictionary)m_annotDict.Get(new PdfName("BE"));
                if (bsupDict != null)
                {
                    int bsupICloud = ((PdfNumber)bsupDict.Get(PdfName.I)).IntValue;
                    if (bsupICloud == 1)
                    {
                        ls = Line_Style.LFSO_LSTYLE_CLOUD_THIN;
                    }
                    else
                    {
                        ls = Line_Style.LFSO_LSTYLE_CLOUD;
                    }
                }
                else if (bs.ArrayList.Count <= 3)
                {
                    // With a Border of three or fewer numbers, the style comes from the BS dash
                    // array, and only when S is /D.
                    ls = Line_Style.LFSO_LSTYLE_SOLID;
                    PdfDictionary bsDict = m_annotDict.Get(PdfName.Bs) as PdfDictionary;
                    PdfArray dash = bsDict != null ? bsDict.Get(PdfName.D) as PdfArray : null;
                    if (dash != null && PdfName.D.Equals(bsDict.Get(PdfName.S)))
                    {
                        if (dash.ArrayList.Count == 2)
                        {
                            // Two entries mean dashed if the dash is longer than the gap,
                            // otherwise dotted. For example, [6 2] gives dashed and [2 2] gives
                            // dotted, matching GetDashDictionary.
                            ls = ((PdfNumber)dash.ArrayList[0]).FloatValue > ((PdfNumber)dash.ArrayList[1]).FloatValue
                                ? Line_Style.LFSO_LSTYLE_DASHED : Line_Style.LFSO_LSTYLE_DOTTED;
                        }
                        else if (dash.ArrayList.Count == 4)
                        {
                            ls = Line_Style.LFSO_LSTYLE_DASH_DOT;
                        }
                        else if (dash.ArrayList.Count == 6)
                        {
                            ls = Line_Style.LFSO_LSTYLE_DASH_DOT_DOT;
                        }
                    }
                }
                else
                {
                    // Used when Border carries a fourth entry, a dash array whose first number is
                    // read as an index into this table. An index outside 0..5 falls back to
                    // DASHED.
                    Line_Style[] linestyles = {
						Line_Style.LFSO_LSTYLE_DASHED,	Line_Style.LFSO_LSTYLE_DOTTED,
						Line_Style.LFSO_LSTYLE_DASH_DOT, Line_Style.LFSO_LSTYLE_DASH_DOT_DOT,
						Line_Style.LFSO_LSTYLE_NULL, Line_Style.LFSO_LSTYLE_INSIDE_FRAME
					};

                    PdfArray dasharray = (PdfArray)bs.ArrayList[3];
                    ls = Line_Style.LFSO_LSTYLE_DASHED;
                    int j = ((PdfNumber)dasharray.ArrayList[0]).IntValue; // possible array index out of bounds
                    if (j >= 0 && j < linestyles.Length)
                    {
                        ls = linestyles[j];
                    }
                }

                m_wrapper.LineStyle = ls;
            }

            try
            {
                // Missing or non-numeric CA throws, and the exception is swallowed, leaving the
                // opacity unchanged.
                m_wrapper.Opacity = ((PdfNumber)m_annotDict.Get(PdfName.CA)).FloatValue;
            }
            catch (Exception ex)
            {
            }

            if ((annotType & (MyType.TEXTBOX | MyType.LINE |
                MyType.RECTANGLE | MyType.POLYGON | MyType.CALLOUT | MyType.FREEHAND)) != 0)
            {
                PdfArray barr = (PdfArray)m_annotDict.Get(PdfName.Border);
                // Border's third number is converted back to LF units by dividing by 0.25. For
                // example, 2.0 becomes 8, and fractions are truncated by the cast to short.
                short th = (short)(((PdfNumber)barr.ArrayList[2]).FloatValue / ThicknessConversion);
                m_wrapper.Thickness = th;
            }

            if (annotType == MyType.RECTANGLE || annotType == MyType.TEXTBOX || annotType == MyType.CALLOUT)
            {
                // The single C color is copied into both the line and fill colors.
                uint color = FloatToColor((PdfArray)m_annotDict.Get(PdfName.C));
                m_wrapper.LineColor = color;
                m_wrapper.FillColor = color;
            }

            if (annotType == MyType.STICKYNOTE || annotType == MyType.CALLOUT || annotType == MyType.TEXTBOX)
            {
                // Contents is read for notes, callouts and text boxes alike.
                m_wrapper.Text = ((PdfString)m_annotDict.Get(PdfName.Contents)).ToString();
            }

            if (annotType == MyType.LINE)
            {
                PdfArray lineEnding = (PdfArray)m_annotDict.Get(new PdfName("LE"));
                // Reads the [begin, end] array written by LfToPdf.
                m_wrapper.BeginStyle = GetEndingStyle((PdfName)lineEnding.ArrayList[0]);
                m_wrapper.EndStyle = GetEndingStyle((PdfName)lineEnding.ArrayList[1]);
            }

            if (annotType == MyType.RECTANGLE)
            {
                Box_Style boxStyle = Box_Style.LFSO_BSTYLE_STRAIGHT;
                // The subtype decides the box style. A subtype other than Circle or Square leaves
                // it STRAIGHT.
                PdfName subtype = (PdfName)m_annotDict.Get(PdfName.Subtype);
                if (PdfName.Circle.Equals(subtype))
                {
                    boxStyle = Box_Style.LFSO_BSTYLE_ELLIPSE;
                }
                else if (PdfName.Square.Equals(subtype))
                {
                    // Extruded rectangles are stored with a non-zero border corner radius.
                    PdfArray border = (PdfArray)m_annotDict.Get(PdfName.Border);
                    // Only the first Border number is tested: 0 means STRAIGHT and anything else
                    // means EXTRUDED.
                    PdfNumber width = (PdfNumber)border.ArrayList[0];
                    if (width.IntValue == 0)
                    {
                        boxStyle = Box_Style.LFSO_BSTYLE_STRAIGHT;
                    }
                    else
                    {
                        boxStyle = Box_Style.LFSO_BSTYLE_EXTRUDED;
                    }
                }
                m_wrapper.BoxStyle = boxStyle;
            }
            if (annotType == MyType.CALLOUT)
            {
                // A missing LE leaves the focus style unchanged.
                PdfName focusStyle = (PdfName)m_annotDict.Get(new PdfName("LE"));
                if (focusStyle != null)
                {
                    m_wrapper.FocusStyle = GetEndingStyle(focusStyle);
                }
            }

            if (annotType == MyType.CALLOUT)
            {
                PdfArray callout = (PdfArray)m_annotDict.Get(new PdfName("CL"));
                // Only entries 0 and 1 (the focus point) are read back; with fewer than four numbers
                // the focus position is left unchanged.
                if (callout != null && callout.ArrayList.Count > 3)
                {
                    // Converts the PDF focus point back into the wrapper's FocusPosition through
                    // the coordinate helper.
                    coords.TransformFromPdf(m_wrapper.FocusPosition,
                        ((PdfNumber)callout.ArrayList[0]).FloatValue,
                        ((PdfNumber)callout.ArrayList[1]).FloatValue);
                }
            }

            if (annotType == MyType.ATTACHMENT)
            {
                // The attachment's MIME type string is copied back into the wrapper.
                m_wrapper.MimeType = ((PdfString)m_annotDict.Get(new PdfName("MimeType"))).ToString();
            }
        }

        /// <summary>
        /// Maps an LF line ending to its PDF name. Any unlisted ending becomes /None.
        /// </summary>
        private static PdfName GetEndingStyle(Line_Ending endStyle)
        {
            switch (endStyle)
            {
                case Line_Ending.LFSO_LEND_BUTT: return Butt;
                case Line_Ending.LFSO_LEND_CLOSED_ARROW: return ClosedArrow;
                case Line_Ending.LFSO_LEND_DIAMOND: return Diamond;
                case Line_Ending.LFSO_LEND_OPEN_ARROW: return OpenArrow;
                case Line_Ending.LFSO_LEND_REVERSED_CIRCLE: return OpenReversed;
                case Line_Ending.LFSO_LEND_REVERSED_CLOSED_ARROW: return ClosedReversed;
                case Line_Ending.LFSO_LEND_ROUND: return Circle;
                case Line_Ending.LFSO_LEND_SQUARE: return Square;
                case Line_Ending.LFSO_LEND_SLASH: return Slash;
                default: return PdfName.None;
            }
        }

        /// <summary>
        /// Reverse of the overload above. Any name not in the table, including /None, gives
        /// LFSO_LEND_NONE.
        /// </summary>
        private static Line_Ending GetEndingStyle(PdfName endStyle)
        {
            if (endStyle.Equals(Butt)) return Line_Ending.LFSO_LEND_BUTT;
            else if (endStyle.Equals(ClosedArrow)) return Line_Ending.LFSO_LEND_CLOSED_ARROW;
            else if (endStyle.Equals(Diamond)) return Line_Ending.LFSO_LEND_DIAMOND;
            else if (endStyle.Equals(OpenArrow)) return Line_Ending.LFSO_LEND_OPEN_ARROW;
            else if (endStyle.Equals(OpenReversed)) return Line_Ending.LFSO_LEND_REVERSED_CIRCLE;
            else if (endStyle.Equals(Circle)) return Line_Ending.LFSO_LEND_ROUND;
            else if (endStyle.Equals(Square)) return Line_Ending.LFSO_LEND_SQUARE;
            else if (endStyle.Equals(Slash)) return Line_Ending.LFSO_LEND_SLASH;
            else if (endStyle.Equals(ClosedReversed)) return Line_Ending.LFSO_LEND_REVERSED_CLOSED_ARROW;
            else return Line_Ending.LFSO_LEND_NONE;
        }

        /// <summary>
        /// Builds the BS dictionary. W is the PDF width, and D is a dash pattern whose lengths are
        /// multiples of that width. For example, thickness 8 gives W 2, and DASHED then gives [6 2]
        /// while DASH_DOT gives [6 2 2 2].
        /// </summary>
        private static PdfDictionary GetDashDictionary(Line_Style lineStyle, int thickness)
        {
            PdfDictionary dict = new PdfDictionary();
            float th = thickness * ThicknessConversion;
            dict.Put(PdfName.W, new PdfNumber(th));

            // Every style with a nonzero enum value gets S /D. Styles not listed in the switch get
            // an empty D array.
            if (lineStyle != 0)
            {
                dict.Put(PdfName.S, PdfName.D); // D = dashed style

                PdfArray arr = new PdfArray();
                switch (lineStyle)
                {
                    case Line_Style.LFSO_LSTYLE_DASHED:
                        arr.Add(new PdfNumber(3 * th));
                        arr.Add(new PdfNumber(1 * th));
                        break;

                    case Line_Style.LFSO_LSTYLE_DOTTED:
                        arr.Add(new PdfNumber(1 * th));
                        arr.Add(new PdfNumber(1 * th));
                        break;

                    case Line_Style.LFSO_LSTYLE_DASH_DOT:

                        arr.Add(new PdfNumber(3 * th));
                        arr.Add(new PdfNumber(1 * th));
                        arr.Add(new PdfNumber(1 * th));
                        arr.Add(new PdfNumber(1 * th));
                        break;

                    case Line_Style.LFSO_LSTYLE_DASH_DOT_DOT:
                        arr.Add(new PdfNumber(3 * th));
                        arr.Add(new PdfNumber(1 * th));
                        arr.Add(new PdfNumber(1 * th));
                        arr.Add(new PdfNumber(1 * th));
                        arr.Add(new PdfNumber(1 * th));
                        arr.Add(new PdfNumber(1 * th));
                        break;
                }

                dict.Put(PdfName.D, arr); // D = dash array
            }

            return dict;
        }

        // Convert Little endian ARGB to a PDF color array.
        private static PdfArray ColorToFloat(uint color)
        {
            // 0xFFFFFFFF stands for no color and becomes an empty array. FloatToColor turns an
            // empty array back into 0xFFFFFFFF.
            if (color == 0xFFFFFFFF)
            {
                return new PdfArray();
            }

            // The low byte becomes the first component. For example, 0x0080FF gives [1.0 0.502
            // 0.0].
            PdfArray parr = new PdfArray(new float[]{
                (color & 0xFF) / 255.0f,
                ((color >> 8) & 0xFF) / 255.0f,
                ((color >> 16) & 0xFF) / 255.0f});

            return parr;
        }

        private static uint ComputeLightness(uint color)
        {
            // Uses the same byte order as ColorToFloat.
            uint r = color & 0xFF;
            uint g = (color >> 8) & 0xFF;
            uint b = (color >> 16) & 0xFF;

            // HSL-style lightness: the average of the largest and smallest channel on a 0 to 255
            // scale. For example, 0x404040 gives 64.
            return (Math.Max(r,Math.Max(g,b)) + Math.Min(r,Math.Min(g, b))) / 2;
        }

        private static uint FloatToColor(PdfArray colorArray)
        {
            // A null array returns 0, which is black.
            uint color = 0;
            if (colorArray != null)
            {
                if (colorArray.ArrayList.Count == 0)
                {
                    return 0xFFFFFFFF;
                }

                // Packs up to four components into successive bytes with truncation. For example,
                // [1 0.5 0] gives 0xFF + (127 << 8) = 0x7FFF.
                for (int i = 0; i < Math.Min(colorArray.ArrayList.Count, 4); i++)
                {
                    PdfNumber pn = (PdfNumber)colorArray.ArrayList[i];
                    color |= (uint)(pn.FloatValue * 255) << (8 * i);
                }
            }
            return color;
        }
    }
}
