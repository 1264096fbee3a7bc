/*
 * Lists the formats a document page can be output as; members take implicit integer values from
 * zero.
 */
using Obnevio.RepositoryAccess;

using Obnevio.DocumentServices.ZipLib.Tar;
using Obnevio.RepositoryAccess.Common;
using Obnevio.DocumentServices.ZipLib;

namespace Obnevio.DocumentServices
{
    public enum DocumentPageFormat
    {
        Tiff,
        Png,
        Bmp,
        Jpeg,
        Gif,
        Pcx,
        TiffJpeg,
        JpegXR,
        TiffFlate,
        Text
    }
}
