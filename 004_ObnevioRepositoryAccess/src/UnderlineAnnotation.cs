/*
 * Describes an underline annotation with a color and a text direction. Both setters call
 * SetModified only when the stored value really changes. Both constructors set the annotation type
 * to Underline and the color to black. The parameterless one is for an annotation that has not
 * been saved, and the other passes the entry id, page id and session to the base.
 */
using System;
using Obnevio.RepositoryAccess.Common;

namespace Obnevio.RepositoryAccess {
    [Serializable]
    public class UnderlineAnnotation : TextAnnotation {

        /// <summary>
        /// Underline color.
        /// </summary>
        public LfColor Color {
            get { return this.color_; }
            set {
                // Only the BaseColor part is compared and kept. So two values with the same
                // BaseColor leave the annotation unmodified.
                if (value.BaseColor != this.color_) {
                    this.color_ = value.BaseColor;
                    SetModified();
                }
            }
        }

        /// <summary>
        /// Direction of text.
        /// </summary>
        public TextDirection Direction {
            get { return this.direction_; }
            set {
                if (value != this.direction_) {
                    this.direction_ = value;
                    SetModified();
                }
            }
        }

        /// <summary>
        /// Constructor for an unsaved underline annotation.
        /// </summary>
        public UnderlineAnnotation() {
            this.AnnotationType = AnnotationType.Underline;
            this.color_ = LfColor.BLACK;
        }

        /// <summary>
        /// Constructor for saved underline annotation.
        /// </summary>
        public UnderlineAnnotation(int entryId, Int64 pageId, Session session)
            : base(entryId, pageId, session) {
            this.AnnotationType = AnnotationType.Underline;
            this.color_ = LfColor.BLACK;
        }
    }
}
