using System;

namespace Obnevio.RepositoryAccess
{
    //-----------------------------------------------------------------------
    /// \ingroup CS_DocumentClasses
    /// <summary>
    /// Defines a session variable.
    /// </summary>
    [Serializable()]
    public sealed class SessionVariable
    {
        /// <summary>
        /// Gets the variable's name.
        /// </summary>
        public string Name { get; internal set; }
        /// <summary>
        /// Gets the variable's value.
        /// </summary>
        public object Value { get; internal set; }
    }
}
