using System;
using System.Globalization;

namespace Obnevio.RepositoryAccess.Common
{
    //
    // Summary:
    //     Stores the location and size of a rectangular region.
    [Serializable]
    public struct LfRectangle : IEquatable<LfRectangle>
    {
        /// <summary>
        /// Fields are private so the Width and Height setters and the constructor can keep both
        /// sizes at zero or above; the LfPoint/LfSize constructor and the Size setter assign them
        /// directly without that check.
        /// </summary>
        private int x;
        private int y;
        private int width;
        private int height;

        //
        // Summary:
        //     Initializes a new instance of the LfRectangle structure with the specified location, width, and height.
        //
        // Parameters:
        //   x:
        //     The x-coordinate of the upper-left corner of the rectangle.
        //
        //   y:
        //     The y-coordinate of the upper-left corner of the rectangle.
        //
        //   width:
        //     The width of the rectangle.
        //
        //   height:
        //     The height of the rectangle.
        public LfRectangle(int x, int y, int width, int height)
        {
            // Negative sizes are rejected here, so Right is never left of X and Bottom is never
            // above Y for rectangles built through this constructor.
            if (width < 0)
            {
                throw new ArgumentOutOfRangeException("width");
            }

            if (height < 0)
            {
                throw new ArgumentOutOfRangeException("height");
            }

            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        //
        // Summary:
        //     Initializes a new instance of the LfRectangle structure with the specified location and size.
        //
        // Parameters:
        //   position:
        //     An LfPoint that represents the upper-left corner of the rectangular
        //     region.
        //
        //   size:
        //     An LfSize that represents the width and height of the rectangular
        //     region.
        public LfRectangle(LfPoint position, LfSize size)
        {
            // No range check here, unlike the four-integer constructor, so a negative LfSize width
            // or height is stored as given.
            x = position.X;
            y = position.Y;
            width = size.Width;
            height = size.Height;
        }

        //
        // Summary:
        //     Creates an LfRectangle structure with the specified edge locations.
        //
        // Parameters:
        //   left:
        //     The x-coordinate of the upper-left corner of this LfRectangle structure.
        //
        //   top:
        //     The y-coordinate of the upper-left corner of this LfRectangle structure.
        //
        //   right:
        //     The x-coordinate of the lower-right corner of this LfRectangle structure.
        //
        //   bottom:
        //     The y-coordinate of the lower-right corner of this LfRectangle structure.
        //
        // Returns:
        //     The new LfRectangle that this method creates.
        public static LfRectangle FromLTRB(int left, int top, int right, int bottom)
        {
            // Equal edges are allowed and give a zero-width or zero-height rectangle, which
            // IsEmpty reports as true.
            if (left > right)
            {
                throw new ArgumentException("The left argument must be less than or equal to right.");
            }

            if (top > bottom)
            {
                throw new ArgumentException("The top argument must be less than or equal to bottom.");
            }

            // Width and height are the edge differences, e.g. left 2, right 10 gives width 8;
            // right - left can overflow int for far-apart edges.
            return new LfRectangle(left, top, right - left, bottom - top);
        }

        //
        // Summary:
        //     Gets or sets the x-coordinate of the upper-left corner of this LfRectangle
        //     structure.
        //
        // Returns:
        //     The x-coordinate of the upper-left corner of this LfRectangle structure.
        public int X
        {
            get
            {
                return x;
            }
            set
            {
                x = value;
            }
        }

        //
        // Summary:
        //     Gets or sets the y-coordinate of the upper-left corner of this LfRectangle
        //     structure.
        //
        // Returns:
        //     The y-coordinate of the upper-left corner of this LfRectangle structure.
        public int Y
        {
            get
            {
                return y;
            }
            set
            {
                y = value;
            }
        }

        //
        // Summary:
        //     Gets or sets the width of this LfRectangle structure.
        //
        // Returns:
        //     The width of this LfRectangle structure.
        //
        // Exceptions:
        //   System.ArgumentOutOfRangeException:
        //     The value is less than 0.
        public int Width
        {
            get
            {
                return width;
            }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("value");
                }

                width = value;
            }
        }

        //
        // Summary:
        //     Gets or sets the height of this LfRectangle structure.
        //
        // Returns:
        //     The height of this LfRectangle structure.
        //
        // Exceptions:
        //   System.ArgumentOutOfRangeException:
        //     The value is less than 0.
        public int Height
        {
            get
            {
                return height;
            }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("value");
                }

                height = value;
            }
        }

        //
        // Summary:
        //     Gets the x-coordinate of the left edge of this LfRectangle structure.
        //
        // Returns:
        //     The x-coordinate of the left edge of this LfRectangle structure.
        public int Left
        {
            get
            {
                return x;
            }
        }

        //
        // Summary:
        //     Gets the x-coordinate that is the sum of the X and Width
        //     property values of this LfRectangle structure.
        //
        // Returns:
        //     The x-coordinate that is the sum of X and Width
        //     of this LfRectangle structure.
        public int Right
        {
            get
            {
                // Not range-checked: X near int.MaxValue plus a positive width wraps to a negative
                // Right.
                return x + width;
            }
        }

        //
        // Summary:
        //     Gets the y-coordinate of the top edge of this LfRectangle structure.
        //
        // Returns:
        //     The y-coordinate of the top edge of this LfRectangle structure.
        public int Top
        {
            get
            {
                return y;
            }
        }

        //
        // Summary:
        //     Gets the y-coordinate that is the sum of the Y and Height
        //     property values of this LfRectangle structure.
        //
        // Returns:
        //     The y-coordinate that is the sum of Y and Height
        //     of this LfRectangle structure.
        public int Bottom
        {
            get
            {
                return y + height;
            }
        }

        //
        // Summary:
        //     Gets or sets the coordinates of the upper-left corner of this LfRectangle
        //     structure.
        //
        // Returns:
        //     An LfPoint that represents the upper-left corner of this LfRectangle
        //     structure.
        public LfPoint Location
        {
            get
            {
                return new LfPoint(x, y);
            }
            set
            {
                x = value.X;
                y = value.Y;
            }
        }

        //
        // Summary:
        //     Gets or sets the size of this LfRectangle.
        //
        // Returns:
        //     An LfSize that represents the width and height of this LfRectangle
        //     structure.
        public LfSize Size
        {
            get
            {
                return new LfSize(width, height);
            }
            set
            {
                // Assigned directly, so a negative LfSize bypasses the check in the Width and
                // Height setters.
                width = value.Width;
                height = value.Height;
            }
        }

        //
        // Summary:
        //     Tests whether this LfRectangle has no area.
        //
        // Returns:
        //     This property returns true if the Width or the Height of this
        //     LfRectangle is zero; otherwise, false.
        public bool IsEmpty
        {
            get
            {
                // Only one zero dimension is needed; a 5 by 0 rectangle is empty even though it
                // has a width.
                return width == 0 || height == 0;
            }
        }

        //
        // Summary:
        //     Determines if the specified point is contained within this LfRectangle
        //     structure.
        //
        // Parameters:
        //   pt:
        //     The LfPoint to test.
        //
        // Returns:
        //     This method returns true if the point represented by pt is contained within this
        //     LfRectangle structure; otherwise false.
        public bool Contains(LfPoint pt)
        {
            return Contains(pt.X, pt.Y);
        }

        //
        // Summary:
        //     Determines if the specified point is contained within this LfRectangle
        //     structure.
        //
        // Parameters:
        //   x:
        //     The x-coordinate of the point to test.
        //
        //   y:
        //     The y-coordinate of the point to test.
        //
        // Returns:
        //     This method returns true if the point defined by x and y is contained within this
        //     LfRectangle structure; otherwise false.
        public bool Contains(int x, int y)
        {
            // Left and Top edges are inclusive and Right and Bottom are exclusive, so (0,0,10,10)
            // contains (9,9) but not (10,10).
            return x >= Left && x < Right && y >= Top && y < Bottom;
        }

        //
        // Summary:
        //     Determines if the rectangular region represented by rect is entirely contained
        //     within this LfRectangle structure.
        //
        // Parameters:
        //   rect:
        //     The LfRectangle to test.
        //
        // Returns:
        //     This method returns true if the rectangular region represented by rect is entirely
        //     contained within this LfRectangle structure; otherwise false.
        public bool Contains(LfRectangle rect)
        {
            // Edges compare inclusively, so a rectangle contains itself and any rectangle sharing
            // its edges.
            return rect.Left >= Left && rect.Right <= Right && rect.Top >= Top && rect.Bottom <= Bottom;
        }

        //
        // Summary:
        //     Inflates this LfRectangle by the specified amount.
        //
        // Parameters:
        //   size:
        //     The amount to inflate this LfRectangle.
        public void Inflate(LfSize size)
        {
            Inflate(size.Width, size.Height);
        }

        //
        // Summary:
        //     Inflates this LfRectangle by the specified amount on each side.
        //
        // Parameters:
        //   width:
        //     The amount to inflate this LfRectangle horizontally.
        //
        //   height:
        //     The amount to inflate this LfRectangle vertically.
        //
        // Exceptions:
        //   System.ArgumentOutOfRangeException:
        //     The resulting Width or Height would overflow or be negative.
        public void Inflate(int width, int height)
        {
            // Bounds make width + 2 * amount fit in int before it is computed; e.g. with width 10
            // the largest amount is (int.MaxValue - 10) / 2.
            if (width > (int.MaxValue - this.width) / 2 || width < (int.MinValue + this.width) / 2)
            {
                throw new ArgumentOutOfRangeException("width", "The value would under or overflow.");
            }

            // Inflation applies to both sides, so the size grows by twice the amount: width 10
            // inflated by 3 becomes 16.
            int newWidth = this.width + 2 * width;
            // A negative amount may shrink the rectangle, but only down to zero width.
            if (newWidth < 0)
            {
                throw new ArgumentOutOfRangeException("width", "The resulting rectangle would have a negative width.");
            }

            if (height > (int.MaxValue - this.height) / 2 || height < (int.MinValue + this.height) / 2)
            {
                throw new ArgumentOutOfRangeException("height", "The value would under or overflow.");
            }

            int newHeight = this.height + 2 * height;
            if (newHeight < 0)
            {
                throw new ArgumentOutOfRangeException("height", "The resulting rectangle would have a negative height.");
            }

            // Fields change only after both dimensions pass, so a throw leaves the rectangle
            // unchanged.
            x -= width;
            y -= height;
            this.width = newWidth;
            this.height = newHeight;
        }

        //
        // Summary:
        //     Creates and returns an enlarged copy of the specified LfRectangle
        //     structure. The copy is enlarged by the specified amount. The original LfRectangle
        //     structure remains unmodified.
        //
        // Parameters:
        //   rect:
        //     The LfRectangle with which to start. This rectangle is not modified.
        //
        //   x:
        //     The amount to inflate this LfRectangle horizontally.
        //
        //   y:
        //     The amount to inflate this LfRectangle vertically.
        //
        // Returns:
        //     The enlarged LfRectangle.
        //
        // Exceptions:
        //   System.ArgumentOutOfRangeException:
        //     The resulting Width or Height would overflow or be negative.
        public static LfRectangle Inflate(LfRectangle rect, int x, int y)
        {
            // Same checks as the instance Inflate, but applied to a copy so rect itself is left as
            // it was.
            if (x > (int.MaxValue - rect.Width) / 2 || x < (int.MinValue + rect.Width) / 2)
            {
                throw new ArgumentOutOfRangeException("x", "The value would under or overflow.");
            }

            int newWidth = rect.Width + 2 * x;
            if (newWidth < 0)
            {
                throw new ArgumentOutOfRangeException("x", "The resulting rectangle would have a negative width.");
            }

            if (y > (int.MaxValue - rect.Height) / 2 || y < (int.MinValue + rect.Height) / 2)
            {
                throw new ArgumentOutOfRangeException("y", "The value would under or overflow.");
            }

            int newHeight = rect.Height + 2 * y;
            if (newHeight < 0)
            {
                throw new ArgumentOutOfRangeException("y", "The resulting rectangle would have a negative height.");
            }

            // Location moves back by the amount on each axis so the growth is centered, e.g. X 5
            // inflated by 3 gives X 2.
            return new LfRectangle(rect.X - x, rect.Y - y, newWidth, newHeight);
        }

        //
        // Summary:
        //     Adjusts the location of this rectangle by the specified amount.
        //
        // Parameters:
        //   dx:
        //     The horizontal offset.
        //
        //   dy:
        //     The vertical offset.
        public void Offset(int dx, int dy)
        {
            // Unchecked addition; coordinates wrap around on overflow.
            x += dx;
            y += dy;
        }

        //
        // Summary:
        //     Adjusts the location of this rectangle by the specified amount.
        //
        // Parameters:
        //   delta:
        //     Amount to offset the location.
        public void Offset(LfSize delta)
        {
            Offset(delta.Width, delta.Height);
        }

        //
        // Summary:
        //     Creates a rectangle that represents the union between a and b.
        //
        // Parameters:
        //   a:
        //     A rectangle to union.
        //
        //   b:
        //     A rectangle to union.
        //
        // Returns:
        //     A rectangle bounding a and b.
        public static LfRectangle Union(LfRectangle a, LfRectangle b)
        {
            // An empty rectangle adds nothing to the union, even if its location lies outside the
            // other one.
            if (b.IsEmpty)
            {
                return a;
            }

            if (a.IsEmpty)
            {
                return b;
            }

            // Builds the bounding box from the outer edges; FromLTRB cannot throw here because min
            // is never greater than max.
            return FromLTRB(Math.Min(a.Left, b.Left), Math.Min(a.Top, b.Top), Math.Max(a.Right, b.Right), Math.Max(a.Bottom, b.Bottom));
        }

        //
        // Summary:
        //     Determines if this rectangle intersects with rect.
        //
        // Parameters:
        //   rect:
        //     The rectangle to test.
        //
        // Returns:
        //     This method returns true if there is any intersection, otherwise false.
        public bool IntersectsWith(LfRectangle rect)
        {
            // Strict comparisons mean rectangles that only share an edge do not intersect.
            return Left < rect.Right && Right > rect.Left && Top < rect.Bottom && Bottom > rect.Top;
        }

        //
        // Summary:
        //     Tests whether two LfRectangle structures have equal location and
        //     size.
        //
        // Parameters:
        //   a:
        //     The LfRectangle structure that is to the left of the equality operator.
        //
        //   b:
        //     The LfRectangle structure that is to the right of the equality operator.
        //
        // Returns:
        //     This operator returns true if the two LfRectangle structures have
        //     equal X, Y, Width, and Height properties.
        public static bool operator ==(LfRectangle a, LfRectangle b)
        {
            return a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height;
        }

        //
        // Summary:
        //     Tests whether two LfRectangle structures differ in location or size.
        //
        // Parameters:
        //   a:
        //     The LfRectangle structure that is to the left of the inequality operator.
        //
        //   b:
        //     The LfRectangle structure that is to the right of the inequality operator.
        //
        // Returns:
        //     This operator returns true if any of the X, Y, Width or Height properties
        //     of the two LfRectangle structures are unequal; otherwise false.
        public static bool operator !=(LfRectangle a, LfRectangle b)
        {
            // Kept as the exact negation of == so both operators always agree.
            return a.x != b.x || a.y != b.y || a.width != b.width || a.height != b.height;
        }

        //
        // Summary:
        //     Determines whether the specified LfRectangle is equal to this instance. Two
        //     LfRectangle structures are equal if they have equal X, Y, Width, and Height
        //     properties.
        //
        // Parameters:
        //   other:
        //     The LfRectangle to compare.
        //
        // Returns:
        //     Returns true if the specified LfRectangle has the same location and size;
        //     otherwise, false.
        public bool Equals(LfRectangle other)
        {
            // Equality compares all four fields, including the location, so equal-sized rectangles
            // at different positions are not equal.
            return this == other;
        }

        //
        // Summary:
        //     Determines whether the specified System.Object is equal to this instance. Two
        //     LfRectangle structures are equal if they have equal X, Y, Width, and Height
        //     properties.
        //
        // Parameters:
        //   obj:
        //     The System.Object to compare.
        //
        // Returns:
        //     Returns true if the specified System.Object represents an LfRectangle
        //     with the same location and size; otherwise, false.
        public override bool Equals(object obj)
        {
            if (!(obj is LfRectangle))
            {
                return false;
            }

            return this == (LfRectangle)obj;
        }

        //
        // Summary:
        //     Gets the hash code for this LfRectangle structure.
        //
        // Returns:
        //     An integer value that specifies the hash code for this LfRectangle.
        public override int GetHashCode()
        {
            // Shifted XOR mixes all four fields; equal rectangles always hash alike, but distinct
            // ones may collide.
            return x ^ (y << 4) ^ (width << 8) ^ (height << 12);
        }

        //
        // Summary:
        //     Converts the attributes of this LfRectangle to a human readable
        //     string.
        //
        // Returns:
        //     A string containing the Left, Top, Right, and Bottom values of
        //     this LfRectangle.
        public override string ToString()
        {
            // Invariant culture keeps the output the same on every machine; it shows edges, not X,
            // Y, Width and Height.
            return string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2}, {3})", new object[4] { Left, Top, Right, Bottom });
        }
    }
}
