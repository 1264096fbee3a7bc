using System;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Common;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Represents an annotation that is made up of a series of straight
    /// lines.
    /// 
    /// </summary>
    [Serializable]
    public sealed class PolylineAnnotation : MultipointAnnotation
    {
        /// <summary>
        /// Gets or sets the line Style of this PolylineAnnotation
        /// </summary>
        public LineStyle Style
        {
            get
            {
                return style_;
            }
            set
            {
                if (value != style_)
                {
                    style_ = value;
                    SetModified();
                }
            }
        }

        /// <summary>
        /// Gets or sets the fill color of this PolylineAnnotation
        /// </summary>
        public LfColor FillColor
        {
            get
            {
                // While not filled, the getter reports transparent whatever colour is stored.
                if (fillStyle_ == FillStyle.None)
                {
                    return LfColor.TRANSPARENT;
                }
                else
                {
                    return fillColor_;
                }
            }
            set
            {
                if (value != fillColor_)
                {
                    fillColor_ = value;
                    SetModified();
                }
            }
        }

        /// <summary>
        /// Gets or sets the FillStyle of this PolylineAnnotation
        /// </summary>
        public FillStyle FillStyle
        {
            get
            {
                return fillStyle_;
            }
            set
            {
                // Setting the style resets the fill colour: NotFilled gives transparent and Solid
                // gives black. Any other style keeps the colour already stored, so set FillColor
                // after FillStyle.
                fillStyle_ = value;
                if (fillStyle_ == FillStyle.None)
                {
                    FillColor = LfColor.TRANSPARENT;
                }
                else if (fillStyle_ == FillStyle.Solid)
                {
                    FillColor = LfColor.BLACK;
                }
                SetModified();
            }
        }
        
        /// <summary>
        /// Initializes a new polyline annotation.
        /// </summary>
        public PolylineAnnotation()
        {
            AnnotationType = AnnotationType.Polyline;
        }

        public PolylineAnnotation(int entryId, Int64 pageId, Session session)
            : base(entryId, pageId, session)
        {
            AnnotationType = AnnotationType.Polyline;
        }
    }
}
