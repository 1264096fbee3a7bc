using System;
using Obnevio.RepositoryAccess;

namespace Obnevio.RepositoryAccess
{
    [Serializable]
    public class BadFieldValue : ObnevioErrorObject
    {
        /// <summary>
        /// Initializes an instance of the BadFieldValue class with the exception associated with the error object and a name of the field value that is not valid.
        /// </summary>
        protected BadFieldValue(string fieldName, ObnevioRepositoryException e, Session session)
            : base(fieldName, e, session)
        {

        }

        /// <summary>
        /// The object name is the name of the property that caused the error.
        /// </summary>
        internal BadFieldValue(InnerExtraException e, Session s)
            : base(e.PropName, e, s)
        {

        }

        /// <summary>
        /// Retrieves the actual unavailable field object.
        /// </summary>
        public FieldInfo GetObject()
        {
            // ObjectName holds the field name, which is used to look the field up on the server.
            return Field.GetInfo(ObjectName, mySession);
        }
    }
}
