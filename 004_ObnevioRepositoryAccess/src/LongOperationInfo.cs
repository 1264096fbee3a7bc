/*
 * Reads an operation reply from XML, keeping the operation id, the decoded error code and the
 * error text, and CheckStatus then turns that reply into success or an exception.
 */
using System;
using System.Xml;

namespace Obnevio.RepositoryAccess
{
    internal class LongOperationInfo
    {
        public int ErrorCode { get; private set; }
        public Guid Id { get; private set; }
        public string ErrorStrings { get; private set; }

        /// <summary>
        /// A nonzero error code is checked before the id; if no opinfo element was found, every
        /// property keeps its default, so the empty Guid raises MalformedDataException.
        /// </summary>
        public void CheckStatus()
        {
            if (ErrorCode != 0)
            {
                throw new ObnevioRepositoryException(ErrorCode)
                {
                    ErrorStrings = this.ErrorStrings
                };
            }
            else if (Id == Guid.Empty)
            {
                throw new MalformedDataException(Properties.Resources.EIC_BAD_RESPONSE);
            }
        }

        public LongOperationInfo(XmlReader reader)
        {
            if (reader.ReadToFollowing("opinfo", XmlUtil.LfNamespace))
            {
                // Reading goes on to the end of the input, not just to the close of opinfo.
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == XmlUtil.LfNamespace)
                    {
                        if (reader.LocalName == "opid")
                        {
                            Id = new Guid(reader.ReadString());
                        }
                        else if (reader.LocalName == "errorcode")
                        {
                           ErrorCode = (int) ProtocolUtil.DecodeErrorCode(reader.ReadString());
                        }
                        else if (reader.LocalName == "errorstrings")
                        {
                            this.ErrorStrings = reader.ReadString();
                        }
                    }
                }
            }
        }
    }
}
