/*
 * Front end for text extraction: every operation checks that Init has succeeded and that the
 * shared terminate event is not set, validates its arguments, then hands the work to a TPCWorker
 * as an ExtractTask. Synchronous calls enqueue a task and block on its wait handle, turning a
 * non-null ReturnValue into an exception via TPCExceptionFactory; BeginExtractFromFile returns the
 * queued task so the caller can wait on it or cancel it through CancelExtract. Init and Dispose
 * are serialized on one lock and both tear the worker down first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Obnevio.TextProviderClient.Net35
{
    internal class TPCImpl : IDisposable
    {
        public bool HasInited { get; private set; }

        private bool IsTerminated
        {
            // WaitOne(0) polls without blocking; a null terminate event counts as not terminated.
            get{ return terminate != null && terminate.WaitOne(0); }
        }
        
        public TPCImpl(bool is64, string tp32Path, string tp64Path, ManualResetEvent terminate)
        {
            worker = new TPCWorker(is64, tp32Path, tp64Path, terminate);
            HasInited = false;
            this.terminate = terminate;
        }

        public void Init()
        {
            lock (this.innerLock)
            {
                // Disposing first stops the worker threads of an earlier Init before new ones are
                // started.
                this.DoDispose();
                try
                {
                    worker.Init();
                    HasInited = true;
                }
                catch (TPCCreatFailedException ex)
                {
                    // A FailedOn64Bit error comes after the worker's threads are already running
                    // with a working 32-bit provider, so the instance stays initialized for 32-bit
                    // use while the exception still reaches the caller.
                    if (ex.Error == TPCCreatFailedException.ErrorType.FailedOn64Bit)
                    {
                        HasInited = true;
                    }
                    throw;
                }
                catch
                {
                    throw;
                }
                finally
                {
                    // Any other failure leaves HasInited false, so the partly started worker is
                    // disposed again.
                    if (!HasInited)
                        this.DoDispose();
                }
            }
        }

        public void Dispose()
        {
            lock (this.innerLock)
            {
                this.DoDispose();
            }
        }

        private void DoDispose()
        {
            worker.Dispose();
            this.HasInited = false;
        }

        public IEnumerable<EDocInfo> CanExtractList()
        {
            if (!HasInited)
                throw new TPCNotInitialException();
            if (IsTerminated)
                throw new TPCTerminatedException();
            return this.worker.GetList();
        }

        public bool CanExtractText(string extension)
        {
            if (!HasInited)
                throw new TPCNotInitialException();
            if (IsTerminated)
                throw new TPCTerminatedException();
            if (!TPCImpl.CheckExtension(extension))
                throw new TPCNoExtensionException();
            // OnlySupport32Bit and every other result besides BothNotSupported count as
            // extractable.
            return this.worker.QueryExtension(extension) != EDocInfo.EDocSupportedType.BothNotSupported;
        }

        public void ExtractFromFile(string srcFile, string destFile, bool isPage)
        {
            if (!HasInited)
                throw new TPCNotInitialException();
            if (IsTerminated)
                throw new TPCTerminatedException();
            // Compared as plain strings, so two different spellings of the same path pass this
            // check.
            if (srcFile == destFile)
                throw new ArgumentException("The source file are the same as destination file");
            if (!TPCImpl.CheckFileExistent(srcFile))
                throw new FileNotFoundException("Source file not exist");
            // The destination must already exist as a file; a valid but absent path is rejected.
            if (!TPCImpl.CheckFileExistent(destFile))
                throw new FileNotFoundException("Destination file not exist");
            ExtractFileRequest req = new ExtractFileRequest(srcFile, destFile, isPage);
            ExtractOp(req, srcFile);
        }

        public string ExtractTitle(string srcFile)
        {
            if (!HasInited)
                throw new TPCNotInitialException();
            if (IsTerminated)
                throw new TPCTerminatedException();

            if (!TPCImpl.CheckFileExistent(srcFile))
                throw new FileNotFoundException("Source file not exist");

            ExtractTitleRequest req = new ExtractTitleRequest(srcFile);
            ExtractOp(req, srcFile);
            // The title is read from the request only after ExtractOp has waited for the worker to
            // finish it.
            return req.GetExtractedTitle();

        }

        private void ExtractOp(TPCRequest req, string srcFile)
        {
            string ext = TPCImpl.GetExtension(srcFile);
            if (!TPCImpl.CheckExtension(ext))
                throw new TPCNoExtensionException();

            using (ExtractTask task = new ExtractTask())
            {
                task.Ext = ext;
                task.Request = req;
                try
                {
                    // Add throws TPCKillAnotherException when the worker's queue is full, and that
                    // propagates before any wait.
                    this.worker.Add(task);
                    using (task.Result.AsyncWaitHandle)
                    {
                        if (!task.Result.AsyncWaitHandle.WaitOne())
                        {
                            throw new TimeoutException();
                        }
                        if (task.Result.ReturnValue != null)
                        {
                            throw TPCExceptionFactory.ExceptionWarpper(task.Result.ReturnValue);
                        }
                    }
                }
                finally
                {
                    // Clear runs even when the wait or the result check throws, before the task
                    // itself is disposed.
                    task.Result.Clear();
                }
            }
        }

        public void SetLifeSpanForCache(int regularTime, int failureTime)
        {
            worker.SetLifeSpanForCache(regularTime, failureTime);
        }

        public ExtractTask BeginExtractFromFile(string srcFile, string destFile, bool isPage)
        {
            if (!HasInited)
                throw new TPCNotInitialException();
            if (IsTerminated)
                throw new TPCTerminatedException();

            if (srcFile == destFile)
                throw new ArgumentException("The source file are the same as destination file");
            if (!TPCImpl.CheckFileExistent(srcFile))
                throw new FileNotFoundException("Source file not exist");
            if (!TPCImpl.CheckFileExistent(destFile))
                throw new FileNotFoundException("Destination file not exist");
            ExtractFileRequest req = new ExtractFileRequest(srcFile, destFile, isPage);
            return BeginExtract(req, srcFile);
        }

        private ExtractTask BeginExtract(TPCRequest req, string srcFile)
        {
            string ext = TPCImpl.GetExtension(srcFile);
            if (!TPCImpl.CheckExtension(ext))
                throw new TPCNoExtensionException();

            ExtractTask task = new ExtractTask();
            task.Ext = ext;
            task.Request = req;
            // The task is not disposed here; the caller owns it and can pass it to CancelExtract.
            this.worker.Add(task);
            return task;
        }

        public bool CancelExtract(ExtractTask task)
        {
            // Unlike the other entry points, cancellation does not check the terminate event.
            if (HasInited)
            {
                if (task == null)
                    throw new TPCInvalidExtractTaskException();

                return task.CancelTask();
            }

            throw new TPCNotInitialException();
        }

        private static string GetExtension(string file)
        {
            try
            {
                // FileInfo.Extension includes the dot, so "report.pdf" gives "pdf"; with no
                // extension Extension is empty, Substring(1) throws, and the catch returns an
                // empty string, as it does for an invalid path.
                return new System.IO.FileInfo(file).Extension.Substring(1);
            }
            catch
            {
                return string.Empty;
            }
        }

        private static bool CheckExtension(string extension)
        {
            if (string.IsNullOrEmpty(extension))
                return false;
            // Splitting on dots and spaces with empty entries removed rejects values made only of
            // those characters: ". ." yields zero parts and fails, "pdf" yields one and passes.
            return extension.Split(new char[]{'.', ' '}, StringSplitOptions.RemoveEmptyEntries).Length > 0;
        }

        private static bool CheckFileExistent(string file)
        {
            return !string.IsNullOrEmpty(file) && System.IO.File.Exists(file);
        }

        private TPCWorker worker;

        private ManualResetEvent terminate;

        private object innerLock = new object();
    }
}
