using System;
using System.Diagnostics.CodeAnalysis;

namespace Obnevio.RepositoryAccess
{
   /// <summary>
   /// Represents a byte range for a document stream.
   /// </summary>
   [System.SerializableAttribute()]
   [SuppressMessage("Microsoft.Design", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes")]
   [SuppressMessage("Microsoft.Usage", "CA2231:OverloadOperatorEqualsOnOverridingValueTypeEquals")]
   [SuppressMessage( "Microsoft.Design", "CA1027:MarkEnumsWithFlags" )]
   public struct StreamRange
   {
      /// <summary>
      /// The start and end are not checked against each other, so a range with an end before its
      /// start is accepted unchanged.
      /// </summary>
      private long start_;
      private long end_;

      /// <summary>
      /// Creates a new instance with the specified start and end.
      /// </summary>
      public StreamRange(long start, long end)
      {
         this.start_ = start;
         this.end_ = end;
      }
      /// <summary>
      /// Gets or sets the start of the range.
      /// </summary>
      public long Start
      {
         get { return this.start_; }
         set { this.start_ = value; }
      }
      /// <summary>
      /// Gets or sets the end of the range.
      /// </summary>
      public long End
      {
         get { return this.end_; }
         set { this.end_ = value; }
      }
      public override bool Equals(object obj)
      {
         if (!(obj is StreamRange))
            return false;
         StreamRange range = (StreamRange)obj;
         return (range.start_ == start_ && range.end_ == end_);
      }

      public override int GetHashCode()
      {
         // The end's hash is shifted by 12 bits so that equal start and end values do not cancel
         // each other through the XOR. For example, (5,5) does not hash to 0.
         return this.start_.GetHashCode() ^ (this.end_.GetHashCode() << 12);
      }

      public override string ToString()
      {
         // Formatted as "start-end", for example "0-1023", using the current culture.
         return string.Format("{0}-{1}", new Object[] { this.start_, this.end_ });
      }

      #region equality members
      /// <summary>
      /// Determines whether the specified object is equal to this object.
      /// </summary>
      public bool Equals( [SuppressMessage( "Microsoft.Usage", "CA2231:OverloadOperatorEqualsOnOverridingValueTypeEquals" )] StreamRange other )
      {
         // This typed overload compares fields through the == operator without boxing, and it
         // matches Equals(object).
         return this == other;
      }
      /// <summary>
      /// Determines whether the specified range objects are equal.
      /// </summary>
      public static bool operator ==( StreamRange lhs , StreamRange rhs )
      {
         return lhs.start_ == rhs.start_ && lhs.end_ == rhs.end_;
      }
      /// <summary>
      /// Determines whether the specified range object is equal to this object.
      /// </summary>
      public static bool operator !=( StreamRange lhs , StreamRange rhs )
      {
         return lhs.start_ != rhs.start_ || lhs.end_ != rhs.end_;
      }
      #endregion
   }
}
