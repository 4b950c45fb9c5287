/*
 * Code-behind for a user control that only forwards its return flag to the inner PaymentContainer
 * element.
 */
using Microsoft.Xaml.Behaviors;
using VELVARIA.Helpers;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.UC.ReceiptControls
{
    /// <summary>
    /// Панель для оформлення способів оплат аркушу КРРО
    /// </summary>
    public partial class UCCashRegisterPaymentPanel : UserControl
    {
        private bool isReturn;

        public bool IsReturn
        {
            get { return isReturn; }
            // Assigning here also writes PaymentContainer.IsReturn, keeping both values in step.
            set { isReturn = PaymentContainer.IsReturn = value; }
        }

        public UCCashRegisterPaymentPanel()
        {
            InitializeComponent();
        }
    }
}
