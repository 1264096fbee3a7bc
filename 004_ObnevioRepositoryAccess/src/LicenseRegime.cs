/*
 * License regime values, with Classic as the zero default.
 */
namespace Obnevio.RepositoryAccess
{
    public enum LicenseRegime
    {
        Classic = 0,
        Rio = 1,
        Avante = 2
    }

}
