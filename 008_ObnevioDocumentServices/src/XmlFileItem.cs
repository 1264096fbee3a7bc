/*
 * Each class supplies one tar entry for a volume: one saves an in-memory XML document to a rewound
 * memory stream under FileName, and the other pairs the hashed edoc path of StoreId with the file
 * at ExternalPath. Neither does anything in Process or Cleanup.
 */
using System;
using System.IO;

namespace Obnevio.DocumentServices
{
    internal class XmlFileItem : IVolumeFile
    {
        public string FileName;
        public System.Xml.XmlDocument Source;

        #region IVolumeFile Members

        public FileTarEntry[] GetTarEntries()
        {
            FileTarEntry[] entries = new FileTarEntry[1];
            // Starts at 128 KiB; the stream grows if the XML is larger.
            MemoryStream stm = new MemoryStream(128 << 10);
            Source.Save(stm);
            // Rewinds after saving so the entry reads the XML from its first byte.
            stm.Seek(0, SeekOrigin.Begin);
            entries[0] = new FileTarEntry(FileName, stm);
            return entries;
        }

        public void Process()
        {
        }

        public void Cleanup()
        {
        }

        #endregion IVolumeFile Members
    }

    internal class ElectFileItem : IVolumeFile
    {
        public Int32 StoreId;
        public string ExternalPath;

        #region IVolumeFile Members

        public FileTarEntry[] GetTarEntries()
        {
            FileTarEntry[] entries = new FileTarEntry[1];
            // StoreId must be at least 1, or this throws ArgumentOutOfRangeException; 0x12345678
            // gives e12\34\56\12345678.
            string internalPath = DSUtil.GetEdocStorePath(StoreId);
            entries[0] = new FileTarEntry(internalPath, ExternalPath);
            return entries;
        }

        public void Process()
        {
        }

        public void Cleanup()
        {
        }

        #endregion IVolumeFile Members
    }

} //namespace
