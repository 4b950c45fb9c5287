// Stand-in for Microsoft.Xaml.Behaviors (TriggerBase, EventTrigger, TriggerAction, CallMethodAction):
// written from VELVARIA's callers, which enumerate Interaction.GetTriggers(element) and detach each
// trigger, and from UCReceiptFiscalized.xaml, which calls its view model's Control_Loaded when the
// view is loaded.
using System;
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
    [System.Windows.Markup.ContentProperty("Actions")]
    public abstract class TriggerBase : AttachableObject
    {
        protected TriggerBase() : base(typeof(DependencyObject))
        {
        }

        /// <summary>Actions run, in order, each time the trigger fires.</summary>
        public System.Collections.ObjectModel.Collection<TriggerAction> Actions { get; } = new System.Collections.ObjectModel.Collection<TriggerAction>();

        protected void InvokeActions(object parameter)
        {
            foreach (var action in Actions)
                action.Invoke(AssociatedObject, parameter);
        }
    }
}

namespace Microsoft.Xaml.Behaviors
{
    /// <summary>Fires its actions when the element raises the routed or CLR event named EventName.</summary>
    public class EventTrigger : TriggerBase
    {
        private Delegate handler;
        private System.Reflection.EventInfo eventInfo;

        public string EventName { get; set; } = "Loaded";

        protected override void OnAttached()
        {
            eventInfo = AssociatedObject.GetType().GetEvent(EventName);
            if (eventInfo == null)
                throw new ArgumentException("Event " + EventName + " not found on " + AssociatedObject.GetType().Name + ".");
            var method = typeof(EventTrigger).GetMethod(nameof(OnEvent), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            handler = Delegate.CreateDelegate(eventInfo.EventHandlerType, this, method);
            eventInfo.AddEventHandler(AssociatedObject, handler);
        }

        protected override void OnDetaching()
        {
            eventInfo?.RemoveEventHandler(AssociatedObject, handler);
            handler = null;
            eventInfo = null;
        }

        private void OnEvent(object sender, EventArgs e)
        {
            InvokeActions(e);
        }
    }

    /// <summary>An action a trigger runs; the element it runs on is passed in.</summary>
    public abstract class TriggerAction : FrameworkElement
    {
        internal void Invoke(DependencyObject associatedObject, object parameter)
        {
            // The action inherits no data context from the element, so bindings on it read the
            // element's current one.
            if (associatedObject is FrameworkElement element && DataContext != element.DataContext)
                DataContext = element.DataContext;
            Invoke(parameter);
        }

        protected abstract void Invoke(object parameter);
    }

    /// <summary>Calls the public method MethodName of TargetObject, without arguments.</summary>
    public class CallMethodAction : TriggerAction
    {
        public static readonly DependencyProperty TargetObjectProperty =
            DependencyProperty.Register("TargetObject", typeof(object), typeof(CallMethodAction), new PropertyMetadata(null));

        public object TargetObject
        {
            get => GetValue(TargetObjectProperty);
            set => SetValue(TargetObjectProperty, value);
        }

        public string MethodName { get; set; }

        protected override void Invoke(object parameter)
        {
            // A binding on TargetObject reads the data context just handed over by Invoke.
            System.Windows.Data.BindingOperations.GetBindingExpression(this, TargetObjectProperty)?.UpdateTarget();
            var target = TargetObject;
            if (target == null || string.IsNullOrEmpty(MethodName))
                return;
            var method = target.GetType().GetMethod(MethodName, Type.EmptyTypes);
            if (method == null)
                throw new ArgumentException("Method " + MethodName + " not found on " + target.GetType().Name + ".");
            method.Invoke(target, null);
        }
    }
}
