using System;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Specifies a range of text characters by positions into a text string.
    /// </summary>
    /// <remarks>
    /// <para>
    /// In this class start and end positions are considered to be zero-based indexes into
    /// a string (via strings.substr, deprecated, which takes a start and length, or via the
    /// perhaps-more-intuitive strings.substring, which takes a start and an end). Thus,
    /// after retrieving a string, you can call the TextRange without worry, because
    /// TextRange assumes that its arguments are the same kind that will be passed
    /// to the String class methods.
    /// </para>
    /// </remarks>
    [Serializable]
    public struct TextRange : IEquatable<TextRange>
    {
        /// <summary>
        /// Both ends are inclusive positions, which is why Length adds one.
        /// </summary>
        int startPos;
        int endPos;

        #region Constructors
        /// <summary>
        /// Initializes a new text range from an inclusive <paramref name="start"/> position
        /// to an inclusive <paramref name="end"/> position.
        /// </summary>        
        public TextRange( int start, int end )
        {
            // The constructor does no checks, unlike the setters, so negative or reversed
            // positions can be built this way.
            startPos = start;
            endPos = end;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets the zero-based starting position of a text range.
        /// </summary>
        public int StartPosition
        {
            get { return startPos; }
            set
            {
                if ( value < 0 )
                    throw new ArgumentOutOfRangeException( "value" );

                // Moving the start past the end drags the end along. For example, (2,5) with
                // StartPosition = 8 becomes (8,8).
                startPos = value;
                if ( value > endPos )
                    endPos = value;
            }
        }

        /// <summary>
        /// Gets or sets the zero-based position of the end of a text range.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">
        /// The end position was less than the start position.
        /// </exception>
        /// <remarks>
        /// TextRange enforces that the end position must be at least as great as
        /// the start position.
        /// </remarks>
        public int EndPosition
        {
            get { return endPos; }
            set
            {
                if ( value < 0 )
                    throw new ArgumentOutOfRangeException( "value" );

                if ( value < startPos )
                    throw new ArgumentOutOfRangeException( "value", "The end position must be greater than start position" );

                endPos = value;
            }
        }

        /// <summary>
        /// Gets the number of positions represented by a <see cref="TextRange"/>, or
        /// the length of the range.
        /// </summary>
        public int Length
        {
            // Inclusive ends: (3,7) has a length of 5. The default value (0,0) has a length of 1.
            get { return endPos - startPos + 1; }
        }
        #endregion

        #region Set Operations

        /// <summary>
        /// Creates a new text range that is the set union of a specified text range, and the current
        /// range.
        /// </summary>
        [SuppressMessage( "Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "long", Justification = "Set operations imply precise terminology." )]
        public TextRange Union( TextRange other )
        {
            // The result covers any gap between the two ranges: (0,2) and (5,9) give (0,9).
            return new TextRange( Math.Min( startPos, other.startPos ), Math.Max( endPos, other.endPos ) );
        }

        /// <summary>
        /// Merges a list of text ranges, and places them into a single TextRange value.
        /// </summary>
        /// <param name="ranges">A list of text ranges.</param>
        /// <returns>
        /// A single text range which exists as the set union of all TextRange values in <paramref name="ranges"/>
        /// </returns>
        /// <exception cref="ArgumentNullException">The ranges list is null.</exception>
        /// <exception cref="ArgumentException">The ranges list was empty.</exception>
        [SuppressMessage( "Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "long", Justification = "Set operations imply precise terminology." )]
        public static TextRange Union(IList<TextRange> ranges)
        {
            if ( ranges == null )
                throw new ArgumentNullException("ranges");

            if (ranges.Count == 0)
                throw new ArgumentException("The list of TextRange values cannot be empty.", "ranges");

            // This works on a struct copy, so the elements of the list are never changed.
            TextRange tmp = ranges[0];
            for ( int i = 1, j = ranges.Count; i < j; i++)
            {
                if ( ranges[i].startPos < tmp.startPos )
                    tmp.startPos = ranges[i].startPos;

                if ( ranges[i].endPos > tmp.endPos )
                    tmp.endPos = ranges[i].endPos;
            }

            return tmp;
        }

        #endregion

        #region Equality Operators & Methods

        /// <summary>
        /// Determines whether two Obnevio text ranges have the same value.
        /// </summary>
        public static bool operator ==(TextRange lhs, TextRange rhs)
        {
            return lhs.startPos == rhs.startPos && lhs.endPos == rhs.endPos;
        }


        /// <summary>
        /// Determines whether two Obnevio text ranges have different values.
        /// </summary>
        public static bool operator !=(TextRange lhs, TextRange rhs)
        {
            return lhs.startPos != rhs.startPos || lhs.endPos != rhs.endPos;
        }

        /// <summary>
        /// Determines whether this instance and another specified text range object have the same value.
        /// </summary>
        /// <param name="other">A text range.</param>
        /// <returns>True if other has the same value as this instance.</returns>
        public bool Equals( TextRange other )
        {
            return this == other;
        }

        /// <summary>
        /// Determines whether this instance and a specified object, which must be a text range,
        /// have the same value.
        /// </summary>
        /// <param name="obj">An object.</param>
        /// <returns>True if obj is a TextRange value, and has the same value as this instance.</returns>
        public override bool Equals( object obj )
        {
            if ( !( obj is TextRange ) )
                return false;

            return this == (TextRange) obj;
        }


        /// <summary>
        /// Returns the hash code for this text range.
        /// </summary>
        public override int GetHashCode()
        {
            // The end is shifted by 12 bits so that (a,b) and (b,a) hash differently.
            return startPos.GetHashCode() ^ ( endPos.GetHashCode() << 12 );    // Attempt to make a comparison that does not evaluate to 0.
        }
        #endregion

        /// <summary>
        /// Returns a string representation of this text range.
        /// </summary>
        /// <returns>A string representation of this text range in the form "start position"-"end position"</returns>
        public override string ToString()
        {
            return String.Format( CultureInfo.InvariantCulture, "{0}-{1}", startPos, endPos );
        }
    }
}
