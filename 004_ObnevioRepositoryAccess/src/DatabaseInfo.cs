using System;
using System.Xml;
using Obnevio.HttpClient;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// This class provides all information about the Obnevio database used by a repository of a server.
    /// </summary>
    /// <remarks>
    /// <para>This class is used to provide access to the SQL database information used by a Obnevio repository. A list of the
    /// database's information is listed under the Properties section.</para>
    /// </remarks>
    [Serializable]
    public sealed class DatabaseInfo
    {
        /// <summary>
        /// Gets the name of the database driver used by the SQL database.
        /// </summary>
        public string Driver { get; private set; }

        /// <summary>
        /// Gets the network storage path of the location and name of the server associated with an SQL database.
        /// </summary>
        public string DataSource { get; private set; }

        /// <summary>
        /// Gets the name of the SQL database.
        /// </summary>
        public string DatabaseName { get; private set; }

        /// <summary>
        /// Gets the SQL user id associated with the SQL database.
        /// </summary>
        public string UserId { get; private set; }

        /// <summary>
        /// Gets whether SQL trusted authentication is used with the database.
        /// </summary>
        public bool IsTrustedAuthUsed { get; private set; }

        /// <summary>
        /// Reads the children of the SQL database element in the repository namespace until the
        /// closing tag, and throws MalformedDataException if the element is missing. A child that
        /// never appears leaves its property null, or false for IsTrustedAuthUsed.
        /// </summary>
        internal DatabaseInfo(XmlReader reader)
        {
            // Skip to our element
            if (!reader.ReadToFollowing(ProtocolUtil.SqlDatabaseElem, XmlUtil.LfNamespace))
            {
                throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
            }

            // Steps off the start tag so that the loop looks at the first child rather than at the
            // database element itself.
            reader.Read();
            while (!reader.EOF)
            {
                // Returns at the matching end tag, so any data after it is left for the caller to
                // read.
                if (reader.NodeType == XmlNodeType.EndElement &&
                    reader.NamespaceURI == XmlUtil.LfNamespace &&
                    reader.LocalName == ProtocolUtil.SqlDatabaseElem)
                    return;

                // Elements in other namespaces fall through to the plain Read below, which steps
                // into their content instead of skipping it.
                if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == XmlUtil.LfNamespace) // All our child elements are in this namespace
                {
                    switch (reader.LocalName)
                    {
                        case ProtocolUtil.SqlDriverElem:
                            Driver = reader.ReadString();
                            break;
                        case ProtocolUtil.SqlServerNameElem:
                            DataSource = reader.ReadString();
                            break;
                        case ProtocolUtil.SqlDatabaseNameElem:
                            DatabaseName = reader.ReadString();
                            break;
                        case ProtocolUtil.SqlUserNameElem:
                            UserId = reader.ReadString();
                            break;
                        case ProtocolUtil.SqlTrustedAuthElem:
                            // XmlConvert accepts only "true", "false", "1" or "0", and throws
                            // FormatException on any other value.
                            IsTrustedAuthUsed = XmlConvert.ToBoolean(reader.ReadString());
                            break;
                        default:
                            // Skip already moves to the node after the element, so the loop must
                            // continue here; otherwise the Read below would also pass over the
                            // following sibling.
                            reader.Skip();
                            continue; // Skip already moves past the unknown element
                    }
                }

                // ReadString stops on the child's end tag, and this Read moves past it.
                reader.Read();
            }
        }
    }
}
