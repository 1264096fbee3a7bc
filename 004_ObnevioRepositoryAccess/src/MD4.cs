using System.Security.Cryptography;

namespace Obnevio.RepositoryAccess
{   
    /// <summary>Managed base class for MD4 hash. </summary>
    /// <remarks>This is an abstract class and is inherited by crypto-graphic service providers to get manage questions.They take a non-specific input size and map it to a specific sized output.</remarks>
    /// <seealso cref="System.Security" namespace="System.Security">
    /// <para>The  maps an input block of any size to a string of bits(a fingerprint) in such a way that it is extremely difficult to find two messages that map to the same fingerprint</para>
    /// </seealso>   
    abstract internal class MD4 : HashAlgorithm
    {
        /// <summary>
        /// Initializes a new instance of the MD4 class.
        /// </summary>
        protected MD4()
        {

        }
    }
}
