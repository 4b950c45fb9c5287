/*
 * Content of a progress dialog for an import or export. Size sets the progress bar maximum and
 * ItemsCount sets its current value. BreakTheProcess is set when the user presses No or closes the
 * dialog without a normal exit. ProcessStopedSucsesfully and StopWithError update the message and
 * close the host WindowDialog through ExitOk.
 */
using VELVARIA.Helpers.MessageBox;
using VELVARIA.ViewModels;
using VELVARIA.Views;
using System.Windows;
using System.Windows.Controls;

namespace VELVARIA.UC.Dialogs
{

    public partial class UCProgressImportExport : UserControl, IWindowDialogWatcher
    {
        private DialogViewModelBase Caller;

        public int Size { 
            get { return _size; }
            set {
                _size = value;
                progressImporExport.Maximum = value;
            }
        }

        /// <summary>
        /// Write-only; a ProgressBar clamps its value to the Minimum..Maximum range, so counts
        /// above Size show a full bar.
        /// </summary>
        public int ItemsCount {
            set { progressImporExport.Value = value; }
        }

        public int Errors { get; set; }
        private string DisplayText = string.Empty;
        /// <summary>
        /// Only ever set to true in this class; nothing here clears it.
        /// </summary>
        public bool BreakTheProcess;
        public UCProgressImportExport(DialogViewModelBase caller, string distpayText)
        {
            Caller = caller;
            InitializeComponent();
            DisplayText = distpayText;
        }

        private void No_Click(object sender, RoutedEventArgs e)
        {
            textToDisplay.Text = "Користувач призупинив операцію";
            Button_NO.IsEnabled = false;
            BreakTheProcess = true;
        }

        internal void ProcessStopedSucsesfully()
        {
            textToDisplay.Text = "Операцію завершено";
            Button_NO.IsEnabled = false;
            ExitOk(false);
        }

        public void StopWithError()
        {
            textToDisplay.Text = "Виникла помилка";
            Button_NO.IsEnabled = false;
            ExitOk(true);
        }

        #region IDialogWatcher
        private WindowDialog win;
        private int _size;
        private bool isExistOk = false;

        public void SetWindowDialog(WindowDialog wd)
        {
            this.win = wd;
        }
       

        /// <summary>
        /// Unless a normal exit was recorded, closing marks the process for breaking; after
        /// StopWithError, which passes true, closing still sets BreakTheProcess.
        /// </summary>
        public void DialogClosing()
        {
            if (!isExistOk)
            {
                BreakTheProcess = true;
            }
        }

        /// <summary>
        /// With manual false, the default used by the OK button and by successful completion, the
        /// method records a normal exit before closing. Exceptions from OkManually are swallowed,
        /// and nothing happens while no WindowDialog has been set.
        /// </summary>
        public void ExitOk(bool manual = false)
        {
            if (!manual)
            {
                isExistOk = true;
            }

            try
            {
                if (win != null)
                {
                    win.OkManually();
                }

            }
            catch
            {
            }

        }
        #endregion

        private void Press_OK(object sender, RoutedEventArgs e)
        {
            ExitOk();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The constructor only stores the text, so it reaches the text block once the control
            // has loaded.
            textToDisplay.Text = DisplayText;
        }
    }
}
