/*
 * Command-line adapter that starts the provider process afresh for each operation and passes the
 * request as arguments, so Start and Stop have nothing to do.
 */
using System;
using System.Threading;

namespace Obnevio.TextProviderClient.Net35
{
    internal class TPCMDAdapter : TPCAdapter, IDisposable
    {
        private const string CanExtractListWithDescCmd = @"-cmd -CanExtractListWithDesc";
        private const string ExtractTextFromFileCmd = @"-cmd -ExtractTextFromFile";
        private const string ExtractPagesFromFileCmd = @"-cmd -ExtractPagesFromFile";

        public TPCMDAdapter(bool is64, string path, ManualResetEvent terminate)
            : base(is64, path, terminate)
        {
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        public override bool Start()
        {
            //no need to start it
            return true;
        }

        public override void Stop()
        {
        }

        public override int ExtractFromFile(string srcFile, string destFile, bool isPage)
        {
            // With isPage true, source a.pdf and destination a.txt the arguments are -cmd
            // -ExtractPagesFromFile "a.pdf" "a.txt"; no timeout is given, and the process exit
            // code is returned as the result.
            string cmd = string.Format("{0} \"{1}\" \"{2}\"", isPage ? ExtractPagesFromFileCmd : ExtractTextFromFileCmd, srcFile, destFile);
            return RunCommand(cmd);
        }

        protected override int DoExtractExtList(string destFile)
        {
            // The destination is the base class's temporary file, which ExtractExtList reads after
            // this returns.
            return this.RunCommand(CanExtractListWithDescCmd + " \"" + destFile + "\"");
        }

        protected override int DoExtractTitle(string srcFile, string destFile)
        {
            //extract Title in Command line mode is not supported. We need to run ExtractTextFromFile
            throw new TPCNotSupportedWhenCompromisedException();
        }
    }
}
