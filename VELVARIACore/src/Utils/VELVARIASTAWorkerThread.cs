/*
 * Runs submitted actions one at a time, in submission order, on a single background thread set to
 * STA apartment state. RunAction wraps each action, queues it under a lock on _Actions, signals
 * _RunWorkEvent and blocks until the wrapper reports completion. WorkerProc waits on that event
 * and drains the queue.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace VELVARIA.Core.Utils
{

    public class VELVARIASTAWorkerThread : IVELVARIASTAWorkerThread
    {
        public VELVARIASTAWorkerThread()
        {
            _Actions = new List<Action>();
            _RunWorkEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
            _Stop = true;
            _Worker = new Thread(new ParameterizedThreadStart(WorkerProc));
            // The apartment state must be set before the thread starts, which happens later in
            // Start.
            _Worker.SetApartmentState(ApartmentState.STA);
            _Worker.IsBackground = true;
        }

        private readonly List<Action> _Actions;
        private readonly Thread _Worker;
        private EventWaitHandle _RunWorkEvent;

        private bool _Stop;

        public void RunAction(Action act)
        {
            // Starts the shared STAWorkerThread.Instance if it is not running, even when act is
            // null.
            STAWorkerThread.InitStart();
            if(act != null)
            {
                // If called from an action already running on the worker, RunAction would make the
                // worker wait on its own queued action and never return.
                var done = new ManualResetEvent(false);
                lock (_Actions)
                {
                    _Actions.Add(() => { try { act(); } finally { done.Set(); } });
                    _RunWorkEvent.Set();
                }
                // Blocks until the worker has finished this caller's own action; the per-call
                // manual-reset event stays signalled even if set before this wait.
                done.WaitOne();
                done.Dispose();
            }
        }
        public void Start()
        {
            _Stop = false;
            _Worker.Start();
        }
        public bool IsStarted()
        {
            return !_Stop;
        }
        public void Stop()
        {
            try
            {
                // The worker reads _Stop only after a drain, so actions already queued run before
                // Join returns.
                _Stop = true;
                _RunWorkEvent.Set();
                _Worker.Join();
                _RunWorkEvent = null;
            }
            catch { }
        }

        private void WorkerProc(object p)
        {
            bool actexist = false;
            Action act = null;
            do
            {
                _RunWorkEvent.WaitOne();
                // The inner loop keeps taking actions until the queue is empty, so several actions
                // queued under one auto-reset signal all run.
                do
                {
                    try
                    {
                        lock (_Actions)
                        {
                            actexist = (_Actions.Count > 0);
                            if (actexist)
                            {
                                act = _Actions[0];
                                _Actions.RemoveAt(0);
                            }
                        }
                        if (actexist)
                        {
                            act();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A throwing action is logged; RunAction's wrapper has already signalled
                        // its caller, so the caller does not hang.
                        Logger.LogException(ex);
                    }
                } while (actexist);
            } while (!_Stop);
        }
    }

}
