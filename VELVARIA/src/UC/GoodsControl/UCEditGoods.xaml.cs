/*
 * Edits one goods record in a WPF user control. On load it takes the view model from the
 * DataContext and fills the group list, the business units and the price map. It then copies an
 * existing record into the boxes, or creates a fresh record with a new ID. The product and service
 * radio buttons and the UKTZED and DKPP lookups keep the two classification codes exclusive on the
 * shared goods object, and picking a group pushes its unit, VAT and excise defaults into it.
 * Saving validates the fields, stores the record (archiving the old copy of a changed one) and
 * then rewrites its prices as one price holding the view model's sum.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.LANLAREL;
using VELVARIA.Helpers;
using VELVARIA.Helpers.CustomControls;
using VELVARIA.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Goods = VELVARIA.Core.Models.Goods;

namespace VELVARIA.UC.GoodsControl
{
    /// <summary>
    /// Interaction logic for UCEditGoods.xaml
    /// </summary>
    public partial class UCEditGoods : UserControl
    {
        /// <summary>
        /// All engines are resolved once from the ServiceLocator in the constructor and serve every
        /// read and write in this control.
        /// </summary>
        private IGoodsGroupEngine goodsGroupEngine;
        private IRroEngine rroEngine;
        private IGoodsEngine goodsEngine;
        private IPriceEngine priceEngine;
        private IBusinessUnitEngine bsUnitEngine;
        private EditGoodsViewModel viewModel;
        /// <summary>
        /// The record every handler reads and writes; UserControl_Loaded must set it before any
        /// button, lookup or radio handler runs. For an edit it is the stored record, for a new
        /// item a fresh Goods with a new Guid.
        /// </summary>
        private Goods goods;
        /// <summary>
        /// Groups of the current firm, bound to cmbGoodsGroup and searched by ID to select the
        /// stored record's group.
        /// </summary>
        private List<Core.Models.GoodsGroup> goodsGroupDB;
        private List<UnitType> unitTypeDB;
        private List<GoodsType> goodsTypeDB;

        /// <summary>
        /// Prices read for goodsID in LoadPriceMap; it stays null for a new record, which is why
        /// PriceSum is read through null-conditional operators.
        /// </summary>
        private List<Price> prcGoods;
        /// <summary>
        /// The user's business units filtered to the current firm, plus an appended entry with ID
        /// 0; LoadPriceMap resolves unit names from this list, so it is filled first.
        /// </summary>
        private List<BusinessUnit> businessUnits;

        /// <summary>
        /// The Width of an 80 by 80 Size, so the value starts at 80.
        /// </summary>
        public double SizeTextBlock { get; set; } = new System.Windows.Size(80, 80).Width;

        System.Windows.Window parent;
        /// <summary>
        /// True when Loaded created the record; Save also sets it after archiving, so any later
        /// save skips the archive step and the FirmID check treats the record as new.
        /// </summary>
        private bool IsNewRecord;
        /// <summary>
        /// Guid.Empty means no record was passed in, so the control creates one.
        /// </summary>
        private Guid goodsID = Guid.Empty;
        /// <summary>
        /// Business unit of the register's RRO; stays 0 when there is no fiscal number or no
        /// matching RRO.
        /// </summary>
        private long bsUnit;
        /// <summary>
        /// Prices keyed by business unit ID; only the first price met for each unit is kept, since
        /// later ones with the same key are skipped.
        /// </summary>
        Dictionary<long, List<Price>> mapGrpPrice = new Dictionary<long, List<Price>>();

       public UCEditGoods()
        {
            InitializeComponent();
            goodsEngine = ServiceLocator.Get<IGoodsEngine>();
            goodsGroupEngine = ServiceLocator.Get<IGoodsGroupEngine>();
            priceEngine = ServiceLocator.Get<IPriceEngine>();
            bsUnitEngine = ServiceLocator.Get<IBusinessUnitEngine>();
            rroEngine = ServiceLocator.Get<IRroEngine>();
            // Unloaded is where the scanner subscription made below is removed, so the scanner
            // manager does not keep calling a closed control.
            this.Unloaded += UCEditGoods_Unloaded;
            // The lookup buttons of the unit, UKTZED and DKPP boxes open their dictionaries.
            cmbUnitType.SetTextBox = EditUnitType;
            cmbUKDZED.SetTextBox = EditUKDZED;
            cmbUKDZED.ClearTextBox = ClearUKTZED;
            cmbDKPP.SetTextBox = EditDKPP;
            cmbDKPP.ClearTextBox = ClearDKPP;
            MainData.BarcodeScanerManager.OnBarcodeScanerEventArgsPressed += BarcodeScanerEventArgs;
        }

        private void UCEditGoods_Unloaded(object sender, RoutedEventArgs e)
        {
            MainData.BarcodeScanerManager.OnBarcodeScanerEventArgsPressed -= BarcodeScanerEventArgs;
        }

        /// <summary>
        /// Acts only when the barcode box is both enabled and hit-testable and the scan asks for a
        /// cleared field; it then empties and focuses the box, otherwise the scan is ignored here.
        /// </summary>
        private void BarcodeScanerEventArgs(object sender, Helpers.BarcodeScanerEventArgs e)
        {
            if (edBarcode.IsEnabled && edBarcode.IsHitTestVisible && e.needClearField)
            {
                edBarcode.Text = string.Empty;
                edBarcode.Focus();
            }
        }

        #region События UserControl
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            viewModel = this.DataContext as EditGoodsViewModel;
            VATRate.Visibility = viewModel.ShowVATCombo ? Visibility.Visible : Visibility.Collapsed;
            // Caps the control height at the primary screen height minus 180, so a 1080-pixel
            // screen gives 900.
            MaxHeight = SystemParameters.PrimaryScreenHeight - 180;

            parent = VELVARIA.Helpers.WPFHelper.GetParentWindow(this);
            viewModel = this.DataContext as VELVARIA.ViewModels.EditGoodsViewModel;
            if (viewModel != null)
            {
                goodsID = viewModel.GoodsID;
            }

            goodsGroupDB = goodsGroupEngine.GetRecords(LANLARELApi.CurrentRegister.FirmId);
            IRroEngine rroEngine = ServiceLocator.Get<IRroEngine>();
            cmbGoodsGroup.ItemsSource = goodsGroupDB;

            goodsTypeDB = goodsEngine.GetGoodsTypes();

            // get business unit id
            long? fiscNum = MainData.LoginData.RRO?.NumFiscal;
            Rro rro = null;
            // A missing or zero fiscal number skips the lookup, leaving bsUnit at 0.
            if (fiscNum.HasValue && fiscNum != 0)
            {
                rro = rroEngine.GetRecord(fiscNum.Value);
                if (rro != null)
                {
                    bsUnit = rro.BusinessUnitID;
                }
            }

            businessUnits = bsUnitEngine.GetBusinessUnitsByUserID(MainData.LoginData.UserId)
                .Where(b => b.FirmID == LANLARELApi.CurrentRegister.FirmId)
                .ToList();
            foreach (var item in businessUnits)
            {
                item.HelpField = item.Name + ", " + item.Address;
            }

            // Товар для всех РРО
            BusinessUnit bsUnitAll = new BusinessUnit
            {
                ID = 0,
                Name = "Всі",
                HelpField = "Всі"
            };
            // Added after the firm filter so the entry with ID 0 is always present; prices whose
            // BusinessUnitID is 0 take their label from it in LoadPriceMap.
            businessUnits.Add(bsUnitAll);

            if (bsUnit != 0)
            {
                BusinessUnit b = bsUnitEngine.GetBusinessUnit(bsUnit);
                if (b != null)
                {
                    b.HelpField = b.Name + ", " + b.Address;
                }
            }

            // Must run after businessUnits is built, because it resolves each price's unit name
            // from that list.
            LoadPriceMap();

            // The editable price is the first price with BusinessUnitID 0; a new record, or one
            // with no such price, gets 0, which BtSave_Click rejects.
            viewModel.PriceSum = prcGoods?.Where(x => x.BusinessUnitID == 0)?.Select(s => s.Sum)?.FirstOrDefault() ?? 0;
            if (goodsID != Guid.Empty)
            {
                this.goods = goodsEngine.GetGoodsByID(goodsID);
                viewModel.TmpGoodsImageBlob = this.goods?.ImgBlob;
                if (!string.IsNullOrWhiteSpace(this.goods?.ImgBlob))
                {
                    viewModel.GoodsImage = ImageHelper.ConvertToImage(this.goods.ImgBlob);
                    viewModel.DeleteBtnVisible = true;
                }
                viewModel.Good = goods;
                if (goods != null)
                {
                    edVendorCode.Text = goods.VendorCode;
                    edGoodsName.Text = goods.Name;
                    // GoodsGroupID may be null or empty; then no group is selected and the user
                    // must pick one before saving.
                    if (goods.GoodsGroupID != null && goods.GoodsGroupID != Guid.Empty)
                    {
                        var group = goodsGroupDB.FirstOrDefault(g => g.ID == goods.GoodsGroupID);
                        if (group != null)
                            cmbGoodsGroup.SelectedItem = group;
                    }


                    if (goods.TypeID != 0)
                    {
                        var goodtype = goodsEngine.GetGoodsType(goods.TypeID);
                    }

                    UpdateUnitType();

                    productRB.IsChecked = goods.TypeID == 1;
                    if (goods.UKTZED != null)
                        cmbUKDZED.ClearTextEnabled = true;
                    serviceRB.IsChecked = goods.TypeID == 2;
                    if (goods.DKPPTypeID != null)
                        cmbDKPP.ClearTextEnabled = true;
                    chkWeight.IsChecked = goods.HasWeight;
                    edBarcode.Text = goods.Barcode;
                }
            }

            else
            {
                // For a new item the barcode handed in through the view model prefills the box.
                edBarcode.Text = viewModel.Barcode;
            }
            UpdateUkzdedValueAndToolTip();
            UpdateDKPPValueAndToolTip();
            // Reached for a new item and also when GetGoodsByID returns null for the given ID;
            // both cases get a fresh record with a new Guid and are treated as new.
            if (goods == null)
            {
                goods = new Goods();
                goods.ID = Guid.NewGuid();
                viewModel.Good = goods;
                IsNewRecord = true;
                NewGoodLabel.Visibility = Visibility.Visible;
            }
            else
            {
                EditGoodLabel.Visibility = Visibility.Visible;
            }

            // In view-only mode the save button becomes an edit button; BtSave_Click checks
            // ViewOnly first and switches to edit mode instead of saving.
            if (viewModel?.ViewOnly ?? false)
            {
                viewModel.IsReadOnly = true;
                btCancel.Content = "Закрити";
                btSave.IsEnabled = true;
                btSave.Content = "Редагувати";

            }

            // Subscribed last, so selecting the stored group above does not overwrite the record's
            // unit and tax rates with the group's defaults.
            cmbGoodsGroup.SelectionChanged += cmbGoodsGroup_SelectionChanged;
        }

        /// <summary>
        /// Shows the unit name from goods.UnitInfo in both text and tooltip, or blanks both when
        /// there is no unit.
        /// </summary>
        private void UpdateUnitType()
        {
            if (goods.UnitInfo != null)
            {
                this.cmbUnitType.Text = goods.UnitInfo.Name;
                this.cmbUnitType.ToolTip = goods.UnitInfo.Name;
            }
            else
            {
                this.cmbUnitType.Text = "";
                this.cmbUnitType.ToolTip = "";
            }
        }

        private void UpdateUkzdedValueAndToolTip()
        {
            if (goods != null && goods.UKTZED != null)
            {
                cmbUKDZED.Text = goods.UKTZED.Code;
                // The tooltip is the code followed by the name in single quotes; code 1234 with
                // name X gives 1234 'X'.
                cmbUKDZED.ToolTip = goods.UKTZED.Code + " " + '\'' + goods.UKTZED.Name + '\'';
            }
            else
            {
                cmbUKDZED.Text = "";
                cmbUKDZED.ToolTip = null;
            }
        }
        private void UpdateDKPPValueAndToolTip()
        {
            if (goods != null && goods.DKPPInfo != null)
            {
                cmbDKPP.Text = goods.DKPPInfo.Num;
                cmbDKPP.ToolTip = goods.DKPPInfo.Num+ " " + '\'' + goods.DKPPInfo.Name + '\'';
            }
            else
            {
                cmbDKPP.Text = "";
                cmbDKPP.ToolTip = null;
            }
        }

        /// <summary>
        /// Opens the unit-type dictionary with the current unit preselected; on OK it stores the
        /// chosen record's ID and refreshes the box. It returns an empty string whatever the
        /// outcome, and the parameter is not read.
        /// </summary>
        public string EditUnitType(string groupID)
        {
            UnitTypeDictionaryViewModel unitTypeDictionaryViewModel = new UnitTypeDictionaryViewModel(goods?.UnitTypeID);
            DictionaryContainerViewModel viewModel = new DictionaryContainerViewModel(unitTypeDictionaryViewModel);

            if (ServiceLocator.Get<IWindowDialogService>().ShowDialog(string.Empty, viewModel) == true)
            {
                this.goods.UnitTypeID = unitTypeDictionaryViewModel.GridController.CurrentRecord.ID;
                UpdateUnitType();
            }
            return String.Empty;
        }
        #region Нажатия кнопок    
        /// <summary>
        /// A set DKPP code must be confirmed for removal first; on cancel the current box text is
        /// returned unchanged. On OK in the dictionary the UKTZED ID is stored, DKPP is cleared and
        /// both boxes are refreshed, so at most one code is shown.
        /// </summary>
        public string EditUKDZED(string groupID)
        {
            UKTZEDDictionaryViewModel uKTZEDDictionaryViewmodel;
            if (goods.DKPPTypeID != null)
            {
                if (LANLARELMessageBox.ShowOKCancel("Необхідно вибрати один код: ДКПП або УКТ ЗЕД. Дані рядка ДКПП будуть очищені", "") != MessageBoxResult.OK)
                    return cmbUKDZED.Text;
            }
            uKTZEDDictionaryViewmodel = new UKTZEDDictionaryViewModel(goods?.UKTZEDID);

            DictionaryContainerViewModel dictionaryContainerViewModel1 = new DictionaryContainerViewModel(uKTZEDDictionaryViewmodel);

            if (ServiceLocator.Get<IWindowDialogService>().ShowDialog(string.Empty, dictionaryContainerViewModel1) == true)
            {
                cmbUKDZED.ClearTextEnabled = true;
                this.goods.UKTZEDID = uKTZEDDictionaryViewmodel.SelectedRecord.ID;
                this.goods.DKPPTypeID = null;
                UpdateUkzdedValueAndToolTip(); UpdateDKPPValueAndToolTip();
            }
            return String.Empty;
        }

        /// <summary>
        /// Clear action of the UKTZED box, also called by serviceRB_Checked; it clears the ID,
        /// blanks the box, disables its clear button and always returns true.
        /// </summary>
        public bool ClearUKTZED()
        {
            this.goods.UKTZEDID = null;
            UpdateUkzdedValueAndToolTip();
            this.cmbUKDZED.ClearTextEnabled = false;
            return true;
        }
        public bool ClearDKPP()
        {
            this.goods.DKPPTypeID = null;
            UpdateDKPPValueAndToolTip();
            this.cmbDKPP.ClearTextEnabled = false;
            return true;
        }

        /// <summary>
        /// Mirror of EditUKDZED for DKPP: a set UKTZED ID needs confirmation, and a DKPP chosen in
        /// the dictionary clears UKTZED and enables the DKPP clear button.
        /// </summary>
        public string EditDKPP(string groupID)
        {
            var is14Tax = viewModel.VATTax.Is14Tax;
            string message;

            DKPPTypeDictionaryViewModel dKPPTypeDictionaryViewModel;

            if (goods.UKTZEDID != null)
            {
                message = "Необхідно вибрати один код: ДКПП або УКТ ЗЕД. Застосувати обране значення для коду ДКПП та очистити встановлені значення коду УКТ ЗЕД {0}?";
                // With a 14% VAT rate the placeholder names that VAT rate; otherwise it names the
                // current UKTZED code.
                if (is14Tax)
                    message = string.Format(message, "і ставки ПДВ 14%");
                else
                    message = string.Format(message, goods.UKTZED.Code);
                if (LANLARELMessageBox.ShowOKCancel(message) != MessageBoxResult.OK)
                    return cmbDKPP.Text;
            }
            dKPPTypeDictionaryViewModel = new DKPPTypeDictionaryViewModel(goods?.DKPPTypeID);

            DictionaryContainerViewModel dictionaryContainerViewModel1 = new DictionaryContainerViewModel(dKPPTypeDictionaryViewModel);

            if (ServiceLocator.Get<IWindowDialogService>().ShowDialog(string.Empty, dictionaryContainerViewModel1) == true)
            {
                this.goods.DKPPTypeID = dKPPTypeDictionaryViewModel.GridController.CurrentRecord.ID;
                this.goods.UKTZEDID = null;
                UpdateDKPPValueAndToolTip(); UpdateUkzdedValueAndToolTip();
                this.cmbDKPP.ClearTextEnabled = true;
            }
            return String.Empty;
        }
        #endregion
        /// <summary>
        /// An emptied unit box clears UnitTypeID, and the weight check box is then resynced from
        /// HasWeight whatever the text.
        /// </summary>
        private void CmbUnitType_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(cmbUnitType.Text))
            {
                goods.UnitTypeID = null;
            }
            chkWeight.IsChecked = goods.HasWeight;
        }

        private void CmbDKPP_TextChanged(object sender, TextChangedEventArgs e)
        {

            if (string.IsNullOrEmpty(cmbDKPP.Text))
            {

                goods.DKPPTypeID = null;
            }
        }

        /// <summary>
        /// In view-only mode the first click only unlocks editing. Otherwise the view model's
        /// values and the name and vendor code are copied onto goods before validation, so even a
        /// rejected save leaves them on the record.
        /// </summary>
        private void BtSave_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel?.ViewOnly ?? false)
            {
                viewModel.ViewOnly = false;
                btSave.Content = "Зберегти";
                btCancel.Content = "Закрити і не зберігати";
                viewModel.IsReadOnly = false;
                return;
            }

            this.viewModel.UpdateGoods(goods);

            goods.VendorCode = edVendorCode.Text;
            goods.Name = edGoodsName.Text;
            if (string.IsNullOrEmpty(edVendorCode.Text))
            {
                LANLARELMessageBox.Show("Не вказано артикул");
                return;
            }
            if (string.IsNullOrEmpty(edGoodsName.Text))
            {
                LANLARELMessageBox.Show("Не вказано найменування");
                return;
            }
            var selectedGroup = cmbGoodsGroup.SelectedItem;
            if (selectedGroup != null)
            {
                goods.GoodsGroupID = ((Core.Models.GoodsGroup)selectedGroup).ID;
            }
            else
            {
                LANLARELMessageBox.Show("Не вказано групу");
                return;
            }
            if (goods.TypeID == 0)
            {
                LANLARELMessageBox.Show("Не вказано тип");
                return;
            }
            if (viewModel.PriceSum == 0)
            {
                LANLARELMessageBox.Show("Не вказано ціну");
                return;
            }
            if (goods.UnitInfo == null)
            {
                LANLARELMessageBox.Show("Не вказано одиницю виміру");
                return;
            }

            // Unless service is checked, a missing UKTZED code blocks saving only when one of the
            // record's rates has Amount 5.
            if (serviceRB.IsChecked != true)
            {
                if (goods.UKTZEDID == null)
                {
                    if (goods.Rates != null && goods.Rates.Any(x => x.Amount == 5))
                    {
                        LANLARELMessageBox.Show("Не вказано УКТЗЕД");
                        return;
                    }
                }
            }
            // An empty barcode is stored as null, not as an empty string.
            if (!string.IsNullOrEmpty(edBarcode.Text))
            {
                goods.Barcode = edBarcode.Text;
            }
            else
            {
                goods.Barcode = null;
            }

            goods.ExciseStamp = null;
            // FirmID 0 marks a record with no owning firm: a new one takes the current firm, while
            // an existing one cannot be edited and the save stops.
            if (goods.FirmID == 0)
            {
                if (IsNewRecord)
                {
                    goods.FirmID = LANLARELApi.CurrentRegister.FirmId;
                }
                else
                {
                    LANLARELMessageBox.Show("Товар з системного довідника. Редагування заборонене");
                    return;
                }
            }
            // Saving stops when CanCreate refuses the record; the message reports a duplicate
            // vendor code.
            if (!goodsEngine.CanCreate(goods))
            {
                LANLARELMessageBox.Show("Номенклатура з таким артикулом присутня\nв довіднику.");
                return;
            }
            viewModel.GoodsID = goods.ID;
            // The temporary image is copied only when the view model holds a non-default image.
            if (viewModel.IsDefaultGoodsImage == false)
                goods.ImgBlob = viewModel.TmpGoodsImageBlob;
            
            if (Save())
            {
                // Prices are written only after Save succeeds and use goods.ID, which Save may
                // have just replaced. Every price of that ID is deleted and one price is inserted
                // with the sum, a start of now and no end date.
                priceEngine.DeletePriceByGoods(goods.ID);
                Core.Models.Price tmpPrice = new Core.Models.Price
                {
                    Sum = viewModel.PriceSum,
                    BegDate = DateTime.Now,
                    ID = Guid.NewGuid(),
                    GoodsID = goods.ID,
                    Status = 0,
                    EndDate = null
                };

                priceEngine.InsertRecord(tmpPrice);
                viewModel.isSavedData = true;
                MainData.CloseCurrentWindow(true);
            }
            else
            {
                LANLARELMessageBox.Show("Не вдалося зберегти! Виникла помилка.", "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }
        }
        #endregion
        /// <summary>
        /// An existing record equal to the stored copy returns true without writing. A changed one
        /// is not updated in place: the stored copy is moved to a fixed group and archived, and
        /// goods gets a new ID whose MainID points to the chain's first record. For example,
        /// editing B whose MainID is A yields C with MainID A; editing A, whose MainID is null,
        /// yields a copy with MainID A.
        /// </summary>
        private bool Save()
        {
            if (!IsNewRecord)
            {
                var old = goodsEngine.GetGoodsByID(goods.ID);
                if (goods.Equals(old))
                {
                    return true;
                }

                // Перенести в архивную группу
                old.GoodsGroupID = new Guid("63862ca9-d6aa-4101-99f9-20047c54fb69");
                goodsEngine.SendToArchive(old);

                // Create new record
                goods.ID = Guid.NewGuid();
                goods.MainID = old.MainID ?? old.ID;
                IsNewRecord = true;
            }
            return goodsEngine.SaveRecord(goods);
        }

        /// <summary>
        /// For an existing ID, fetches prices, labels each as unit name plus address (or the name
        /// alone for unit 0), and groups them by unit ID, keeping the first price per unit.
        /// </summary>
        private void LoadPriceMap()
        {
            Guid id = goodsID;
            if (id != Guid.Empty)
            {
                prcGoods = priceEngine.GetPriceByGoods(id, LANLARELApi.CurrentUserID, true);
                foreach (Price prc in prcGoods)
                {
                    List<Price> price = new List<Price>();
                    var bsUnt = businessUnits.Where(u => u.ID == prc.BusinessUnitID).FirstOrDefault();
                    prc.BusinessUnitName = prc.BusinessUnitID != 0 ? bsUnt?.Name + ", " + bsUnt?.Address : bsUnt?.Name;
                    price.Add(prc);

                    if (!mapGrpPrice.ContainsKey(prc.BusinessUnitID))
                    {
                        mapGrpPrice.Add(prc.BusinessUnitID, price);
                    }
                }
            }
        }

        private void RefreshPriceGrid()
        {
            long bsunt = 0;
            if (bsunt >= 0)
            {
                List<Price> list = null;
                if (bsunt == 0)
                {
                    //all bu
                    list = mapGrpPrice.SelectMany(x => x.Value).ToList();
                }
                else
                {
                    mapGrpPrice.TryGetValue(bsunt, out list);
                }

            }
        }

        /// <summary>
        /// Switching to product while a DKPP code is set asks to drop it. On refusal both handlers
        /// are detached while the buttons are flipped back, so setting IsChecked does not re-enter
        /// them. The record then stays a service (TypeID 2) with excise disabled.
        /// </summary>
        private void productRB_Checked(object sender, RoutedEventArgs e)
        {
            if (this.goods.DKPPTypeID != null)
            {
                if (LANLARELMessageBox.ShowYesNo("Змінити тип номенклатури та видалити значення коду за ДКПП?", "", "Так", "Відмінити") == MessageBoxResult.Yes)
                {
                    viewModel.IsUktzedEnabled = true;
                    viewModel.IsDkppEnabled = false;
                    ClearDKPP();
                }
                else
                {
                    productRB.Checked -= productRB_Checked;
                    serviceRB.Checked -= serviceRB_Checked;
                    serviceRB.IsChecked = true;
                    productRB.IsChecked = false;
                    productRB.Checked += productRB_Checked;
                    serviceRB.Checked += serviceRB_Checked;
                    this.goods.TypeID = 2;
                    ExciseRate.IsEnabled = false;
                    return;
                }
            }
            else
            {
                viewModel.IsUktzedEnabled = true;
                viewModel.IsDkppEnabled = false;
            }

            this.goods.TypeID = 1;
            // The excise rate is enabled only outside view-only mode.
            if (!viewModel.ViewOnly)
                 ExciseRate.IsEnabled = true;
        }

        /// <summary>
        /// A 5 percent excise rate blocks the service type: the buttons go back to product without
        /// re-entering the handlers, and UKTZED and excise stay enabled. Otherwise a set UKTZED
        /// code must be confirmed for removal before TypeID becomes 2, as in productRB_Checked.
        /// </summary>
        private void serviceRB_Checked(object sender, RoutedEventArgs e)
        {
            if (viewModel.ExciseTax != null && viewModel.ExciseTax.SelectedParentTax.AmountNum == 5)
            {
                LANLARELMessageBox.Show("Тип «Послуга» не зазначається, якщо поле «Акцизний податок» містить значення 5%");
                productRB.Checked -= productRB_Checked;
                serviceRB.Checked -= serviceRB_Checked;
                serviceRB.IsChecked = false;
                productRB.IsChecked = true;
                productRB.Checked += productRB_Checked;
                serviceRB.Checked += serviceRB_Checked;
                if (!viewModel.IsUktzedEnabled) { viewModel.IsUktzedEnabled = true; }
                this.goods.TypeID = 1;
                ExciseRate.IsEnabled = true;
                return;
            }
            if (this.goods.UKTZED != null)
            {
                if (LANLARELMessageBox.ShowYesNo("Змінити тип номенклатури та видалити значення коду УКТЗЕД?", "", "Так", "Відмінити") == MessageBoxResult.Yes)
                {
                    viewModel.IsDkppEnabled = true;
                    viewModel.IsUktzedEnabled = false;
                    ClearUKTZED();
                }
                else
                {
                    productRB.Checked -= productRB_Checked;
                    serviceRB.Checked -= serviceRB_Checked;
                    serviceRB.IsChecked = false;
                    productRB.IsChecked = true;
                    productRB.Checked += productRB_Checked;
                    serviceRB.Checked += serviceRB_Checked;
                    this.goods.TypeID = 1;
                    return;
                }
            }
            else
            {
                viewModel.IsDkppEnabled = true;
                viewModel.IsUktzedEnabled = false;
            }
            this.goods.TypeID = 2;
            ExciseRate.IsEnabled = false;
        }

        /// <summary>
        /// Copies the group's unit and selects its VAT rate by ID; a group with no VAT rate empties
        /// VAT. A group excise rate applies only to products or untyped records (TypeID 0 or 1).
        /// Services and groups without excise get an empty excise rate. A rate ID not found in
        /// ParentTaxes selects null.
        /// </summary>
        private void cmbGoodsGroup_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedGroup = cmbGoodsGroup.SelectedItem as Core.Models.GoodsGroup;
            if (selectedGroup != null)
            {
                goods.UnitTypeID = selectedGroup.UnitTypeID; UpdateUnitType();
                var vm = this.DataContext as EditGoodsViewModel;
                if (selectedGroup.RateVATID.HasValue)
                {
                    var vat = vm.VATTax.ParentTaxes.Where(rv => rv.ID == selectedGroup.RateVATID.Value).FirstOrDefault();
                    vm.VATTax.SelectedParentTax = vat;
                }
                else
                    vm.VATTax.SetEmptyRate();
                if (selectedGroup.RateExciseID.HasValue)
                {
                    if (goods.TypeID == 0 || goods.TypeID == 1)
                    {
                        var acz = vm.ExciseTax.ParentTaxes.Where(re => re.ID == selectedGroup.RateExciseID.Value).FirstOrDefault();
                        vm.ExciseTax.SelectedParentTax = acz;
                    }
                    else
                    {
                        vm.ExciseTax.SetEmptyRate();
                    }
                }
                else
                    vm.ExciseTax.SetEmptyRate();
            }
        }

    }
}
