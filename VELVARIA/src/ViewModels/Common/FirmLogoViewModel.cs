/*
 * Shows and edits the logo of one firm. The constructor decodes the firm's stored base64 logo and
 * keeps a default image when the logo is blank or fails to convert. Loading a file or deleting the
 * logo updates the image, the firm's LogoBlob and the delete button together. Each logo change,
 * and each change of the show flag, is saved at once through the firm engine's UpdateRecord.
 */
using System;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.LANLAREL;
using VELVARIA.Helpers;
using VELVARIA.Helpers.Commands;

namespace VELVARIA.ViewModels.Common
{
    public class FirmLogoViewModel : ViewModelBase
    {
        public bool IsNotDefaultLogo = true;
        bool isShowLogo;
        bool deleteBtnVisible;
        public Firm CurrentFirm;

        string logoBlob = string.Empty;
        ImageSource defaultLogo = WPFHelper.GetImage("EmptyOrgLOgo_Svg");
        ImageSource logo = WPFHelper.GetImage("EmptyOrgLOgo_Svg");

        /// <summary>
        /// Field initializers run before the constructor body, so the engine is ready when the
        /// IsShowLogo setter saves during construction.
        /// </summary>
        IFirmEngine firmEngine = ServiceLocator.Get<IFirmEngine>();

        public FirmLogoViewModel(Firm firm)
        {
            CurrentFirm = firm;
            // Set through the property: a firm with the flag at 1 counts as a change, so the flag
            // is written back and the firm saved while constructing.
            IsShowLogo = firm?.IsShowLogo == 1 ? true : false;
            logoBlob = firm?.LogoBlob;

            if (!string.IsNullOrWhiteSpace(logoBlob))
            {
                // A blob that does not convert leaves the default image and keeps the delete
                // button hidden.
                if (ImageHelper.ConvertToImage(logoBlob) is ImageSource img)
                {
                    IsNotDefaultLogo = false;
                    Logo = img;
                    DeleteBtnVisible = true;
                }
            }

            SetLogoImageCommand = new RelayCommand(SetLogoImage);
            DeleteLogoCommand = new RelayCommand(DeleteLogo);
        }

        public bool SetBtnVisible
        {
            get => !LANLARELApi.IsEmptyGO;
        }


        public bool DeleteBtnVisible
        {
            // Never shown without a firm, whatever the stored flag.
            get { return deleteBtnVisible && CurrentFirm != null; }
            set
            {
                SetField(ref deleteBtnVisible, value, "DeleteBtnVisible");
            }
        }

        public ICommand DeleteLogoCommand { get; }

        private void DeleteLogo()
        {
            CurrentFirm.LogoBlob = null;
            IsNotDefaultLogo = true;
            Logo = defaultLogo;
            Update();
            DeleteBtnVisible = false;
        }

        public ICommand SetLogoImageCommand { get; }

        private void SetLogoImage()
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Filter = "Image Files|*.jpg;*.jpeg;*.png;",
                Multiselect = false
            };
            // Cancelling the dialog leaves the logo and the firm unchanged.
            if (dialog.ShowDialog().Value)
            {
                // Any exception from reading, converting or saving is swallowed; steps finished
                // before it stay in place.
                try
                {
                    if (System.IO.File.Exists(dialog.FileName))
                    {
                        var imageBase64 = System.IO.File.ReadAllBytes(dialog.FileName);
                        var picture = Convert.ToBase64String(imageBase64);
                        var img = ImageHelper.ConvertToImage(picture);
                        // The firm is changed and saved only when the file's bytes convert into an
                        // image.
                        if (picture != null && img != null)
                        {
                            Logo = img;
                            CurrentFirm.LogoBlob = picture;
                            IsNotDefaultLogo = false;
                            Update();
                            DeleteBtnVisible = true;
                        }
                    }
                }
                catch { }
            }
        }

        public ImageSource Logo
        {
            get => logo;
            set => SetField(ref logo, value, "Logo");
        }


        public bool IsShowLogo
        {
            get { return isShowLogo; }
            set
            {
                if (SetField(ref isShowLogo, value, "IsShowLogo"))
                {
                    // Stored on the firm as 1 or 0 and saved only when the value actually changed.
                    CurrentFirm.IsShowLogo = value ? 1 : 0;
                    Update();
                }
            }
        }

        void Update() => firmEngine.UpdateRecord(CurrentFirm);
    }
}
