using System;
using System.Data.Common;

namespace Obnevio.RepositoryAccess.Data
{
    /// <summary>
    /// Represents a set of methods for creating instances of the LfClient objects
    /// </summary>
    public sealed class LfClientFactory : DbProviderFactory, IServiceProvider
    {
        /// <summary>
        /// LfClientFactory.
        /// </summary>
        public static LfClientFactory Instance = new LfClientFactory();

        #region Constructors

        /// <summary>
        /// Private so that all callers share Instance, which is what the service lookup returns.
        /// </summary>
        private LfClientFactory()
        {
        }

        #endregion

        /// <summary>
        /// Returns a new LfCommand object.
        /// </summary>
        /// <returns>
        /// A new LfCommand.
        /// </returns>
        public override DbCommand CreateCommand()
        {
            return new LfCommand();
        }

        /// <summary>
        /// Returns a new LfConnection object.
        /// </summary>
        /// <returns>
        /// A new LfConnection.
        /// </returns>
        public override DbConnection CreateConnection()
        {
            return new LfConnection();
        }

        /// <summary>
        /// Returns a new LfConnectionStringBuilder object.
        /// </summary>
        /// <returns>
        /// A new LfConnectionStringBuilder.
        /// </returns>
        public override DbConnectionStringBuilder CreateConnectionStringBuilder()
        {
            return new LfConnectionStringBuilder();
        }

        /// <summary>
        /// Returns an object representing a service provided by the <see cref="T:System.Data.Common.DbProviderFactory"/> that corresponds to the provided type.
        /// </summary>
        /// <returns>
        /// A service object of type <paramref name="serviceType"/>. -or- null if there is no service object of type <paramref name="serviceType"/>.
        /// </returns>
        /// <param name="serviceType">The type of service object to get. </param>
        object IServiceProvider.GetService(Type serviceType)
        {
            if (serviceType == typeof(LfClientFactory))
            {
                return LfClientFactory.Instance;
            }
            return null;
        }
    }
}
