/*
 * Starts an external program, lets callers wait for it with a timeout and extra wait handles, and
 * stops it. Create starts the process and wraps its handle in ExitHandle, which Join waits on.
 * GetExitCode and TerminateProcess kill and dispose the process when the wait ends other than by
 * exit; after that, process is null.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using System.Collections.Generic;
using System.Linq;

namespace Obnevio.TextProviderClient.Net35
{
    class ProcessWrapper : IDisposable
    {
        private Process process;
        public WaitHandle ExitHandle { get; private set; }

        public ProcessWrapper()
        {
            process = new Process();
        }

        public void Dispose()
        {
            if (null != process)
            {
                if (null != ExitHandle && IsRunning())
                {
                    process.Kill();
                }
                process.Dispose();
                process = null;
            }
        }

        public bool Create(string filePath, string cmdLine)
        {
            if (!File.Exists(filePath))
            {
                return false;
            }
            process.StartInfo = new ProcessStartInfo(filePath, cmdLine);

            bool result = process.Start();
            if (result)
            {
                // The wait handle borrows the process handle with ownsHandle false, so it signals
                // on exit without taking ownership from the Process object.
                ExitHandle = new ManualResetEvent(false) { SafeWaitHandle = new SafeWaitHandle(process.Handle, false) };
            }

            return result;
        }

        public int GetExitCode(int timeout = -1, params WaitHandle[] otherWaitHandles)
        {
            int exitCode = -1;
            if (null != process)
            {
                // Any result but 0 kills and disposes the process, so process is null and -1 is
                // returned. That covers another handle firing, WaitHandle.WaitTimeout, and -1 when
                // there is no ExitHandle.
                if (Join(timeout, otherWaitHandles) != 0)
                {
                    TerminateProcess();
                }

                if (null != process && process.HasExited)
                {
                    exitCode = process.ExitCode;
                }
            }
            return exitCode;
        }

        public bool IsRunning()
        {
            return null != process && null != ExitHandle && !process.HasExited;
        }

        public void TerminateProcess()
        {
            if (IsRunning() && !ExitHandle.WaitOne(0))
            {
                process.Kill();
                process.WaitForExit(1000);
            }

            Dispose();
        }

        /// <summary>
        /// Returns 0 for process exit, a higher index for an extra handle, WaitHandle.WaitTimeout
        /// on timeout, or -1 before a successful Create. Null extra handles are dropped, which
        /// shifts later indices down.
        /// </summary>
        public int Join(int timeout = -1, params WaitHandle[] otherWaitHandles)
        {
            if (null == ExitHandle)
            {
                return -1;
            }

            List<WaitHandle> waitHandles = new List<WaitHandle>() { ExitHandle };
            if (null != otherWaitHandles)
            {
                waitHandles.AddRange(otherWaitHandles);
            }
            return WaitHandle.WaitAny(waitHandles.Where(item => null != item).ToArray(), timeout);
        }
    }
}
