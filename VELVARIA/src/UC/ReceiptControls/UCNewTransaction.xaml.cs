/*
 * Code-behind for a user control that sets a cash Input or Output operation type on a
 * NewTransactionViewModel. Three nullable bool dependency properties can be set from XAML or
 * bindings. Of their change callbacks, only the one for IsEnableChoseTypeOprAndSumMode changes the
 * UI, by enabling or disabling the sum box. The two radio button handlers write the chosen
 * ServiceOperationType into the view model once the control is loaded, then move focus to the sum
 * box.
 */
using Microsoft.Xaml.Behaviors;
using VELVARIA.Core;
using VELVARIA.Core.Models;
using VELVARIA.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.UC.ReceiptControls
{
    /// <summary>
    /// Кастомний контрол вкладення грошей
    /// </summary>
    public partial class UCNewTransaction : UserControl
    {
        /// <summary>
        /// Defaults to null, which the callback ignores, so only an explicit true or false reaches
        /// its cast.
        /// </summary>
        public static readonly DependencyProperty OpenShiftModeProperty =
                              DependencyProperty.Register("OpenShiftMode", typeof(bool?), typeof(UCNewTransaction), new PropertyMetadata((bool?)null, OnOpenShiftModeChangedCallback));

        public static readonly DependencyProperty ResendModeProperty =
                              DependencyProperty.Register("ResendMode", typeof(bool?), typeof(UCNewTransaction), new PropertyMetadata((bool?)null, OnResendModeChangedCallback));

        /// <summary>
        /// Null by default. True or false enables or disables txtSum through the callback, and null
        /// leaves the box as the XAML set it.
        /// </summary>
        public static readonly DependencyProperty IsEnableChoseTypeOprAndSumModeProperty =
                              DependencyProperty.Register("IsEnableChoseTypeOprAndSumMode", typeof(bool?), typeof(UCNewTransaction), new PropertyMetadata((bool?)null, OnIsEnableChoseTypeOprAndSumModeChangedCallback));

        #region OpenShiftMode
        public bool? OpenShiftMode
        {
            get { return (bool?)GetValue(OpenShiftModeProperty); }
            set { SetValue(OpenShiftModeProperty, value); }
        }

        private static void OnOpenShiftModeChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue == null) return;

            var val = (bool)e.NewValue;
            var ctrl = (UCNewTransaction)d;
        }
        #endregion

        #region ResendMode
        public bool? ResendMode
        {
            get { return (bool?)GetValue(ResendModeProperty); }
            set { SetValue(ResendModeProperty, value); }
        }

        private static void OnResendModeChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Returns early on both null and false, so only a change to true passes this guard.
            if (e.NewValue == null || !(bool)e.NewValue) return;

            var ctrl = (UCNewTransaction)d;
        }
        #endregion

        #region IsEnableChoseTypeOprAndSumMode
        public bool? IsEnableChoseTypeOprAndSumMode
        {
            get { return (bool?)GetValue(IsEnableChoseTypeOprAndSumModeProperty); }
            set { SetValue(IsEnableChoseTypeOprAndSumModeProperty, value); }
        }

        private static void OnIsEnableChoseTypeOprAndSumModeChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue == null) return;

            var val = (bool)e.NewValue;
            var ctrl = (UCNewTransaction)d;
            // For example, setting the property to false disables txtSum. Setting it back to null
            // afterwards leaves the box disabled, since null returns before this line.
            ctrl.txtSum.IsEnabled = val;
        }
        #endregion

        #region Constructors
        public UCNewTransaction()
        {
            InitializeComponent();

            // The Loaded handler is attached after InitializeComponent, so it runs when the
            // control enters the visual tree.
            this.Loaded += UCNewTransaction_Loaded;
        }
        #endregion

        private void UCNewTransaction_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void RbOutput_Checked(object sender, RoutedEventArgs e)
        {
            // Only a choice made on the shown form changes the operation; the initial check does not.
            if (IsLoaded && DataContext is NewTransactionViewModel vm) vm.OperType = ServiceOperationType.Output;
            // Focus moves to the sum box on every check, including one made before loading.
            txtSum.Focus();
        }

        private void RbInput_Checked(object sender, RoutedEventArgs e)
        {
            // Mirrors RbOutput_Checked, with Input as the operation type.
            if (IsLoaded && DataContext is NewTransactionViewModel vm) vm.OperType = ServiceOperationType.Input;
            txtSum.Focus();
        }
    }
}
