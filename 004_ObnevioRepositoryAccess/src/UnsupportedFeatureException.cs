/*
 * Signals a server feature or property the connected version lacks, with Message extended by the
 * minimum version and, when given, the property name.
 */
using System;
using System.Text;
using Obnevio.RepositoryAccess.Properties;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    public sealed class UnsupportedFeatureException : ObnevioRepositoryException
    {
        private LFVersion minimumVer;

        private string property;

        public override string Message
        {
            get
            {
                // Each extra part is added only when non-empty, giving the base text, then a line
                // "Minimum supported version: X.", then a line "Property: Name"; the 64 is just
                // extra starting capacity.
                StringBuilder stringBuilder = new StringBuilder(base.Message.Length + 64);
                stringBuilder.Append(base.Message);
                string versionString = LFUtil.GetVersionString(minimumVer);
                if (!string.IsNullOrEmpty(versionString))
                {
                    stringBuilder.Append("\n");
                    stringBuilder.Append("Minimum supported version: ");
                    stringBuilder.Append(versionString);
                    stringBuilder.Append(".");
                }

                if (!string.IsNullOrEmpty(property))
                {
                    stringBuilder.Append("\n");
                    stringBuilder.Append("Property: ");
                    stringBuilder.Append(property);
                }

                return stringBuilder.ToString();
            }
        }

        /// <summary>
        /// Without a property name the base message is the unknown-function text; the other
        /// constructor uses the unknown-property text.
        /// </summary>
        internal UnsupportedFeatureException(LFVersion minVer)
            : base(ObnevioResource.ERR_UNKNOWN_FUNCTION)
        {
            minimumVer = minVer;
        }

        internal UnsupportedFeatureException(LFVersion minVer, string propertyName)
            : base(Resources.EIC_UNKNOWN_PROPERTY)
        {
            property = propertyName;
            minimumVer = minVer;
        }
    }
}
