/*
 * Public entry point that forwards each call to one TPCImpl. Begin calls return the task's
 * TaskResult. End and CancelExtract accept only such objects and wait on their handle; End then
 * rethrows a stored failure, and CancelExtract clears the result.
 */
using System;
using System.Collections.Generic;
using System.Threading;


namespace Obnevio.TextProviderClient.Net35
{
    public class TextProviderClient : ITextProviderClient, IDisposable
    {
        public TextProviderClient(bool is64, String tp32Path, String tp64Path, ManualResetEvent terminate = null)
        {
            tpcImpl = new TPCImpl(is64, tp32Path, tp64Path, terminate);
        }

        /// <summary>
        /// Returns true whatever TPCImpl.Init does, unless it throws.
        /// </summary>
        public bool Init()
        {
            tpcImpl.Init();

            return true;
        }

        public bool IsInited
        {
            get
            {
                return tpcImpl.HasInited;
            }
        }

        public void Dispose()
        {
            tpcImpl.Dispose();
        }

        public void SetLifeSpanForCache(int regularTime, int failureTime)
        {
            tpcImpl.SetLifeSpanForCache(regularTime, failureTime);
        }

        public IEnumerable<EDocInfo> ExtractList()
        {
            return tpcImpl.CanExtractList();
        }

        public bool CanExtractText(String extension)
        {
            return tpcImpl.CanExtractText(extension);
        }

        public void ExtractTextFromFile(String srcFile, String destFile)
        {
            tpcImpl.ExtractFromFile(srcFile, destFile, false);
        }

        public void ExtractPagesFromFile(String srcFile, String destFile)
        {
            tpcImpl.ExtractFromFile(srcFile, destFile, true);
        }

        public string ExtractTitle(String srcFile)
        {
            return tpcImpl.ExtractTitle(srcFile);
        }

        public IAsyncResult BeginExtractTextFromFile(String srcFile, String destFile)
        {
            var task = tpcImpl.BeginExtractFromFile(srcFile, destFile, false);
            return task.Result;
        }

        public void EndExtractTextFromFile(IAsyncResult result)
        {
            EndExtract(result);
        }

        public IAsyncResult BeginExtractPagesFromFile(String srcFile, String destFile)
        {
            var task = tpcImpl.BeginExtractFromFile(srcFile, destFile, true);
            return task.Result;
        }

        public void EndExtractPagesFromFile(IAsyncResult result)
        {
            EndExtract(result);
        }

        private void EndExtract(IAsyncResult result)
        {
            if (null == result) 
            {
                throw new ArgumentNullException();
            }
            if (!(result is TaskResult))
            {
                throw new ArgumentException("IAsyncResult object did not come from the corresponding async method on this type.");
            }

            Exception res;

            // Blocks until the task completes. A null ReturnValue means success; otherwise the
            // exception goes through TPCExceptionFactory.ExceptionWarpper and what that returns is
            // thrown. The handle is disposed when the block ends.
            using (var handleHolder = result.AsyncWaitHandle)
            {
                result.AsyncWaitHandle.WaitOne();
                res = ((TaskResult)result).ReturnValue;

                if (null != res)
                {
                    throw TPCExceptionFactory.ExceptionWarpper(res);
                }
            }
        }

        public bool CancelExtract(IAsyncResult result)
        {
            if (null == result)
            {
                throw new ArgumentNullException();
            }
            if (!(result is TaskResult))
            {
                throw new ArgumentException("IAsyncResult object did not come from the corresponding async method on this type.");
            }

            // The cancel request comes first, then the wait, so this returns only once the task
            // has completed; Clear then closes the handle and resets the result's state.
            bool res = tpcImpl.CancelExtract(((TaskResult)result).InnerTask);
            using (result.AsyncWaitHandle)
            {
                result.AsyncWaitHandle.WaitOne();
            }

            ((TaskResult)result).Clear();
            return res;
        }

        private TPCImpl tpcImpl;
    }
}
