using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using iTextSharp.text.pdf;
using System.IO;
using System.Globalization;
using iTextSharp.text.pdf.codec;
using PdfExporter92.Util;
using iTextSharp.text;

namespace PdfExporter92.Importing
{
    /// <summary>
    /// This class takes an array of bytes which are a pdf page's content stream as input, processes it
    /// and produces a list of words.  Each word will know its looks like it would
    /// have been rendered to a user, including its display size.  It does not care 
    /// about non-textual information, only text.
    /// </summary>
    class ContentParser
    {
        
        #region State variables
        // Constants list the operators used in pdf data streams
        const string SHOW_IMAGE = "Do";
        const string MODIFY_MATRIX = "cm";

        const string SHOW_TEXT = "Tj";
        const string SET_FONT = "Tf";
        const string SET_SCALING = "Tz";
        const string SET_TEXT_MATRIX = "Tm";
        #endregion

        public static List<ShownText> ExtractText(PdfReader reader, PdfDictionary pageDict)
        {
            byte[] streamBytes = GetContentBytes(pageDict);
            ContentParser parser = new ContentParser();
            
            return parser.FindWords(streamBytes, GetFonts(pageDict, reader));
        }

        // A page's contents are one stream or an array of streams, which are read as one.
        private static byte[] GetContentBytes(PdfDictionary pageDict)
        {
            var contents = PdfReader.GetPdfObject(pageDict.Get(PdfName.Contents));
            var streams = contents.IsArray() ? ((PdfArray)contents).ArrayList : new[] { contents };
            return streams.SelectMany(s => PdfReader.GetStreamBytes((PrStream)PdfReader.GetPdfObject(s)).Concat(new[] { (byte)'\n' })).ToArray();
        }

        public static List<MemoryStream> ExtractBitmapStreams(PdfDictionary pageDict)
        {
            byte[] streamBytes = GetContentBytes(pageDict);
            var resources = (PdfDictionary)PdfReader.GetPdfObject(pageDict.Get(PdfName.Resources));
            var xobj = (PdfDictionary)PdfReader.GetPdfObject(resources.Get(PdfName.Xobject));
            return ExtractBitmapStreams(xobj, streamBytes);

        }

        public static List<MemoryStream> ExtractBitmapStreams(PdfDictionary xobj, byte[] contentstream)
        {
            var retval = new List<MemoryStream>();
            ContentParser parser = new ContentParser();

            var map = new Dictionary<PdfName, Rectangle>();
            foreach (var img in parser.FindImages(contentstream))
            {
                map[new PdfName(img.ImageName)] = new Rectangle(img.Width, img.Height);
            }

            if (xobj != null)
            {
                foreach (PdfName key in xobj.Keys)
                {
                    PdfObject obj = xobj.Get(key);
                    Rectangle r;
                    if (map.TryGetValue(key, out r))
                    {
                        var dict = (PdfDictionary)PdfReader.GetPdfObject(obj);
                        var subtype = (PdfName)PdfReader.GetPdfObject(dict.Get(PdfName.Subtype));
                        if (PdfName.Image.Equals(subtype))
                        {
                            var filter = (PdfName)dict.Get(PdfName.Filter);
                            int height = Int32.Parse(dict.Get(PdfName.Height).ToString());
                            int width = Int32.Parse(dict.Get(PdfName.Width).ToString());
                            MemoryStream stream = new MemoryStream();
                            int type;

                            if (PdfName.Ccittfaxdecode.Equals(filter))
                            {
                                // Handling the TIFF files is as complicated as you would imagine.
                                byte[] inbytes = PdfReader.GetStreamBytesRaw((PrStream)dict);
                                byte[] bytes = new byte[FaxBufferLength(width, height)];
                                TiffFaxDecoder dec = new TiffFaxDecoder(1, width, height);
                                dec.DecodeT6(bytes, inbytes, 0, height, 0);
                                type = 1;

                                new Bitmap(width, height, type, bytes).WriteBitmap(r, stream);
                            }
                            else if (PdfName.Dctdecode.Equals(filter))
                            {
                                // DCTDecode is a filter for JPEG.  If you try to extract the stream
                                // data bytes like normal, you just get the JPEG image data with
                                // no CMYK conversion or indexed colorspace.  As in, the output
                                // is totally wrong.
                                byte[] inbytes = PdfReader.GetStreamBytesRaw((PrStream)dict);
                                type = 8;

                                Tiff.MakeTiffJpeg(dict, inbytes, stream);
                            }
                            else
                            {
                                byte[] bytes = PdfReader.GetStreamBytes((PrStream)dict);
                                int depth = Int32.Parse(dict.Get(PdfName.Bitspercomponent).ToString());
                                type = depth * 3;
                                // A grey image holds one byte a pixel, which stands for its red, green and blue alike.
                                if (depth == 8 && PdfName.Devicegray.Equals(PdfReader.GetPdfObject(dict.Get(PdfName.Colorspace))))
                                    bytes = bytes.SelectMany(b => new[] { b, b, b }).ToArray();

                                new Bitmap(width, height, type, bytes).WriteBitmap(r, stream);
                            }
                            stream.Seek(0, SeekOrigin.Begin);
                            retval.Add(stream);
                        }
                    }
                }
            }

            return retval;
        }

        public static List<Bitmap> ExtractBitmaps(PdfDictionary xobj, byte[] contentstream)
        {
            var bitmaps = new List<Bitmap>();
            ContentParser parser = new ContentParser();

            var map = new Dictionary<PdfName, Rectangle>();
            foreach (var img in parser.FindImages(contentstream))
            {
                map[new PdfName(img.ImageName)] = new Rectangle(img.Width, img.Height);
            }

            if (xobj != null)
            {
                foreach (PdfName key in xobj.Keys)
                {
                    PdfObject obj = xobj.Get(key);
                    Rectangle r;
                    if (map.TryGetValue(key, out r))
                    {
                        var dict = (PdfDictionary)PdfReader.GetPdfObject(obj);
                        var subtype = (PdfName)PdfReader.GetPdfObject(dict.Get(PdfName.Subtype));
                        if (PdfName.Image.Equals(subtype))
                        {
                            var filter = (PdfName)dict.Get(PdfName.Filter);
                            int height = Int32.Parse(dict.Get(PdfName.Height).ToString());
                            int width = Int32.Parse(dict.Get(PdfName.Width).ToString());
                            int type;

                            if (PdfName.Ccittfaxdecode.Equals(filter))
                            {
                                // Handling the TIFF files is as complicated as you would imagine.
                                byte[] inbytes = PdfReader.GetStreamBytesRaw((PrStream)dict);
                                byte[] bytes = new byte[FaxBufferLength(width, height)];
                                TiffFaxDecoder dec = new TiffFaxDecoder(1, width, height);
                                dec.DecodeT6(bytes, inbytes, 0, height, 0);
                                type = 1;

                                bitmaps.Add(new Bitmap(width, height, type, bytes));
                            }
                            else if (PdfName.Dctdecode.Equals(filter))
                            {
                                // DCTDecode is a filter for JPEG, which the pdf library does not decode,
                                // so the JPEG itself gives the red, green and blue of each pixel.
                                using (var jpeg = new System.Drawing.Bitmap(new MemoryStream(PdfReader.GetStreamBytesRaw((PrStream)dict))))
                                {
                                    byte[] bytes = Enumerable.Range(0, width * height).Select(i => jpeg.GetPixel(i % width, i / width)).SelectMany(c => new[] { c.R, c.G, c.B }).ToArray();
                                    type = 24;

                                    bitmaps.Add(new Bitmap(width, height, type, bytes));
                                }
                            }
                            else
                            {
                                byte[] bytes = PdfReader.GetStreamBytes((PrStream)dict);
                                int depth = Int32.Parse(dict.Get(PdfName.Bitspercomponent).ToString());
                                type = depth * 3;   // three color components per pixel
                                if (depth == 8 && PdfName.Devicegray.Equals(PdfReader.GetPdfObject(dict.Get(PdfName.Colorspace))))
                                    bytes = bytes.SelectMany(b => new[] { b, b, b }).ToArray();
                                
                                bitmaps.Add(new Bitmap(width, height, type, bytes));
                            }
                        }
                    }
                }
            }

            return bitmaps;
        }

        // Number of bytes needed for a one-bit-per-pixel image of the given dimensions
        private static int FaxBufferLength(int width, int height)
        {
            if (width <= 0 || height <= 0)
                throw new Exception("Error: invalid image dimensions");
            long length = ((width + 7L) / 8) * height;
            if (length > int.MaxValue)
                throw new Exception("Error: invalid image dimensions");
            return (int)length;
        }

        // Finds images drawn in the pdf content stream
        public List<DrawnImage> FindImages(byte[] contentstream)
        {
            var retval = new List<DrawnImage>();

            byte[] content = contentstream;
            var tok = new PrTokeniser(content);
            var operands = new List<string>();
            var opbuf = new float[6];
            var matrixOp = MODIFY_MATRIX;
            var imageShowOp = SHOW_IMAGE;

            while (tok.NextToken())
            {
                if (PrTokeniser.TK_OTHER == tok.TokenType)
                {
                    string op = tok.StringValue;
                    if (op == matrixOp)
                    {
                        for (int i = 0; i < operands.Count && i < opbuf.Length; i++)
                        {
                            opbuf[i] = float.Parse(operands[i], CultureInfo.InvariantCulture);
                        }
                    }
                    else if (op == imageShowOp)
                    {
                        string name = operands[0];
                        var image = new DrawnImage(name, opbuf[0], opbuf[3]);
                        retval.Add(image);
                    }
                    operands.Clear();
                }
                else
                {
                    operands.Add(tok.StringValue);
                }

            }

            return retval;
        }

        // Retrieves embedded fonts.  For each font resource, gets the font name (dictionary key)
        // and a LfPdfFont object which can decode the obscured pdf text bytes into useful content.
        private static Dictionary<PdfName, LfPdfFont> GetFonts(PdfDictionary kid, PdfReader reader)
        {
            var map = new Dictionary<PdfName, LfPdfFont>();
            var resources = (PdfDictionary)PdfReader.GetPdfObject(kid.Get(PdfName.Resources));
            var fonts = (PdfDictionary)PdfReader.GetPdfObject(resources.Get(PdfName.Font));
            if (fonts != null)
            {
                foreach (var fontEntry in fonts)
                {
                    var fontName = (PdfName)fontEntry.Key;
                    if (!map.ContainsKey(fontName))
                    {
                        var fontobj = (PdfIndirectReference)fontEntry.Value;
                        var fontDict = (PdfDictionary)reader.GetPdfObject(fontobj.Number);

                        // An encoding dictionary is read as its base encoding; its differences are not applied.
                        var encoding = fontDict.GetAsName(PdfName.Encoding) ?? fontDict.GetAsDict(PdfName.Encoding)?.GetAsName(PdfName.Baseencoding);
                        var toUnicode = (PdfIndirectReference)fontDict.Get(PdfName.Tounicode);

                        CMap map2 = null;
                        if (toUnicode != null)
                        {
                            var streamObj = (PdfStream)reader.GetPdfObject(toUnicode.Number);
                            byte[] streamBytes = PdfReader.GetStreamBytes((PrStream)streamObj);
                            map2 = new CMap(streamBytes);
                        }

                        map[fontName] = new LfPdfFont(encoding, map2);
                    }
                }
            }

            return map;
        }

        // This function does most of the work in this class.  It processes the pdf data stream
        // and keeps track of the encountered words and their rendered sizes.
        public List<ShownText> FindWords(byte[] contentstream, 
            Dictionary<PdfName, LfPdfFont> fontMaps)
        {
            var retval = new List<ShownText>();            
            byte[] content = contentstream;
            var tok = new PrTokeniser(content);
            var stack = new Stack<string>();

            float size = 0;
            float y = 0;
            float x = 0;
            PdfName fontName = null;

            while (tok.NextToken())
            {
                // Parse a command and its operands; add words when text is encountered
                if (PrTokeniser.TK_OTHER == tok.TokenType)
                {
                    string op = tok.StringValue;
                    if (op == SHOW_TEXT)
                    {
                        if (stack.Count == 0)
                            throw new Exception("Error: invalid text stream");

                        string decoded = stack.Pop();
                        LfPdfFont map;
                        if (fontMaps.TryGetValue(fontName, out map))
                        {
                            // decode the pdf bytes into something more useful
                            decoded = map.Decode(decoded);
                        }

                        retval.Add(new ShownText(decoded, size, x, y));
                    }
                    else if (op == SET_TEXT_MATRIX)
                    {
                        // The operands come off the stack in reverse order
                        y = float.Parse(stack.Pop(), CultureInfo.InvariantCulture);
                        x = float.Parse(stack.Pop(), CultureInfo.InvariantCulture);
                    }
                    else if (op == SET_FONT)
                    {
                        // Get the font size    
                        size = float.Parse(stack.Pop(), CultureInfo.InvariantCulture);

                        // Get the font name
                        var fontNameStr = stack.Pop();   
                        fontName = new PdfName(fontNameStr);
                    }
                    else if (op == SET_SCALING)
                    {
                        float.Parse(stack.Pop(), CultureInfo.InvariantCulture);
                    }
                    stack.Clear();
                }
                else
                {
                    stack.Push(tok.StringValue);
                }
            }
            return retval;
        }

        private static string DecodePdfString(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "";

            if (s[0] == '<')
            {
                // hex string
                var retval = new StringBuilder();
                for (int i = 1; i < s.Length - 1; i += 2)
                {
                    retval.Append((char)int.Parse(s.Substring(i, 2), System.Globalization.NumberStyles.HexNumber));
                }
                return retval.ToString();
            }
            else if (s[0] == '(')
            {
                // regular string
                var retval = new StringBuilder();
                for (int i = 1; i < s.Length - 1; i++)
                {
                    var c = s[i];

                    if (c == '\\')
                    {
                        c = s[++i];
                        switch (c)
                        {
                            case '\\':
                                retval.Append('\\');
                                break;
                            
                            case 'b':
                                retval.Append('\b');
                                break;

                            case 'f':
                                retval.Append('\f');
                                break;

                            case '(':
                                retval.Append('(');
                                break;

                            case ')':
                                retval.Append(')');
                                break;

                            case '0':
                            case '1':
                            case '2':
                            case '3':
                            case '4':
                            case '5':
                            case '6':
                            case '7':
                                // octal character code
                                int value = Int32.Parse(new String(c, 1));
                                int k = 1;
                                while (k < 3 && char.IsDigit(s[i + 1]))
                                {
                                    value = (value * 8) + Int32.Parse(new String(s[++i], 1));
                                    k++;
                                }
                                retval.Append((char)value);
                                break;

                            case 'n':
                                retval.Append('\n');
                                break;

                            case 'r':
                                retval.Append('\r');
                                break;

                            case 's':
                                // apparently, this isn't supposed to occur inside parens strings
                                break;

                            case 't':
                                retval.Append('\t');
                                break;
                            
                            case '\n':
                            case '\r':
                                // ignore linebreaks
                                break;
                        }
                    }
                    else
                    {
                        retval.Append(c);
                    }
                }
                return retval.ToString();
            }
            throw new ArgumentException("Invalid pdf string");
        }
    }

    // Convenience class to show how big text appeared in the original pdf document
    class ShownText
    {
        // The font size
        public float FontSize;

        // The x and y values in the text matrix
        public float X;
        public float Y;

        // The string itself
        public string Text;

        // The constructor takes the decoded string, the font size, and the x and y values
        // from the text matrix.
        public ShownText(string text, float size, float x, float y)
        {
            Text = text;
            X = x;
            Y = y;
            FontSize = size;
        }
    }

    // Convenience class to show how big an image is in the original pdf document
    class DrawnImage
    {
        // Image dimensions
        public float Width;
        public float Height;
        public string ImageName;

        // The constructor takes the image width and heights
        public DrawnImage(string name, float w, float h)
        {
            ImageName = name;
            Width = w;
            Height = h;
        }
    }
}
