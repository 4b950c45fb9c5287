using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace VELVARIA.Helpers.WaitBox
{
    /// <summary>
    /// Interaction logic for WaitBoxWindow.xaml
    /// </summary>
    public partial class WaitBoxWindow : Window
    {
        internal string WaitMessage
        {
            get => TextBlock_Message.Text;
            set => TextBlock_Message.Text = value;
        }
       
        /// <summary>
        /// Acts only while Owner is null. It picks the last visible application window whose type
        /// name lacks "Microsoft", excluding this window, and returns true only when Owner was set.
        /// </summary>
        private bool FindOwner()
        {
            bool ret = false;

            if (Owner == null && Application.Current != null && Application.Current.Windows != null)
            {
                Window window = Application.Current.Windows.OfType<Window>().Where(x => !x.GetType().ToString().Contains("Microsoft") && x.IsVisible).LastOrDefault();
                if (window != null && window != this)
                {
                    Owner = window;
                    ret = true;
                }
            }
            return ret;
        }

        private bool FindAndSetOwnerIfOwnerNull()
        {
            bool ret = false;
            try
            {
                // Exceptions are swallowed, including a missing Application. The wait box then
                // shows without an owner and CenterOwner has nothing to center on.
                if (Application.Current.Dispatcher.Thread.GetApartmentState() == ApartmentState.STA)
                {   // Проверка на главный поток, иначе при создании в паралельном потоке и вызове Show 
                    // будет исключение - The calling thread cannot access this object because a different thread owns it.
                    FindOwner();
                }
                else
                {
                    // Invoke blocks the calling thread until FindOwner has run on the UI thread.
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
                    {
                        ret = FindOwner();
                    }));
                }
            }
            catch (Exception)
            {
                // В не модальном состоянии при старте программы назначение Owner вызывает исключение "Cannot set Owner property to a Window that has not been shown previously."
            }
            return ret;
        }

        public WaitBoxWindow()
        {
            InitializeComponent();
            // The owner is chosen at construction, so it is the window visible at that moment.
            FindAndSetOwnerIfOwnerNull();
            WaitMessage = "Очікуйте...";
            DisplayImage();
        }

        public WaitBoxWindow(string message)
        {
            InitializeComponent();
            FindAndSetOwnerIfOwnerNull();
            WaitMessage = message;
            DisplayImage();

        }
        private void DisplayImage()
        {
            Image_WaitBox.Visibility = Visibility.Visible;
            // The pack URI needs the image compiled as a resource in the VELVARIA assembly.
            Image_WaitBox.Source = new BitmapImage(new System.Uri("/VELVARIA;component/Images/messageOk.png", UriKind.RelativeOrAbsolute));
        }
        
        /// <summary>
        /// ShowDialog blocks the caller until the window closes. StopWait has to come from code
        /// that runs while the dialog is open, such as a dispatcher callback.
        /// </summary>
        public void StarWait(string message)
        {
            WaitMessage = message;
            ShowDialog();
        }

        public void StopWait()
        {
            WaitMessage = "";
            // Exceptions from Close are ignored, so a failed close never reaches the caller.
            try
            {
                this.Close();
            }
            catch
            { }
        }
    }
}
