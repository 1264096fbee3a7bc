namespace Obnevio.RepositoryAccess {
    using System.Security.Cryptography;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Represents the abstract class from which all implementations of 
    /// the MD2 hash algorithm inherit.
    /// </summary>
    internal abstract class MD2: HashAlgorithm {
        /// <summary>
        /// The constructor is protected, so only derived hash implementations can create instances.
        /// </summary>
        protected MD2() {
        }
    }
}
