/*
 * Code-behind for a user control that detaches every trigger attached to it through Interaction
 * when its DataContext becomes null, so those triggers no longer fire against a cleared context.
 */
using Microsoft.Xaml.Behaviors;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.UC.ReceiptControls
{
    /// <summary>
    /// Contains code-behind for UCReceiptFiscalized.xaml.
    /// </summary>
    public partial class UCReceiptFiscalized : UserControl
    {
        public UCReceiptFiscalized()
        {
            InitializeComponent();
            DataContextChanged += UCReceiptFiscalized_DataContextChanged;
        }

        private void UCReceiptFiscalized_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A non-null new context leaves the triggers attached as they are.
            if (e.NewValue == null)
            {
                //Detach behaviors if DataContext is set to null
                foreach (Microsoft.Xaml.Behaviors.TriggerBase trigger in Interaction.GetTriggers(this))
                {
                    trigger.Detach();
                }
            }
        }
    }
}
