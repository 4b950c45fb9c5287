/*
 * Behavior that periodically refreshes one binding on its associated object, every Interval (20 ms
 * by default). On attach it builds a callback and starts a WeakTimer with it. Each tick marshals
 * to the UI dispatcher and calls UpdateTarget or UpdateSource, depending on Mode, on the binding
 * of Property, if one exists. Detaching disposes the timer.
 */
using Microsoft.Xaml.Behaviors;
using VELVARIA.ViewModels;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace VELVARIA.Helpers.Behaviours
{
    public enum PeriodicBindingUpdateMode
    {
        UpdateTarget,
        UpdateSource
    }

    public class PeriodicBindingUpdateBehavior : Behavior<DependencyObject>
    {
        public DependencyProperty Property { get; set; }

        public TimeSpan Interval { get; set; } = TimeSpan.FromMilliseconds(20);

        public PeriodicBindingUpdateMode Mode { get; set; }

        WeakTimer timer;

        /// <summary>
        /// Kept in a field because WeakTimer holds the callback only weakly. Without this reference
        /// the delegate could be collected and the timer would stop itself.
        /// </summary>
        System.Threading.TimerCallback timerCallback;

        protected override void OnAttached()
        {
            // Property must be set before attaching. No timer is created without it.
            if (Property == null)
            {
                throw new ArgumentNullException("Property");
            }

            timerCallback = (object s) =>
            {
                try
                {
                    switch (Mode)
                    {
                        case PeriodicBindingUpdateMode.UpdateTarget:
                            // Dispatcher.Invoke blocks the timer thread until the UI thread has
                            // run the update.
                            Dispatcher.Invoke(() => { BindingOperations.GetBindingExpression(AssociatedObject, Property)?.UpdateTarget(); });
                            break;
                        case PeriodicBindingUpdateMode.UpdateSource:
                            Dispatcher.Invoke(() => { BindingOperations.GetBindingExpression(AssociatedObject, Property)?.UpdateSource(); });
                            break;
                    }
                }
                catch (TaskCanceledException)
                {
                }
            };
            // The first tick comes one Interval after attaching, then every Interval after that.
            timer = new WeakTimer(timerCallback, null, Interval, Interval);
            base.OnAttached();
        }

        protected override void OnDetaching()
        {
            timer.Dispose();
            timerCallback = null;
            base.OnDetaching();
        }
    }
}
