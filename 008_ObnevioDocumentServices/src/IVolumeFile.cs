namespace Obnevio.DocumentServices
{
    /// <summary>
    /// Implementations supply tar entries and keep processing and cleanup as separate steps.
    /// </summary>
    interface IVolumeFile
    {
        Obnevio.DocumentServices.ZipLib.Tar.FileTarEntry [] GetTarEntries();
        void Process();
        void Cleanup();
    }
}
