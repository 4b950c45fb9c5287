/*
 * Weak event handler that exposes the EventHandler to subscribe, together with a callback type
 * used to unregister such a handler.
 */
using System;

namespace VELVARIA.Helpers
{
    public interface IWeakEventHandler<TE> where TE : EventArgs
    {
        EventHandler<TE> Handler { get; }
    }

    public delegate void UnregisterCallback<TE>(EventHandler<TE> eventHandler) where TE : EventArgs;  
}
