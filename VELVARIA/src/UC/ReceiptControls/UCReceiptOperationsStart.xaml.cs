/*
 * Code-behind for a user control exposing an integer Order dependency property, which defaults to
 * -1, for XAML bindings.
 */
using Microsoft.Xaml.Behaviors;
using VELVARIA.Core;
using VELVARIA.Core.Models;
using VELVARIA.Helpers;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.UC.ReceiptControls
{
    /// <summary>
    /// Панель для оформлення способів оплат аркушу КРРО
    /// </summary>
    public partial class UCReceiptOperationsStart : UserControl
    {
        /// <summary>
        /// The field is named ButtonsModeProperty but registers the name Order, so bindings and
        /// styles must use Order.
        /// </summary>
        public static readonly DependencyProperty ButtonsModeProperty =
                              DependencyProperty.Register("Order", typeof(int), typeof(UCReceiptOperationsStart), new PropertyMetadata(-1, OrderChanged));
        /// <summary>
        /// WPF runs this on each change of Order. It takes no action, so the value matters only to
        /// bindings.
        /// </summary>
        static void OrderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {

        }
    
        #region Properties
        public int Order
        {
            get { return (int)GetValue(ButtonsModeProperty); }
            set { SetValue(ButtonsModeProperty, value); }
        }
        #endregion

        public UCReceiptOperationsStart()
        {
            InitializeComponent();
        }     
    }
}
