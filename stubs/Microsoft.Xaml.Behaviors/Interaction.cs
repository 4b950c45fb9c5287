// Stand-in for Microsoft.Xaml.Behaviors (Interaction and its attached collections): written from
// VELVARIA's callers. Each element gets its own collections on first use; adding an item attaches it
// to the element, removing it detaches it.
using System.Collections.ObjectModel;
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    /// <summary>
    /// The attached properties are registered under other names than Behaviors/Triggers, so XAML
    /// reaches the collections through GetBehaviors/GetTriggers, which create them on first use.
    /// </summary>
    public static class Interaction
    {
        private static readonly DependencyProperty BehaviorsProperty =
            DependencyProperty.RegisterAttached("ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction), new PropertyMetadata(null));

        private static readonly DependencyProperty TriggersProperty =
            DependencyProperty.RegisterAttached("ShadowTriggers", typeof(TriggerCollection), typeof(Interaction), new PropertyMetadata(null));

        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            var behaviors = (BehaviorCollection)obj.GetValue(BehaviorsProperty);
            if (behaviors == null)
            {
                behaviors = new BehaviorCollection(obj);
                obj.SetValue(BehaviorsProperty, behaviors);
            }
            return behaviors;
        }

        public static TriggerCollection GetTriggers(DependencyObject obj)
        {
            var triggers = (TriggerCollection)obj.GetValue(TriggersProperty);
            if (triggers == null)
            {
                triggers = new TriggerCollection(obj);
                obj.SetValue(TriggersProperty, triggers);
            }
            return triggers;
        }
    }

    /// <summary>Items attached to the owner element while they are in the collection.</summary>
    public abstract class AttachableCollection<T> : Collection<T> where T : IAttachedObject
    {
        private readonly DependencyObject owner;

        internal AttachableCollection(DependencyObject owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, T item)
        {
            item.Attach(owner);
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, T item)
        {
            this[index].Detach();
            item.Attach(owner);
            base.SetItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            this[index].Detach();
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (T item in this)
                item.Detach();
            base.ClearItems();
        }
    }

    public sealed class BehaviorCollection : AttachableCollection<Behavior>
    {
        internal BehaviorCollection(DependencyObject owner) : base(owner)
        {
        }
    }

    public sealed class TriggerCollection : AttachableCollection<TriggerBase>
    {
        internal TriggerCollection(DependencyObject owner) : base(owner)
        {
        }
    }
}
