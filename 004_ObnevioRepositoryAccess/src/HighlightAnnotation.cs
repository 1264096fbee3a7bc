using Obnevio.RepositoryAccess.Common;
using System;

namespace Obnevio.RepositoryAccess
{
	/// <summary>
	/// Represents a highlight annotation.
	/// </summary>
	[Serializable]
	public class HighlightAnnotation : TextAnnotation
	{
		#region Constructors

		/// <summary>
		/// Creates a highlight annotation with the default highlight color.
		/// </summary>
		public HighlightAnnotation()
		{
			AnnotationType = AnnotationType.Highlight;
			
			// A new highlight starts yellow until a colour is assigned.
			color_ = LfColor.YELLOW;
		}

		/// <summary>
		/// Initializes a highlight annotation with a specific set of data.
		/// </summary>
		/// <param name="entryId">The ID of the Entry the highlight annotation is on.</param>
		/// <param name="pageId">The ID of the page the highlight annotation is on.</param>
		/// <param name="session">The known <see cref="Session"/> object for this Entry.</param>
		public HighlightAnnotation(int entryId, long pageId, Session session)
			: base(entryId, pageId, session)
		{
			AnnotationType = AnnotationType.Highlight;

			color_ = LfColor.YELLOW;
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// Gets and sets the color of the highlight annotation.
		/// </summary>
		public LfColor Color 
		{
			get { return color_; }
			set 
			{ 
				// Only the base colour is stored and compared. Setting a colour with the same base
				// colour does nothing and leaves the modified flag alone.
				if (value.BaseColor == color_)
				{
					return;
				}
				color_ = value.BaseColor; 
				SetModified();
			}
		}
		#endregion
	}
}
