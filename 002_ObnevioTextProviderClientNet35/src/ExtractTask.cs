/*
 * Tracks one asynchronous extraction and signals when it ends. ExtractTask holds an adapter and a
 * request that CancelTask and SetResult change under innerLock. SetResult stores the outcome in
 * its TaskResult, which is the IAsyncResult handed to callers. After completion, a null
 * ReturnValue means success and an exception means failure, and only the first value stored
 * counts. The wait handle is made on demand, so a caller that never waits never allocates one.
 */
using System;

namespace Obnevio.TextProviderClient.Net35
{
    class ExtractTask : IDisposable
    {
        private object innerLock = new object();

        public TaskResult Result { get; set; }
        public string Ext;

        public TPCAdapter Adapter { get; set; }
        public TPCRequest Request { get; set; }

        public ExtractTask()
        {
            Result  = new TaskResult(this);
            this.Request = null;
        }

        public void Dispose()
        {
            lock (innerLock)
            {
                if (Adapter != null)
                {
                    Adapter.Dispose();
                    Adapter = null;
                }

                Request = null;
            }
        }

        /// <summary>
        /// IsCompleted is checked again inside the lock so a task that finished in between is left
        /// alone. With an adapter, the cancel is passed to it; without one, the task completes at
        /// once with TPCCancelledException. Returns true in every case.
        /// </summary>
        public bool CancelTask()
        {
            if (!Result.IsCompleted)
            {
                lock (innerLock)
                {
                    if (!Result.IsCompleted)
                    {
                        if (Adapter != null)
                        {
                            Adapter.Cancel();
                        }
                        else
                        {
                            SetResult(new TPCCancelledException());
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// The ReturnValue setter ignores values once completed, so a later result cannot replace
        /// an earlier one; Dispose then releases the adapter either way.
        /// </summary>
        internal void SetResult(Exception result)
        {
            lock (innerLock)
            {
                Result.ReturnValue = result;
                Dispose();
            }
        }
    }

    class TaskResult : IAsyncResult
    {
        private object innerLock = new object();

        internal Exception ReturnValue
        {
            get
            {
                return returnValue;
            }

            set
            {
                lock (innerLock)
                {
                    if (!IsCompleted)
                    {
                        returnValue = value;
                        SetFinished();
                    }
                }
            }
        }

        public ExtractTask InnerTask { get; set; }

        private Exception returnValue;
        private object state;

        /// <summary>
        /// Created lazily by AsyncWaitHandle; SetFinished signals it only if it already exists.
        /// </summary>
        private System.Threading.ManualResetEvent FinishedHandle { get; set; }

        internal TaskResult(ExtractTask task, object state = null)
        {
            this.InnerTask = task;
            this.state = state;

            this.returnValue = null;
            this.FinishedHandle = null;
            this.IsCompleted = false;
        }

        internal void Clear()
        {
            lock (innerLock)
            {
                if (this.FinishedHandle != null)
                {
                    this.FinishedHandle.Close();
                    this.FinishedHandle = null;
                }

                this.state = null;
                this.InnerTask = null;
                this.ReturnValue = null;
                this.IsCompleted = false;
            }
        }

        internal void SetFinished()
        {
            lock (innerLock)
            {
                if (this.FinishedHandle != null)
                {
                    this.FinishedHandle.Set();
                }
                this.InnerTask = null;
                this.IsCompleted = true;
            }
        }

        /// <summary>
        /// AsyncState
        /// User-defined object that qualifies or contains information about an asynchronous operation.
        /// </summary>
        public object AsyncState
        {
            get
            {
                return this.state;
            }
        }

        /// <summary>
        /// If the task finished before the handle existed, the new event is set at once, so WaitOne
        /// does not block on a finished task.
        /// </summary>
        public System.Threading.WaitHandle AsyncWaitHandle
        {
            get
            {
                lock (innerLock)
                {
                    if (this.FinishedHandle == null)
                    {
                        this.FinishedHandle = new System.Threading.ManualResetEvent(false);
                    }

                    if (this.IsCompleted)
                    {
                        this.FinishedHandle.Set();
                    }

                    return this.FinishedHandle;
                }
            }
        }

        public bool CompletedSynchronously
        {
            get { return false; }
        }

        public bool IsCompleted { get; private set; }
    }
}
