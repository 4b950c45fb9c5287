/*
 * Holds the edit state for one goods item in a dialog. The constructor loads every existing VAT
 * and excise rate plus the rates already linked to GoodsID, then builds two tax sub-models that
 * receive this view model as their parent. A picked image file is kept both as a bitmap for
 * display and as a base64 string. The read-only state drives the derived enabled flags for the
 * delete button, the UKTZED and DKPP fields and both tax sub-models. UpdateGoods forwards a Goods
 * object to each tax sub-model.
 */
using Microsoft.Win32;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using VELVARIA.MainHelpers;
using VELVARIA.Helpers;
using VELVARIA.Helpers.Commands;
using VELVARIA.MainHelpers;
using VELVARIA.ViewModels.Rates;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VELVARIA.ViewModels
{
    public class EditGoodsViewModel : DialogViewModelBase
    {
        private bool isActive = true;

        private EditGoodVATViewModel vatTax;
        private EditGoodRatesViewModel exciseTax;

        private List<EditGoodRatesViewModel> taxes;

        private Goods good;

        private bool isReadOnly;
        private ImageSource goodsImage = WPFHelper.GetImage("imageProductEmpty");

        public bool isSavedData = false;
        private bool deleteBtnVisible;
        private bool isUktzedEnabled;
        private bool isDkppEnabled;
        private string _uktzGoodsCode;

        public Guid GoodsID;
        public Guid GoodsGroupID;
        private decimal _PriceSum;

        public ImageSource GoodsImage
        {
            get => goodsImage;
            set
            {
                SetField(ref goodsImage, value, nameof(GoodsImage));
                // IsDefaultGoodsImage is cleared on every assignment, whatever image is assigned.
                IsDefaultGoodsImage = false;
            }
        }

        public bool IsDefaultGoodsImage = true;
        public string TmpGoodsImageBlob = string.Empty;
        public bool ShowVATCombo
        {
            // The VAT choice shows only when a firm is selected and its INN is not blank. Having
            // no selected firm gives false.
            get => !string.IsNullOrWhiteSpace(MainHelper.Instance.MainWindowViewModel.FirmSelect.SelectedFirm?.INN);
        }

        public bool DeleteBtnVisible
        {
            // The button is visible only when an image has been set and the form is editable.
            get => deleteBtnVisible && IsEnabled;
            set => SetField(ref deleteBtnVisible, value, nameof(DeleteBtnVisible));
        }

        public string VendorCode { get; set; }

        public ICommand SetGoodsImageCommand { get; }
        public ICommand DeleteGoodsImageCommand { get; }

        public bool IsActiveExiseRate
        {
            get { return isActive; }
            set { SetField(ref isActive, value, nameof(IsActiveExiseRate)); }
        }
        public string UktzGoodsCode
        {
            get => _uktzGoodsCode;
            set
            {
                // Clearing the code to null or empty also clears the goods' UKTZEDID link. This
                // happens only on a real change with a Good attached; a non-empty code leaves Good
                // untouched.
                if (SetField(ref _uktzGoodsCode, value, nameof(UktzGoodsCode)))
                {
                    if (string.IsNullOrEmpty(_uktzGoodsCode))
                    {
                        if (Good != null)
                        {
                            Good.UKTZEDID = null;
                        }
                    }
                }
            }
        }
        public decimal PriceSum
        {
            get => _PriceSum;
            set => SetField(ref _PriceSum, value, nameof(PriceSum));
        }
        public string OkBtnText => ViewOnly ? "ОК" : "Зберегти";

        public IEnumerable<EditGoodRatesViewModel> Taxes => taxes;

        public EditGoodVATViewModel VATTax
        {
            get => vatTax;
            set => SetField(ref vatTax, value, nameof(VATTax));
        }
        public EditGoodRatesViewModel ExciseTax
        {
            get => exciseTax;
            set => SetField(ref exciseTax, value, nameof(ExciseTax));
        }

        public bool IsReadOnly
        {
            get => isReadOnly;
            set
            {
                // IsEnabled, DeleteBtnVisible, IsUktzedEnabled and IsDkppEnabled are all computed
                // from IsReadOnly, so their change notices are raised by hand here. VATTax and
                // ExciseTax are created in the constructor, so both exist before this setter can
                // run.
                SetField(ref isReadOnly, value, nameof(IsReadOnly));
                OnPropertyChanged(nameof(IsEnabled));
                OnPropertyChanged(nameof(DeleteBtnVisible));
                OnPropertyChanged(nameof(IsUktzedEnabled));
                OnPropertyChanged(nameof(IsDkppEnabled));
                VATTax.IsParentTaxEnabled = !value;
                ExciseTax.IsParentTaxEnabled = !value;
            }
        }
        public bool IsDkppEnabled
        {
            // Both conditions must hold: the form is editable and DKPP was explicitly enabled.
            get => IsEnabled && isDkppEnabled;
            set => SetField(ref isDkppEnabled, value, nameof(IsDkppEnabled));
        }


        public bool IsUktzedEnabled
        {
            // This works the same way as IsDkppEnabled: it requires an editable form and an
            // explicit enable.
            get => IsEnabled && isUktzedEnabled;
            set => SetField(ref isUktzedEnabled, value, nameof(IsUktzedEnabled));
        }

        public bool IsEnabled => !IsReadOnly;

        public string txtPostach { get; set; }

        public bool ViewOnly { get; set; }
        public Goods Good
        {
            get => good;
            set => good = value;
        }

        public EditGoodsViewModel(Guid goodsID, Guid groupID)
        {
            GoodsID = goodsID;
            GoodsGroupID = groupID;
            // The rates are loaded for GoodsID, so GoodsID must be assigned first. With
            // Guid.Empty, the linked-rate lookup is made for the empty id.
            LoadRates();

            okAction = OkAction;

            SetGoodsImageCommand = new RelayCommand(SetGoodsImage);
            DeleteGoodsImageCommand = new RelayCommand(DeleteGoodsImage);

            // Save shares the base rule for when OK is enabled, but it only calls
            // DoSaveGoodsCommand. It does not run okAction and does not close the dialog.
            saveGoodsCommand = new Lazy<RelayCommand>(() => new RelayCommand(p => this.OkCommandEnabled, (p) =>
               {
                       DoSaveGoodsCommand();
               }));
        }
        public ICommand SaveGoodsCommand => saveGoodsCommand.Value;
        private void DeleteGoodsImage()
        {
            this.GoodsImage = WPFHelper.GetImage("imageProductEmpty");
            this.DeleteBtnVisible = false;
            // The blob becomes null here, while its initial value is an empty string. Code
            // checking for "no image" must therefore handle both.
            this.TmpGoodsImageBlob = null;
        }
        public string Barcode = string.Empty;
        private Lazy<RelayCommand> saveGoodsCommand;
        /// <summary>
        /// This chains to the main constructor, so the rates are loaded before Barcode is assigned.
        /// </summary>
        public EditGoodsViewModel(Guid goodsID, string barcode, Guid groupID) : this(goodsID, groupID)
        {
            Barcode = barcode;
        }

        /// <summary>
        /// This sets the base class IsReadonly, not IsReadOnly declared here, from the isReadonly
        /// argument.
        /// </summary>
        public EditGoodsViewModel(Guid goodsID, bool isReadonly) : this(goodsID, Guid.Empty)
        {
            IsReadonly = isReadonly;
        }

        private void SetGoodsImage()
        {
            var ofd = new OpenFileDialog
            {
                Filter = "Image Files|*.jpg;*.jpeg;*.png;",
                Multiselect = false,
            };
            if ((bool)ofd.ShowDialog())
            {

                try
                {
                    if (File.Exists(ofd.FileName))
                    {
                        // The file is read whole into base64 and decoded back into a bitmap. The
                        // image is accepted only when decoding yields a bitmap.
                        var imgBase64 = System.Convert.ToBase64String(File.ReadAllBytes(ofd.FileName));
                        var bitmapImg = ImageHelper.ConvertToImage(imgBase64);
                        if (imgBase64 != null && bitmapImg != null)
                        {
                            TmpGoodsImageBlob = imgBase64;
                            GoodsImage = bitmapImg;
                            DeleteBtnVisible = true;
                        }
                    }
                }
                catch
                {

                }
            }
        }
        private void LoadRates()
        {
            var rateEngine = ServiceLocator.Get<IRateEngine>();
            var goodsEngine = ServiceLocator.Get<IGoodsEngine>();
            // All existing VAT and excise rates are offered as choices. rateGoods holds the rates
            // already linked to this goods id, and each sub-model receives it.
            var vatRates = rateEngine.GetAllExcistedRateBytType(RateType.VAT);     
            var exciseRates = rateEngine.GetAllExcistedRateBytType(RateType.ExciseTax);

            var rateGoods = goodsEngine.GetRatesByGoodsID(GoodsID);
            
             VATTax = new EditGoodVATViewModel(vatRates, rateGoods, this);
             ExciseTax = new EditGoodExciseViewModel(exciseRates, rateGoods, this);

            // The list has a fixed order, VAT then excise, and is exposed through Taxes.
            taxes = new List<EditGoodRatesViewModel> { VATTax, ExciseTax };
        }

        public void UpdateGoods(Goods good)
        {
            // A fresh array of the current properties is used, and null entries are skipped.
            foreach (var tax in new EditGoodRatesViewModel[] { VATTax, ExciseTax })
            {
                if (tax != null)
                {
                    tax.UpdateGoods(good);
                }
            }
        }

        // return "true" — continue the operation, "false" — return false for abort the operation
        public bool OkAction()
        {
            // This always continues, so the base class closes the dialog with true.
            return true;
        }
        public void DoSaveGoodsCommand()
        {
            // Only shows the prompt; its result is not used and nothing is saved here.
            LANLARELMessageBox.Show("Зберегти?");
        }
    }
}
