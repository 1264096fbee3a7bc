using System;
using System.Globalization;

namespace Obnevio.RepositoryAccess.Common
{
	/// <summary>
	/// Represents an ordered pair of integer x- and y-coordinates that defines a 
	/// point in a two-dimensional plane.
	/// </summary>
	/// <seealso cref="LfDrawingObject"/>
	[Serializable]
	public struct LfPoint : IEquatable<LfPoint>
	{
		private Int32 x;
		private Int32 y;

		/// <summary>
		/// Initializes a new instance of the <see cref="LfPoint"/> structure that has the 
		/// specified coordinates.
		/// </summary>
		/// <param name="x">The horizontal position of the point.</param>
		/// <param name="y">The vertical position of the point.</param>
		public LfPoint(Int32 x, Int32 y)
		{
			// Coordinates take any Int32 value; negative values are allowed, but (-1, -1) is also
			// Break.
			this.x = x;
			this.y = y;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="LfPoint"/> structure that has the 
		/// coordinates of the specified <paramref name="size"/>.
		/// </summary>
		/// <param name="size">The <see cref="LfSize"/> that represents the coordinates for the point.</param>
		public LfPoint(LfSize size)
		{
			// Width maps to X and Height to Y.
			this.x = size.Width;
			this.y = size.Height;
		}

		/// <summary>
		/// Gets or sets the horizontal position of this <see cref="LfPoint"/>.
		/// </summary>
		/// <value>
		/// The horizontal position of this point.
		/// </value>
		public Int32 X
		{
			get { return x; }
			set { x = value; }
		}

		/// <summary>
		/// Gets or sets the vertical position of this <see cref="LfPoint"/>.
		/// </summary>
		/// <value>
		/// The vertical position of this point.
		/// </value>
		public Int32 Y
		{
			get { return y; }
			set { y = value; }
		}

		/// <summary>
		/// Tests whether two <see cref="LfPoint"/> structures are equal.
		/// </summary>
		/// <param name="p1">The <see cref="LfPoint"/> in the left-hand comparison.</param>
		/// <param name="p2">The <see cref="LfPoint"/> in the right-hand comparison.</param>
		/// <returns>This operator returns <b>true</b> when <paramref name="p1"/> has the same <see cref="X"/> 
		/// and <see cref="Y"/> coordinates as <paramref name="p2"/>.</returns>
		public static bool operator ==(LfPoint p1, LfPoint p2)
		{
			// Compares both coordinates exactly; Equals and GetHashCode depend on this.
			return p1.x == p2.x && p1.y == p2.y;
		}

		/// <summary>
		/// Tests whether two <see cref="LfPoint"/> structures are different.
		/// </summary>
		/// <param name="p1">The <see cref="LfPoint"/> in the left-hand comparison.</param>
		/// <param name="p2">The <see cref="LfPoint"/> in the right-hand comparison.</param>
		/// <returns>This operator returns <b>true</b> when <paramref name="p1"/> has a different <see cref="X"/> 
		/// or <see cref="Y"/> coordinates than <paramref name="p2"/>.</returns>
		public static bool operator !=(LfPoint p1, LfPoint p2)
		{
			return p1.x != p2.x || p1.y != p2.y;
		}

		/// <summary>
		/// Specifies whether this <see cref="LfPoint"/> contains 
		/// the same coordinates as the specified <see cref="LfPoint"/>.
		/// </summary>
		/// <param name="other">The <see cref="LfPoint"/> to test.</param>
		/// <returns>This method returns <b>true</b> if <paramref name="other"/> has the same
		/// coordinates as this <see cref="LfPoint"/>.
		/// </returns>
		public bool Equals(LfPoint other)
		{
			return this == other;
		}

		/// <summary>
		/// Specifies whether this <see cref="LfPoint"/> contains the same <b>X</b> 
		/// and <b>Y</b> coordinates as the specified <see cref="Object"/>.
		/// </summary>
		/// <param name="obj">The <see cref="Object"/> to test.</param>
		/// <returns><b>true</b> if <paramref name="obj"/> is a <see cref="LfPoint"/> and has 
		/// the same coordinates as this <see cref="LfPoint"/>.
		/// </returns>
		public override bool Equals(object obj)
		{
			// A boxed point of another type, or null, is never equal.
			if (!(obj is LfPoint))
				return false;
			return this == (LfPoint)obj;
		}

		/// <summary>
		/// Returns a hash code for this <see cref="LfPoint"/> structure.
		/// </summary>
		/// <returns>An integer value that specifies a hash value for this <see cref="LfPoint"/> structure.</returns>
		public override int GetHashCode()
		{
			// Equal points always hash the same. Example: (1, 2) gives 16 ^ 2 = 18. High bits of x
			// shift out, so points far apart can collide.
			return x << 4 ^ y;
		}

		/// <summary>
		/// Creates a human-readable string that represents this <see cref="LfPoint"/> structure.
		/// </summary>
		/// <returns>A string that represents this <see cref="LfPoint"/>.</returns>
		public override string ToString()
		{
			return String.Format(CultureInfo.InvariantCulture,
				"({0}, {1})", X, Y);
		}

		/// <summary>
		/// Translates a <see cref="LfPoint"/> structure by a specific <see cref="LfSize"/> structure.
		/// </summary>
		/// <param name="pt">The <see cref="LfPoint"/> structure to translate.</param>
		/// <param name="sz">The <see cref="LfSize"/> structure to translate the point by.</param>
		/// <returns>
		/// This method returns <paramref name="pt"/> translated by <paramref name="sz"/>.
		/// </returns>
		public static LfPoint Add(LfPoint pt, LfSize sz)
		{
			// Int32 addition with no overflow check wraps in an unchecked context.
			return new LfPoint(pt.X + sz.Width, pt.Y + sz.Height);
		}

		/// <summary>
		/// Translates a <see cref="LfPoint"/> structure by a specific <see cref="LfSize"/> structure. in the reverse direction.
		/// </summary>
		/// <param name="pt">The <see cref="LfPoint"/> structure to translate.</param>
		/// <param name="sz">The <see cref="LfSize"/> structure to translate the point by.</param>
		/// <returns>
		/// This method returns the result of subtracting 
		/// <b>sz</b> from <b>pt</b>.
		/// </returns>
		public static LfPoint Subtract(LfPoint pt, LfSize sz)
		{
			return new LfPoint(pt.X - sz.Width, pt.Y - sz.Height);
		}

		/// <summary>
		/// Translates this <see cref="LfPoint"/> by the specified amount.
		/// </summary>
		/// <param name="dx">The amount to offset the x-coordinate.</param> 
		/// <param name="dy">The amount to offset the y-coordinate.</param> 
		public void Offset(Int32 dx, Int32 dy)
		{
			// LfPoint is a struct, so calling Offset on a copy leaves the original unchanged.
			x += dx;
			y += dy;
		}
		/// <summary>
		/// Translates this <see cref="LfPoint"/> by the specified <see cref="LfSize"/>.
		/// </summary>
		/// <param name="sz">The <see cref="LfSize"/> that specifies the numbers to add to the x- and y-coordinates of the 
		/// <see cref="LfPoint"/>.
		/// </param>
		/// <remarks>
		/// Translates this point so that it is located the specified distance from its 
		/// current location.
		/// </remarks>
		public void Offset(LfSize sz)
		{
			x += sz.Width;
			y += sz.Height;
		}

		/// <summary>
		/// Translates a <see cref="LfPoint"/> structure by a specific <see cref="LfSize"/> structure.
		/// </summary>
		/// <param name="pt">The <see cref="LfPoint"/> structure to translate.</param>
		/// <param name="sz">The <see cref="LfSize"/> structure to translate the point by.</param>
		/// <returns>
		/// This operator returns <paramref name="pt"/> translated by <paramref name="sz"/>.
		/// </returns>
		/// <seealso cref="Add"/>
		public static LfPoint operator +(LfPoint pt, LfSize sz)
		{
			return new LfPoint(pt.X + sz.Width, pt.Y + sz.Height);
		}

		/// <summary>
		/// Translates a <see cref="LfPoint"/> structure by the negation of a specified <see cref="LfSize"/> structure.
		/// </summary>
		/// <param name="pt">The <see cref="LfPoint"/> structure to translate.</param>
		/// <param name="sz">The <see cref="LfSize"/> structure that defines the number to subtract from the coordinates of <paramref name="pt"/>.</param>
		/// <returns>
		/// This operator returns the result of subtracting 
		/// <b>sz</b> from <b>pt</b>.
		/// </returns>
		/// <seealso cref="Subtract"/>
		public static LfPoint operator -(LfPoint pt, LfSize sz)
		{
			return new LfPoint(pt.X - sz.Width, pt.Y - sz.Height);
		}

		#region Field Members
		/// <summary>
		/// Represents a <see cref="LfPoint"/> structure with its <see cref="X"/> and <see cref="Y"/> properties set to zero.
		/// </summary>
		public static readonly LfPoint Origin = new LfPoint(0, 0);

		// A point to represent LfPointType.Break.
		public static readonly LfPoint Break = new LfPoint(-1, -1);
		#endregion
	}
}
