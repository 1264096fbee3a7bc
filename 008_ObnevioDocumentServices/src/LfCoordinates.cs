/*
 * Maps points and rectangles from LfPoint and LfRectangle form onto PDF page coordinates for
 * iTextSharp. The constructor builds one WPF Matrix in the nested Transformation class, and every
 * later conversion reuses it. That matrix flips the y axis against the page height, rotates by a
 * quarter-turn multiple, shifts the result back onto the page and scales it to the fitted size. Y
 * values are first multiplied by the xyRatio passed in.
 */
using System;
using System.Windows;
using System.Windows.Media;
using iTextSharp.text;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Common;

namespace Obnevio.DocumentServices
{
    class LfCoordinates
    {
        private Transformation trans;
        private int rot;
        private float xyratio;

        public LfCoordinates(float width, float height, float fitWidth, float fitHeight, float xyRatio, int rotation)
        {
            this.trans = new Transformation(width, height, fitWidth, fitHeight, rotation);
            this.rot = rotation;
            this.xyratio = xyRatio;
        }

        public Point TransformToPdf(LfPoint p)
        {
            // Only Y is multiplied by the ratio, before the matrix is applied; X goes in
            // unchanged.
            return this.trans.TransformToPdf(new Point(p.X, p.Y * this.xyratio));
        }

        public iTextSharp.text.Rectangle TransformToPdf(LfRectangle r)
        {
            // Rotation or the y flip can swap which transformed corner is lower or further left,
            // so the min and max calls rebuild a rectangle whose first corner is always below and
            // left of the second.
            Point bottomLeft = this.trans.TransformToPdf(new Point(r.Left, r.Bottom * xyratio));
            Point topRight = this.trans.TransformToPdf(new Point(r.Right, r.Top * xyratio));

            return new iTextSharp.text.Rectangle(
                (float)Math.Min(bottomLeft.X, topRight.X),
                (float)Math.Min(bottomLeft.Y, topRight.Y),
                (float)Math.Max(bottomLeft.X, topRight.X),
                (float)Math.Max(bottomLeft.Y, topRight.Y));
        }

        public int GetRotationAngle()
        {
            return this.rot;
        }

        class Transformation
        {
            private Matrix toPdf;

            public Transformation(float width, float height, float fitWidth, float fitHeight, int rotation)
            {
                float scaleW, scaleH, pdfWidth, pdfHeight;
                // For every rotation other than 0 and 180, the source width and height trade
                // places, so both the scale factors and the PDF page size use swapped sides.
                if (rotation == 0 || rotation == 180)
                {
                    scaleW = fitWidth / width;
                    scaleH = fitHeight / height;

                    pdfHeight = height;
                    pdfWidth = width;
                }
                else
                {
                    scaleW = fitHeight / height;
                    scaleH = fitWidth / width;

                    pdfHeight = width;
                    pdfWidth = height;
                }

                Matrix pre, post, preScale;
                switch (rotation)
                {
                    // Each case rotates the flipped point, then offsets it by the rotated page
                    // size so it lands at non-negative coordinates.
                    case 90:
                        pre = new Matrix(0, -1, 1, 0, 0, 0);
                        post = new Matrix(1, 0, 0, 1, 0, pdfWidth);
                        preScale = new Matrix(scaleH, 0, 0, scaleW, 0, 0);
                        break;
                    case 180:
                        pre = new Matrix(-1, 0, 0, -1, 0, 0);
                        post = new Matrix(1, 0, 0, 1, pdfWidth, pdfHeight);
                        preScale = new Matrix(scaleW, 0, 0, scaleH, 0, 0);
                        break;
                    case 270:
                        pre = new Matrix(0, 1, -1, 0, 0, 0);
                        post = new Matrix(1, 0, 0, 1, pdfHeight, 0);
                        preScale = new Matrix(scaleH, 0, 0, scaleW, 0, 0);
                        break;
                    default:
                        pre = new Matrix(1, 0, 0, 1, 0, 0);
                        post = new Matrix(1, 0, 0, 1, 0, 0);
                        preScale = new Matrix(scaleW, 0, 0, scaleH, 0, 0);
                        break;
                }

                // WPF Matrix.Multiply(a, b) applies a first, then b, so a point is flipped,
                // rotated, shifted and finally scaled. With rotation 0, a 100x200 page fitted to
                // 50x100 gives scale 0.5, and (10,20) becomes (10,180), then (5,90).
                this.toPdf = new Matrix(1, 0, 0, -1, 0, pdfHeight);
                this.toPdf = Matrix.Multiply(this.toPdf, pre);
                this.toPdf = Matrix.Multiply(this.toPdf, post);
                this.toPdf = Matrix.Multiply(this.toPdf, preScale);
            }

            public Point TransformToPdf(Point p)
            {
                return this.toPdf.Transform(p);
            }
        }
    }
}
