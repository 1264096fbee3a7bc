/*
 * Holds a PDF permission set and user and owner passwords behind get and set pairs. The public
 * fields and the accessor methods read and write the same storage, so a change made through one is
 * seen through the other.
 */
using System;
using System.Runtime.InteropServices;
namespace PdfExporter83
{
    [Guid("48D20F29-5480-4c33-87C0-BDA3B078C82C")]
    public class EncryptionOptions : IEncryptionOptions
    {
        public PdfPermissions permissions;
        public string userPassword;
        public string ownerPassword;

        /// <summary>
        /// The default constructor grants PdfPermissions.All and leaves both passwords null.
        /// </summary>
        public EncryptionOptions()
            : base()
        {
            permissions = PdfPermissions.All;
        }

        /// <summary>
        /// Stores the given values as passed, with no checks; null passwords stay null.
        /// </summary>
        public EncryptionOptions(PdfPermissions perm, string userpw, string ownerpw)
            : base()
        {
            this.permissions = perm;
            this.userPassword = userpw;
            this.ownerPassword = ownerpw;
        }

        #region IEncryptionOptions Members

        public PdfPermissions GetPermissions()
        {
            return permissions;
        }

        public void SetPermissions(PdfPermissions perm)
        {
            permissions = perm;
        }

        public string GetUserPassword()
        {
            return userPassword;
        }

        public void SetUserPassword(string userpw)
        {
            userPassword = userpw;
        }

        public string GetOwnerPassword()
        {
            return ownerPassword;
        }

        public void SetOwnerPassword(string ownerpw)
        {
            ownerPassword = ownerpw;
        }

        #endregion
    }
}
