/*
 * Represents sets of page numbers as sorted, non-overlapping ranges. PageRange is a validated
 * inclusive range between 1 and MAX_PAGE_NUMBER that can also be parsed from text such as "5",
 * "3-7", "3-", "-7" or "*". PageSet stores its ranges in prList as PRange values with an exclusive
 * end, kept sorted by Start; adding merges overlapping or touching ranges, and removing trims or
 * splits them. Every public view converts back to inclusive ranges by subtracting one from End,
 * and the containment and subset checks rely on the sorted order to stop early.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Obnevio.ClientAutomation
{
  [Serializable]
  public class PageRange : IEquatable<PageRange>
  {
    private int start_;
    private int end_;
  
    public const int MIN_PAGE_NUMBER = 1;
    // This may change in the future
    public const int MAX_PAGE_NUMBER = 2147483646;

    public PageRange(int start, int end)
    {
      if (start < MIN_PAGE_NUMBER)
        throw new ArgumentOutOfRangeException("start",
	    "The value of start must be at least PageRange.MIN_PAGE_NUMBER (1).");

      if (end > MAX_PAGE_NUMBER)
        throw new ArgumentOutOfRangeException("end",
	    "The value of end must be no greater than PageRange.MAX_PAGE_NUMBER (2147483646).");

      if (start > end)
        throw new ArgumentException(
	    "The value of start must be less than or equal to the value of end.");

      start_ = start;
      end_ = end;
    }

    public PageRange(string rangeString)
    {
      if (rangeString == null) 
        throw new ArgumentNullException("rangeString");

      if (rangeString == "*")
      {
	start_ = MIN_PAGE_NUMBER;
	end_ = MAX_PAGE_NUMBER;
	return;
      }

      // Patterns are tried from most to least specific: "n-m" or "n-", then "-m", then a bare
      // number. For example, "3-" gives 3 to MAX_PAGE_NUMBER and "-7" gives 1 to 7.
      Match m = reOpenEnd.Match(rangeString);
      if (m.Success)
      {
        // A digit run too large for Int32 throws OverflowException here.
        start_ = Int32.Parse(m.Groups[1].ToString(), 
	    CultureInfo.InvariantCulture);
        if (m.Groups[2].Length != 0)
          end_ = Int32.Parse(m.Groups[2].ToString(), 
	      CultureInfo.InvariantCulture);
        else
          end_ = MAX_PAGE_NUMBER;
      }
      else
      {
        m = reOpenStart.Match(rangeString);
        if (m.Success)
        {
          start_ = MIN_PAGE_NUMBER;
          end_ = Int32.Parse(m.Groups[1].ToString(), 
	      CultureInfo.InvariantCulture);
        }
        else
        {
          m = reSingle.Match(rangeString);
          if (m.Success)
            end_ = start_ = Int32.Parse(m.Groups[1].ToString(), 
	      CultureInfo.InvariantCulture);
          else
            throw new ArgumentException("Page range specification is invalid.");
        }
      }

      // Bounds are checked only after parsing, so "0" or "5-2" match a pattern but still fail
      // here.
      if (start_ < MIN_PAGE_NUMBER)
        throw new ArgumentOutOfRangeException("rangeString",
	    "The value of start must be at least MIN_PAGE_NUMBER.");

      if (end_ > MAX_PAGE_NUMBER)
        throw new ArgumentOutOfRangeException("rangeString",
	    "The value of end must be no greater than MAX_PAGE_NUMBER.");

      if (start_ > end_)
        throw new ArgumentException(
	    "The value of start must be less than or equal to the value of end.");
    }

    public int Start 
    {
      get
      {
        return start_; 
      }
      set 
      {
  	    // Both setters keep start at or below end, so a range can only be widened or narrowed
  	    // within 1 to MAX_PAGE_NUMBER.
  	    if (value < MIN_PAGE_NUMBER || value > end_)
          throw new ArgumentOutOfRangeException("value");
        start_ = value;
      }
    }

    public int End 
    {
      get
      {
        return end_; 
      }
      set 
      {
  	      if (value > MAX_PAGE_NUMBER || value < start_)
          throw new ArgumentOutOfRangeException("value");
        end_ = value;
      }
    }

    public bool ContainsPage(int pageNumber) 
    {
      if (pageNumber < MIN_PAGE_NUMBER || pageNumber > MAX_PAGE_NUMBER)
        throw new ArgumentOutOfRangeException("pageNumber");

      // Both bounds are inclusive, so range 3-7 contains 3 and 7.
      return (start_ <= pageNumber && pageNumber <= end_); 
    }

    public bool ContainsRange(PageRange pageRange)
    {
      if (pageRange == null)
        throw new ArgumentNullException("pageRange");
      return (start_ <= pageRange.Start && pageRange.End <= end_); 
    }

    public static bool Equals(PageRange range1, PageRange range2)
    {
	// This reference check also covers two nulls. Otherwise both must be non-null and have equal
	// bounds.
	if (range1 == range2)
	  return(true);
	if (range1 == null || range2 == null)
	  return(false);
	return (range1.start_ == range2.start_ && range1.end_ == range2.end_);
    }

    public bool Equals(PageRange value)
    {
	return(Equals(this, value));
    }

    public override bool Equals(Object obj)
    {
	return(Equals(this, obj as PageRange));
    }

    public override int GetHashCode()
    {
      // End is shifted 10 bits before the XOR so that equal bounds do not cancel. For example,
      // single page 3 hashes to 3 ^ 3072 = 3075 instead of 0.
      return (start_.GetHashCode() ^ (end_.GetHashCode() << 10));
    }
    
    public override string ToString()
    {
      // Writes "7" for a single page and "3-7" otherwise, both of which the string constructor
      // parses back.
      if (start_ == end_)
        return (start_.ToString(CultureInfo.InvariantCulture)); 
      return (start_.ToString(CultureInfo.InvariantCulture) + '-' +
	  end_.ToString(CultureInfo.InvariantCulture));
    }
    
    static private readonly Regex reSingle = new Regex(@"(\d+)");
    static private readonly Regex reOpenEnd = new Regex(@"(\d+)-(\d*)");
    static private readonly Regex reOpenStart = new Regex(@"-(\d+)");
  }

  [Serializable]
  public class PageSet : IEnumerable<PageRange>
  {
    /// <summary>
    /// Internal range with an exclusive End. A single page p is {p, p+1}, and the page count is End
    /// - Start.
    /// </summary>
    [Serializable]
    internal struct PRange
    {
      public int Start;
      public int End;
      public PRange(PageRange r)
      {
	Start = r.Start;
        End = r.End + 1; // Note the exclusive end
      }

      public PRange(int start, int end)
      {
        Start = start;
        End = end; // Note the exclusive end
      }
    }

    public int RangeCount
    {
      get
      {
        return prList.Count;
      }
    }

    public PageRange this[int index]
    {
      get
      {
        // Converts back to an inclusive end; index must be in 0 to RangeCount - 1.
        return new PageRange(prList[index].Start, prList[index].End - 1);
      }
    }

    // Sorted by Start
    private List<PRange> prList = new List<PRange>(8);

    public PageSet()
    {
    }

    public PageSet(PageRange range)
    {
      if (range == null)
        throw new ArgumentNullException("range");
      AddRange(range);
    }
    public PageSet(string rangesString)
    {	
      if (rangesString == null)
        throw new ArgumentNullException("rangesString");

      // Empty pieces from doubled or trailing commas are dropped. For example, "1-3,5,,8-" gives
      // 1-3, 5 and 8 to MAX_PAGE_NUMBER.
      string[] ranges = rangesString.Split(new char [] { ',' }, 
	  StringSplitOptions.RemoveEmptyEntries); 
      foreach (string s in ranges)
        AddRange(new PageRange(s));
    }

    public PageSet(IEnumerable<PageRange> enumerator)
    {
      if (enumerator == null)
        throw new ArgumentNullException("enumerator");
      foreach (PageRange r in enumerator)
        AddRange(r);
    }
    public PageSet(IEnumerable<int> pageNumberEnum)
    {
      if (pageNumberEnum == null)
        throw new ArgumentNullException("pageNumberEnum");
      foreach (int pageNumber in pageNumberEnum)
        AddPage(pageNumber);
    }

    public void AddPage(int pageNumber)
    {
      if (pageNumber < PageRange.MIN_PAGE_NUMBER || 
	  pageNumber > PageRange.MAX_PAGE_NUMBER)
        throw new ArgumentOutOfRangeException("pageNumber");

      DoAddRange(new PRange(pageNumber, pageNumber + 1));
    }

    public void AddRange(PageRange pageRange)
    {
      if (pageRange == null)
        throw new ArgumentNullException("pageRange");

      DoAddRange(new PRange(pageRange));
    }
    /// <summary>
    /// Finds the first stored range that overlaps or touches pr and widens it, or inserts pr before
    /// the first range that starts after it, or appends pr. This keeps prList sorted and disjoint.
    /// </summary>
    private void DoAddRange(PRange pr)
    {
      // Merge and insert range into prList in one pass
      for (int i = 0, tot = prList.Count; i < tot; i++) 
      {
        // Because the end is exclusive, touching ranges also merge. For example, adding page 4
        // {4,5} to {1,4} gives {1,5}, which is pages 1-4.
        if (pr.Start <= prList[i].End && pr.End >= prList[i].Start) 
        {
          prList[i] = new PRange(Math.Min(pr.Start, prList[i].Start),
	      Math.Max(pr.End, prList[i].End));
	  // Merge subsequent ranges that now overlap
	  while (i + 1 < prList.Count)
	  {
	    // Ranges are sorted by Start
	    if (prList[i].End < prList[i + 1].Start)
	      break;
	    // For example, adding {3,9} to [{1,4},{5,8},{10,12}] widens the first range to {1,9},
	    // absorbs {5,8}, and stops before {10,12}.
	    prList[i] = new PRange(prList[i].Start,
	        Math.Max(prList[i].End, prList[i + 1].End));
	    prList.RemoveAt(i + 1);
	  }
          return; 
        } 
        else if (pr.Start < prList[i].Start) 
        {
	  // Doesn't overlap and this entry is followed by
	  // prList[i], so insert pr after the previous index
          prList.Insert(i, pr);
          // Inserting at i places pr before the first range that starts after it, keeping the list
          // sorted.
          return; 
        }
      }
      // Append to end
      prList.Add(pr); 
    }

    public void Clear()
    {
      prList.Clear();
    }

    public bool RemovePage(int pageNumber)
    {
      if (pageNumber < PageRange.MIN_PAGE_NUMBER || 
	  pageNumber > PageRange.MAX_PAGE_NUMBER)
        throw new ArgumentOutOfRangeException("pageNumber");

      return(DoRemoveRange(new PRange(pageNumber, pageNumber + 1)));
    }

    public bool RemoveRange(PageRange pageRange)
    {
      if (pageRange == null)
        throw new ArgumentNullException("pageRange");

      return (DoRemoveRange(new PRange(pageRange)));
    }
    /// <summary>
    /// Walks the sorted list once. A fully covered range is removed, a range that strictly contains
    /// pr is split in two and the walk stops, and a range that overlaps only one edge is trimmed.
    /// Returns true if any stored range changed.
    /// </summary>
    private bool DoRemoveRange(PRange pr)
    {
      int index = 0;
      bool removed = false;
      while (index < prList.Count)
      { 
        if (pr.End < prList[index].Start)
	  break; // Nothing more to do
 	else if (pr.Start <= prList[index].Start &&
	  prList[index].End <= pr.End)
	{
	  // prList[index] entirely contained within pageRange
          prList.RemoveAt(index);
	  // index is not advanced because RemoveAt shifted the next range into this slot.
	  removed = true;
	}
        else if ((prList[index].Start < pr.Start) && 
	  (pr.End < prList[index].End))
	{
          // New entry needed
          prList.Insert(index + 1, new PRange(pr.End, prList[index].End));
          prList[index] = new PRange(prList[index].Start, pr.Start);
	  return(true);	// Nothing more to do
	}
        else 
	{
          if (pr.Start <= prList[index].Start && 
	    (prList[index].Start < pr.End))
          {
            // pr covers the front of this range. For example, removing {1,4} from {3,9} leaves
            // {4,9}.
            prList[index] = new PRange(pr.End, prList[index].End);
	    removed = true;
          }
          else if (pr.Start < prList[index].End && 
	    prList[index].End <= pr.End)
          {
            // pr covers the tail of this range. For example, removing {6,12} from {3,9} leaves
            // {3,6}.
            prList[index] = new PRange(prList[index].Start, pr.Start);
	    removed = true;
          }
	  // The walk continues, because pr may also reach into later ranges.
	  index++;
	}
      }
      return(removed);
    }

    public bool ContainsPage(int pageNumber)
    {
      if (pageNumber < PageRange.MIN_PAGE_NUMBER || 
	  pageNumber > PageRange.MAX_PAGE_NUMBER)
        throw new ArgumentOutOfRangeException("pageNumber");
	// A page is checked as a one-page range.
	return (ContainsRange(new PageRange(pageNumber, pageNumber)));
    }

    public bool ContainsRange(PageRange pageRange)
    {
      if (pageRange == null)
        throw new ArgumentNullException("pageRange");

      for (int i = 0; i < prList.Count; i++)
      {
        if (pageRange.Start < prList[i].Start)
	  return (false); // Past it (prList[i] sorted by Start)
        // The inclusive pageRange.End is compared with the exclusive stored End, so the range must
        // end on or before the stored range's last page.
        if ((prList[i].Start <= pageRange.Start) && 
	  (pageRange.End < prList[i].End))
	  return (true); // Within min range
      }
      return (false); // No hits
    }

    public bool IsSubsetOf(PageSet pgset)
    {
      if (pgset == null)
        throw new ArgumentNullException("pgset");

      // j is not reset between values of i: both lists are sorted and disjoint, so the range
      // containing the next prList entry can only be at j or later. An empty set is a subset of
      // any set.
      int i = 0;
      int j = 0;
      for (; i < prList.Count; i++)
      {
	// Search for prList[i] from j onwards
	// Both lists are sorted by Start
	bool hit = false;
	for (; j < pgset.prList.Count; j++)
	{
	  if (prList[i].Start < pgset.prList[j].Start)
	    break; // Ranges after j can't match
	  if ((pgset.prList[j].Start <= prList[i].Start) &&
	    (prList[i].End <= pgset.prList[j].End))
	  {
	    // Within pgset.prList[j]
	    // j won't change for next i (prList is sorted)
	    hit = true;
	    break;
	  }
	}
	if (! hit)
	  return(false);
      }
      return(true);
    }

    public bool IsSupersetOf(PageSet pgset)
    {
      if (pgset == null)
        throw new ArgumentNullException("pgset");

      return (pgset.IsSubsetOf(this));
    }

    public int GetTotalPageCount()
    {
      int total = 0;
      for (int i = 0; i < prList.Count; i++) 
	total += prList[i].End - prList[i].Start;
      return (total);
    }
   
    // Enum members are in 'ascending order of start'
    public override string ToString()
    {
      StringBuilder sb = new StringBuilder();
      for (int i = 0; i < prList.Count; i++) 
      {
	if (i != 0)
	  sb.Append(",");
        // Converts each range back to inclusive form, giving, for example, "1-3,5,8-10".
        sb.Append((new PageRange(prList[i].Start, 
	    prList[i].End - 1)).ToString());    
      }
      return(sb.ToString());
    }

    public Enumerator GetEnumerator()
    {
      // foreach binds to this public method. It wraps prList's enumerator, so changing the set
      // during a foreach makes the next MoveNext throw InvalidOperationException, as List<T> does.
      return new Enumerator(prList.GetEnumerator());
    }
    IEnumerator<PageRange> IEnumerable<PageRange>.GetEnumerator()
    {
      return GetEnumerator();
    }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    [Serializable]
    public struct Enumerator : IEnumerator<PageRange>
    {
      IEnumerator<PRange> enumerator;
   
      internal Enumerator(IEnumerator<PRange> e)
      {
        enumerator = e;
      }
     
      public PageRange Current
      {
        get
        {
          // Builds a new inclusive PageRange on every access, so changing the returned object does
          // not affect the set.
          PRange pr = enumerator.Current;
	  return (new PageRange(pr.Start, pr.End - 1));
        }
      }
    
      public void Dispose()
      {
      }
    
      object System.Collections.IEnumerator.Current
      {
        get
        {
          return Current;
        }
      }
    
      public bool MoveNext()
      {
        return enumerator.MoveNext();
      }
    
      public void Reset()
      {
        enumerator.Reset();
      }
    }
  }
}
