using Obnevio.RepositoryAccess.Activity;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Unsupported inner element within a <see cref="Template"/> <see cref="TemplateDefinition"/> element.
    /// </summary>
    public sealed class InnerExtraException : ObnevioRepositoryException
    {
        internal InnerExtraException(int code, string propName, string ns)
            : base(code)
        {
            PropName = propName;
            Namespace = ns;
        }

        /// <summary>
        /// The name of the inner extra element.
        /// </summary>
        public string PropName { get;  private set; }

        /// <summary>
        /// The namespace of the unsupported element, kept alongside PropName for use within this
        /// library.
        /// </summary>
        internal string Namespace { get; set; }

    }
}
