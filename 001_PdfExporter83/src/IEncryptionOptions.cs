/*
 * COM interface exposing the permission set and the user and owner passwords as separate get and
 * set methods.
 */
using System.Runtime.InteropServices;
namespace PdfExporter83
{
    [GuidAttribute("B5FD79CA-F039-4392-8823-83E632AD392B")]
    public interface IEncryptionOptions
    {
        PdfPermissions GetPermissions();
        void SetPermissions(PdfPermissions perm);
        string GetUserPassword();
        void SetUserPassword(string userpw);
        string GetOwnerPassword();
        void SetOwnerPassword(string ownerpw);
    }
}
