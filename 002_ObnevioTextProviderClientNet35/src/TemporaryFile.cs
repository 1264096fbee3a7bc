/*
 * Makes an empty, uniquely named file in a prefix folder under the temp directory and deletes it
 * on Dispose. The constructor finds the temp root, picks an unused GUID name and creates the file
 * along with any missing folders. It throws IOException if that fails. Clear deletes the file and
 * ignores any error.
 */
using System;
using System.IO;

namespace Obnevio.TextProviderClient.Net35
{
    class TemporaryFile : IDisposable
    {
        private string root;
        public string FileName { get; private set; }

        public TemporaryFile(string prefix)
        {
            Init();
            FileName = string.Empty;
            Open(prefix);
        }

        public void Dispose()
        {
            Clear();
        }

        private void Init()
        {
            // The "tmp" variable is tried first, then "TEMP".
            root = Environment.GetEnvironmentVariable("tmp");
            if (string.IsNullOrEmpty(root))
            {
                root = Environment.GetEnvironmentVariable("TEMP");
            }
        }

        private void Open(string prefix, string extension = "tmp")
        {
            Clear();
            string public_folder = System.IO.Path.Combine(root, prefix);
            // Keeps trying new GUID names until an unused one is found, then creates the file;
            // throws if the file cannot be created.
            do
            {
                // Format "N" gives 32 hex digits without dashes, so a name looks like
                // root\prefix\<32 hex digits>.tmp.
                FileName = string.Format("{0}\\{1}.{2}", public_folder, Guid.NewGuid().ToString("N"), extension);
            }
            while (File.Exists(FileName));
            if (!CreateFile(FileName))
                throw new IOException("Could not create temporary file " + FileName);
        }

        private void Clear()
        {
            try
            {
                if (!string.IsNullOrEmpty(FileName))
                    File.Delete(FileName);

                FileName = string.Empty;
            }
            catch
            {
            }
        }

        private bool CreateFile(string filePath)
        {
            try
            {
                FileInfo fileInfo = new FileInfo(filePath);
                if (!fileInfo.Directory.Exists)
                    fileInfo.Directory.Create();
                fileInfo.Create().Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
