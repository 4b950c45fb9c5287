// Stand-in for Microsoft.Xaml.Behaviors (Behavior, Behavior<T>): written from VELVARIA's callers,
// only the members they use. A behaviour is attached to an element through
// Interaction.GetBehaviors(element).Add(behavior), which calls OnAttached with that element.
using System;
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    /// <summary>Something attached to one element at a time.</summary>
    public interface IAttachedObject
    {
        DependencyObject AssociatedObject { get; }
        void Attach(DependencyObject dependencyObject);
        void Detach();
    }

    /// <summary>
    /// What behaviours and triggers share: attached to one element of the given type at a time.
    /// </summary>
    public abstract class AttachableObject : DependencyObject, IAttachedObject
    {
        private readonly Type associatedType;
        private DependencyObject associatedObject;

        internal AttachableObject(Type associatedType)
        {
            this.associatedType = associatedType;
        }

        DependencyObject IAttachedObject.AssociatedObject => associatedObject;

        protected DependencyObject AssociatedObject => associatedObject;

        /// <summary>Attaches to the element and calls OnAttached; the element must be of the associated type.</summary>
        public void Attach(DependencyObject dependencyObject)
        {
            if (dependencyObject == associatedObject)
                return;
            if (associatedObject != null)
                throw new InvalidOperationException("The " + GetType().Name + " is already attached to another element.");
            if (dependencyObject == null || !associatedType.IsInstanceOfType(dependencyObject))
                throw new InvalidOperationException("The " + GetType().Name + " can only be attached to a " + associatedType.Name + ".");
            associatedObject = dependencyObject;
            OnAttached();
        }

        /// <summary>Calls OnDetaching while AssociatedObject is still set, then clears it.</summary>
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

    public abstract class Behavior : AttachableObject
    {
        internal Behavior(Type associatedType) : base(associatedType)
        {
        }
    }

    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected Behavior() : base(typeof(T))
        {
        }

        protected new T AssociatedObject => (T)base.AssociatedObject;
    }
}
