using System;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Represents a freehand annotation that can be created, retrieved and modified on a Obnevio repository page.
    /// </summary>
    [Serializable()]
    public sealed class FreeHandAnnotation : MultipointAnnotation
    {
        /// <summary>
        /// Initializes a new instance of the FreeHandAnnotation class. Called by
        /// Document.CreateAnnotation().
        /// </summary>
        public FreeHandAnnotation() : base()
        {
            // The base constructor runs first, so the type is fixed only after the shared fields
            // are initialised.
            this.AnnotationType = AnnotationType.FreeHand;
        }

        /// <summary>
        /// Initializes a new instance of the FreeHandAnnotation class for an existing
        /// annotation. Only used for internal construction purposes.
        /// </summary>
        public FreeHandAnnotation(int entryId, long pageId, Session session)
            : base(entryId, pageId, session)
        {
            // An annotation built for an existing page is typed the same way as a new one.
            this.AnnotationType = AnnotationType.FreeHand;
        }
    }
}
