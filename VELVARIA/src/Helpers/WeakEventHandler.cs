using System;

namespace VELVARIA.Helpers
{
    /// <summary>
    /// Holds the handler's target only weakly: while the target lives, Handler calls the original
    /// method on it; once it has been collected, the next event calls the unregister callback once
    /// so the source drops Handler.
    /// </summary>
    public class WeakEventHandler<T, TE> : IWeakEventHandler<TE> where T : class where TE : EventArgs
    {
        private delegate void OpenEventHandler(T target, object sender, TE e);

        private readonly WeakReference target;
        private readonly OpenEventHandler openHandler;
        private readonly EventHandler<TE> handler;
        private UnregisterCallback<TE> unregister;

        public WeakEventHandler(EventHandler<TE> eventHandler, UnregisterCallback<TE> unregister)
        {
            target = new WeakReference(eventHandler.Target);
            openHandler = (OpenEventHandler)Delegate.CreateDelegate(typeof(OpenEventHandler), null, eventHandler.Method);
            handler = Invoke;
            this.unregister = unregister;
        }

        public EventHandler<TE> Handler => handler;

        public void Invoke(object sender, TE e)
        {
            if (target.Target is T t)
            {
                openHandler(t, sender, e);
            }
            else if (unregister != null)
            {
                unregister(handler);
                unregister = null;
            }
        }
    }
}
