using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess.Activity
{
    /// <summary>
    /// Activity log entry to indicate an annotation modification.
    /// </summary>
    public sealed class ModifyAnnotationActivity : AnnotationActivity
    {
        /// <summary>
        /// Constructors an object containing an audit trail entry for an annotation modification.
        /// </summary>
        public ModifyAnnotationActivity()
            : base()
        {
        }
    }
}
