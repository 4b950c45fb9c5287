/*
 * Dialog model for registering a new register under a business unit. UpdateBusinesUnitsCombo
 * rebuilds the business-unit choices and picks a selection. AddGO_Click opens a nested dialog to
 * create a unit, then refreshes the choices so the new unit is selected. Ok_Click validates the
 * inputs, inserts an Rro whose ID and FiscalNumber both come from CashRegisterNum, and links it to
 * the current user. The dialog closes only when both engine calls succeed.
 */
using VELVARIA.Core.DataAccess;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.Helpers;
using VELVARIA.Helpers.Commands;
using VELVARIA.MainHelpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VELVARIA.ViewModels.GOandRRO
{
    public class CreateNewRROViewModel : DialogViewModelBase
    {
        public string NameRRO { get; set; }
        public string CashRegisterNum { get; set; }
        public DateTime RegistrationDate { get; set; }
        public string AdressRRO { get; set; }
        public bool CanWorkOffline { get; set; }


        public ObservableCollection<NameWithObjectVM> GOCollection 
        { 
            get { return _goCllection; }
            set { _goCllection = value; OnPropertyChanged("GOCollection"); }
        }

        public NameWithObjectVM SelectedGO { 
            get { return _selectedGO; }
            set { _selectedGO = value; OnPropertyChanged("SelectedGO"); }
        }

        public ICommand OkCommand { get { return okCommand.Value; } }
        public ICommand AddGOCommand { get { return addGOCommand.Value; } }

        private readonly Lazy<RelayCommand> okCommand;
        private readonly Lazy<RelayCommand> addGOCommand;
        private ObservableCollection<NameWithObjectVM> _goCllection = new ObservableCollection<NameWithObjectVM>();
        private NameWithObjectVM _selectedGO = new NameWithObjectVM();



        public CreateNewRROViewModel()
        {
            NameRRO = "";
            CashRegisterNum = "";
            RegistrationDate = DateTime.Now;
            AdressRRO = "";
            CanWorkOffline = false;

            okCommand = new Lazy<RelayCommand>(() => new RelayCommand(p => true, p => Ok_Click()));
            addGOCommand = new Lazy<RelayCommand>(() => new RelayCommand(p => true, p => AddGO_Click()));
        }

        public void Ok_Click()
        {
            // SelectedGO becomes null after UpdateBusinesUnitsCombo runs when there are no
            // business units at all.
            if (SelectedGO == null)
            {
                LANLARELMessageBox.Show("ПРРО повинно належати до якогось ГО.", "Зауваження", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // Whitespace-only text counts as empty here, so "   " for the name is rejected.
            if (String.IsNullOrWhiteSpace(AdressRRO) || String.IsNullOrWhiteSpace(NameRRO) || String.IsNullOrWhiteSpace(CashRegisterNum))
            {
                LANLARELMessageBox.Show("Адреса, ім'я або номер ПРРО порожні.", "Зауваження", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            try
            {
                // long.Parse throws on non-digit text or on a value beyond the long range, and the
                // catch below reports it. For example, "3000123456" becomes both the ID and the
                // FiscalNumber 3000123456.
                Rro rro = new Rro
                {
                    ID = long.Parse(CashRegisterNum),
                    BusinessUnitID = (SelectedGO.Obj as BusinessUnit).ID,
                    FiscalNumber = long.Parse(CashRegisterNum),
                    RegisterDate = RegistrationDate,
                    Name = NameRRO
                };
                // The user link is created from rro.ID only after the insert has returned without
                // throwing.
                ServiceLocator.Get<RroEngine>().InsertRecord(rro);
                // The list of registers shows only those linked to the user.
                ServiceLocator.Get<RroEngine>().InsertOrGetRroUserLink(rro.ID, MainHelper.Instance.UserID);
            }
            catch (Exception ex)
            {
                // Any exception from parsing, the cast or either engine call is shown with its
                // stack trace, and the dialog stays open.
                LANLARELMessageBox.ShowOK(ex.Message + "\r\n\r\n" + ex.StackTrace, "Увага, помилка SQLite", App.OK_MESSAGE, MessageBoxImage.Hand);
                return;
            }

            // Reached only when validation passed and both engine calls completed.
            InvokeRequestCloseDialog(new RequestCloseDialogEventArgs(true));
        }

        public void AddGO_Click()
        {
            InformationGOViewModel gOViewModel = new InformationGOViewModel();
            bool? result = WindowDialogService.GetDialog("Нова Господарська одиниця", gOViewModel).ShowDialog();
             // Only an explicit true result refreshes the list. Cancelling or closing the window
             // leaves the combo unchanged. The new unit's ID is passed so that it becomes the
             // selection.
             if (result.HasValue && result.Value) UpdateBusinesUnitsCombo(gOViewModel.Unit.ID);
        }


        /// <summary>
        /// Rebuilds the whole list from every stored business unit into a new collection, then
        /// assigns it in one step. Each entry shows as "Name (Address)" and carries the
        /// BusinessUnit in Obj, which Ok_Click later casts back.
        /// </summary>
        public void UpdateBusinesUnitsCombo(long currentUnit)
        {
            NameWithObjectVM selectedItem = null;

            List<BusinessUnit> businessUnits = ServiceLocator.Get<BusinessUnitEngine>().GetAllRecords();
            ObservableCollection<NameWithObjectVM> goCollection = new ObservableCollection<NameWithObjectVM>();
            foreach (BusinessUnit bu in businessUnits)
            {
                NameWithObjectVM item = new NameWithObjectVM()
                {
                    Name = bu.Name + " (" + bu.Address + ")",
                    Obj = bu
                };
                goCollection.Add(item);
                if (bu.ID == currentUnit) selectedItem = item;
            }
            // If no unit matches currentUnit, the first entry is selected. An empty list leaves
            // the selection null.
            if (selectedItem == null && goCollection.Count > 0) selectedItem = goCollection[0];

            SelectedGO = selectedItem;
            GOCollection = goCollection;
        }
    }
}
