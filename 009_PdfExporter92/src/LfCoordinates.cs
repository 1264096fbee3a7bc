/*
 * Converts points and rectangles between Obnevio page coordinates and PDF coordinates for one page
 * image, rotation and pair of scale factors, all held in one Transformation built by the
 * constructor. Each overload turns its input into whole-number points, passes them to that
 * Transformation and unpacks the result. Rectangles are converted corner by corner and then
 * rebuilt with Min/Max, so their edges come out ordered even when rotation swaps or mirrors the
 * axes.
 */
using System;
using System.Linq;
using LFSO92Lib;
using System.Drawing;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Image = iTextSharp.text.Image;
using Rectangle = iTextSharp.text.Rectangle;

namespace PdfExporter92
{
    class LfCoordinates
    {
        Transformation m_trans;
        /// <summary>
        /// Kept only so GetRotationAmount can return the rotation given to the constructor.
        /// </summary>
        Rotation_Amount m_rot;

        public LfCoordinates(Image img, LFSO92Lib.Rotation_Amount rot, float xScale, float yScale)
        {
            m_trans = new Transformation(img, rot, xScale, yScale);
            m_rot = rot;
        }
        #region Routines for changing coordinates between PDF and LF

        public Point TransformToPdf(ILFPoint p)
        {
            return m_trans.TransformToPdf(new Point(p.x, p.y));
        }

        // Converts LF coordinates (with top-left origin and ccw rotation)
        // to PDF coordinates (with bottom-left origin and ccw rotation)
        public Rectangle TransformToPdf(ILFRectangle r)
        {
            // A rotation can send these corners anywhere, so Min/Max rebuild the box: corners
            // mapping to (90,10) and (60,40) give left 60, bottom 10, right 90, top 40.
            Point topleft = new Point(r.Left, r.Bottom);
            Point bottomright = new Point(r.Right, r.Top);
            topleft = m_trans.TransformToPdf(topleft);
            bottomright = m_trans.TransformToPdf(bottomright);
            return new Rectangle(Math.Min(topleft.X, bottomright.X),
                Math.Min(topleft.Y, bottomright.Y),
                Math.Max(topleft.X, bottomright.X),
                Math.Max(topleft.Y, bottomright.Y));
        }

        // Converts a rectangle in LF coordinates to PDF coordinates
        public Rectangle TransformToPdf(Rectangle r)
        {
            // The int casts truncate toward zero, so an edge at 10.9 becomes 10, unlike the
            // TransformFromPdf overloads, which round.
            Point topleft = new Point((int)r.Left, (int)r.Bottom);
            Point bottomright = new Point((int)r.Right, (int)r.Top);
            topleft = m_trans.TransformToPdf(topleft);
            bottomright = m_trans.TransformToPdf(bottomright);
            return new Rectangle(Math.Min(topleft.X, bottomright.X),
                Math.Min(topleft.Y, bottomright.Y),
                Math.Max(topleft.X, bottomright.X),
                Math.Max(topleft.Y, bottomright.Y));
        }

        public void TransformFromPdf(ILFPoint p, float x, float y)
        {
            // Math.Round rounds halves to even, so 12.5 becomes 12 and 13.5 becomes 14.
            Point converted = m_trans.TransformFromPdf(new Point((int)Math.Round(x), (int)Math.Round(y)));
            p.x = converted.X;
            p.y = converted.Y;
        }

        public void TransformFromPdf(ILFPoint p, PdfArray arr)
        {
            // Only the first two entries are read, as x then y, and each must be a PdfNumber or
            // the cast throws.
            TransformFromPdf(p,
                ((PdfNumber)arr.ArrayList[0]).FloatValue,
                ((PdfNumber)arr.ArrayList[1]).FloatValue);
        }

        public void TransformFromPdf(ILFRectangle rect, float x1, float y1, float x2, float y2)
        {
            Point topleft = new Point((int)Math.Round(x1), (int)Math.Round(y1));
            Point bottomright = new Point((int)Math.Round(x2), (int)Math.Round(y2));
            topleft = m_trans.TransformFromPdf(topleft);
            bottomright = m_trans.TransformFromPdf(bottomright);

            // Edges are ordered with Min/Max and then clamped at 0, so a corner mapped to a
            // negative position is pinned to the page edge.
            rect.Left = Math.Max(Math.Min(topleft.X, bottomright.X), 0);
            rect.Right = Math.Max(Math.Max(topleft.X, bottomright.X), 0);
            rect.Top = Math.Max(Math.Min(topleft.Y, bottomright.Y), 0);
            rect.Bottom = Math.Max(Math.Max(topleft.Y, bottomright.Y), 0);
        }

        // This one converts from PDF coordinates (origin at bottom left, counter-clockwise rotation)
        // to LF coordinates (origin at top left, clockwise rotation)
        public void TransformFromPdf(ILFRectangle rect, PdfArray arr)
        {
            // Any two opposite corners will do, since the called overload sorts the edges itself.
            TransformFromPdf(rect,
                ((PdfNumber)arr.ArrayList[0]).FloatValue,
                ((PdfNumber)arr.ArrayList[1]).FloatValue,
                ((PdfNumber)arr.ArrayList[2]).FloatValue,
                ((PdfNumber)arr.ArrayList[3]).FloatValue);
        }

        public Rotation_Amount GetRotationAmount()
        {
            return m_rot;
        }

        #endregion
    }
}
