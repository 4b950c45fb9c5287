/*
 * Backs a dialog that shows, creates or edits a VAT or excise rate for the firm currently selected
 * in the main window: a code, a letter and an amount picked from a fixed list for each type. Init
 * loads the engine, the firm ID and the rate types before CurrentRate and ViewMode are set. The
 * ViewMode setter then either creates a blank Rate, or copies the stored rate into the bound
 * fields and keeps a snapshot in oldVersion. Editing Code or Letter reruns ValidateField and
 * CanWeSaveRate, which together drive SaveCommandEnabled. On save, an edited rate that goods
 * already use gets a new version if its type, amount or letter changed: the old record is
 * archived, the edited one is inserted, and groups are repointed.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.Helpers;
using VELVARIA.MainHelpers;
using System;
using System.Collections.Generic;
using System.Linq;
using VELVARIA.Helpers.Commands;
using System.Windows.Input;

namespace VELVARIA.ViewModels
{
    public class EditRateViewModel : DialogViewModelBase
    {
        string okBtnText = string.Empty;
        string cancelBtnText = string.Empty;

        string title = string.Empty;
        string letter = string.Empty;
        /// <summary>
        /// Amount choices for each type; SelectedRateType swaps ListAmounts between these two lists
        /// and takes the first entry as the default.
        /// </summary>
        List<decimal> percentsVAT = new List<decimal>() { 20, 14, 7, 0 };
        List<decimal> percentsExcise = new List<decimal>() { 5};
        List<decimal> listAmounts = new List<decimal>();
        List<RateTypeViewModel> rateTypes = new List<RateTypeViewModel>();

        string code = string.Empty;
        bool isNew;

        IRateEngine rateEngine;

        Rate currentRate;

        long currentFirmID;

        readonly string LETTER_FIELD_ERROR = "Необхідно вказати літеру";
        readonly string SAVE_ERROR_ALREADY_EXISTS = "Ставка з вказаним\nкодом вже існує";
        readonly string EMPTY_CODE_FIELD = "Необхідно вказати код";

        public EditRateViewModel(Rate Rate) :
            this(Rate, ViewMode.View)
        { }
        /// <summary>
        /// Passes a null rate; in New mode CreateNewRateRecord replaces it with a blank Rate.
        /// </summary>
        public EditRateViewModel(ViewMode ViewMode) :
           this(null, ViewMode)
        { }

        public EditRateViewModel(Rate Rate = null, ViewMode ViewMode = ViewMode.New)
        {
            // Init runs first because SetViewMode reads RateTypes. CurrentRate is assigned before
            // ViewMode because the View and Edit modes load the fields from it.
            this.Init();

            this.CurrentRate = Rate;
            this.ViewMode = ViewMode;

            this.SaveEditCommand = new RelayCommand(() => this.SaveCommandEnabled, SaveOrEdit);
        }

        public ICommand SaveEditCommand { get; }

        /// <summary>
        /// Starts false and has no change notification; the command reads it through its
        /// can-execute lambda, and the validators overwrite it.
        /// </summary>
        public bool SaveCommandEnabled { get; set; }

        ViewMode _mode;
        decimal selectedAmount;
        RateTypeViewModel selectedRateType;

        bool isReadOnly;
        public bool IsEnabled
        {
            get { return !this.isReadOnly; }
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
            set { if (this.SetField(ref this.isReadOnly, value, nameof(this.IsReadOnly)))
                    this.OnPropertyChanged(nameof(this.IsEnabled)); }
        }
        public string Letter { get { return this.letter; }
            // A non-blank letter is upper-cased before it is stored, so typing 'a' is stored and
            // checked for duplicates as 'A'.
            set { 
                if(!string.IsNullOrWhiteSpace(value))
                    value = value.ToUpper();


                this.SetField(ref this.letter, value, nameof(this.Letter));
                // Both checks run on every edit. ValidateField clears all errors and checks for
                // blanks, then CanWeSaveRate adds any duplicate errors and sets SaveCommandEnabled
                // last.
                this.ValidateField();
                this.CanWeSaveRate();
            }
        }
        public List<decimal> ListAmounts { get { return this.listAmounts; }
            set { this.SetField(ref this.listAmounts, value, nameof(this.ListAmounts)); }
        }
        public decimal SelectedAmount { get { return this.selectedAmount; }
            set { this.SetField(ref this.selectedAmount, value, nameof(this.SelectedAmount)); } }
        public string Code
        {
            get { return this.code; }
            set { 
                this.SetField(ref this.code, value, nameof(this.Code));
                this.RemoveAllErrors(nameof(this.Code));
                this.ValidateField(); 
                this.CanWeSaveRate();
            }
        }
        public RateTypeViewModel SelectedRateType {

            get { return this.selectedRateType; }
            set
            { 
                // Only an actual change swaps the list and resets SelectedAmount to its first
                // entry. Id 0 picks the VAT list and any other Id the excise list; for example,
                // switching to Id 1 gives ListAmounts {5} and SelectedAmount 5.
                if(this.SetField(ref this.selectedRateType, value, nameof(this.SelectedRateType)))
                {
                    this.ListAmounts = value.Id == 0 ? this.percentsVAT : this.percentsExcise;
                    this.SelectedAmount = this.ListAmounts[0];
                }
            }
        }
        public List<RateTypeViewModel> RateTypes
        {
            get { return this.rateTypes; }
            set { this.SetField(ref this.rateTypes, value, nameof(this.RateTypes)); }
        }
        public string Title
        {
            get { return this.title; }
            set { this.SetField(ref this.title, value, nameof(this.Title)); }
        }
        public Rate CurrentRate
        {
            get { return this.currentRate; }
            set { this.SetField(ref this.currentRate, value, nameof(this.CurrentRate)); }
        }
        public ViewMode ViewMode
        {
            get { return this._mode; }
            set { 
                this.SetField(ref this._mode, value, nameof(this.ViewMode));
                this.SetViewMode(value);
            }
        }

        //other data for rate 
        Rate oldVersion;

        /// <summary>
        /// The type with Id 0 is offered only when the selected firm has a non-blank INN; the type
        /// with Id 1 is always offered. So RateTypes[0], the default for a new rate, is Id 0 when
        /// an INN is present and Id 1 otherwise.
        /// </summary>
        void Init()
        {
            this.rateEngine = ServiceLocator.Get<IRateEngine>();

            var firmSelection_vm = MainHelper.Instance.MainWindowViewModel.FirmSelect;
            this.currentFirmID = (firmSelection_vm.SelectedFirm).ID;


            var list = new List<RateTypeViewModel>();
            if (!string.IsNullOrWhiteSpace(MainHelper.Instance.MainWindowViewModel.FirmSelect.SelectedFirm?.INN))
                list.Add(new RateTypeViewModel() { Id = 0, Name = "ПДВ" });
            list.Add(new RateTypeViewModel() {  Id = 1, Name = "Акцизний податок" });

            this.RateTypes = list;
        }
        /// <summary>
        /// View mode only switches to Edit. In New or Edit mode both checks must pass before the
        /// form fields are written into CurrentRate; type Id 0 maps to RateType.VAT and any other
        /// Id to RateType.ExciseTax.
        /// </summary>
        private void SaveOrEdit()
        {
            if (this.ViewMode == ViewMode.New || this.ViewMode == ViewMode.Edit)
            {
                if (!this.ValidateField() || !this.CanWeSaveRate()) return;


                this.CurrentRate.Code = this.Code;
                this.CurrentRate.Amount = this.SelectedAmount;
                this.CurrentRate.FirmID = currentFirmID;
                this.CurrentRate.TypeID = this.SelectedRateType.Id == 0 ? RateType.VAT : RateType.ExciseTax;
                this.CurrentRate.Letter = this.Letter;


                // A new rate is inserted. An edited rate gets a new version only when some good
                // references its ID and IsEqual finds a change in type, amount or letter against
                // oldVersion. A code-only change, or any change to an unused rate, updates the
                // record in place.
                if(this.ViewMode == ViewMode.New)
                    this.rateEngine.InsertRecord(this.CurrentRate);
                else if (this.IsUsedRate() && !this.IsEqual(this.oldVersion))
                {
                    //create new version
                    this.oldVersion.ArchiveDate = DateTime.Now;
                    // The snapshot taken at load time is stored with ArchiveDate set to now; then
                    // the edited rate is inserted and groups are moved off the old ID.
                    this.rateEngine.UpdateRecord(this.oldVersion);

                    this.rateEngine.InsertRecord(this.CurrentRate);

                    this.UpdateGroupsRates();
                }
                else
                    this.rateEngine.UpdateRecord(this.CurrentRate);
                

                this.InvokeRequestCloseDialog(new RequestCloseDialogEventArgs(true));
            }
            else
                this.ViewMode = ViewMode.Edit;
        }
        /// <summary>
        /// All rates of the current firm, with false as the engine's second argument; reloaded on
        /// every CanWeSaveRate call.
        /// </summary>
        private List<Rate> GetAllRates()
        {
            return rateEngine.GetAllRates(this.currentFirmID,false);
        }
        /// <summary>
        /// Clears the errors of every property, not only Code and Letter, and stops at the first
        /// failure. A blank Code is reported before a blank Letter, so when both are empty only the
        /// Code error shows.
        /// </summary>
        private bool ValidateField()
        {
            this.RemoveAllErrors();

            if (string.IsNullOrWhiteSpace(this.Code))
            {
                this.AddError(nameof(this.Code), this.EMPTY_CODE_FIELD);
                this.SaveCommandEnabled = false;
                return false;
            }
            else if (string.IsNullOrWhiteSpace(this.Letter))
            {
                this.AddError(nameof(this.Letter),this.LETTER_FIELD_ERROR);
                this.SaveCommandEnabled = false;
                return false;
            }

            this.SaveCommandEnabled = true;
            return true;
        }

        private void SetViewMode(ViewMode mode)
        {
            if(mode == ViewMode.New || mode == ViewMode.Edit)
            {
                this.IsReadOnly = false;
                this.OkBtnText = "Зберегти";
                this.CancelBtnText = "Закрити і не зберігати";

                if (mode == ViewMode.New)
                {
                    isNew = true;
                    this.Title = "Нова ставка";

                    this.CreateNewRateRecord();
                }
                else
                {
                    this.Title = "Ставка податку/збору";

                    this.LoadDataFromExistedRate();
                }
            }
            else
            {
                this.IsReadOnly = true;
                this.OkBtnText = "Редагувати";
                this.CancelBtnText = "Закрити";
                this.Title = "Ставка податку/збору";

                this.LoadDataFromExistedRate();
                
                // Comes after LoadDataFromExistedRate, whose Code and Letter setters recompute
                // SaveCommandEnabled, so a system rate ends with the command disabled.
                if(this.CurrentRate.IsSystemRate)
                    this.SaveCommandEnabled = false;
            }
        }
        /// <summary>
        /// Loads the firm's goods and returns true at the first good whose Rates list holds an
        /// entry with CurrentRate's ID; goods with a null or empty list are skipped.
        /// </summary>
        private bool IsUsedRate()
        {
            var engine = ServiceLocator.Get<IGoodsEngine>();
            var goods = engine.GetGoods(this.currentFirmID,false);

            foreach(var good in goods)
            {
                var rates = good.Rates;
                if (rates?.Count > 0 && rates.Any(r => r.ID == this.CurrentRate.ID))
                    return true;
            }

            return false;
        }
        /// <summary>
        /// For each group of the firm, a reference to the old version's ID moves to CurrentRate's
        /// ID if the rate kept that type, and is cleared to null if the type changed. For example,
        /// a VAT rate edited into an excise rate leaves its groups with no VAT rate. RateExciseID
        /// is checked only when RateVATID does not match, and only changed groups are written back.
        /// </summary>
        private void UpdateGroupsRates()
        {
            var engine = ServiceLocator.Get<IGoodsGroupEngine>();

            var groups = engine.GetRecords(this.currentFirmID);
            if(groups != null)
            {
                foreach(var group in groups)
                {
                    bool toBeUpdated = false;

                    if(group.RateVATID == this.oldVersion.ID)
                    {
                        if (this.CurrentRate.TypeID == RateType.VAT)
                            group.RateVATID = this.CurrentRate.ID;
                        else
                            group.RateVATID = null;

                        toBeUpdated = true;
                    }
                    else if(group.RateExciseID == this.oldVersion.ID)
                    {
                        if (this.CurrentRate.TypeID == RateType.ExciseTax)
                            group.RateExciseID = this.CurrentRate.ID;
                        else
                            group.RateExciseID = null;

                        toBeUpdated = true;
                    }

                    if (toBeUpdated)
                        engine.UpdateRecord(group);
                }
            }
        }
        /// <summary>
        /// If either field is blank it returns false without touching errors or SaveCommandEnabled,
        /// since ValidateField has already reported the blank. Otherwise it compares against the
        /// firm's other rates, excluding CurrentRate's own ID, looking for an exact string match on
        /// letter and on code; both duplicates can be reported at once.
        /// </summary>
        private bool CanWeSaveRate()
        {
            if(string.IsNullOrWhiteSpace(this.Letter) || string.IsNullOrWhiteSpace(this.Code))
                return false;

            List<Rate> rates = this.GetAllRates();
            bool res = true;

            var rates_without_equal = rates.Where(r => r.ID != this.CurrentRate.ID);

            var found_letter = rates_without_equal.Where(r => r.Letter == this.Letter).FirstOrDefault();
            var found_code = rates_without_equal.Where(r => r.Code == this.Code).FirstOrDefault();

            if(found_letter!=null)
            {
                // Earlier Letter errors are cleared so that the duplicate message replaces them
                // rather than adding to them.
                this.RemoveAllErrors(nameof(this.Letter));
                this.AddError(nameof(this.Letter), "Обрана літера " + this.Letter + " вже призначена для ставки податку");
                res = false;
            }
            if (found_code != null)
            {
                this.AddError(nameof(this.Code), this.SAVE_ERROR_ALREADY_EXISTS);
                res = false;
            }

            this.SaveCommandEnabled = res;
            return res;
        }
        /// <summary>
        /// Order matters here. SelectedRateType is set before SelectedAmount because the type
        /// setter resets the amount to the list's first entry. Letter is set after Code so that
        /// CanWeSaveRate, run by the Letter setter, sees both values. The type is matched by
        /// casting TypeID to int and comparing it with Id, and an amount missing from ListAmounts
        /// becomes 0 through FirstOrDefault.
        /// </summary>
        private void LoadDataFromExistedRate()
        {
            this.Code = this.CurrentRate.Code.ToString();
            this.SelectedRateType = this.RateTypes.Where(t => t.Id == (int)this.CurrentRate.TypeID).FirstOrDefault();
            this.SelectedAmount = this.ListAmounts.Where(a => a == this.CurrentRate.Amount).FirstOrDefault();
            this.Letter = this.CurrentRate.Letter;
            // Snapshot of the stored rate; IsEqual and the archiving branch of SaveOrEdit compare
            // against it.
            this.oldVersion = this.Copy();
        }
        /// <summary>
        /// Replaces any rate passed in with a blank one and selects the first rate type, which also
        /// fills ListAmounts and SelectedAmount. Code and Letter stay empty, so SaveCommandEnabled
        /// stays false until either is edited.
        /// </summary>
        private void CreateNewRateRecord()
        {
            var newRate = new Rate(); 
            this.CurrentRate = newRate;

            this.SelectedRateType = this.RateTypes[0];
        }

        //help functions
        public bool IsEqual(Rate rate)
        {
            // Compares only type, amount and letter; Code and ID are ignored, so an edit that
            // changes only the code counts as equal.
            if (rate.TypeID != this.CurrentRate.TypeID)
                return false;
            else if (rate.Amount != this.CurrentRate.Amount)
                return false;
            else if (rate.Letter != this.CurrentRate.Letter)
                return false;

            return true;
        }
        public Rate Copy()
        {
            // Copies ID, Code, TypeID, Amount, Letter, FirmID and ParentID; ArchiveDate and
            // IsSystemRate are not copied.
            return new Rate()
            {
                ID = this.CurrentRate.ID,
                Code = this.CurrentRate.Code,
                TypeID = this.CurrentRate.TypeID,
                Amount = this.CurrentRate.Amount,
                Letter = this.CurrentRate.Letter, 
                FirmID = this.CurrentRate.FirmID,
                ParentID = this.CurrentRate.ParentID
            };
        }

        //Helper classes

        public class RateTypeViewModel
        {
            public int Id { get; set; }
            public string Name { get; set; }

            /// <summary>
            /// Returns Name, so the type name appears wherever an item is shown as text.
            /// </summary>
            public override string ToString()
            {
                return this.Name;
            }
        }
    }
}
