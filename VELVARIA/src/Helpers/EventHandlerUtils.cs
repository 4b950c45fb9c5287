/*
 * Turns an instance event handler into a weak one by building a WeakEventHandler closed over the
 * handler's declaring type and returning its Handler delegate.
 */
using System;

namespace VELVARIA.Helpers
{
    public static class EventHandlerUtils
    {
        public static EventHandler<TE> MakeWeak<TE>(this EventHandler<TE> eventHandler,
						UnregisterCallback<TE> unregister)  where TE:EventArgs
        {
            if (eventHandler == null)
                throw new ArgumentNullException("eventHandler");

			if (eventHandler.Method.IsStatic || eventHandler.Target == null)
				throw new ArgumentException("Only instance methods are supported.", "eventHandler");

			// The declaring type is only known at run time, so the generic type is closed with
			// MakeGenericType and built through its (handler, unregister) constructor.
			var wehType = typeof(WeakEventHandler<,>).MakeGenericType(
                    eventHandler.Method.DeclaringType,
                    typeof(TE)
                );

            var wehConstructor = wehType.GetConstructor ( new Type[] 
                { typeof(EventHandler<TE>), typeof(UnregisterCallback<TE>) });

            var weh = (IWeakEventHandler<TE>) wehConstructor.Invoke
               ( new Object[] { eventHandler, unregister });

            return weh.Handler;
        }
    }
}
