/*
 * Lazily creates one shared VELVARIASTAWorkerThread and forwards every call to it, so all callers
 * use the same worker thread.
 */
using System;
using VELVARIA.Core.Utils;

namespace VELVARIA.Core.Utils
{
    public static class STAWorkerThread
    {
        private static readonly object _Lock = new object();
        private static IVELVARIASTAWorkerThread _Instance;

        public static IVELVARIASTAWorkerThread Instance
        {
            get
            {
                // Double-checked locking: the second null test inside the lock stops two racing
                // threads from each creating an instance.
                if (_Instance == null)
                {
                    lock (_Lock)
                        if (_Instance == null)
                            _Instance = new VELVARIASTAWorkerThread();
                }
                return _Instance;
            }
        }

        public static void RunAction(Action act)
        {
            Instance.RunAction(act);
        }
        public static bool IsStarted()
        {
            return Instance.IsStarted();
        }
        public static void InitStart()
        {
            // Starts the worker only when it is not yet running, because starting the same worker
            // thread twice throws.
            if (!Instance.IsStarted())
                Instance.Start();
        }
        public static void Start()
        {
            Instance.Start();
        }
        public static void Stop()
        {
            Instance.Stop();
        }
    }

}
