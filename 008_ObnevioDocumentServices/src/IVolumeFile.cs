/*
 * Contract for a volume file: list tar entries, process, clean up.
 */
namespace Obnevio.DocumentServices
{
    interface IVolumeFile
    {
        FileTarEntry [] GetTarEntries();
        void Process();
        void Cleanup();
    }
}
