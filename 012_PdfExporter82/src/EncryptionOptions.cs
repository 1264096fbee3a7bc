using System;
using System.Runtime.InteropServices;
using iTextSharp.text.pdf;

namespace PdfExporter82
{
    [Guid("443C3C25-9D37-4DA9-BE6F-57C7A9DB1F3B")]
    public class EncryptionOptions : IEncryptionOptions
    {
        public PdfPermissions permissions;
        public String userPassword;
        public String ownerPassword;

        /// <summary>
        /// Empty constructor for an EncryptionOptions object, the object will
        /// have all permissions but no userPassword or ownerPassword
        /// </summary>
        public EncryptionOptions() {
          // All permissions and null passwords. iText then creates an owner password itself when
          // it encrypts.
          this.permissions = PdfPermissions.All; 
        }

        /// <summary>
        /// Constructor for an EncryptionOptions object. Each PDF file can have two passwords: an user password  
        /// and an owner password. When a PDF file has both, the user password is the weakest.
        /// The PDF can also contain permissions information, including whether the user can 
        /// print, copy or modify the document.
        /// </summary>
        /// <param name="perm">Permissions allowed; they can be changed later with SetPermissions</param>
        /// <param name="userpw">String with the User password; this can be null or empty</param>
        /// <param name="ownerpw">String with the Owner password; this can be null or empty</param>
        public EncryptionOptions(PdfPermissions perm, String userpw, String ownerpw) {
            this.permissions = perm;
            this.userPassword = userpw;
            // With a null or empty owner password, iText generates a random one, so permissions
            // cannot later be lifted with a known password.
            this.ownerPassword = ownerpw;
        
        }

        /**********************************************
         * IEncryptionOptions
         **********************************************/

        /// <summary>
        /// Return the permissions
        /// </summary>
        public PdfPermissions GetPermissions()
        {
            return permissions;
        }

        /// <summary>
        /// Set the Permissions
        /// </summary>
        /// <param name="perm">PdfPermissions object</param>
        public void SetPermissions(PdfPermissions perm)
        {
            permissions = perm;
        }

        /// <summary>
        /// Retrieve the User Password
        /// </summary>
        /// <returns>String with User password</returns>
        public String GetUserPassword()
        {
            return userPassword;
        }

        /// <summary>
        /// Set the User Password
        /// </summary>
        /// <param name="userpw">String with the User Password</param>
        public void SetUserPassword(String userpw)
        {
            userPassword = userpw;
        }

        /// <summary>
        /// Retrieve the Owner Password
        /// </summary>
        /// <returns>String with the Owner Password</returns>
        public String GetOwnerPassword()
        {
            return ownerPassword;
        }

        /// <summary>
        /// Set the Owner Password
        /// </summary>
        /// <param name="ownerpw">String with the new Owner Password</param>
        public void SetOwnerPassword(String ownerpw)
        {
            ownerPassword = ownerpw;
        }
    }
}
