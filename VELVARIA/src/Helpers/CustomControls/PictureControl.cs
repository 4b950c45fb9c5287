/*
 * An image picker: the template's ProductPicture image shows PictureSource, which falls back to a
 * packaged placeholder image when the control loads with no source. Clicking the image opens a
 * file dialog for a .jpg only while the placeholder is shown. The RemovePictire button swaps a
 * chosen image back to the placeholder. Both checks compare UriSource.AbsolutePath with
 * defaultPicture, the placeholder's path.
 */
using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

using Microsoft.Win32;

namespace VELVARIA.Helpers.CustomControls
{
    public class PictureControl: Control
    {
        Button? removePicture;
        Image? productPicture;
        /// <summary>
        /// Registered without metadata, so the value is null until Loaded assigns the placeholder.
        /// </summary>
        public static readonly DependencyProperty PictureSourceProperty =
        DependencyProperty.Register("PictureSource", typeof(BitmapImage), typeof(PictureControl));
        private const string defaultPictureUri = "pack://application:,,,/VELVARIA;component/Images/empty_product.png";
        /// <summary>
        /// OnApplyTemplate replaces the initial pack URI with its AbsolutePath, so the click
        /// handlers compare path against path.
        /// </summary>
        private string defaultPicture = defaultPictureUri;

        static PictureControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PictureControl),
            new FrameworkPropertyMetadata(typeof(PictureControl)));
        }
        public override void OnApplyTemplate()
        {
            LoadingElements();
            defaultPicture = new Uri(defaultPictureUri).AbsolutePath;
            this.Loaded += PictureControl_Loaded;
        }

        private void PictureControl_Loaded(object sender, RoutedEventArgs e)
        {
            if(PictureSource == null)
            {
                PictureSource = new BitmapImage(new Uri(defaultPictureUri));
                defaultPicture = PictureSource.UriSource.AbsolutePath;
            }
        }

        public BitmapImage? PictureSource
        {
            get { return (BitmapImage)GetValue(PictureSourceProperty); }
            set { SetValue(PictureSourceProperty, value); }
        }

        /// <summary>
        /// Resets the picture to the placeholder whatever the current source is.
        /// </summary>
        public void RefreshPictureSource()
        {
            PictureSource = new BitmapImage(new Uri(defaultPictureUri));
        }

        #region private method
        private void LoadingElements()
        {
            removePicture = Template.FindName("RemovePictire", this) as Button;
            removePicture.Click += RemovePicture_Click;

            productPicture = Template.FindName("ProductPicture", this) as Image;
            productPicture.MouseUp += ProductPicture_MouseUp;
        }

        private void RemovePicture_Click(object sender, RoutedEventArgs e)
        {
            if(PictureSource.UriSource.AbsolutePath != defaultPicture)
            {
                PictureSource = new BitmapImage(new Uri(defaultPictureUri));
            }
        }

        private void ProductPicture_MouseUp(object sender, RoutedEventArgs e)
        {
            if(PictureSource.UriSource.AbsolutePath == defaultPicture)
            {
                // Cancelling the dialog leaves the placeholder in place; only the .jpg filter is
                // offered.
                OpenFileDialog imageOpen = new OpenFileDialog();
                imageOpen.DefaultExt = ".jpg";
                imageOpen.Filter = "Images (.jpg)|*.jpg";
                if (imageOpen.ShowDialog() == true)
                {
                    PictureSource = new BitmapImage(new Uri(imageOpen.FileName));
                } 
            }
        }

        #endregion
    }
}
