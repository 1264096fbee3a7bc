/*
 * Runs provider requests on a pool of four threads that share a queue of ExtractTask objects, and
 * keeps a cache of which file extensions the 32-bit and 64-bit providers support. Add enqueues a
 * task and releases the semaphore once, waking one thread; each thread owns its own TPCController,
 * checks the extension against the cache, picks the 32-bit or 64-bit adapter, sends the request
 * and sets the task's result. Cache refreshes from caller threads queue a task with no request and
 * wait, because only worker threads hold controllers. Init must run before Add; Dispose cancels
 * queued and running tasks, joins the threads and closes the wait handles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Obnevio.TextProviderClient.Net35
{
    internal class TPCWorker : IDisposable
    {
        /// <summary>
        /// 15 minutes in milliseconds: a thread that stays idle this long after handling a task
        /// disposes its controller.
        /// </summary>
        private const int releaseTimespan = 15 * 60 * 1000;
        /// <summary>
        /// After this many tasks a thread re-creates its controller's adapters.
        /// </summary>
        private const int releaseCount = 10000;
        /// <summary>
        /// With four threads, Add accepts at most 100 - 4 = 96 waiting tasks.
        /// </summary>
        private const int maxTaskCount = 100;

        /// <summary>
        /// Default cache lifespans in milliseconds: 1,800,000 (30 minutes) for the regular check
        /// and 120,000 (2 minutes) before re-checking an extension that was not found.
        /// </summary>
        private const long defaultRegularTimespan = 30 * 60 * 1000;
        private const long defaultFailureTimespan = 2 * 60 * 1000;

        int threadNum = 4;

        CacheListWrapper cache;

        long regularLifeSpan;
        long failureLifeSpan;

        bool is64;
        //false is 32 bit, true is 64 bit

        Semaphore semaphore;
        ManualResetEvent dispose;
        ManualResetEvent terminate;
        /// <summary>
        /// Set by a worker thread after it refreshes the cache, so a caller waiting in
        /// UpdateCache(bool) can stop waiting.
        /// </summary>
        ManualResetEvent cacheUpdated;
        /// <summary>
        /// Set by the first worker thread to start running; Init waits up to 3000 ms for it.
        /// </summary>
        ManualResetEvent initializeSucceeded;
        List<Thread> threads;

        Queue<ExtractTask> taskList;
        List<ExtractTask> taskInProcessing;

        string tp32Path;
        string tp64Path;

        /// <summary>
        /// Set at the start of Dispose so Add stops enqueuing while tasks are being cancelled.
        /// </summary>
        bool isOnDisposing;

        object innerLock = new object();
        //for thread safe
        object updateCacheLock = new object();
        object getCacheLock = new object();
        public TPCWorker(bool is64, string tp32Path, string tp64Path, ManualResetEvent terminate)
        {
            this.is64 = is64;
            regularLifeSpan = defaultRegularTimespan;
            failureLifeSpan = defaultFailureTimespan;
            this.tp32Path = tp32Path;
            this.tp64Path = tp64Path;
            this.terminate = terminate;
            threads = new List<Thread>(threadNum);
            taskList = new Queue<ExtractTask>();
            taskInProcessing = new List<ExtractTask>();
            cache = new CacheListWrapper();
            dispose = new ManualResetEvent(false);
            cacheUpdated = new ManualResetEvent(false);
            semaphore = new Semaphore(0, int.MaxValue);
            initializeSucceeded = new ManualResetEvent(false);
            isOnDisposing = false;
        }

        public void Init()
        {
            //test original TP, if not compliant with our design, must throw an exception
            if (!TPCController.TestTPValidity(false, tp32Path))
                throw new TPCCreatFailedException(TPCCreatFailedException.ErrorType.Failed);

            // Fresh handles and collections replace any that a previous Dispose closed or set to
            // null, so Init can follow Dispose.
            semaphore = new Semaphore(0, int.MaxValue);
            dispose = new ManualResetEvent(false);
            cacheUpdated = new ManualResetEvent(false);
            initializeSucceeded = new ManualResetEvent(false);
            if (dispose == null || cacheUpdated == null || initializeSucceeded == null)
                throw new TPCCreatFailedException(TPCCreatFailedException.ErrorType.Failed);

            threads = new List<Thread>();
            taskList = new Queue<ExtractTask>();
            taskInProcessing = new List<ExtractTask>();

            for (int index = 0; index < threadNum; index++)
            {
                Thread thread = new Thread(new ThreadStart(this.DoCommand));
                if (thread == null)
                    throw new TPCCreatFailedException(TPCCreatFailedException.ErrorType.Failed);
                threads.Add(thread);
            }

            threads.ForEach(item => item.Start());

            if (!initializeSucceeded.WaitOne(3000))
                throw new TPCCreatFailedException(TPCCreatFailedException.ErrorType.Failed);

            isOnDisposing = false;
            if (is64 && !TPCController.TestTPValidity(true, tp64Path))
            {
                // Thrown after the threads are running, so the worker stays usable for 32-bit
                // requests; TPCImpl keeps itself initialized on this error type.
                throw new TPCCreatFailedException(TPCCreatFailedException.ErrorType.FailedOn64Bit);
            }
        }

        public void Dispose()
        {
            // The order matters: the flag blocks new tasks, the dispose event tells the threads to
            // leave their wait loop, queued tasks are completed with TPCCancelledException,
            // running ones have their adapters' cancel events set, and the wait handles are closed
            // only after the threads are joined.
            isOnDisposing = true;
            cache.Dispose();
            if (dispose != null)
            {
                dispose.Set();
            }
            lock (this.innerLock)
            {
                while (taskList != null && taskList.Count != 0)
                {
                    taskList.Dequeue().SetResult(new TPCCancelledException());
                }
                taskList = null;
                if (taskInProcessing != null)
                {
                    taskInProcessing.ForEach(item =>
                    {
                        TPCAdapter adapter = item.Adapter;
                        if (adapter != null)
                            adapter.Cancel();
                    });
                    taskInProcessing.Clear();
                }
                taskInProcessing = null;
            }
            if (threads != null && threads.Count > 0)
            {
                threads.ForEach(item => item.Join());
                threads.Clear();
                threads = null;
            }
            if (semaphore != null)
            {
                semaphore.Close();
                semaphore = null;
            }
            if(dispose != null)
            {
                dispose.Close();
                dispose = null;
            }
            if(cacheUpdated != null)
            {
                cacheUpdated.Close();
                cacheUpdated = null;
            }
            if(initializeSucceeded != null)
            {
                initializeSucceeded.Close();
                initializeSucceeded = null;
            }
        }

        public void SetLifeSpanForCache(int regularLifeSpan, int failureLifeSpan)
        {
            this.regularLifeSpan = regularLifeSpan;
            this.failureLifeSpan = failureLifeSpan;
        }

        private bool NeedUpdate(bool isLastCheckCacheSuccess)
        {
            // Passing true checks the cache against the regular lifespan, false against the
            // shorter failure lifespan.
            return !cache.InRange(isLastCheckCacheSuccess ? regularLifeSpan : failureLifeSpan);
        }

        public EDocInfo.EDocSupportedType QueryExtension(string extension)
        {
            //no thread safe, so do the time consuming init outside the wait one loop
            if (NeedUpdate(true))
            {
                UpdateCache(true);
            }
            EDocInfo.EDocSupportedType res = cache.Query(extension);
            // An unknown extension triggers a second refresh only when NeedUpdate(false) reports
            // the cache outside the failure lifespan, so with the defaults a not-found extension
            // can force a refresh well before the regular 30 minutes pass.
            if (res == EDocInfo.EDocSupportedType.BothNotSupported && NeedUpdate(false))
            {
                UpdateCache(false);
                res = cache.Query(extension);
            }
            return res;
        }

        /// <summary>
        /// Same logic as the public overload, but run on a worker thread with that thread's
        /// controller, so refreshes call the provider directly instead of queuing a task.
        /// </summary>
        EDocInfo.EDocSupportedType QueryExtension(string extension, TPCController controller)
        {
            //no thread safe, so do the time consuming init outside the wait one loop
            if (NeedUpdate(true))
            {
                UpdateCache(controller, true);
            }
            EDocInfo.EDocSupportedType res = cache.Query(extension);
            if (res == EDocInfo.EDocSupportedType.BothNotSupported && NeedUpdate(false))
            {
                UpdateCache(controller, false);
                res = cache.Query(extension);
            }
            return res;
        }

        public IEnumerable<EDocInfo> GetList()
        {
            //no thread safe, so do the time consuming init outside the wait one loop
            if (NeedUpdate(true) && !UpdateCache(true))
                return null;
            // Reached when the cache is current or was refreshed; a failed refresh has already
            // returned null.
            return cache.ConvertToList();
        }

        public void Add(ExtractTask task)
        {
            lock (this.innerLock)
            {
                // While disposing, the task is neither queued nor signalled.
                if (this.isOnDisposing)
                    return;
                // Only waiting tasks count toward the limit: with 96 already queued, the next call
                // throws.
                if (this.taskList.Count >= maxTaskCount - threadNum)
                    throw new TPCKillAnotherException();
                this.taskList.Enqueue(task);
                this.semaphore.Release(1);
            }
        }

        private void DoCommand()
        {
            // Signalled before the controller is created, so Init's 3000 ms wait covers thread
            // start-up only.
            initializeSucceeded.Set();

            int timeout = -1;
            int taskCount = 0;
            // Each thread keeps a private controller, so adapters are not shared between threads.
            TPCController controller = new TPCController(is64, tp32Path, tp64Path, terminate);

            // Null handles are filtered out; with both present, index 0 is the semaphore (a task
            // was added) and index 1 is the dispose event.
            WaitHandle[] waitHandles = (from item in new WaitHandle[] { semaphore, dispose }
                                        where item != null
                                        select item).ToArray<WaitHandle>();
            while (true)
            {
                int index = WaitHandle.WaitAny(waitHandles, timeout);
                // An idle timeout frees the controller's adapters and goes back to waiting without
                // a timeout; GetAdapter rebuilds them on the next task.
                if (index == WaitHandle.WaitTimeout)
                {
                    if (controller != null)
                    {
                        controller.Dispose();
                    }
                    timeout = -1;
                    taskCount = 0;
                }
                else if (index == 0)
                {
                    Exception exception = null;
                    ExtractTask task = null;
                    try
                    {
                        //pick up a task if there is one
                        lock (innerLock)
                        {
                            if (taskList.Count != 0)
                            {
                                task = taskList.Dequeue();
                                taskInProcessing.Add(task);
                            }
                        }
                        //skip a task that already has a result
                        if (task == null || task.Result.ReturnValue != null)
                            continue;

                        // Checking the extension may itself refresh the cache through this
                        // thread's controller.
                        EDocInfo.EDocSupportedType supportType = QueryExtension(task.Ext, controller);
                        //a task with a null Request means we just need to update the cache
                        if (task.Request == null)
                        {
                            // A caller is waiting for this; UpdateCache sets cacheUpdated, and
                            // continue still runs the finally block, which completes the task with
                            // no exception.
                            UpdateCache(controller, false);
                            continue;
                        }
                        else if (supportType == EDocInfo.EDocSupportedType.BothNotSupported)
                        {
                            exception = new TPCFileTypeNotSupportedException();
                        }
                        else
                        {
                            //re adjust time out about 15 minutes
                            timeout = releaseTimespan;
                            //re adjust count
                            if (taskCount++ >= releaseCount)
                            {
                                // The test uses the value before incrementing, so the re-creation
                                // happens on the 10,001st task since the last reset.
                                controller.Init();
                                taskCount = 0;
                            }

                            //initialize controller
                            bool is64 = supportType != EDocInfo.EDocSupportedType.OnlySupport32Bit;

                            // Anything but OnlySupport32Bit, including support on both, goes to
                            // the 64-bit adapter; a missing adapter makes GetAdapter rebuild both
                            // through Init(false).
                            TPCAdapter adapter = controller.GetAdapter(is64);
                            if (adapter == null)
                            {
                                exception = new TPCCreatFailedException(TPCCreatFailedException.ErrorType.Failed);
                                // Skips to the next task after the finally block reports the
                                // failure.
                                continue;
                            }
                            if (task.Result.ReturnValue != null) //if the task is cancelled, no need to do the task
                                continue;

                            //do the extraction
                            lock (task)
                            {
                                // Resetting before publishing the adapter as task.Adapter means
                                // that a Cancel issued through that property after this point, as
                                // Dispose does, is not erased by the reset.
                                adapter.ResetCancel();
                                task.Adapter = adapter;
                            }

                            try
                            {
                                task.Request.Send(adapter);
                            }
                            catch (TPCTextProviderSuicidedException)
                            {
                                //try once again, if fails what can we do....
                                try
                                {
                                    // The retry reuses the same adapter; a second failure of any
                                    // kind becomes the task's result.
                                    task.Request.Send(adapter);
                                }
                                catch (Exception e)
                                {
                                    exception = e;
                                }
                            }
                            catch (Exception e)
                            {
                                //get the exception code
                                exception = e;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Failures before the send, such as from the cache refresh or the
                        // controller, also become the task's result.
                        exception = e;
                    }
                    finally
                    {
                        // Errors while setting the result or removing the task are swallowed so
                        // this thread keeps running its loop.
                        try
                        {
                            //set the result
                            if (task != null)
                                task.SetResult(exception);
                            //erase processed from processing tasks
                            lock (innerLock)
                            {
                                taskInProcessing.Remove(task);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                else
                {
                    // The dispose event ends the thread after releasing its controller.
                    if (controller != null)
                    {
                        controller.Dispose();
                    }
                    return;//cancel
                }
            }
        }


        /// <summary>
        /// Get tp support info from the text provider
        /// </summary>
        /// <param name="isLastQuerySucceed">whether the last query found the ext</param>
        private void UpdateCache(TPCController controller, bool isLastQuerySucceed)
        {
            //retrieve from text provider
            string list64;
            string list32;
            lock (updateCacheLock)
            {
                // Re-checked inside the lock so threads that queued behind a refresh skip a second
                // call to the provider.
                if (!NeedUpdate(isLastQuerySucceed))
                    return;
                // list64 starts empty because GetList fills it only when the 64-bit adapter is
                // valid.
                list64 = string.Empty;
                list32 = string.Empty;
                controller.GetList(ref list64, ref list32);
                cache.Update(list64, list32);
                cacheUpdated.Set();
            }
        }

        private bool UpdateCache(bool isLastQuerySucceed)
        {
            lock (this.getCacheLock)
            {
                if (!this.NeedUpdate(isLastQuerySucceed))
                {
                    return true;
                }
                // Cleared before queuing so a signal from an earlier refresh cannot end this wait
                // early.
                this.cacheUpdated.Reset();
                using (ExtractTask task = new ExtractTask())
                {
                    // "doc" only gives the worker an extension to query; the null Request marks
                    // the task as a cache refresh.
                    task.Ext = "doc";
                    task.Request = null;
                    this.Add(task);
                    try
                    {
                        using (task.Result.AsyncWaitHandle)
                        {
                            // Waits for the task to finish or the cache to be updated, whichever
                            // comes first; with no timeout the WaitTimeout check never fires.
                            if (WaitHandle.WaitTimeout == WaitHandle.WaitAny(new WaitHandle[]
                            {
                                task.Result.AsyncWaitHandle,
                                this.cacheUpdated
                            })) { throw new TimeoutException(); }
                            // If the cache was updated by another task first, this task gets 500
                            // ms more to finish and is otherwise cancelled.
                            if (!task.Result.AsyncWaitHandle.WaitOne(500))
                            {
                                task.CancelTask();
                            }
                        }
                    }
                    catch
                    {
                        // Any failure during the wait is reported as false; an exception from Add,
                        // which runs before the try, propagates instead.
                        return false;
                    }
                    return true;
                }
            }
        }
    }
}
