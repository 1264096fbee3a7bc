/*
 * Launches the text provider executable and talks to it through a protocol chosen by a subclass,
 * with this base supplying path lookup, process execution and temp-file reading. Init must run
 * before any request: it creates the cancel event, resolves the executable under the common
 * program files folder when no path was given, and accepts the provider only if running it with "
 * -cmd" exits with code 0 within 5000 ms. ExtractExtList and ExtractTitle create a temporary file,
 * let the subclass's Do method fill it, and read it back as UTF-16. Start, Stop, ExtractFromFile
 * and both Do methods throw NotSupportedException unless a subclass overrides them.
 */
using System;
using System.Text;
using System.Threading;
using System.IO;

namespace Obnevio.TextProviderClient.Net35
{
    //This is the base class of different commandline impletementations
    internal class TPCAdapter:IDisposable
    {
        private const string testCommand = " -cmd";
        private const string tempFilePrefix = "TPC";
        /// <summary>
        /// Both constants start with a backslash because Init appends them directly to the common
        /// files folder returned by GetCommonPath, giving for example "&lt;common
        /// files&gt;\Obnevio\Text Provider\TextProvider64.exe".
        /// </summary>
        private const string textProvider32Path = @"\Obnevio\Text Provider\TextProvider.exe";
        private const string textProvider64Path = @"\Obnevio\Text Provider\TextProvider64.exe";

        protected bool is64;
        protected string tpPath;

        /// <summary>
        /// Created by Init and passed with terminate to every process wait in RunCommand; Cancel
        /// sets it and ResetCancel clears it before the next request.
        /// </summary>
        protected ManualResetEvent canceled;
        protected ManualResetEvent terminate = null;

        //initialize with specified path
        public TPCAdapter (bool is64, string pathOfTextProvider, ManualResetEvent terminate)
        {
            this.is64 = is64;
            this.tpPath = pathOfTextProvider;
            this.terminate = terminate;
        }

        public virtual void Dispose()
        {
            if(canceled != null)
                canceled.Close();
            canceled = null;
        }

        public void ResetCancel()
        {
            if (canceled != null)
                canceled.Reset();
        }

        protected string GetCommonPath(bool is64)
        {
            string path = Environment.GetEnvironmentVariable("COMMONPROGRAMFILES");
            // When a 32-bit provider is wanted and the environment reports AMD64, the x86 common
            // files folder replaces the default one.
            if (!is64 && "AMD64".Equals(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"), StringComparison.OrdinalIgnoreCase))
            {
                path = Environment.GetEnvironmentVariable("COMMONPROGRAMFILES(x86)");
            }
            // A missing variable or folder fails creation outright, so Init never builds a
            // provider path from an empty prefix.
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                throw new TPCCreatFailedException(TPCCreatFailedException.ErrorType.Failed);
            }
            return path;
        }

        protected string ReadFromFile(string fileName)
        {
            try
            {
                string res = String.Empty;
                // Output files are read as UTF-16 through Encoding.Unicode; any failure to open or
                // read becomes TPCCallCommandLineFailException and the original error is dropped.
                using (StreamReader sr = new StreamReader(fileName, Encoding.Unicode))
                {
                    res = sr.ReadToEnd();
                }
                return res;
            }
            catch
            {
                throw new TPCCallCommandLineFailException();
            }
        }

        protected string CreateUUID()
        {
            return Guid.NewGuid().ToString();
        }

        //init,start,stop and cancel are all unimportant to Command lines :(
        public virtual bool Init()
        {
            canceled = new ManualResetEvent(false);
            if (canceled == null)
                return false;

            //test if the given path is valid, initialize if needed
            if (string.IsNullOrEmpty(tpPath))
            {
                string path = GetCommonPath(is64);
                if (!string.IsNullOrEmpty(path))
                {
                    tpPath = path + (is64?textProvider64Path:textProvider32Path);
                }
            }
            return !string.IsNullOrEmpty(tpPath) && File.Exists(tpPath) && (RunCommand(testCommand, 5000) == 0);
        }

        public virtual bool Start()
        {
            throw new NotSupportedException();
        }

        public virtual void Stop()
        {
            throw new NotSupportedException();
        }

        public virtual string ExtractExtList()
        {
            using(TemporaryFile tempFile = new TemporaryFile(tempFilePrefix))
            {
                // ReadFromFile runs inside the using block, before the temporary file is disposed.
                DoExtractExtList(tempFile.FileName);
                return ReadFromFile(tempFile.FileName);
            }
        }

        public virtual int ExtractFromFile(string srcFile, string destFile, bool isPage)
        {
            throw new NotSupportedException();
        }

        public virtual string ExtractTitle(string srcFile)
        {
            using (TemporaryFile tempFile = new TemporaryFile(tempFilePrefix))
            {
                DoExtractTitle(srcFile, tempFile.FileName);
                return ReadFromFile(tempFile.FileName);
            }
        }

        public virtual void Cancel()
        {
            if (canceled != null)
                canceled.Set();
        }

        protected virtual int DoExtractExtList(string destFile)
        {
            throw new NotSupportedException();
        }

        protected virtual int DoExtractTitle(string srcFile, string destFile)
        {
            throw new NotSupportedException();
        }

        protected int RunCommand(string cmd, int timeout = -1)
        {
            using (ProcessWrapper pw = new ProcessWrapper())
            {
                if (pw.Create(tpPath, cmd))
                {
                    // Waits for the process exit code while also watching the cancel and terminate
                    // events; the timeout defaults to -1 and Init passes 5000.
                    return pw.GetExitCode(timeout, new WaitHandle[] { canceled, terminate });
                }
                else
                {
                    throw new TPCCreatFailedException(TPCCreatFailedException.ErrorType.Failed);
                }
            }
        }
    }
}
