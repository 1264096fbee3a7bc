namespace Obnevio.RepositoryAccess.Activity
{
    /// <summary>
    /// Adds nothing to AnnotationActivity. The type itself marks a delete.
    /// </summary>
    public sealed class DeleteAnnotationActivity : AnnotationActivity
    {
        /// <summary>
        /// Initializes a new instance of the <b>DeleteAnnotationActivity</b> class.
        /// </summary>
        public DeleteAnnotationActivity() : base()
        {
        }
    }
}
