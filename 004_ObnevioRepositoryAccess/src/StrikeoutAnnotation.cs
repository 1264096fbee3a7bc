using System;

namespace Obnevio.RepositoryAccess
{
	/// <summary>
	/// A strikeout is a type of Obnevio document annotation which
	/// shows a line struck through a portion of a page.
	/// </summary>
	/// <seealso cref="Annotation"/>
	/// <seealso cref="PageInfo"/>
	/// <permission cref="AnnotationPermission" class="AnnotationView"/>
	/// <permission cref="AnnotationPermission" class="AnnotationEdit"/>
	/// <permission cref="AnnotationPermission" class="AnnotationDelete"/>
	[Serializable]
	public class StrikeoutAnnotation : TextAnnotation
	{
		/// <summary>
		/// Gets or sets the colors of the annotation.
		/// </summary>
		/// <remarks>
		/// The default strikeout annotation line color is <see cref="Common.LfColor.BLACK"/>
		/// </remarks>
		public Common.LfColor Color
		{
			// The color_ and direction_ fields are stored in the TextAnnotation base class.
			get { return color_; }
			set
			{
				// Alpha is dropped: only BaseColor is stored and compared, so a change in alpha
				// alone does not mark the annotation modified.
				if (value.BaseColor != color_)
				{
					color_ = value.BaseColor;
					SetModified();
				}
			}
		}

		/// <summary>
		/// Gets or sets the direction in which the strikeout is displayed and moves. 
		/// </summary>
		/// <remarks>
		/// Any spaces in a string of text do not get struck out, so a line is drawn through all spaces instead. 
		/// </remarks>
		public TextDirection Direction
		{
			get { return direction_; }
			set
			{
				if (value != direction_)
				{
					direction_ = value;
					SetModified();
				}
			}
		}

		#region Construction
		/// <summary>
		/// Constructs a new default strikeout annotation.
		/// </summary>
		/// <remarks>
		/// Strikeout annotations may only occur on black and
		/// white documents.
		/// </remarks>
		public StrikeoutAnnotation()
		{
			AnnotationType = AnnotationType.Strikeout;
			// Both constructors set black explicitly, since this class supplies the default color
			// itself.
			color_ = Obnevio.RepositoryAccess.Common.LfColor.BLACK;
		}

		/// <summary>
		/// Constructs a strikeout annotation for a page of an entry.
		/// </summary>
		/// <param name="entryId">The entry's ID.</param>
		/// <param name="pageId">The page's ID.</param>
		/// <param name="session">The session the annotation belongs to.</param>
		public StrikeoutAnnotation(int entryId, long pageId, Session session)
			: base(entryId, pageId, session)
		{
			AnnotationType = AnnotationType.Strikeout;
			color_ = Obnevio.RepositoryAccess.Common.LfColor.BLACK;
		}
		#endregion
	}
}
