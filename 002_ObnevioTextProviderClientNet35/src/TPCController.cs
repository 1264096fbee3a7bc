/*
 * Holds one 32-bit and, when requested, one 64-bit provider adapter, each chosen by trying the
 * pipe adapter first and falling back to the command-line adapter, where both Init and Start must
 * succeed. Init rebuilds the adapters from scratch under a lock, GetAdapter rebuilds them lazily
 * when the wanted one is missing, and GetList collects the supported-extension lists from
 * whichever adapters are valid.
 */
using System;
using System.Threading;

namespace Obnevio.TextProviderClient.Net35
{
    internal class TPCController : IDisposable
    {
        public TPCController(bool is64, string tp32, string tp64, ManualResetEvent terminate)
        {
            this.tryInit64bit = is64;
            this.is64bitValid = false;
            this.tp32Path = tp32;
            this.tp64Path = tp64;
            this.terminate = terminate;
        }

        public bool Init(bool force32 = true)
        {
            lock (innerLock)
            {
                Dispose();//dispose before init
                // When the 32-bit adapter fails and force32 is true, Init stops here without
                // attempting the 64-bit one; GetAdapter calls Init(false) so the 64-bit attempt
                // still happens.
                if(!this._InitAdapter(out adapter32, false, tp32Path))
                {
                    if (force32)
                        return false;
                }
                if (tryInit64bit)//if not, no need to init
                {
                    this.is64bitValid = this._InitAdapter(out adapter64, true, tp64Path);
                }

                // Returns true only when both adapters were created.
                return adapter32 != null && adapter64 != null;
            }
        }

        public void Dispose()
        {
            if (adapter32 != null)
            {
                adapter32.Dispose();
                adapter32 = null;
            }
            if (adapter64 != null)
            {
                adapter64.Dispose();
                adapter64 = null;
            }
            this.is64bitValid = false;
        }

        public TPCAdapter GetAdapter(bool is64)
        {
            TPCAdapter result = is64 ? adapter64 : adapter32;
            if (result == null)
            {
                // Init(false) disposes and recreates both adapters, so a missing 64-bit adapter
                // also replaces the existing 32-bit one.
                Init(false);
                result = is64 ? adapter64 : adapter32;
            }
            return result;
        }

        public void GetList(ref string list64, ref string list32)
        {
            TPCAdapter adapter = this.GetAdapter(false);
            if (adapter == null)
                throw new TPCCreatFailedException(TPCCreatFailedException.ErrorType.Failed);
            list32 = adapter.ExtractExtList();
            // list64 is left as the caller passed it when the 64-bit adapter is not valid.
            if (is64bitValid)
            {
                adapter = this.GetAdapter(true);
                if (adapter == null)
                    throw new TPCCreatFailedException(TPCCreatFailedException.ErrorType.Failed);
                list64 = adapter.ExtractExtList();
            }
        }

        public static bool TestTPValidity(bool is64, string path)
        {
            // Uses the command-line adapter with no terminate event, and only its Init result,
            // which is the " -cmd" test run.
            TPCMDAdapter adapter = new TPCMDAdapter(is64, path, null);
            return adapter.Init();
        }

        //try 2 kinds of adapters, pipe and command line

        private bool _InitAdapter(out TPCAdapter adapter, bool is64, string path)
        {
            //try PIPE
            adapter = new TPPipeAdapter(is64, path, terminate);
            if (adapter.Init() && adapter.Start())
                return true;
            //try COMMAND LINE
            adapter = new TPCMDAdapter(is64, path, terminate);
            if (adapter.Init() && adapter.Start())
                return true;
            adapter = null;
            return false;
        }

        //Variables
        bool tryInit64bit; //whether we will init a 64 bit pipe adapter or command line adapter
        bool is64bitValid;//whether 64bit adapter can be successfully initialized

        string tp32Path;
        string tp64Path;

        TPCAdapter adapter64;
        TPCAdapter adapter32;

        //for thread safe
        object innerLock = new object();

        ManualResetEvent terminate = null;
    }
}
