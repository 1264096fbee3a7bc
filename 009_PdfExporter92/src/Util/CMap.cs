/*
 * Maps two-byte character codes to Unicode using the bfrange entries of a CMap definition. The
 * constructor parses every beginbfrange block into a sorted dictionary of code ranges and start
 * values. ToUnicode looks up each code with a one-code key, which the shared comparer matches to
 * its enclosing range and reports through its FoundMatch event.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
 
namespace PdfExporter92.Util
{
	class CMap
	{
		private CMapComparer m_comp;
		private SortedDictionary<CMapEndPoints, int> m_cmapData;
		public CMap(byte[] definition)
		{
			m_comp =new CMapComparer();
			m_cmapData = new SortedDictionary<CMapEndPoints, int>(m_comp);
			ParseDefinition(definition);
		}
 
		public string ToUnicode(string text)
		{
			StringBuilder result = new StringBuilder();
			// Reads the text two characters at a time, each taken as one byte, high byte first, so
			// the length is expected to be even.
			for (int i = 0; i < text.Length; i += 2)
			{
				byte b1 = (byte)text[i];
				byte b2 = (byte)text[i+1];
 
				char unicodeCharacter = (char)ToUnicode((b1 << 8) + b2);
				result.Append(unicodeCharacter);
			}
			return result.ToString();
		}
 
		private int ToUnicode(int ch)
		{
			CMapEndPoints? realEndPoints = null;
 
			// Captures the range key that the comparer reports, since TryGetValue returns only the
			// value and not the stored key.
			CMapComparer.FoundMatchDelegate deleg = delegate(CMapEndPoints end)
			{
				realEndPoints = end;
			};
 
			m_comp.FoundMatch += deleg;
			try
			{
				int unicodeStart;
				if (m_cmapData.TryGetValue(new CMapEndPoints(ch, ch), out unicodeStart))
				{
					if (!realEndPoints.HasValue)
						throw new Exception("Error: assert realEndPoints.HasValue");
					// Example: a range 0x0010-0x0015 starting at 0x0041 turns code 0x0012 into
					// 0x0041 + 2 = 0x0043.
					return unicodeStart + (ch - realEndPoints.Value.Begin);
				}
			}
			finally
			{
				m_comp.FoundMatch -= deleg;
			}
			// Codes outside every range are returned unchanged.
			return ch;
		}
 
		void ParseDefinition(byte[] def)
		{
			string str = new string(Encoding.ASCII.GetChars(def));
			// Splitting on non-word characters and angle brackets leaves the keywords and hex
			// operands as separate tokens.
			string[] parts = Regex.Split(str, @"[\W<>]+");
 
			for (int iPart = 0; iPart < parts.Length; iPart++)
			{
				string part = parts[iPart];
				if (string.IsNullOrEmpty(part))
					continue;
				if (part == "beginbfrange")
				{
					++iPart;
					while (parts[iPart] != "endbfrange")
					{
						// Each entry is three hex tokens: first code, last code, Unicode start.
						string beginRange = parts[iPart++];
						string endRange = parts[iPart++];
						string unicodeStart = parts[iPart++];
						m_cmapData.Add(
							new CMapEndPoints(
								Int32.Parse(beginRange, NumberStyles.HexNumber),
								Int32.Parse(endRange, NumberStyles.HexNumber)),
								Int32.Parse(unicodeStart, NumberStyles.HexNumber));
					}
				}
			}
		}
 
	}
 
	class CMapComparer : IComparer<CMapEndPoints>
	{
		public delegate void FoundMatchDelegate(CMapEndPoints endPoint);
 
		public event FoundMatchDelegate FoundMatch;
 
		#region IComparer<CMapEndPoints> Members
 
		public int Compare(CMapEndPoints x, CMapEndPoints y)
		{
			// Begin decides order. Two keys with the same Begin compare equal, and so does a
			// single code that lies inside the other key's range.
			int ret = x.Begin - y.Begin;
			// A one-code key that lies inside the other key's range compares equal, which lets a
			// lookup key find its range.
			if ((x.Begin == x.End && x.Begin >= y.Begin && x.Begin <= y.End) ||
				(y.Begin == y.End && y.Begin >= x.Begin && y.Begin <= x.End))
				ret = 0;
			if (ret == 0 && FoundMatch != null)
			{
				//Some entries in the cmap provide ranges for the actual
				//allowed values, others on the other hand map a single entry
				//The event handler needs to know which one is the *real* one
				if (x.Begin != x.End)
					FoundMatch(x);
				else
					FoundMatch(y);
			}
			return ret;
		}
 
		#endregion
	}
 
	struct CMapEndPoints
	{
		public CMapEndPoints(int begin, int end)
		{
			Begin = begin;
			End = end;
		}
		public int Begin;
		public int End;
	}
}
