// Stand-in for Microsoft.Xaml.Behaviors (TriggerBase): written from VELVARIA's callers, which only
// enumerate Interaction.GetTriggers(element) and detach each trigger. No .xaml file of the program
// declares a trigger, so no concrete trigger or action type is provided.
using System;
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    public abstract class TriggerBase : DependencyObject, IAttachedObject
    {
        private DependencyObject associatedObject;

        public DependencyObject AssociatedObject => associatedObject;

        public void Attach(DependencyObject dependencyObject)
        {
            if (dependencyObject == associatedObject)
                return;
            if (associatedObject != null)
                throw new InvalidOperationException("The trigger is already attached to another element.");
            associatedObject = dependencyObject;
            OnAttached();
        }

        public void Detach()
        {
            if (associatedObject == null)
                return;
            OnDetaching();
            associatedObject = null;
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }
    }
}
