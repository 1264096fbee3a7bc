using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using Obnevio.RepositoryAccess.Properties;
using System.Collections;
using System.Collections.Generic;

namespace Obnevio.RepositoryAccess
{
	//==========================================================================
	//
	//  class PageRange
	//
	//==========================================================================

	/// <summary>
	/// A page range comprises a range of adjacent pages, with start and end
	/// page numbers.  
	/// </summary>
	[Serializable]
	public class PageRange
	{
		/// <summary>
		/// Represents the minimum page number, set to 1.
		/// </summary>
		public const int MIN_PAGE_NUMBER = 1;

		/// <summary>
		/// Represents the maximum page number, set to 2147483646.
		/// </summary>
		public const int MAX_PAGE_NUMBER = Int32.MaxValue - 1;

		private int start_;
		private int end_;

		/// <summary>
		/// Initializes a <see cref="PageRange"/> instance with the specified starting and ending page numbers.
		/// <para>
		/// The minimum page number is <see cref="PageRange.MIN_PAGE_NUMBER"/>, and the maximum page number
		/// is <see cref="PageRange.MAX_PAGE_NUMBER"/>.
		/// </para>
		/// </summary>
		/// <param name="start">The beginning page number in the range.</param>
		/// <param name="end">The ending page number in the range.</param>
		/// <exception cref="ArgumentOutOfRangeException">
		/// <para>
		/// If <paramref name="start"/> is less than <see cref="PageRange.MIN_PAGE_NUMBER"/>, or greater
		/// than end.
		/// </para>
		///	<para>
		/// -or-
		/// </para>
		/// <para>
		/// If <paramref name="end"/> is greater than <see cref="PageRange.MAX_PAGE_NUMBER"/>.
		/// </para>
		/// </exception>
		public PageRange(int start, int end)
		{
			// The constructor checks start against the minimum, end against the maximum, and then
			// their order.
			if ( start < MIN_PAGE_NUMBER )
				throw new ArgumentOutOfRangeException("start", "The value of start must be at least PageRange.MIN_PAGE_NUMBER (1).");
			if ( end > MAX_PAGE_NUMBER )
				throw new ArgumentOutOfRangeException("end", "The value of end must be no greater than PageRange.MAX_PAGE_NUMBER (2147483646).");
			if ( start > end )
				throw new ArgumentException("The value of start must be less than or equal to the value of end.");

			start_ = start;
			end_   = end;
		}

		//------------
		// reOpenEnd: pattern that represents Nth or Nth-onwards
		//------------
		static readonly Regex reOpenEnd = new Regex(@"(\d+)-(\d*)");

		//------------
		// reOpenStart
		//------------
		static readonly Regex reOpenStart = new Regex(@"-(\d+)");

		//------------
		// reSingle
		//------------
		static readonly Regex reSingle = new Regex(@"(\d+)");
		
		// ==========================
		// ctor
		//
		/// <summary>
		/// Constructs a page range from a string specification.
		/// </summary>
		/// <param name="rangeString">
		/// Page ranges are represented as a string of page number and "-"(for instance: "1-100"). 
		/// To describe an open-ended page range, we could just imply the missing number (for instance: "10-" or "-20"). 
		/// If this string is "*", it refers to the entire set of pages.  If the range is only a single page, 
		/// "N", its value will be N-N (not simply N).  
		/// </param>
		public PageRange(string rangeString)
		{
			// Parsing order matters: "N-" or "N-M", then "-M", then a plain number. Each pattern
			// is unanchored, so the first digits found anywhere in the string are used.
			if ( rangeString == null )
				throw new ArgumentNullException("rangeString");
			if ( rangeString == "*" )
			{
				start_ = MIN_PAGE_NUMBER;
				end_ = MAX_PAGE_NUMBER;
				return;
			}
			Match m = reOpenEnd.Match(rangeString);
			if ( m.Success )
			{
				// A group of digits too large for an int makes Int32.Parse throw an
				// OverflowException.
				start_ = Int32.Parse(m.Groups[1].ToString(), CultureInfo.InvariantCulture);
				if ( m.Groups[2].Length > 0 )
					end_ = Int32.Parse(m.Groups[2].ToString(), CultureInfo.InvariantCulture);
				else
					end_ = MAX_PAGE_NUMBER;
			}
			else
			{
				m = reOpenStart.Match( rangeString );
				if ( m.Success )
				{
					// "-20" means from the first page, 1, through 20.
					start_ = 1;
					end_   = Int32.Parse(m.Groups[1].ToString(), CultureInfo.InvariantCulture);
				}
				else
				{
					m = reSingle.Match( rangeString );
					if ( m.Success )
						end_ = start_ = Int32.Parse(m.Groups[1].ToString(), CultureInfo.InvariantCulture);
					else
						throw new  ArgumentException ("Page range specification is invalid.");
				}
			}

			// The limits are checked after parsing, so "0-5" and "9-3" are rejected here and not
			// by the regexes.
			if ( start_ < MIN_PAGE_NUMBER )
				throw new ArgumentOutOfRangeException("rangeString", "The value of start must be at least MIN_PAGE_NUMBER.");
			if ( end_ > MAX_PAGE_NUMBER )
				throw new ArgumentOutOfRangeException("rangeString", "The value of end must be no greater than MAX_PAGE_NUMBER.");
			if ( start_ > end_ )
				throw new ArgumentException("The value of start must be less than or equal to the value of end.");
		}
		
		// ==========================
		// Start
		//
		/// <summary>
		/// The first page number in the range.
		/// </summary>
		/// <value>
		/// A value that represents the frist page number in the range.
		/// </value>
		public int Start
		{
			get {return start_;}
			set 
			{
				// The start must stay at least 1 and no greater than the current end. To widen a
				// range past its end, set End first.
				if ( value < 1 || value > end_ )
					throw new ArgumentOutOfRangeException("value");
				start_ = value;
			}
		}

		// ==========================
		// End
		//
		/// <summary>
		/// The last page number in the range.
		/// </summary>
		/// <value>
		/// A value that represents the last page number in the range.
		/// </value>
		public int End
		{
			get {return end_;}
			set 
			{
				// The end must not go below the current start. To move a range lower, set Start
				// first.
				if ( value > MAX_PAGE_NUMBER || value < start_ )
					throw new ArgumentOutOfRangeException("value");
				end_ = value;
			}
		}

		/// <summary>
		/// Determines whether this range contains a specified page number.
		/// </summary>
		/// <param name="pageNumber">
		/// The page number.
		/// </param>
		/// <returns>
		/// True if this range contains <paramref name="pageNumber"/>. Otherwise false.
		/// </returns>
		/// <exception cref="ArgumentOutOfRangeException">
		/// If <paramref name="pageNumber"/> is less than <see cref="PageRange.MIN_PAGE_NUMBER"/> or
		/// greater than <see cref="PageRange.MAX_PAGE_NUMBER"/>.
		/// </exception>
		public bool ContainsPage(int pageNumber)
		{
			if ( pageNumber < MIN_PAGE_NUMBER || pageNumber > MAX_PAGE_NUMBER )
				throw new ArgumentOutOfRangeException("pageNumber");
			return start_ <= pageNumber && pageNumber <= end_;
		}

		/// <summary>
		/// Determines whether this range contains a range of page numbers specified by a <see cref="PageRange"/> instance.
		/// </summary>
		/// <param name="pageRange">
		/// The range of page numbers.
		/// </param>
		/// <returns>
		/// True if this range contains <paramref name="pageRange"/>. Otherwise false.
		/// </returns>
		/// <exception cref="ArgumentNullException">
		/// If <paramref name="pageRange"/> is null.
		/// </exception>
		public bool ContainsRange(PageRange pageRange)
		{
			if ( pageRange == null )
				throw new ArgumentNullException("pageRange");
			return start_ <= pageRange.Start && pageRange.End <= end_;
		}

		/// <summary>
		/// Determines whether the two specified page ranges are equal.
		/// </summary>
		/// <param name="range1">The first page range to test.</param>
		/// <param name="range2">The second page range to test.</param>
		/// <returns>True if both page ranges are the same object or 
		/// contain the same starting and ending page numbers. Otherwise, 
		/// false.
		/// </returns>
		public static bool Equals(PageRange range1, PageRange range2)
		{
			if ( Object.ReferenceEquals(range1, range2) )
				return true;
			// Reached only when the two differ, so a single null makes them unequal.
			if ( range1 == null || range2 == null )
				return false;
			return range1.start_ == range2.start_ && range1.end_ == range2.end_;
		}

		/// <summary>
		/// Determines whether the specified object is equal to the current page range.
		/// </summary>
		/// <param name="obj">The object to compare with the current range.</param>
		/// <returns>True if <paramref name="obj"/> is the same object or 
		/// contains the same starting and ending page numbers as the current page range. Otherwise, 
		/// false.
		/// </returns>
		public override bool Equals(object obj)
		{
			return Equals(this, obj as PageRange);
		}

		/// <summary>
		/// Determines whether the current page range is equal to the specified page range.
		/// </summary>
		/// <param name="value">The <see cref="PageRange"/> to compare with the current range.</param>
		/// <returns>True if the current page range and <paramref name="value"/> are the same object or 
		/// contain the same starting and ending page numbers. Otherwise, 
		/// false.
		/// </returns>
		public bool Equals(PageRange value)
		{
			return Equals(this, value);
		}

		/// <summary>
		/// Returns a hash code for the current page range object.
		/// </summary>
		/// <returns>A 32-bit signed integer hash code.</returns>
		public override int GetHashCode()
		{
			// Shifting end by 10 bits keeps ranges such as 1-2 and 2-1 from hashing alike, which a
			// plain XOR would do.
			return start_.GetHashCode() ^ (end_.GetHashCode() << 10);
		}
		
		

		/// <summary>
		/// Returns the current page range as a string specification. 
		/// </summary>
		/// <returns>
		/// A string representation of the current page range.
		/// </returns>
		public override string ToString()
		{
			// A single page prints as "N", which the string constructor reads back as N-N.
			if ( start_ == end_ )
				return start_.ToString(CultureInfo.InvariantCulture);
			return start_.ToString(CultureInfo.InvariantCulture) + "-" + end_.ToString(CultureInfo.InvariantCulture);
		}
	} // PageRange

	//==========================================================================
	//
	// class PageSet
	//
	//==========================================================================

	/// <summary>
	/// A page set is a collection of page ranges, sorted in increasing order.  Overlapping ranges are not permitted.
	/// </summary>
	[Serializable]
	public class PageSet : IEnumerable<PageRange>
	{
		// ==========================
		// PageSet ctor
		//
		//
		/// <summary>
		/// Initializes a new instance of the PageSet class.
		/// </summary>
		public PageSet() {}

		/// <summary>
		/// Initializes a new instance of the PageSet class with the specified page range.
		/// </summary>
		/// <param name="range">The initial pages to insert into the set.</param>
		public PageSet(PageRange range)
		{
			if ( range == null )
				throw new ArgumentNullException("range");
			AddRange(range);
		}

		/// <summary>
		/// Initializes a new instance of the PageSet class with the specified string specification.
		/// </summary>
		/// <param name="rangesString">
		/// Page ranges are represented as a string of page number and "-" (for instance: "1-100").
		/// To describe an open-ended page range, we could just imply the missing number (for instance: "10-" or "-20"). 
		/// If this string is "*", it refers to the entire set of pages.  If the range is only a single page, 
		/// "N", its value will be N-N (not simply N).  To describe the collection of pages, we just put a "," between 
		/// the ranges, for instance: "1-10,20,31-".
		/// </param>
		public PageSet(string rangesString)
		{
			if ( rangesString == null )
				throw new ArgumentNullException("rangesString");
			// Empty pieces are dropped, so "1,,3" and an empty string both parse; an empty string
			// gives an empty set.
			string[] rangeArray = rangesString.Split( new char[]{','}, StringSplitOptions.RemoveEmptyEntries );
			foreach ( string rangeStr in rangeArray )
			{
				AddRange(new PageRange(rangeStr));
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="PageSet"/> class with 
		/// the specified collection of page ranges.
		/// </summary>
		public PageSet(IEnumerable<PageRange> enumerator)
		{
			if ( enumerator == null )
				throw new ArgumentNullException("enumerator");
			foreach ( PageRange range in enumerator )
				AddRange(range);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="PageSet"/> class with 
		/// the specified collection of page IDs.
		/// </summary>
		/// <exception cref="ArgumentNullException">
		/// If <paramref name="pageNumberEnum"/> is null.
		/// </exception>
		/// <exception cref="ArgumentException">
		/// If <paramref name="pageNumberEnum"/> contains a value that is greater than
		/// <see cref="PageRange.MAX_PAGE_NUMBER"/> or less than <see cref="PageRange.MIN_PAGE_NUMBER"/>.
		/// </exception>
		public PageSet(IEnumerable<int> pageNumberEnum)
		{
			if ( pageNumberEnum == null )
				throw new ArgumentNullException("pageNumberEnum");
			// Each page is merged with its neighbours, so 1,2,3 becomes the single range 1-3.
			foreach ( int pageNumber in pageNumberEnum )
				AddPage(pageNumber);
		}

		// PRange struct: 
		//	internal use.  A struct which is used to represent a page range,
		//		the range is arranged from [Start .. End)
		//	
		//
		[Serializable]
		internal struct PRange 
		{
			public int Start, End;
			public PRange(PageRange r) 
			{
				// PageRange.End is inclusive and PRange.End is exclusive; 5-7 is stored as [5,8).
				// MAX_PAGE_NUMBER is one below Int32.MaxValue, so End + 1 cannot overflow.
				Start = r.Start; End = r.End + 1;
			}
			public PRange(int start, int end)
			{
				Start = start; End = end;
			}
		}

		//-----------------
		// prList
		//  maintains the page ranges, in increasing order
		private List<PRange> prList = new List<PRange>(8);

		/// <summary>
		/// Gets the number of ranges in this PageSet.
		/// </summary>
		public int RangeCount
		{
			get { return prList.Count; }
		}

		/// <summary>
		/// Adds a page number to the <see cref="PageSet"/> instance. 
		/// </summary>
		/// <param name="pageNumber">
		/// The page number to be added.
		/// </param>
		/// <seealso cref="RemovePage(int)"/>
		/// <exception cref="ArgumentException">
		/// If <paramref name="pageNumber"/> is less than <see cref="PageRange.MIN_PAGE_NUMBER"/> or greater
		/// than <see cref="PageRange.MAX_PAGE_NUMBER"/>.
		/// </exception>
		public void AddPage(int pageNumber)
		{
			if ( pageNumber < PageRange.MIN_PAGE_NUMBER || pageNumber > PageRange.MAX_PAGE_NUMBER )
				throw new ArgumentOutOfRangeException("pageNumber");
			// A single page is the half-open range [n, n+1).
			DoAddRange(new PRange(pageNumber, pageNumber + 1));
		}

		// =========================
		// AddRange
		//
		//
		/// <summary>
		/// Adds a page range to this PageSet. 
		/// </summary>
		/// <param name="pageRange">The page range to add to the PageSet</param>
		/// <see cref="PageSet.RemoveRange(PageRange)"/>
		public void AddRange(PageRange pageRange)
		{
			if ( pageRange == null )
				throw new ArgumentNullException("pageRange");
			DoAddRange(new PRange(pageRange));
		}

		private void DoAddRange(PRange pr)
		{
			// The loop finds the first stored range that overlaps or touches pr, or the first one
			// that starts after it.
			for ( int i = 0, n = prList.Count; i < n; i++ ) 
			{
				// The test uses <= and >=, so touching ranges merge as well: [1,3) and [3,5)
				// become [1,5).
				if ( pr.Start <= prList[i].End && pr.End >= prList[i].Start ) 
				{
					prList[i] = new PRange(Math.Min(pr.Start, prList[i].Start), Math.Max(pr.End, prList[i].End));
					// The widened range may now reach later ranges, so those are folded in until a
					// gap is found.
					while ( i + 1 < prList.Count ) 
					{
						if ( prList[i].End < prList[i + 1].Start )
							break;
						prList[i] = new PRange( prList[i].Start, Math.Max(prList[i].End, prList[i + 1].End));
						prList.RemoveAt(i + 1);
					}
					return;
				}
				// No overlap so far and pr starts before this range, so inserting here keeps the
				// list sorted.
				if ( pr.Start < prList[i].Start ) 
				{
					prList.Insert(i, pr);
					return;
				}
			}
			// pr lies after every stored range, or the list is empty.
			prList.Add(pr);
		}

		/// <summary>
		/// Removes all page ranges from this PageSet.
		/// </summary>
		/// <see cref="PageSet.RemovePage(int)"/>
		/// <see cref="PageSet.RemoveRange(PageRange)"/>
		public void Clear()
		{
			prList.Clear();
		}

		/// <summary>
		/// Removes a specific page number from the PageSet.
		/// </summary>
		/// <param name="pageNumber">The page number to remove from the PageSet.</param>
		/// <returns>True if the page number was located in the PageSet and successfully removed.  Otherwise, false.</returns>
		/// <remarks>
		/// If the page number to remove is not present in this PageSet, the PageSet is unchanged and this method simply returns false.
		/// </remarks>
		/// <exception cref="ArgumentOutOfRangeException">
		/// If <paramref name="pageNumber"/> is less than <see cref="PageRange.MIN_PAGE_NUMBER"/> or greater
		/// than <see cref="PageRange.MAX_PAGE_NUMBER"/>.
		/// </exception>
		/// <see cref="PageSet.AddPage(int)"/>
		public bool RemovePage(int pageNumber)
		{
			if ( pageNumber < PageRange.MIN_PAGE_NUMBER || pageNumber > PageRange.MAX_PAGE_NUMBER )
				throw new ArgumentOutOfRangeException("pageNumber");
			return DoRemoveRange(new PRange(pageNumber, pageNumber + 1));
		}

		/// <summary>
		/// Removes a specified range from this PageSet.
		/// </summary>
		/// <remarks>
		/// If the ranges to remove are not present in this PageSet, the PageSet 
		/// is unchanged and this method simply returns false.
		/// </remarks>
		/// <param name="pageRange">The page range to remove from the PageSet.</param>
		/// <returns>True if the range was successfully removed.  Otherwise false.</returns>
		/// <see cref="PageSet.AddRange(PageRange)"/>
		public bool RemoveRange(PageRange pageRange)
		{
			if ( pageRange == null )
				throw new ArgumentNullException("pageRange");
			return DoRemoveRange(new PRange(pageRange));
		}

		// DoRemoveRange
		//  Arguments:
		//	  pr specifies the range removed (from [pr.Start .. pr.End))
		//	  This should be the value maintained in prList, i.e. the
		//	  range should be arranged from [Start .. End).
		private bool DoRemoveRange(PRange pr)
		{
			// pr is half-open. Each stored range is either dropped, split, or trimmed at its front
			// or back.
			int i = 0;
			bool ret = false;
			while ( i < prList.Count )
			{
				// Later ranges all start beyond pr. The test is strict, so a range starting
				// exactly at pr.End is still checked, and no branch changes it.
				if ( pr.End < prList[i].Start )
					break;
				if ( pr.Start <= prList[i].Start && prList[i].End <= pr.End )
				{
					// pr contains prList[i]
					prList.RemoveAt(i);
					ret = true;
				}
				else
				{
					// pr lies strictly inside the range, so the range is split into [Start,
					// pr.Start) and [pr.End, End). Removing page 5 from [1,10) gives [1,5) and
					// [6,10).
					if ( prList[i].Start < pr.Start && pr.End < prList[i].End )
					{
						// prList[i] contains pr
						prList.Insert(i + 1, new PRange(pr.End, prList[i].End));
						prList[i] = new PRange(prList[i].Start, pr.Start);
						// No other range can overlap pr, so the method can return at once.
						return true;
					}
					else if ( pr.Start <= prList[i].Start && prList[i].Start < pr.End )
					{
						// pr covers the front of the range, so the range now starts at pr.End.
						prList[i] = new PRange(pr.End, prList[i].End);
						ret = true;
					}
					else if ( pr.Start < prList[i].End && prList[i].End <= pr.End )
					{
						// pr covers the back of the range, so the range now ends at pr.Start.
						prList[i] = new PRange(prList[i].Start, pr.Start);
						ret = true;
					}
					i++;
				}
			} // while
			return ret;
		}

		/// <summary>
		/// Determines whether a specified page is contained in this PageSet.
		/// </summary>
		/// <param name="pageNumber">The page number to test.</param>
		/// <returns>True if the page number is contained in the PageSet.  Otherwise, false.</returns>
		/// <exception cref="ArgumentOutOfRangeException">
		/// If <paramref name="pageNumber"/> is less than <see cref="PageRange.MIN_PAGE_NUMBER"/> or greater
		/// than <see cref="PageRange.MAX_PAGE_NUMBER"/>.
		/// </exception>
		public bool ContainsPage(int pageNumber)
		{
			if ( pageNumber < PageRange.MIN_PAGE_NUMBER || pageNumber > PageRange.MAX_PAGE_NUMBER )
				throw new ArgumentOutOfRangeException("pageNumber");
			// A single page is tested as the one-page range n-n.
			return ContainsRange( new PageRange( pageNumber, pageNumber ) );
		}

		/// <summary>
		/// Determines whether a specified page range is contained in this PageSet.
		/// </summary>
		/// <param name="pageRange">The page range to test.</param>
		/// <returns>True if the page range is contained in the PageSet.  Otherwise, false.</returns>
		/// <exception cref="ArgumentNullException">
		/// If <paramref name="pageRange"/> is null.
		/// </exception>
		public bool ContainsRange(PageRange pageRange)
		{
			if ( pageRange == null )
				throw new ArgumentNullException("pageRange");
			for ( int i = 0; i < prList.Count; i++ )
			{
				// The list is sorted, so once a range starts after the query's start, no later
				// range can hold it.
				if ( pageRange.Start < prList[i].Start )
					return false;
				// pageRange.End is inclusive and PRange.End is exclusive, so < is the correct
				// test. The query must lie inside a single stored range, which works because
				// touching ranges are always merged.
				if ( prList[i].Start <= pageRange.Start && pageRange.End < prList[i].End )
					return true;
			}
			return false;
		}

		/// <summary>
		/// Determines whether PageSet is a subset of argument PageSet.
		/// </summary>
		/// <param name="pgset">The PageSet to compare to this PageSet</param>
		/// <returns>True if every page in PageSet appears in the argument
		/// pgset; otherwise, false</returns>
		/// <exception cref="ArgumentNullException">
		/// If <paramref name="pgset"/> is null.
		/// </exception>
		public bool IsSubsetOf(PageSet pgset)
		{
			if ( pgset == null )
				throw new ArgumentNullException( "pgset" );
			int i = 0;
			int j = 0;
			// Both lists are sorted and merged, so each range here must fit inside one range of
			// pgset. The search resumes at the last match j instead of starting over.
			for ( ; i < prList.Count; i++ )
			{
				bool ok = false;
				for ( int k = j; k < pgset.prList.Count; k++ )
				{
					// pgset ranges from here on start after this range's start, so none can
					// contain it.
					if ( prList[i].Start < pgset.prList[k].Start )
						break;
					if ( pgset.prList[k].Start <= prList[i].Start && prList[i].End <= pgset.prList[k].End )
					{
						j = k;
						ok = true;
						break;
					}
				}
				if ( !ok )
					return false;
			}
			// An empty set is a subset of any set.
			return true;
		}

		/// <summary>
		/// Determines whether PageSet is a superset of argument PageSet.
		/// </summary>
		/// <param name="pgset">The PageSet to compare to this PageSet</param>
		/// <returns>True if every page in PageSet occurs in argument pgset; otherwise, false</returns>
		/// <exception cref="ArgumentNullException">
		/// If <paramref name="pgset"/> is null.
		/// </exception>
		public bool IsSupersetOf(PageSet pgset)
		{
			if ( pgset == null )
				throw new ArgumentNullException( "pgset" );
			return pgset.IsSubsetOf(this);
		}
		
		/// <summary>
		/// Returns the number of pages included in this PageSet.
		/// </summary>
		/// <returns>The number of pages included in this PageSet.</returns>
		public int GetTotalPageCount()
		{
			int pageCount = 0;
			for ( int i = 0; i < prList.Count; i++ )
			{
				// Half-open ranges make End - Start the page count, so [5,8) adds 3. The sum can
				// overflow int for very large ranges such as "*".
				pageCount += prList[i].End - prList[i].Start;
			}
			return pageCount;
		}

		/// <summary>
		/// Returns the Nth PageRange in the set.
		/// </summary>
		/// <param name="index">The index, from 0.</param>
		/// <returns>The PageRange identified by the index.</returns>
		public PageRange this[int index]
		{
			// The inclusive end is End - 1, and an out-of-range index throws from the list.
			get { return new PageRange(prList[index].Start, prList[index].End - 1); }
		}

		/// <summary>
		/// Returns the current PageSet as a string specification.
		/// </summary>
		/// <returns>
		/// A string representation of the current page set.
		/// </returns>
		public override string ToString()
		{
			StringBuilder buf = new StringBuilder();
			for ( int i = 0; i < prList.Count; i++ )
			{
				if ( i != 0 )
					buf.Append(",");
				// Single-page ranges print as "N", so the output parses back to the same set
				// through the string constructor.
				buf.Append(new PageRange(prList[i].Start, prList[i].End - 1).ToString());
			}
			return buf.ToString();
		}

		/// <summary>
		/// Returns the enumerator for this PageSet, so it can be used in a foreach loop.
		/// </summary>
		/// <returns>An enumerator for this PageSet.</returns>
		public Enumerator GetEnumerator()
		{
			// The wrapped List enumerator throws if the set changes during a foreach.
			return new Enumerator(prList.GetEnumerator());
		}
		
		/// <summary>
		/// Enumerator implementation used in foreach loops on a PageSet.
		/// </summary>
		/// <remarks>
		/// This implementation of IEnumerator is cautious of changes made
		/// in the underlying collection (PageSet).
		/// </remarks>
		[Serializable]
		public struct Enumerator : IEnumerator<PageRange>
		{
			internal Enumerator(IEnumerator<PRange> e)
			{
				enumerator = e;
			}

			private IEnumerator<PRange> enumerator;

			/// <summary>
			/// Returns the enumerated PageRange.
			/// </summary>
			public PageRange Current
			{
				// A new PageRange is built for each item, so changing it does not affect the set.
				get { PRange range = enumerator.Current; return new PageRange(range.Start, range.End - 1); }
			}

			/// <summary>
			/// Does nothing.
			/// </summary>
			public void Dispose() { }

			object System.Collections.IEnumerator.Current
			{
				get { return Current; }
			}

			/// <summary>
			/// Advances to the next element in the collection.
			/// </summary>
			public bool MoveNext()
			{
				return enumerator.MoveNext();
			}

			/// <summary>
			/// Resets the enumerator for the collection.
			/// </summary>
			public void Reset()
			{
				enumerator.Reset();
			}
		}

		#region IEnumerable<PageRange> Members

		IEnumerator<PageRange> IEnumerable<PageRange>.GetEnumerator()
		{
			return GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		#endregion
	}
}
