using System;
using System.Xml;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Provides information about connection between repository and Obnevio catalog.
    /// </summary>
    public sealed class CatalogConnectionInfo
    {
        /// <summary>
        /// The reader must contain a "catalog-conn-status-info" element. Every element in the
        /// repository namespace that follows it is read, not only its children.
        /// </summary>
        internal CatalogConnectionInfo(XmlReader reader)
        {
            if (!reader.ReadToFollowing("catalog-conn-status-info", "http://obnevio.com/namespaces/cr/"))
                throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);

            // work through all tags with namespace of http://obnevio.com/namespaces/cr/
            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element || reader.NamespaceURI != "http://obnevio.com/namespaces/cr/")
                    continue;

                // The text is read before the switch. Empty values leave the Guid and int
                // properties at their defaults instead of failing to parse.
                string value = reader.ReadString();
                switch (reader.LocalName)
                {
                    case "catalog-conn-status":
                        // The status is cast without checking, so numbers outside the defined enum
                        // values are kept as they are.
                        State = (CatalogConnectionState)XmlConvert.ToInt32(value);
                        break;
                    case "catalog-id":
                        if (!string.IsNullOrEmpty(value))
                        {
                            CatalogId = XmlConvert.ToGuid(value);
                        }
                        break;
                    case "catalog-name":
                        CatalogName = value;
                        break;
                    case "catalog-repo-uuid":
                        if (!string.IsNullOrEmpty(value))
                        {
                            RepositoryUuid = XmlConvert.ToGuid(value);
                        }
                        break;
                    case "catalog-lfs-serv-name":
                        LFSName = value;
                        break;
                    case "catalog-lfs-port":
                        if (!string.IsNullOrEmpty(value))
                        {
                            LFSPort = XmlConvert.ToInt32(value);
                        }
                        break;
                    case "catalog-lfs-err-code":
                        if (!string.IsNullOrEmpty(value))
                        {
                            LFSReturnError = XmlConvert.ToInt32(value);
                        }
                        break;
                    case "catalog-lfs-err-msg":
                        LFSReturnMessage = value;
                        break;
                }
            }
        }

        /// <summary>
        /// Gets the name of Obnevio server. 
        /// </summary>
        public string LFSName
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the listening port of Obnevio server.
        /// </summary>
        public int LFSPort
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets Uuid of repository.
        /// </summary>
        public Guid RepositoryUuid
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets Uuid of Obnevio catalog.
        /// </summary>
        public Guid CatalogId
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets name of Obnevio catalog.
        /// </summary>
        public string CatalogName
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets state of connection to Obnevio catalog.
        /// </summary>
        public CatalogConnectionState State
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets return error code set by Obnevio server.
        /// </summary>
        public int LFSReturnError
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets return message set by Obnevio server.
        /// </summary>
        public string LFSReturnMessage
        {
            get;
            private set;
        }
    }
}
