/*
 * Describes a tar entry: its header, directory flag and content stream.
 */
using System.IO;

namespace Obnevio.DocumentServices.ZipLib.Tar
{
    interface ITarEntry
    {
        LfTarHeader TarHeader { get; set; }
        bool IsDirectory { get; set; }
        Stream OpenRead();
    }
}
