using LFSO92Lib;
using iTextSharp.text;
using System.Drawing.Drawing2D;

namespace PdfExporter92
{
    /// <summary>
    /// Maps points between image coordinates at 72 dpi and PDF page space, taking into account page
    /// rotation and the image's resolution.
    /// </summary>
    internal class Transformation
    {
        private Matrix m_toPdf, m_fromPdf;

        /// <summary>
        ///    Defines a transformation from an image to PDF space.
        /// </summary>
        public Transformation(iTextSharp.text.Image img, LFSO92Lib.Rotation_Amount rotation, float xScale, float yScale)
        {
            // Calculate top-left final image size, in pixels.
            float width = 0;
            float height = 0;

            Matrix rotate;
            Matrix scale = new Matrix(1, 0, 0, 1, 0, 0);

            // A missing or non-positive DPI is taken as 300, so the default scale works out to
            // 72/300 = 0.24 PDF units per pixel.
            int originalXDpi = (img.DpiX <= 0) ? 300 : (int)img.DpiX;
            int originalYDpi = (img.DpiY <= 0) ? 300 : (int)img.DpiY;

            // A negative scale means "derive it from the DPI". For 90 and 270 degrees the axes
            // swap, so X takes the Y resolution and Y takes the X resolution.
            if (xScale < 0)
            {
                xScale = 72F / ((rotation == Rotation_Amount.Rot_0 || rotation == LFSO92Lib.Rotation_Amount.Rot_180) ? originalXDpi : originalYDpi);
            }
            if (yScale < 0)
            {
                yScale = 72F / ((rotation == Rotation_Amount.Rot_0 || rotation == LFSO92Lib.Rotation_Amount.Rot_180) ? originalYDpi : originalXDpi);
            }

            // A quarter-turn swaps width and height. For example, a 2550x3300 image at 90 degrees
            // gives width 3300 and height 2550.
            width = (rotation == Rotation_Amount.Rot_0 || rotation == LFSO92Lib.Rotation_Amount.Rot_180) ? img.Width : img.Height;
            height = (rotation == Rotation_Amount.Rot_0 || rotation == LFSO92Lib.Rotation_Amount.Rot_180) ? img.Height : img.Width;

            // Handle odd aspect ratio and non-square pixels.
            height *= yScale / xScale;

            // MATRIX
            //    To move image coordinates to PDF space, we have to consider three things:
            // 1) Resolution differences - The image and PDF's resolutions need to be equalized.
            //                Pixels per inch (72) PPI
            // SampleScaleMatrix = -----------------
            //                           PPI
            //
            // 2) Flip - 72 DPI Image coordinate system has origin in upper-left, PDF uses lower left, so we must flip in Y.
            //    FlipMatrix =  Horizontal Flip    Vertical Flip
            //                    1   0   0            1    0    0
            //                    0  -1   0            0    1    0
            //                    0   0  1             0    0    1
            //
            // 3) Final Translation after flip.
            //                            Image coordinates              PDF coordinates
            //    TranslateMatrix =  0   0   0    -->  height   0   0
            //                       0   0   0    -->    0    width  0
            //                       0   0   1    -->    0      0    1
            //
            // Also consider images already rotated before export
            /* Apply rotation matrix */
            Matrix orientation = new Matrix(1, 0, 0, -1, 0, height);
            // Every named rotation below replaces this identity. Only the default branch keeps it,
            // along with the identity scale.
            Matrix post_rotate = new Matrix(1, 0, 0, 1, 0, 0);
            switch (rotation)
            {
                case Rotation_Amount.Rot_0:
                    {
                        rotate = new Matrix(1, 0, 0, 1, 0, 0);
                        post_rotate = new Matrix(1, 0, 0, 1, 0, 0);
                        // Only xScale is applied, on both axes. yScale is used only in the height
                        // correction above.
                        scale = new Matrix(xScale, 0, 0, xScale, 0, 0);
                        break;
                    }
                case Rotation_Amount.Rot_90:
                    {
                        rotate = new Matrix(0, -1, 1, 0, 0, 0);
                        // After a 90 degree rotation, points land at negative x. This shift by the
                        // rotated width brings them back onto the page.
                        post_rotate = new Matrix(1, 0, 0, 1, 0, width);
                        scale = new Matrix(xScale, 0, 0, xScale, 0, 0);
                        break;
                    }
                case Rotation_Amount.Rot_180:
                    {
                        rotate = new Matrix(-1, 0, 0, -1, 0, 0);
                        post_rotate = new Matrix(1, 0, 0, 1, width, height);
                        scale = new Matrix(xScale, 0, 0, xScale, 0, 0);
                        break;
                    }
                case Rotation_Amount.Rot_270:
                    {
                        rotate = new Matrix(0, 1, -1, 0, 0, 0);
                        post_rotate = new Matrix(1, 0, 0, 1, height, 0);
                        scale = new Matrix(xScale, 0, 0, xScale, 0, 0);
                        break;
                    }
                default:
                    rotate = new Matrix(1, 0, 0, 1, 0, 0);
                    break;
            }

            // Compose steps in order into final matrix.
            m_toPdf = orientation.Clone();
            m_toPdf.Multiply(rotate, MatrixOrder.Append);
            m_toPdf.Multiply(post_rotate, MatrixOrder.Append);
            m_toPdf.Multiply(scale, MatrixOrder.Append);
            // The inverse is built once here, so TransformFromPdf undoes exactly the composed
            // matrix.
            m_fromPdf = m_toPdf.Clone();
            m_fromPdf.Invert();
        }

        /// <summary>
        /// Function to transform a point of an LF Image to a
        /// corresponding point in PDF space.
        /// </summary>
        /// <param name="p">Original untransformed 72dpi point of the Transformation's image.</param>
        /// <returns>Transformed point in PDF space.</returns>
        public System.Drawing.Point TransformToPdf(System.Drawing.Point p)
        {
            // TransformPoints works in place on an array, so the point is wrapped and then read
            // back. The result is rounded to integer coordinates.
            System.Drawing.Point[] temp = { p };
            m_toPdf.TransformPoints(temp);
            return temp[0];
        }

        public System.Drawing.Point TransformFromPdf(System.Drawing.Point p)
        {
            System.Drawing.Point[] temp = { p };
            m_fromPdf.TransformPoints(temp);
            return temp[0];
        }
    }
}
