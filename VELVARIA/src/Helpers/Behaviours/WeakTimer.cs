/*
 * Wraps System.Threading.Timer while holding its callback only through a WeakReference, so the
 * timer does not keep the callback's owner alive. Each tick calls the callback if it still exists;
 * once it has been collected, the timer disposes itself. Callers must therefore keep their own
 * strong reference to the delegate for as long as ticks are wanted. The Change and Dispose members
 * forward directly to the inner timer.
 */
using System;
using System.Threading;

namespace VELVARIA.Helpers.Behaviours
{
    public class WeakTimer : IDisposable
    {
        private readonly Timer timer;

        private readonly WeakReference<TimerCallback> weakCallback;

        public WeakTimer(TimerCallback callback)
        {
            // This overload starts the timer without a due time, so it does not tick until Change
            // is called. Creating it before the weak reference is therefore harmless.
            this.timer = new Timer(this.OnTimerCallback);
            this.weakCallback = new WeakReference<TimerCallback>(callback);
        }

        public WeakTimer(TimerCallback callback, object state, int dueTime, int period)
        {
            // The weak reference is assigned before the timer starts, so a tick with a due time of
            // zero still finds it set.
            this.weakCallback = new WeakReference<TimerCallback>(callback);
            this.timer = new Timer(this.OnTimerCallback, state, dueTime, period);
        }

        public WeakTimer(TimerCallback callback, object state, TimeSpan dueTime, TimeSpan period)
        {
            this.weakCallback = new WeakReference<TimerCallback>(callback);
            this.timer = new Timer(this.OnTimerCallback, state, dueTime, period);
        }

        public WeakTimer(TimerCallback callback, object state, uint dueTime, uint period)
        {
            this.weakCallback = new WeakReference<TimerCallback>(callback);
            this.timer = new Timer(this.OnTimerCallback, state, dueTime, period);
        }

        public WeakTimer(TimerCallback callback, object state, long dueTime, long period)
        {
            this.weakCallback = new WeakReference<TimerCallback>(callback);
            this.timer = new Timer(this.OnTimerCallback, state, dueTime, period);
        }

        private void OnTimerCallback(object state)
        {
            // A live target is invoked with the state given at construction. A collected target
            // makes the timer dispose itself, ending further ticks.
            if (this.weakCallback.TryGetTarget(out TimerCallback callback))
            {
                callback(state);
            }
            else
            {
                this.timer.Dispose();
            }
        }

        public bool Change(int dueTime, int period)
        {
            return this.timer.Change(dueTime, period);
        }

        public bool Change(TimeSpan dueTime, TimeSpan period)
        {
            return this.timer.Change(dueTime, period);
        }

        public bool Change(uint dueTime, uint period)
        {
            return this.timer.Change(dueTime, period);
        }

        public bool Change(long dueTime, long period)
        {
            return this.timer.Change(dueTime, period);
        }

        /// <summary>
        /// Returns the inner Timer's result, and signals the handle once the inner timer has been
        /// disposed.
        /// </summary>
        public bool Dispose(WaitHandle notifyObject)
        {
            return this.timer.Dispose(notifyObject);
        }

        public void Dispose()
        {
            this.timer.Dispose();
        }
    }
}
