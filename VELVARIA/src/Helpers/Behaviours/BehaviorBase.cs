/*
 * Ties a behavior's setup to its element's visual lifetime. OnAttached marks it set up and
 * subscribes Loaded and Unloaded once; Unloaded or detaching runs OnCleanup once; a later Loaded
 * reruns the virtual OnAttached, so derived setup is redone. Derived classes must call
 * base.OnAttached for this to work.
 */
using System.Windows;

using Microsoft.Xaml.Behaviors;

namespace VELVARIA.Helpers.Behaviours
{
    /// <summary>
    /// Behavior whose handlers are released by OnCleanup when it is detached or its element is
    /// unloaded; if the element is loaded again, OnAttached runs again.
    /// </summary>
    public abstract class BehaviorBase<T> : Behavior<T> where T : FrameworkElement
    {
        /// <summary>
        /// True from OnAttached until CleanUp; Loaded reruns setup only while it is false.
        /// </summary>
        private bool isSetUp;
        /// <summary>
        /// Stays true across reruns of OnAttached from Loaded, so the handlers are never subscribed
        /// twice.
        /// </summary>
        private bool isHooked;

        protected override void OnAttached()
        {
            base.OnAttached();
            isSetUp = true;
            if (!isHooked)
            {
                isHooked = true;
                AssociatedObject.Loaded += AssociatedObject_Loaded;
                AssociatedObject.Unloaded += AssociatedObject_Unloaded;
            }
        }

        protected override void OnDetaching()
        {
            if (isHooked)
            {
                isHooked = false;
                AssociatedObject.Loaded -= AssociatedObject_Loaded;
                AssociatedObject.Unloaded -= AssociatedObject_Unloaded;
            }
            // Runs after unhooking; isSetUp keeps OnCleanup from running a second time when
            // Unloaded has already cleaned up.
            CleanUp();
            base.OnDetaching();
        }

        protected virtual void OnCleanup()
        {
        }

        private void AssociatedObject_Loaded(object sender, RoutedEventArgs e)
        {
            if (!isSetUp)
            {
                OnAttached();
            }
        }

        private void AssociatedObject_Unloaded(object sender, RoutedEventArgs e)
        {
            CleanUp();
        }

        private void CleanUp()
        {
            if (isSetUp)
            {
                isSetUp = false;
                OnCleanup();
            }
        }
    }
}
