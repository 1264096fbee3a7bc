/*
 * Owns a named pipe server, a connection signal and an optional log stream. Create replaces any
 * current pipe with an asynchronous InOut server and waits for a client in the background; when
 * one connects it sets connectEvent, which callers reach through GetConectHandle. Disconnect
 * closes the pipe and resets that event, and Create and SetName call it first. pipeLock guards
 * pipe state, and because Monitor locks are reentrant these callers can hold it while Disconnect
 * takes it again. readResult and areWaiting are driven by derived classes such as LFPipe.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Linq;

namespace Obnevio.TextProviderClient.Net35
{
    public class LFPipeBase : IDisposable
    {
        protected string pipeName;
        protected NamedPipeServerStream pipeServer;
        protected FileStream logFile;
        protected bool externalLog;
        protected ManualResetEvent connectEvent;
        protected IAsyncResult readResult;
        protected IAsyncResult writeResult;

        protected bool areWaiting;
        protected bool isServer;

        protected readonly bool isMessageMode;

        protected object pipeLock = new object();
        protected LFPipeBase(string pipeName = "", bool messageMode = false)
        {
            lock (pipeLock)
            {
                this.isMessageMode = messageMode;
                this.pipeServer = null;
                this.pipeName = pipeName;
                this.connectEvent = new ManualResetEvent(false);
                this.areWaiting = false;
                this.isServer = false;

                // An empty name is replaced by a new GUID string, so each such instance gets its
                // own pipe.
                if (string.IsNullOrEmpty(pipeName))
                {
                    this.pipeName = Guid.NewGuid().ToString();
                }

                this.logFile = null;
                this.externalLog = false;
            }
        }

        /// <summary>
        /// A log stream passed in through EnableLogging stays open for its owner; only a log opened
        /// here is closed.
        /// </summary>
        public virtual void Dispose()
        {
            Disconnect();
            connectEvent.Close();
            connectEvent = null;

            if (null != logFile && !externalLog)
            {
                logFile.Close();
            }
        }

        public bool Create()
        {
            lock (pipeLock)
            {
                this.Disconnect();

                PipeTransmissionMode mode = isMessageMode ? PipeTransmissionMode.Message : PipeTransmissionMode.Byte;

                try
                {
                    // Allows up to 100 server instances under this name.
                    pipeServer = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 100, mode, PipeOptions.Asynchronous);
                    NamedPipeServerStream server = pipeServer;
                    // The local copy binds the callback to the stream created now, not to whatever
                    // pipeServer holds later. Any exception in EndWaitForConnection is swallowed
                    // and leaves connectEvent unset.
                    server.BeginWaitForConnection(ar =>
                    {
                        try
                        {
                            server.EndWaitForConnection(ar);
                            connectEvent.Set();
                        }
                        catch
                        {
                        }
                    }, null);
                }
                catch
                {
                    Disconnect();
                    return false;
                }

                isServer = true;
                return true;
            }
        }

        public void Disconnect()
        {
            lock (pipeLock)
            {
                if (null != pipeServer)
                {
                    if (pipeServer.IsConnected) pipeServer.Disconnect();
                    pipeServer.Dispose();
                }
                // The reset means a later Create starts unsignaled until a new client connects.
                if (null != connectEvent) connectEvent.Reset();
                isServer = false;
                areWaiting = false;
            }
        }

        public bool IsConnected()
        {
            lock (pipeLock)
            {
                return (null != pipeServer) && pipeServer.IsConnected;
            }
        }

        /// <summary>
        /// Any log this class opened is closed first. A given stream is used as it is and marked
        /// external. Otherwise the log appends to "&lt;pipeName&gt;.log" in the user's Personal
        /// folder, and if that cannot be opened it returns false with logging off.
        /// </summary>
        public bool EnableLogging(bool enable, FileStream logStream)
        {
            if (null != logFile && !externalLog)
            {
                logFile.Close();
            }
            logFile = null;

            if (enable)
            {
                if (null != logStream)
                {
                    externalLog = true;
                    logFile = logStream;
                }
                else
                {
                    string tempFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), pipeName + ".log");

                    try
                    {
                        logFile = new FileStream(tempFileName, FileMode.Append, FileAccess.Write, FileShare.Read);
                        externalLog = false;
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        public string GetName()
        {
            lock (pipeLock)
            {
                return pipeName;
            }
        }

        public void SetName(string pipeName)
        {
            lock (pipeLock)
            {
                Disconnect();
                this.pipeName = pipeName;
            }
        }

        /// <summary>
        /// With the default timeout and no terminator there is no wait, and only the stream is
        /// flushed. Otherwise it waits on writeResult's handle and the terminator: a timeout
        /// returns false, and so does a flush error.
        /// </summary>
        public bool Flush(int timeout = int.MaxValue, ManualResetEvent terminator = null)
        {
            if (int.MaxValue != timeout || null != terminator)
            {

                WaitHandle[] handlers = { writeResult.AsyncWaitHandle, terminator };

                if (WaitHandle.WaitAny(handlers.Where(item => null != item).ToArray(), timeout)
                    == WaitHandle.WaitTimeout)
                {
                    return false;
                }
            }

            try
            {
                if (null != pipeServer) pipeServer.Flush();
            }
            catch
            {
                return false;
            }

            return true;
        }

        public WaitHandle GetConectHandle()
        {
            return connectEvent;
        }
    }
}
