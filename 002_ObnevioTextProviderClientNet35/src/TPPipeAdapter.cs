using System;
using System.Threading;
using System.Linq;

namespace Obnevio.TextProviderClient.Net35
{
    /// <summary>
    /// Use pip to communicate with tp proxy if the tp is 32 bit, then encapsul the data to TPAdapter
    /// </summary>
    internal class TPPipeAdapter: TPCAdapter, IDisposable
    {
        /// <summary>
        /// All values are milliseconds. A reply may take up to timeoutToStop (one hour), read in
        /// slices of writingTimeout (5 s), so 3600000 / 5000 gives 720 slices.
        /// </summary>
        private const int
            timeoutToStop = 3600000,
            stoppingTimeout = 3000,
            connectingTimeout = 30000,
            writingTimeout = 5000;

        /// <summary>
        /// pipe message parameters, key, value
        /// </summary>
        private const string commandLine = "-cmd -pipename",
            result = "Result",
            command = "Command",
            stopCmd = "Stop",
            canExtractListCmd = "CanExtractList",
            canExtractListWithDescCmd = "CanExtractListWithDesc",
            canExtractTextCmd = "CanExtractText",
            extractTextCmd = "ExtractTextFromFile",
            extractPageCmd = "ExtractPagesFromFile",
            extractTitleCmd = "ExtractTitleFromFile",
            sourceFile = "Source",
            destFile = "Dest";

        private ProcessWrapper process;
        private LFPipe writer;
        private LFPipe reader;
        private string readerName;
        private string writerName;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="is64">is 64 bit or not</param>
        /// <param name="path">tp path</param>
        /// <param name="terminate">the event used to terminate</param>
        public TPPipeAdapter(bool is64, string path, ManualResetEvent terminate) :
            base(is64, path, terminate)
        { }

        /// <summary>
        /// dispose
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            Stop();
        }

        /// <summary>
        /// start the tp, create the pipe, and wait the tp connect
        /// </summary>
        /// <returns>true or false</returns>
        public override bool Start()
        {
            // A running helper with both pipes connected is reused; otherwise new pipes and a new
            // process are set up.
            if (IsPipeValid())
            {
                return true;
            }

            if (string.IsNullOrEmpty(this.tpPath))
                return false;

            // Pipe names are made once and kept, so a restart after Stop reuses the same names.
            if (string.IsNullOrEmpty(readerName))
            {
                readerName = this.CreateUUID();
            }

            if (string.IsNullOrEmpty(writerName))
            {
                writerName = this.CreateUUID();
            }

            if (string.IsNullOrEmpty(readerName) || string.IsNullOrEmpty(writerName))
            {
                return false;
            }

            Stop();
            reader = new LFPipe(readerName);
            writer = new LFPipe(writerName);

            if (reader == null || writer == null)
            {
                return false;
            }

            // The writer is created first, and the reader is not created if that fails. Dispose
            // runs Stop, which releases whichever pipes and process exist.
            if (!writer.Create() || !reader.Create())
            {
                Dispose();
                return false;
            }

            // Our writer's name goes first and our reader's second, as in "-cmd -pipename W R".
            // The helper must take them in this order.
            var commandLineValue = string.Format("{0} {1} {2}", commandLine, writerName, readerName);
            process = new ProcessWrapper();
            if (!process.Create(tpPath, commandLineValue))
            {
                Dispose();
                return false;
            }

            // Both pipes must connect within 30 s. WaitAll on several handles is not supported on
            // an STA thread, so Start must not run on one. IsConnected is checked again because a
            // signalled handle alone is not taken as proof of a connection.
            if (!EventWaitHandle.WaitAll(new WaitHandle[] { writer.GetConectHandle(), reader.GetConectHandle() }, connectingTimeout) ||
                !writer.IsConnected() || !reader.IsConnected())
            {
                Dispose();
                return false;
            }

            return true;
        }

        /// <summary>
        /// stop the tp
        /// </summary>
        public override void Stop()
        {
            if (IsPipeValid())
            {
                // Setting canceled first lets a Read that waits on it return before the stop
                // command is written.
                if (canceled != null)
                    canceled.Set();

                // The stop command is sent only to a live, connected helper, and its value is
                // empty.
                writer.Write(stopCmd, string.Empty, writingTimeout, null);
            }

            // Each field is nulled after release, so a second Stop finds nothing left to free.
            if (writer != null)
            {
                writer.Disconnect();
                writer.Dispose();
                writer = null;
            }

            if (reader != null)
            {
                reader.Disconnect();
                reader.Dispose();
                reader = null;
            }

            if (process != null)
            {
                // The helper gets up to 3 s to exit on its own after the pipes close. It is then
                // terminated whatever the wait returned.
                process.Join(stoppingTimeout);
                process.TerminateProcess();
                process.Dispose();
                process = null;
            }
        }

        /// <summary>
        /// extract text or text pages from file
        /// </summary>
        /// <param name="srcFile">source file</param>
        /// <param name="destFile">destnation file</param>
        /// <param name="isPage">if extract text pages</param>
        /// <returns>error code</returns>
        public override int ExtractFromFile(string srcFile, string destFile, bool isPage)
        {
            return SendPipeCommand(isPage ? extractPageCmd : extractTextCmd, srcFile, destFile);
        }

        /// <summary>
        /// extract extension list
        /// </summary>
        /// <param name="destFile">destnation file. temporaily use, will improve in the future</param>
        /// <returns>error code</returns>
        protected override int DoExtractExtList(string destFile)
        {
            // The extension list always uses the variant with descriptions. With an empty source,
            // no Source message is written.
            return SendPipeCommand(canExtractListWithDescCmd, string.Empty, destFile);
        }

        /// <summary>
        /// extract title
        /// </summary>
        /// <param name="srcFile">source file</param>
        /// <param name="destFile">destnation file. message returned by textprovider</param>
        /// <returns>error code</returns>
        protected override int DoExtractTitle(string srcFile, string destFile)
        {
            return SendPipeCommand(extractTitleCmd, srcFile, destFile);
        }

        /// <summary>
        /// if pipe, reader and write are valid
        /// </summary>
        /// <returns>valid means true, others means false</returns>
        private bool IsPipeValid()
        {
            if (process == null || writer == null || reader == null)
            {
                return false;
            }

            return (process.IsRunning() && writer.IsConnected() && reader.IsConnected());
        }

        /// <summary>
        /// send command by pipe
        /// </summary>
        /// <param name="cmd">command</param>
        /// <param name="source">source file</param>
        /// <param name="dest">destination file</param>
        /// <returns>error code</returns>
        private int SendPipeCommand(string cmd, string source, string dest)
        {
            // Starts the helper on first use. It is started again if it has exited or a pipe has
            // dropped.
            if (!Start())
            {
                throw new TPCCreatFailedException(TPCCreatFailedException.ErrorType.Failed);
            }

            // The request is a Command message, then Source, then Dest, each written as its own
            // key and value. An empty source or dest is not written at all. Any failed write stops
            // the helper.
            if (!writer.Write(command, cmd, writingTimeout, null) ||
                (!string.IsNullOrEmpty(source) && !writer.Write(sourceFile, source, writingTimeout, null)) ||
                (!string.IsNullOrEmpty(dest) && !writer.Write(destFile, dest, writingTimeout, null)))
            {
                Stop();
                throw new TPCPipeOperationException(TPCPipeOperationException.ErrorType.WriteFailed);
            }

            string key = string.Empty, value = string.Empty;
            // The reply key only has to start with "Result". Any other key, or no reply in time,
            // stops the helper.
            if (!Read(ref key, ref value, timeoutToStop) || !key.StartsWith(result))
            {
                Stop();
                throw new TPCPipeOperationException(TPCPipeOperationException.ErrorType.ReadFailed);
            }

            // The value is the helper's error code. A value that is not an integer throws
            // FormatException here, not a TPC exception.
            return int.Parse(value);
        }

        /// <summary>
        /// read message from tp, it can be canceled by terminate event
        /// </summary>
        /// <param name="key">key string read from tp</param>
        /// <param name="value">value string read from tp</param>
        /// <param name="timeout">timout to read tp</param>
        /// <returns>true or false means read successfully or not</returns>
        private bool Read(ref string key, ref string value, int timeout)
        {
            // The case numbers in the switch below are positions in allHandles. Null handles are
            // dropped before waiting.
            var allHandles = new WaitHandle[] { this.canceled, process.ExitHandle, this.terminate };
            var watingHandles = allHandles.Where(item => item != null).ToArray();

            int watingSpan = writingTimeout;
            // A timeout of -1 polls with no limit. Any other timeout below 5000 gives zero slices
            // and goes straight to the last read. For example, 12000 gives 2 slices.
            int watingTimes = timeout / watingSpan;

            int count = 0;
            while (timeout == -1 || count < watingTimes)
            {
                try
                {
                    // Passing canceled lets a slice end early when a cancel is requested.
                    if (reader.Read(ref key, ref value, watingSpan, this.canceled))
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                    //cancel, wait too long, delete pip, on write ... 
                    //we all can't kown what is failed
                    //we only know textprovider has suicided
                    this.Stop();
                    throw new TPCTextProviderSuicidedException();
                }

                // A slice that timed out while the reader is disconnected means the helper has
                // gone.
                if (!reader.IsConnected())
                {
                    this.Stop();
                    throw new TPCTextProviderSuicidedException();
                }

                // A zero wait only polls. When no handle is set, WaitAny returns
                // WaitHandle.WaitTimeout, which no case matches, so the loop goes on.
                int signaled = EventWaitHandle.WaitAny(watingHandles, 0);
                switch (signaled == WaitHandle.WaitTimeout ? signaled : Array.IndexOf(allHandles, watingHandles[signaled]))
                {
                    case 0:
                        {
                            Stop();
                            throw new TPCCancelledException();
                        }
                    case 1:
                        {
                            Stop();
                            throw new TPCTextProviderSuicidedException();
                        }
                    case 2:
                        {
                            Stop();
                            throw new TPCTerminatedException();
                        }
                }

                ++count;
            }

            // One more slice runs after the loop, without the cancel handle, so a one-hour wait
            // can last up to 721 slices.
            return reader.Read(ref key, ref value, watingSpan, null);
        }
    }
}
