/*
 * Backs a dialog that shows, creates or edits a goods group for the firm currently selected in the
 * main window, with an optional VAT rate and an optional excise rate. The constructor fills both
 * rate lists in Init before it assigns ViewMode, because the ViewMode setter runs SetViewMode,
 * which indexes those lists to load or reset the selections. SaveEditCommand is gated by
 * SaveCommandEnabled, a flag that ValidateField, LoadDataFromExcistedGroup and SetViewMode each
 * overwrite. In View mode the command switches to Edit; in New or Edit mode it validates, writes
 * the fields back into CurrentGroup, inserts or updates it through the group engine and closes the
 * dialog.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Models;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Helpers;
using VELVARIA.MainHelpers;
using System;
using System.Collections.Generic;
using System.Linq;
using VELVARIA.Helpers.Commands;
using System.Windows.Input;

namespace VELVARIA.ViewModels
{
    public class EditGroupViewModel : DialogViewModelBase
    {
        /// <summary>
        /// Plain auto-property with no change notification; SaveEditCommand reads it through its
        /// can-execute lambda, and validation, loading and mode changes overwrite it.
        /// </summary>
        public bool SaveCommandEnabled { get; set; } = true;

        /// <summary>
        /// An existing group passed alone opens in View mode, with the fields locked.
        /// </summary>
        public EditGroupViewModel(GoodsGroup Group) :
            this(Group, ViewMode.View)
        { }
        /// <summary>
        /// Opens in New mode with no group; CreateNewGroup then supplies an empty GoodsGroup.
        /// </summary>
        public EditGroupViewModel() : this(null, ViewMode.New)
        { }
        public EditGroupViewModel(GoodsGroup Group = null, ViewMode mode = ViewMode.View)
        {
            rateEngine = ServiceLocator.Get<IRateEngine>();
            groupEngine = ServiceLocator.Get<IGoodsGroupEngine>();

            // The firm ID is read once here and kept in a readonly field, so every duplicate check
            // and save in this dialog uses the firm that was selected when it opened.
            var firmSelection_vm = MainHelper.Instance.MainWindowViewModel.FirmSelect;
            this.currentFirmID = (firmSelection_vm.SelectedFirm).ID;

            this.CurrentGroup = Group;
            // Init must run before ViewMode is assigned, because SetViewMode reads RatesVAT[0] and
            // RatesExcise[0].
            this.Init();
            this.ViewMode = mode;
            this.SaveEditCommand = new RelayCommand(() => this.SaveCommandEnabled, SaveOrEdit);
        }

        public ICommand SaveEditCommand { get; }

        GoodsGroup currentGroup;

        IGoodsGroupEngine groupEngine;
        IRateEngine rateEngine;

        string okBtnText = string.Empty;
        string cancelBtnText = string.Empty;

        string title = string.Empty;
        string name = string.Empty;

        List<RateSelectionViewModel> ratesVAT;
        List<RateSelectionViewModel> ratesExcise;

        RateSelectionViewModel selectedRateVAT;
        RateSelectionViewModel selectedRateExcise;

        /// <summary>
        /// One shared placeholder instance sits at index 0 of both rate lists. It is the selection
        /// used when a group has no rate, or when its stored rate ID matches nothing in the list.
        /// </summary>
        RateSelectionViewModel notSelectedValue = new RateSelectionViewModel(null)
        {
            Name = "Без ставки"
        };

        readonly long currentFirmID;

        bool isReadOnly;
        private ViewMode _mode;

        readonly string ALLREADY_EXCISTED_GROUP_NAME = "Група з такою назвою вже присутня";
        readonly string NAME_EMPTY = "Необхідно вказати назву групи";

        public bool IsEnabled => !this.isReadOnly;
        public string Name
        {
            get { return this.name; }
            set
            {
                // Each edit revalidates, so the Name error and SaveCommandEnabled follow the typed
                // text; this also runs when LoadDataFromExcistedGroup sets the name.
                this.SetField(ref this.name, value, nameof(this.Name));
                this.ValidateField();
            }
        }
        public RateSelectionViewModel SelectedRateExcise
        {
            get { return this.selectedRateExcise; }
            set { this.SetField(ref this.selectedRateExcise, value, nameof(this.SelectedRateExcise)); }
        }
        public List<RateSelectionViewModel> RatesExcise
        {
            get { return this.ratesExcise; }
            set { this.SetField(ref this.ratesExcise, value, nameof(this.RatesExcise)); }
        }
        public RateSelectionViewModel SelectedRateVAT
        {
            get { return this.selectedRateVAT; }
            set { this.SetField(ref this.selectedRateVAT, value, nameof(this.SelectedRateVAT)); }
        }
        public List<RateSelectionViewModel> RatesVAT
        {
            get { return this.ratesVAT; }
            set { this.SetField(ref this.ratesVAT, value, nameof(this.RatesVAT)); }
        }
        public GoodsGroup CurrentGroup
        {
            get { return this.currentGroup; }
            set { this.SetField(ref this.currentGroup, value, nameof(this.CurrentGroup)); }
        }
        public string Title
        {
            get { return this.title; }
            set { this.SetField(ref this.title, value, nameof(this.Title)); }
        }
        public string CancelBtnText
        {
            get { return this.cancelBtnText; }
            set { this.SetField(ref this.cancelBtnText, value, nameof(this.CancelBtnText)); }
        }
        public string OkBtnText
        {
            get { return this.okBtnText; }
            set { this.SetField(ref this.okBtnText, value, nameof(this.OkBtnText)); }
        }
        public bool IsReadOnly
        {
            get { return this.isReadOnly; }
            set
            {
                // IsEnabled is derived from isReadOnly, so its change is announced only when the
                // flag actually changed.
                if (this.SetField(ref this.isReadOnly, value, nameof(this.IsReadOnly)))
                    this.OnPropertyChanged(nameof(this.IsEnabled));
            }
        }
        public ViewMode ViewMode { get { return this._mode; }
            set {
                // SetField's result is ignored, so setting the same mode again still reruns
                // SetViewMode and reloads the fields from CurrentGroup.
                this.SetField(ref this._mode, value, nameof(this.ViewMode));
                this.SetViewMode(value);
            }
        }

        /// <summary>
        /// Each list is the placeholder followed by one entry per rate of that type from the rate
        /// engine; for example, two VAT rates give a three-entry RatesVAT with the placeholder at
        /// [0]. Each list is built locally and then assigned whole, so one change notification
        /// fires per list.
        /// </summary>
        void Init()
        {
            List<RateSelectionViewModel> tmp_rates_vat = new List<RateSelectionViewModel>();
            tmp_rates_vat.Add(this.notSelectedValue);
            this.rateEngine.GetAllExcistedRateBytType(RateType.VAT).ForEach(delegate (Rate rate)
            {
                tmp_rates_vat.Add(new RateSelectionViewModel(rate));
            });
            this.RatesVAT = tmp_rates_vat;

            tmp_rates_vat = new List<RateSelectionViewModel>();
            tmp_rates_vat.Add(this.notSelectedValue);
            this.rateEngine.GetAllExcistedRateBytType(RateType.ExciseTax).ForEach(delegate (Rate rate)
            {
                tmp_rates_vat.Add(new RateSelectionViewModel(rate));
            });
            this.RatesExcise = tmp_rates_vat;
        }
        /// <summary>
        /// In View mode this only switches to Edit, which unlocks the fields. In New or Edit mode
        /// it revalidates first, because the duplicate-name check depends on the mode and on the
        /// firm's current groups.
        /// </summary>
        private void SaveOrEdit()
        {
            if (this.ViewMode == ViewMode.New || this.ViewMode == ViewMode.Edit)
            {
                if (!this.ValidateField()) return;


                this.CurrentGroup.FirmID = currentFirmID;
                this.CurrentGroup.Name = this.Name;
                // A null selection, or one whose ID is -1, is stored as no rate (null); any other
                // selection's ID is stored unchanged.
                this.CurrentGroup.RateVATID = this.SelectedRateVAT?.ID == -1 ? null : this.SelectedRateVAT?.ID;
                this.CurrentGroup.RateExciseID = this.SelectedRateExcise?.ID == -1 ? null : this.SelectedRateExcise?.ID;

                if (this.ViewMode == ViewMode.New)
                {
                    // A new group gets a fresh Guid before insertion; an edited group keeps its
                    // ID, so UpdateRecord targets the same record.
                    CurrentGroup.ID = Guid.NewGuid();
                    this.groupEngine.InsertRecord(this.CurrentGroup);
                }
                else
                {
                    this.groupEngine.UpdateRecord(this.CurrentGroup);
                }
                // Reached only after the insert or update call returns; a failed validation has
                // already returned and leaves the dialog open.
                this.InvokeRequestCloseDialog(new RequestCloseDialogEventArgs(true));
            }
            else
                this.ViewMode = ViewMode.Edit;

        }
        /// <summary>
        /// Clears earlier Name errors, then checks in order: a blank or whitespace name, then an
        /// exact, case-sensitive match among the firm's groups, which are reloaded from the engine
        /// on every call. In New mode any match fails. In Edit mode the group's own record is
        /// excluded by ID, so keeping the current name passes. In View mode only the blank check
        /// applies.
        /// </summary>
        private bool ValidateField()
        {
            this.RemoveAllErrors(nameof(this.Name));

            if (string.IsNullOrWhiteSpace(this.Name))
            {
                this.AddError(nameof(this.Name), NAME_EMPTY);
                this.SaveCommandEnabled = false;
                return false;
            }
            else if ((this.ViewMode == ViewMode.New && this.groupEngine.GetRecords(this.currentFirmID).Any(g => g.Name == this.Name)) || 
                (this.ViewMode == ViewMode.Edit 
                && this.groupEngine.GetRecords(this.currentFirmID).Any(g => g.ID != this.CurrentGroup.ID && g.Name == this.Name)))
            {
                this.AddError(nameof(this.Name), ALLREADY_EXCISTED_GROUP_NAME);
                this.SaveCommandEnabled = false;
                return false;
            }

            this.SaveCommandEnabled = true;
            return true;
        }

        /// <summary>
        /// New and Edit unlock the fields. New also creates a group if none was passed and selects
        /// the placeholders, while Edit and View reload the name and rates from CurrentGroup.
        /// </summary>
        private void SetViewMode(ViewMode mode)
        {
            if (mode == ViewMode.New || mode == ViewMode.Edit)
            {
                this.IsReadOnly = false;
                this.OkBtnText = "Зберегти";
                this.CancelBtnText = "Закрити і не зберігати";

                if (mode == ViewMode.New)
                {
                    this.Title = "Нова номеклатурна група";

                    this.CreateNewGroup();
                }
                else
                {
                    this.Title = "Номенклатурна група";

                    this.LoadDataFromExcistedGroup();
                }
            }
            else
            {
                this.IsReadOnly = true;
                this.OkBtnText = "Редагувати";
                this.CancelBtnText = "Закрити";
                this.Title = "Номенклатурна група";

                this.LoadDataFromExcistedGroup();

                // Comes after LoadDataFromExcistedGroup, which sets SaveCommandEnabled to true, so
                // a system group ends with the Edit command disabled.
                if (this.CurrentGroup.IsSystemGroup)
                    this.SaveCommandEnabled = false;
            }
        }
        /// <summary>
        /// Setting Name here also runs ValidateField under the mode already stored. Each stored
        /// rate ID is looked up in its list; for example, a RateExciseID that matches no listed
        /// rate falls back to the placeholder at index 0, just as a null ID does.
        /// </summary>
        private void LoadDataFromExcistedGroup()
        {
            this.Name = this.CurrentGroup.Name;


            if (this.CurrentGroup?.RateExciseID != null)
            {
                var rate = this.RatesExcise.Where(r => r.ID == this.CurrentGroup.RateExciseID).FirstOrDefault();

                if (rate!=null)
                    this.SelectedRateExcise = rate;
                else 
                    this.SelectedRateExcise = this.RatesExcise[0];
            }
            else
                this.SelectedRateExcise = this.RatesExcise[0];

            if (this.CurrentGroup?.RateVATID != null)
            {
                var rate = this.RatesVAT.Where(r => r.ID == this.CurrentGroup.RateVATID).FirstOrDefault();

                if (rate != null)
                    this.SelectedRateVAT = rate;
                else
                    this.SelectedRateVAT = this.RatesVAT[0];
            }
            else
                this.SelectedRateVAT = this.RatesVAT[0];

            // Overrides whatever ValidateField set through the Name setter, so a loaded group
            // starts with the command enabled; SetViewMode may disable it afterwards.
            this.SaveCommandEnabled = true;
        }
        /// <summary>
        /// A group already passed to the constructor is kept with its fields; only the two rate
        /// selections are reset to the placeholders, and Name is left as it is.
        /// </summary>
        private void CreateNewGroup()
        {            
            if(this.CurrentGroup == null)
                this.CurrentGroup = new GoodsGroup();

            this.SelectedRateVAT = this.RatesVAT[0];
            this.SelectedRateExcise = this.RatesExcise[0];
        }
    }
}
