using System;

namespace Obnevio.RepositoryAccess
{
	/// <summary>
	/// Represents a single hit from a phrase-level search.
	/// </summary>
	/// <remarks>
	/// <para>
	/// The <see cref="Context"/> member is a string containing the
	/// text before any highlighting of the search term. <b>Context</b> 
	/// is most likely to be useful when <see cref="HitType"/> is 
	/// <b>PageContent</b>, in which case it contains OCR text from 
	/// the current page. If <see cref="HitType"/> is not 
	/// <b>PageContent</b> and <see cref="IsAnnotationHit"/> is true, 
	/// then <b>Context</b> contains the page text where the 
	/// annotation occurred, not the annotation text itself. 
	/// </para>
	/// </remarks>
	[Serializable]
	public sealed class ContextHit
	{
		///<summary>
		///Type of hit for this particular term context.
		///</summary>
		public HitType HitType
		{
			get;
			internal set;
		}

		///<summary>
		///Whether this term context is found in page text or in an annotation.
		///</summary>
		public Boolean IsAnnotationHit
		{
			get
			{
				// Only note, callout and text box hits are annotation hits; page content and
				// field hits are not.
				return HitType == HitType.Note || HitType == HitType.Callout || HitType == HitType.TextBox;
			}
		}

		///<summary>
		///ID of annotation for this term context, if it is an annotation hit.
		///</summary>
		public Int32 AnnotationId
		{
			get;
			// Only meaningful when IsAnnotationHit is true.
			internal set;
		}

		///<summary>
		///Page number of this term context.
		///</summary>
		public Int32 PageNumber
		{
			get;
			internal set;
		}

		///<summary>
		///Offset of this term context on the page.
		///</summary>
		public Int32 PageOffset
		{
			get;
			internal set;
		}

		///<summary>
		///String representation of this term context.
		///</summary>
		public String Context
		{
			get;
			internal set;
		}

		///<summary>
		///Offset of a highlighted phrase within this term context.
		///</summary>
		/// <remarks>
		/// <para>
		/// The phrase itself can be found by extracting the substring of 
		/// Context beginning at Highlight1Offset and ending at Highlight1Offset 
		/// + Highlight1Length.
		/// </para>
		/// </remarks>
		public Int32 Highlight1Offset
		{
			get;
			internal set;
		}

		///<summary>
		///Length of a highlighted phrase within this term context.
		///</summary>
		public Int32 Highlight1Length
		{
			get;
			internal set;
		}

		///<summary>
		///Deprecated.
		///</summary>
		public Int32 Highlight2Offset
		{
			get;
			internal set;
		}

		///<summary>
		///Deprecated.
		///</summary>
		public Int32 Highlight2Length
		{
			get;
			internal set;
		}

		///<summary>
		///Width of the hit on the page, in 1/72nds of an inch.
		///</summary>
		public Int32 HitWidth
		{
			// 72 units make one inch, so 144 is two inches.
			get;
			internal set;
		}

		///<summary>
		///If there were multiple hits of any kind on this page, this field is the total number of hits of that kind.
		///</summary>
		/// <remarks>
		/// <para>
		/// In particular, if the set <see cref="SearchOptions.SearchContext"/> contains 
		/// <b>SearchContextFlags.SummarizeHits</b>, then the field value will be the 
		/// total number of matches for the query on the current page,
		/// including all instances of all words and phrases that match.
		/// </para>
		/// <para>
		/// Generally it will be between one and the length of <see cref="QueryResult.Hits"/>.
		/// If the search is of plain text, rich text, or RTF, it is possible that it will be
		/// more than zero and less than one because some matching hits are not extracted
		/// due to the complex formatting. For such a hit, the <see cref="ContextHit"/>'s
		/// context is an empty string.
		/// </para>
		/// </remarks>
		public Int32 EdocHitCount
		{
			// Filled in by the search code; this class does not check its range.
			get;
			internal set;
		}

		///<summary>
		///If there were multiple field hits on this page, this field is the count of that hit.
		///</summary>
		public Int32 FieldHitCount
		{
			get;
			internal set;
		}

		///<summary>
		///If the hit was found on a field, this field is the name of the field.
		///</summary>
		public String FieldName
		{
			get;
			internal set;
		}
	}
}
