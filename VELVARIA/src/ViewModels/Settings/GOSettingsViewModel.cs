/*
 * Shows a business unit's settings and lets the user edit its phone and email. The constructor
 * copies the unit's fields into display properties and snapshots phone and email. Edit switches
 * the button flags into edit mode. Save writes the model through the engine and refreshes the
 * snapshot; Cancel restores the snapshot and leaves edit mode. FilterCommand opens the shop list
 * filtered by this unit's name.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.Helpers.Commands;
using VELVARIA.MainHelpers;
using VELVARIA.UC;
using System;
using System.Linq;
using System.Windows.Input;

namespace VELVARIA.ViewModels.Settings
{
    public class GOSettingsViewModel : ViewModelBase
	{
		public ICommand EditCommand { get; }
		public ICommand FilterCommand { get; }
		public ICommand SaveCommand { get; }
		public ICommand CancelCommand { get; }
		public string GOName { get; set; }
		public string GOAdress { get; set; }
		public string GOTel { get; set; }
		public string GOEmail { get; set; }
		/// <summary>
		/// Counted once in the constructor from the register engine's entries for this unit's ID
		/// and not refreshed later.
		/// </summary>
		public int GORROCount { get; set; }

		private BusinessUnit model;
		public BusinessUnit Model
		{
			get => model;
			set => SetField(ref model, value);
		}

		private bool acceptCancelBtnVis, editBtnVis = true;
		private IBusinessUnitEngine buEngine;
		public bool AcceptCancelBtnVis
		{
			get { return acceptCancelBtnVis; }
			set { SetField(ref acceptCancelBtnVis, value); }
		}
		public bool EditBtnVis
		{
			get { return editBtnVis; }
			set { SetField(ref editBtnVis, value); }
		}

		private bool editMode;
		private string oldTel = string.Empty;
		private string oldEmail = string.Empty;
		public bool EditMode
		{
			// Reports the negation of the stored flag, so it reads true until Edit runs and false
			// while editing.
			get => !editMode;
			set => SetField(ref editMode, value);
		}

		public GOSettingsViewModel(BusinessUnit model)
		{
			buEngine = ServiceLocator.Get<IBusinessUnitEngine>();
			Model = model;
			GORROCount = ServiceLocator.Get<IRroEngine>().GetRroByBusinessID(model.ID).Count();

			GOName = Model.Name;
			GOAdress = Model.Address;
			GOTel = Model.PhoneNumber;
			GOEmail = Model.Email;

			oldTel = Model.PhoneNumber;
			oldEmail = Model.Email;

			EditCommand = new RelayCommand(Edit);
			SaveCommand = new RelayCommand(Save);
			CancelCommand = new RelayCommand(Cancel);
			FilterCommand = new RelayCommand(SetFilter);
		}
		private void SetFilter()
		{
			UCListOfShops listofcashiers = ServiceLocator.Get<UCListOfShops>();
			listofcashiers.FilteredGO = GOName;
			// Replaces the main window's current view with the filtered shop list.
			MainHelper.Instance.MainWindowViewModel.CurrentViewModel = listofcashiers;
		}
		void Edit()
		{
			EditMode = true;
			AcceptCancelBtnVis = true;
			EditBtnVis = false;
		}

		void Save()
		{
			buEngine.UpdateRecord(Model);
			// Refreshing the snapshot first makes the Cancel call below keep the saved values
			// instead of reverting them.
			oldTel = Model.PhoneNumber;
			oldEmail = Model.Email;
			Cancel();
		}

		void Cancel()
		{
			EditMode = false;
			AcceptCancelBtnVis = false;
			EditBtnVis = true;
			
			// Only phone and email are restored; the notification on Model makes bindings re-read
			// the reverted values.
			Model.PhoneNumber = oldTel;
			Model.Email = oldEmail;
			OnPropertyChanged(nameof(Model));
		}
	}
}
