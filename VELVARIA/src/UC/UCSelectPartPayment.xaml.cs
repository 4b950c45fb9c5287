/*
 * Code-behind for a part-payment selection control that forwards UI events to a
 * SelectPartPaymentViewModel taken from DataContext. A tab change sets the view model's selected
 * payment type by matching the selected TabItem's Name against PartPaymentType enum names. Clicks
 * on placeholder elements clear a placeholder flag on the view model and move keyboard focus to
 * the matching text box. Every handler here does nothing unless DataContext is a
 * SelectPartPaymentViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VELVARIA.Core.Models;
using VELVARIA.ViewModels;

namespace VELVARIA.UC
{
    /// <summary>
    /// Логика взаимодействия для UCSelectPartPayment.xaml
    /// </summary>
    public partial class UCSelectPartPayment : UserControl
    {
        public UCSelectPartPayment()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only the names PartPayPrepayment and PartPayPartial are matched explicitly. Any other
        /// selected TabItem, whatever its Name, falls through to PartPayAfterpayment; for example,
        /// a tab named "PartPayPartial" sets PartPayPartial and returns before that fallback.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // If SelectedItem is not a TabItem, as with items supplied as plain data objects, the
            // selected type is left unchanged.
            if ((sender as TabControl).SelectedItem is TabItem item)
            {
                if (this.DataContext != null)
                {
                    if (this.DataContext is SelectPartPaymentViewModel vm)
                    {
                        // Each return stops the unconditional assignment at the end from
                        // overwriting a type that has already matched.
                        if (item.Name == PartPaymentType.PartPayPrepayment.ToString()) { vm.SelectedType = PartPaymentType.PartPayPrepayment; return; }

                        if (item.Name == PartPaymentType.PartPayPartial.ToString()) { vm.SelectedType = PartPaymentType.PartPayPartial; return; }

                        // This is the default for every unmatched tab name, including an empty
                        // Name.
                        vm.SelectedType = PartPaymentType.PartPayAfterpayment;
                    }
                }
            }
        }

        #region ПРЕДОПЛАТА

        #region СУММА
        /// <summary>
        /// Clicking the sum placeholder clears ShowPrepaymentSumPlaceHolder and focuses
        /// PrepaymentSumTxt, so the user can type straight away without a second click.
        /// </summary>
        private void TextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (this.DataContext != null)
            {
                if (this.DataContext is SelectPartPaymentViewModel vm)
                {
                    vm.ShowPrepaymentSumPlaceHolder = false;
                    PrepaymentSumTxt.Focus();
                }
            }
        }

        /// <summary>
        /// CheckPlaceholders is the only call in this control that can turn placeholder flags back
        /// on. All the other handlers only set flags to false, and this is the only focus-loss hook
        /// defined here.
        /// </summary>
        private void PrepaymentSumTxt_LostFocus(object sender, RoutedEventArgs e)
        {
            if (this.DataContext != null)
            {
                if (this.DataContext is SelectPartPaymentViewModel vm)
                {
                    vm.CheckPlaceholders();
                }
            }
        }

        /// <summary>
        /// This is the tunnelling variant of the same action, so it runs on the Border before any
        /// child element sees the click. The placeholder is therefore cleared even if a child marks
        /// the bubbling event handled.
        /// </summary>
        private void Border_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (this.DataContext != null)
            {
                if (this.DataContext is SelectPartPaymentViewModel vm)
                {
                    vm.ShowPrepaymentSumPlaceHolder = false;
                    PrepaymentSumTxt.Focus();
                }
            }
        }
        #endregion

        /// <summary>
        /// Same pattern as the sum placeholder, applied to ShowPrepaymentPercentPlaceHolder and
        /// PrepaymentPercentTxt.
        /// </summary>
        private void PrepaymentPercentPlaceholder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (this.DataContext != null)
            {
                if (this.DataContext is SelectPartPaymentViewModel vm)
                {
                    vm.ShowPrepaymentPercentPlaceHolder = false;
                    PrepaymentPercentTxt.Focus();
                }
            }
        }

        /// <summary>
        /// The preview handler performs the identical work; if both it and the bubbling handler
        /// fire, the second call only re-clears the flag and re-focuses the box.
        /// </summary>
        private void PrepaymentPercentPlaceholder_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (this.DataContext != null)
            {
                if (this.DataContext is SelectPartPaymentViewModel vm)
                {
                    vm.ShowPrepaymentPercentPlaceHolder = false;
                    PrepaymentPercentTxt.Focus();
                }
            }
        }
        #endregion

        #region ЧАСТИЧНЫЙ ПЕРИОД

        /// <summary>
        /// The partial-period section pairs each placeholder with its own flag and text box; this
        /// pair covers the previously paid sum.
        /// </summary>
        private void PreviouslyPaymentSumPlaceholder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (this.DataContext != null)
            {
                if (this.DataContext is SelectPartPaymentViewModel vm)
                {
                    vm.ShowPreviouslyPaymentSumPlaceHolder = false;
                    PreviouslyPaymentSumTxt.Focus();
                }
            }
        }

        private void PreviouslyPaymentSumPlaceholder_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (this.DataContext != null)
            {
                if (this.DataContext is SelectPartPaymentViewModel vm)
                {
                    vm.ShowPreviouslyPaymentSumPlaceHolder = false;
                    PreviouslyPaymentSumTxt.Focus();
                }
            }
        }

        /// <summary>
        /// This pair covers the next payment sum; it clears ShowNextPaymentSumPlaceHolder and
        /// focuses NextPaymentSumTxt.
        /// </summary>
        private void NextPaymentSumPlaceholder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (this.DataContext != null)
            {
                if (this.DataContext is SelectPartPaymentViewModel vm)
                {
                    vm.ShowNextPaymentSumPlaceHolder = false;
                    NextPaymentSumTxt.Focus();
                }
            }
        }

        private void NextPaymentSumPlaceholder_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (this.DataContext != null)
            {
                if (this.DataContext is SelectPartPaymentViewModel vm)
                {
                    vm.ShowNextPaymentSumPlaceHolder = false;
                    NextPaymentSumTxt.Focus();
                }
            }
        }

        #endregion

        #region ЧАСТИЧНЫЙ ПЕРИОД ПОСТОПЛАТ

        /// <summary>
        /// The post-payment partial section repeats the pattern, first for the sum paid before,
        /// using ShowBeforePaymentSumPlaceHolder and BeforePaymentSumTxt.
        /// </summary>
        private void BeforePaymentSumPlaceholder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (this.DataContext != null)
            {
                if (this.DataContext is SelectPartPaymentViewModel vm)
                {
                    vm.ShowBeforePaymentSumPlaceHolder = false;
                    BeforePaymentSumTxt.Focus();
                }
            }
        }

        private void BeforePaymentSumPlaceholder_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (this.DataContext != null)
            {
                if (this.DataContext is SelectPartPaymentViewModel vm)
                {
                    vm.ShowBeforePaymentSumPlaceHolder = false;
                    BeforePaymentSumTxt.Focus();
                }
            }
        }

        /// <summary>
        /// This pair covers the final payment sum; it clears ShowFinalPaymentSumPlaceHolder and
        /// focuses FinalPaymentSumTxt.
        /// </summary>
        private void FinalPaymentSumPlaceholder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (this.DataContext != null)
            {
                if (this.DataContext is SelectPartPaymentViewModel vm)
                {
                    vm.ShowFinalPaymentSumPlaceHolder = false;
                    FinalPaymentSumTxt.Focus();
                }
            }
        }

        private void FinalPaymentSumPlaceholder_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (this.DataContext != null)
            {
                if (this.DataContext is SelectPartPaymentViewModel vm)
                {
                    vm.ShowFinalPaymentSumPlaceHolder = false;
                    FinalPaymentSumTxt.Focus();
                }
            }
        }

        #endregion
    }
}
