/*
 * Backs a settings screen that lists the cash registers (Rro records) the current user can see for
 * the current firm, and lets each register's test mode be switched one at a time or all together.
 * Init loads the business units and their registers once, during construction. It wraps each
 * register in an RroViewModel and exposes them through Records, while FilterGOList and
 * SearchBoxItems feed the filter controls. Both the search text and the filter-box selection end
 * in UpdateFilter, which replaces the Records filter and narrows SearchBoxItems. Flag changes go
 * straight from the RroViewModel setters to IRroEngine.UpdateRecord.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.LANLAREL;
using VELVARIA.Helpers.Commands;
using static VELVARIA.Helpers.CustomControls.FilterBox;
using VELVARIA.MainHelpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;

namespace VELVARIA.ViewModels.Settings
{
	public class TestModeSettingsViewModel : ViewModelBase
	{
		private IBusinessUnitEngine buEngine { get; }
		private IRroEngine rroEngine { get; }
		/// <summary>
		/// Read afresh on every access, so queries use whatever user and register are current at
		/// that moment.
		/// </summary>
		private string userID
		{
			get
			{
				return MainHelper.Instance.UserID;
			}
		}
		private long firmID
		{
			get
			{
				return LANLARELApi.CurrentRegister.FirmId;
			}
		}
		private List<FilterBoxItem> filterGOList = new List<FilterBoxItem>();
		private List<Rro> searchBoxItems = new List<Rro>();
		private List<Rro> allrro = new List<Rro>();
		private string activateBtnText = "Активувати для всіх кас";
		private string searchedQuery = string.Empty;
		private ListCollectionView _records;
		/// <summary>
		/// Names chosen in the filter box; an empty list, or one that contains "Всі ГО", means no
		/// business-unit restriction.
		/// </summary>
		private List<string> selectedGoFilterValues = new List<string>();

		public TestModeSettingsViewModel()
		{
			buEngine = ServiceLocator.Get<IBusinessUnitEngine>();
			rroEngine = ServiceLocator.Get<IRroEngine>();
			FilterChangedCommand = new RelayCommand(FilterChanged);
			ActivateAllCommand = new RelayCommand(ActivateAll);
			Init();
		}

		public ICommand FilterChangedCommand { get; }
		public ICommand ActivateAllCommand { get; }

		public string ActivateBtnText
		{
			get { return activateBtnText; }
			set
			{
				this.SetField(ref activateBtnText, value);
			}
		}

		public bool ChangeTestModeBtnEnabled
		{
			get { return true; }
		}

		public string SearchedQuery
		{
			get { return searchedQuery; }
			set
			{
				this.SetField(ref searchedQuery, value);
				UpdateFilter();
			}
		}

		public List<Rro> SearchBoxItems
		{
			get { return searchBoxItems; }
			set
			{
				this.SetField(ref searchBoxItems, value);
			}
		}

		public ListCollectionView Records
		{
			get { return _records; }
			set
			{
				this.SetField(ref _records, value);
			}
		}

		public List<FilterBoxItem> FilterGOList
		{
			get { return filterGOList; }
			set
			{
				this.SetField(ref filterGOList, value);
			}
		}

		private void ActivateAll()
		{
			// Works on the full source list rather than the filtered view, so registers hidden by
			// the current filter are switched too; each changed flag is saved one register at a
			// time.
			if ((Records.SourceCollection as List<RroViewModel>) is List<RroViewModel> rroList)
			{
				// The button text doubles as the toggle state: while it offers activation every
				// register is turned on, otherwise every register is turned off, and then the text
				// flips to offer the opposite.
				if (ActivateBtnText == "Активувати для всіх кас")
				{
					rroList.ForEach(r =>
					{
						if (r.IsTestMode == false)
							r.IsTestMode = true;
					});
					ActivateBtnText = "Вимкнути для всіх кас";
				}
				else
				{
					rroList.ForEach(r =>
					{
						if (r.IsTestMode == true)
							r.IsTestMode = false;
					});
					ActivateBtnText = "Активувати для всіх кас";
				}
			}
		}

		private void FilterChanged(object p)
		{
			// Any parameter other than a List<string> is ignored and leaves the current selection
			// in place.
			if (p is List<string> list)
			{
				selectedGoFilterValues = list;
				UpdateFilter();
			}
		}

		private void UpdateFilter()
		{
			// Assigning through the property re-enters UpdateFilter once via the setter; that
			// inner call sees a non-null query.
			if (SearchedQuery == null)
				SearchedQuery = string.Empty;
			// Drops a typed "фн" prefix, e.g. "ФН 123 " lowercases to "фн 123 ", loses "фн" and
			// trims to "123".
			var _filterString = SearchedQuery.ToLower().Replace("фн", "").Trim();


			// Until Init creates Records there is nothing to filter, and SearchBoxItems is left
			// unchanged.
			if (_records == null)
				return;

			// Assigning Filter makes the view re-evaluate every item; selectedGoFilterValues is
			// read when each item is tested.
			_records.Filter = (Object e) =>
			{
				var item = e as RroViewModel;
				if (item == null)
					return false;

				if (selectedGoFilterValues != null && selectedGoFilterValues.Count() > 0
				&& !selectedGoFilterValues.Contains("Всі ГО"))
					if (!selectedGoFilterValues.Contains(item.BuName))
					{
						return false;
					}
				// With no search text, every register that passed the business-unit test is shown.
				if (string.IsNullOrWhiteSpace(_filterString))
					return true;
				if (item.FiscalNumber != null && (item.FiscalNumber.Contains(_filterString) ||
				item.FiscalNumber.IndexOf(_filterString, StringComparison.OrdinalIgnoreCase) >= 0))
					return true;
				return false;
			};

			// SearchBoxItems follows the business-unit selection but ignores the search text;
			// matches are appended per selected name, in selection order.
			if (selectedGoFilterValues.Count > 0 && !selectedGoFilterValues.Contains("Всі ГО"))
			{
				var updateRro = new List<Rro>();
				foreach (var go in selectedGoFilterValues)
				{
					updateRro.AddRange(allrro.Where(r => r.BuName == go));
				}
				SearchBoxItems = updateRro;
			}
			else
			{
				SearchBoxItems = allrro;
			}
		}

		private List<BusinessUnit> GetBusinessUnits()
		{
			// For one specific firm, matched either by the selected firm's EDRPOU or by the
			// register's FirmId, only two fixed business-unit IDs are kept; GetGroupedRro applies
			// the same pair.
			if (MainHelper.Instance.MainWindowViewModel?.FirmSelect?.SelectedFirm?.EDRPOU == "34554363" || LANLARELApi.CurrentRegister.FirmId == 34554363)
				return buEngine.GetBusinessUnitsByUserID(userID).Where(b => b.FirmID == firmID && (b.ID == 333418 || b.ID == 333422)).ToList();
			return buEngine.GetBusinessUnitsByUserID(userID).Where(b => b.FirmID == firmID).ToList();
		}

		private Dictionary<long, List<Rro>> GetGroupedRro(long[] firms)
		{
			Dictionary<long, List<Rro>> rroDict = new Dictionary<long, List<Rro>>();
			// Groups registers by BusinessUnitID so Init can look them up per unit.
			if (MainHelper.Instance.MainWindowViewModel?.FirmSelect?.SelectedFirm?.EDRPOU == "34554363" || LANLARELApi.CurrentRegister.FirmId == 34554363)
				rroDict = rroEngine.GetRroByFirm(firms, userID, true, true).Where(t => t.BusinessUnitID == 333418 || t.BusinessUnitID == 333422)
					.GroupBy(r => r.BusinessUnitID)
					.ToDictionary(g => g.Key, g => g.ToList());
			else
				rroDict = rroEngine.GetRroByFirm(firms, userID, true, true)
				.GroupBy(r => r.BusinessUnitID)
				.ToDictionary(g => g.Key, g => g.ToList());
			return rroDict;
		}

		private void Init()
		{
			var comboBoxItem = new List<string>();
			allrro = new List<Rro>();
			comboBoxItem.Add("Всі ГО");
			var businessUnits = GetBusinessUnits();
			// Because GetBusinessUnits already filters on firmID, this array holds at most one ID,
			// and it is empty when no units are returned.
			long[] firms = businessUnits.GroupBy(sh => sh.FirmID).Select(g => g.Key).ToArray();

			var groupedRro = GetGroupedRro(firms);
			foreach (var bu in businessUnits)
			{
				comboBoxItem.Add(bu.Name);
				// Units without registers still get a filter entry but add nothing to allrro.
				if (groupedRro.ContainsKey(bu.ID))
					allrro.AddRange(groupedRro[bu.ID]);
			}

			var boxList = new List<FilterBoxItem>();
			foreach (var item in comboBoxItem)
			{
				// The "Всі ГО" entry starts active and is marked as the all-items option, which
				// matches the empty initial selection.
				if (item.StartsWith("Всі ГО"))
					boxList.Add(new FilterBoxItem { Activate = true, AllItemsFilterOption = true, DisplayName = item });
				else
					boxList.Add(new FilterBoxItem { Activate = false, DisplayName = item });
			}

			SearchBoxItems = allrro;
			FilterGOList = boxList;

			var rroViewList = new List<RroViewModel>();
			allrro.ForEach(r => rroViewList.Add(new RroViewModel(r)));

			// If no registers were loaded, Any is false and the button starts in the disable
			// state.
			if (rroViewList.Any(r => r.IsTestMode == false))
				ActivateBtnText = "Активувати для всіх кас";
			else
				ActivateBtnText = "Вимкнути для всіх кас";
			// No filter is set here, so every register stays visible until the first search or
			// filter change.
			Records = new ListCollectionView(rroViewList);
		}

	}

	/// <summary>
	/// Wraps one Rro for the grid, mirrors its flags as display strings and writes changes back to
	/// the record.
	/// </summary>
	public class RroViewModel : ViewModelBase
	{
		private string fiscalNumber;
		private bool isActiveAutoClose;
		private bool isTestMode;
		private string buName = string.Empty;
		private string isActiveAutoCloseString = "Не активовано";
		private string isTestModeString = "Не активовано";
		private Rro rro;

		public RroViewModel(Rro rro)
		{
			this.rro = rro;
			FiscalNumber = rro.FiscalNumber.ToString();
			BuName = rro.BuName;
			IsActiveAutoClose = rro.AutoClosing;
			// The setters compare with the record's own values, so no UpdateRecord call happens
			// during construction.
			IsTestMode = rro.TestMode;
		}

		public string BuName
		{
			get { return buName; }
			set
			{
				this.SetField(ref buName, value);
			}
		}

		public string FiscalNumber
		{
			get { return fiscalNumber; }
			set
			{
				this.SetField(ref fiscalNumber, value);
			}
		}

		public string IsActiveAutoCloseString
		{
			get { return isActiveAutoCloseString; }
			set
			{
				this.SetField(ref isActiveAutoCloseString, value);
			}
		}

		public string IsTestModeString
		{
			get { return isTestModeString; }
			set
			{
				this.SetField(ref isTestModeString, value);
			}
		}

		public bool ChangeTestModeEnabled
		{
			get { return true; }
		}

		public bool IsTestMode
		{
			get { return isTestMode; }
			set
			{
				this.SetField(ref isTestMode, value);

				IsTestModeString = value ? "Активовано" : "Не активовано";
				// Only a real difference is saved, so repeated assignments cause no extra
				// UpdateRecord calls.
				if (rro.TestMode != value)
				{
					rro.TestMode = value;
					ServiceLocator.Get<IRroEngine>().UpdateRecord(rro);
				}
			}
		}

		public bool IsActiveAutoClose
		{
			get { return isActiveAutoClose; }
			set
			{
				this.SetField(ref isActiveAutoClose, value);

				// Same pattern as IsTestMode: the label is updated first, then the record is saved
				// only if AutoClosing differs.
				IsActiveAutoCloseString = value ? "Активовано" : "Не активовано";
				if (rro.AutoClosing != value)
				{
					rro.AutoClosing = value;
					ServiceLocator.Get<IRroEngine>().UpdateRecord(rro);
				}
			}
		}
	}
}
