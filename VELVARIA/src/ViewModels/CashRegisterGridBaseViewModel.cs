/*
 * Base view model for a cash register receipt screen. It holds the current receipt and switches
 * the screen between an editing mode (goods search and grid shown) and a payment mode
 * (registration panel shown). Assigning ReceiptVM drives the flow: it rebuilds the frequently sold
 * goods list from the register's shifts, picks edit or payment mode from the receipt's status, and
 * subscribes Refresh to the receipt's change event. Goods picked through SearchResults are checked
 * in ConfirmGoods before being added. Each popular goods entry is kept pointing at the matching
 * receipt position so its quantity follows the receipt.
 */
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models.Domain.CashRegister;
using VELVARIA.Core.Models;
using VELVARIA.LANLAREL;
using VELVARIA.Helpers;
using VELVARIA.Helpers.Commands;
using VELVARIA.Helpers.UI.ViewModels;
using VELVARIA.ViewModels.CashRegister;
using VELVARIA.ViewModels.UtilityViewModels;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Utils.Exceptions;
using System.Linq;
using VELVARIA.MainHelpers;
using VELVARIA.Core.Infrastructure.LocalStorage;

namespace VELVARIA.ViewModels
{
	public abstract class CashRegisterGridBaseViewModel : ViewModelBase, IHasReceipt, IDisposable
	{
		/// <summary>
		/// Used for goods search in FindGoods and for the vendor-code lookup or insert of temporary
		/// goods in ConfirmGoods.
		/// </summary>
		protected IGoodsEngine goodsEngine;
		private IWindowDialogService dialogService;
		protected RROViewModel cashRegister;
		protected readonly LocalStorage storage;
		/// <summary>
		/// Supplies State (CanEdit, CanPay), the current Receipt, the OperationView used for
		/// returns, and the Refresh call made after grid changes.
		/// </summary>
		protected readonly ICashRegisterNavigator navigator;

		public GridController<Goods> GridController
		{
			get;
			protected set;
		}

		public CashRegisterGridBaseViewModel(LocalStorage storage, ICashRegisterNavigator navigator)
		{
			this.storage = storage;
			this.navigator = navigator;
			// Services are resolved from ServiceLocator here, so they must be registered before
			// any derived view model is constructed.
			goodsEngine = ServiceLocator.Get<IGoodsEngine>();
			dialogService = ServiceLocator.Get<IWindowDialogService>();

			cashRegister = MainHelper.Instance.CurrentCashRegister;

			AddGoodsCommand = new RelayCommand(AddGoodsEnabled, AddGoods);
			ViewGoodsCommand = new RelayCommand(ViewGoods);
			RemoveUnitCommand = new RelayCommand(RemoveUnit);
			SearchResults = new SearchResultsViewModel(FindGoods, ConfirmGoods, GoodsNotFound);
			MinusPositionCommand = new RelayCommand(MinusPosition);
			PlusPositionCommand = new RelayCommand(PlusPosition);
			RegisReceiptStartCommand = new RelayCommand(p => State.CanPay, ReceiptStart);
			// Editing can restart only when the navigator's receipt has no part payment type. A
			// missing receipt, or a navigator that is not a CashRegisterNavigator, falls back to
			// None and leaves the command enabled.
			StartEditReceiptCommand = new RelayCommand(o => (((navigator as CashRegisterNavigator)?.Receipt?.PartPayType ?? PartPaymentType.None) == PartPaymentType.None), ReceiptEdit);
			PlusMostGoodCommand = new RelayCommand(o => this.GridEnabled, PlusMostGood);
			MinusMostGoodCommand = new RelayCommand(o => this.GridEnabled, MinusMostGood);
		}

		/// <summary>
		/// Найбільш часто вживані
		/// </summary>
		private List<MostPopularGood> GetPopularOperation(List<Receipt> receiptsByShifts)
		{
			// Gathers the operations of every given receipt whose good has Normal status. A good
			// counts as popular when it appears in at least 10 of those operations, counting
			// operations rather than quantities. For example, 12 operations for good A and 9 for B
			// yield only A. Each popular good is added once, built from its first matching
			// operation, flagged popular and given QuantityToEnter 0.
			IOperationEngine reсEng = ServiceLocator.Get<IOperationEngine>();
			List<Operation> operations = new List<Operation>();
			List<MostPopularGood> mostPopularGoods = new List<MostPopularGood>();

			foreach (Receipt receipt in receiptsByShifts)
			{
				var ops = reсEng.GetRecordsByDocID(receipt.ID).Where(x => x.CurGood.Status == GoodsStatus.Normal);
				operations.AddRange(ops);
			}

			foreach (var operation in operations)
			{
				Guid? goodID = operation.GoodsID;
				if (operations.Where(o => o.GoodsID == goodID).Count() >= 10)
				{
					if (!mostPopularGoods.Any(g => g.Goods.GoodsID == goodID))
					{

						ReceiptPositionViewModel temp = new ReceiptPositionViewModel(operation)
						{
							IsTheMostPopularPosition = true,
							QuantityToEnter = 0,
						};
						mostPopularGoods.Add(new MostPopularGood() { Goods = temp });
					}
				}
			}

			return mostPopularGoods;
		}

		private void LoadTheMostPopularGoods()
		{
			IGoodsEngine goodsEng = ServiceLocator.Get<IGoodsEngine>();
			IShiftEngine shiftEng = ServiceLocator.Get<IShiftEngine>();
			List<MostPopularGood> mostPopularGoods = new List<MostPopularGood>();


			List<Shift> listOfShifts = new List<Shift>();

			RROViewModel register = MainHelper.Instance.CurrentCashRegister;
			// Shifts are walked in the order the shift engine returns them. The loop stops at the
			// first shift whose receipts yield any popular goods. The list is recreated for every
			// shift, so only the last examined shift's result is kept, and it is empty if none
			// qualified.
			listOfShifts = shiftEng.GetShiftsByRRO(register.FiscalNumber, 3);

			if (listOfShifts != null && listOfShifts.Count() > 0)
			{

				foreach (Shift shift in listOfShifts)
				{
					mostPopularGoods = new List<MostPopularGood>();
					List<Receipt> receiptsByShifts = new List<Receipt>();

					if (shift != null)
					{
						var dbShiftId = shift.ID;
						receiptsByShifts.AddRange(ServiceLocator.Get<IReceiptEngine>()
						.GetReceiptsByShift(shift.ID));
					}

					if (receiptsByShifts.Count > 0)
					{

						mostPopularGoods.AddRange(GetPopularOperation(receiptsByShifts));

						if (mostPopularGoods.Count > 0)
							break;
					}
				}
			}

			TheMostPopularGoods = mostPopularGoods;

			if (receipt != null && receipt.Positions.Count() > 0)
			{
				// For a receipt that already has positions, matching popular entries (by Unit.ID)
				// are replaced with the receipt's own positions so their quantities show what is
				// already entered.
				foreach (ReceiptPositionViewModel existsPos in receipt.Positions)
				{
					//for existing receipt or returns
					MostPopularGood posMPGoodToUpdate = TheMostPopularGoods.Where(p => p.Goods.Unit.ID == existsPos.Unit.ID)
														.FirstOrDefault();
					if (posMPGoodToUpdate != null) posMPGoodToUpdate.Goods = existsPos;

				}
			}

			// The property is reassigned rather than changed in place, so the notification is
			// needed for bindings to pick up the new list.
			OnPropertyChanged(nameof(TheMostPopularGoods));
		}

		private void Receipt_ReceiptPropertyChanged()
		{
			Refresh();
		}

		#region Properties
		public List<MostPopularGood> TheMostPopularGoods { get; set; } = new List<MostPopularGood>();

		private bool checkExcise = true;
		public bool ReceiptGridVisible { get; set; } = true;
		private bool isNewReceiptCreated = false;
		/// <summary>
		/// The flag is true only during the notification. Bindings that read GridEnabled while
		/// handling it see true, and later reads fall back to OperationsNotBlocked.
		/// </summary>
		public void UpdateGridEnabled(bool isNewReceipt = false)
		{
			isNewReceiptCreated = isNewReceipt;
			OnPropertyChanged(nameof(GridEnabled));
			if (isNewReceiptCreated)
			{
				isNewReceiptCreated = false;
			}
		}

		protected ICashRegisterState State => navigator.State;

		/// <summary>
		/// A null receipt passes both receipt checks, so with no receipt only State.CanEdit
		/// decides.
		/// </summary>
		public bool OperationsNotBlocked
		{
			get
			{
				if (!State.CanEdit)
					return false;

				if (receipt?.HasGeneralDiscount == true)
					return false;

				if (receipt?.IsPartPayReceipt == true)
					return false;

				return true;
			}

		}
		public bool GridEnabled => OperationsNotBlocked || isNewReceiptCreated;
		public bool SearchGoodsEnabled { get; set; }
		/// <summary>
		/// When editing is not allowed, fields are always read-only. Otherwise they are read-only
		/// only when the receipt has a general discount.
		/// </summary>
		public bool FieldsReadonly
		{
			get
			{
				if (State.CanEdit)
					return receipt?.HasGeneralDiscount == true;

				return true;
			}
		}
		public virtual bool TxbEnterGoodsNameEnbaled => OperationsNotBlocked;

		protected ReceiptViewModel receipt;
		public SearchResultsViewModel SearchResults { get; }

		protected SearchableGoodsViewModel selectedGoodsUnit;
		public SearchableGoodsViewModel SelectedGoodsUnit
		{
			get => selectedGoodsUnit;
			set
			{
				SetField(ref selectedGoodsUnit, value);
			}
		}

		/// <summary>
		/// (-1, -1) is the no-cell value.
		/// </summary>
		protected (int, int) selectedCell = (-1, -1);

		public (int, int) SelectedCell
		{
			get => selectedCell;
			set => SetField(ref selectedCell, value);
		}

		protected int selectedColumn;
		public int SelectedColumn
		{
			get => selectedColumn;
			set
			{
				SetField(ref selectedColumn, value);
				// Publishes the current row and the chosen column, then returns the field to (-1,
				// -1). The receipt must be set here or PositionsView throws.
				SelectedCell = (receipt.PositionsView.CurrentPosition, SelectedColumn);
				SelectedCell = (-1, -1);
				navigator.Refresh();
			}
		}

		public virtual ReceiptViewModel ReceiptVM
		{
			get
			{


				return receipt;
			}

			set
			{
				SetField(ref receipt, value);

				OnPropertyChanged(nameof(TxbEnterGoodsNameEnbaled));

				// The popular goods list is rebuilt only when there is no receipt or the receipt
				// is a goods check.
				if (receipt == null || receipt?.SubType == LANLARELCheckDocumentSubType.CheckGoods)
				{
					LoadTheMostPopularGoods();
				}


				if (receipt != null && (receipt.Status == DocumentStatus.Fiscalised || receipt.Status == DocumentStatus.Fiscalising || receipt.Payments.Count() > 0))
				{
					// A fiscalised, fiscalising or partly paid receipt goes straight to payment
					// mode. The excise stamp check is switched off for this call so it cannot keep
					// such a receipt in edit mode, then switched back on.
					checkExcise = false;
					ReceiptStart();
					checkExcise = true;
				}
				else
				{
					ReceiptEdit();
				}



				if (receipt != null)
				{
					receipt.ReceiptPropertyChanged += Receipt_ReceiptPropertyChanged;
				}

			}
		}
		#endregion

		#region Commands
		public ICommand RemoveUnitCommand { get; }
		/// <summary>
		/// The parameter must be a Guid, because the cast throws otherwise. It is used both to
		/// remove the receipt line and to match a popular entry by Unit.ID, whose shown quantity is
		/// reset to 0.
		/// </summary>
		private void RemoveUnit(object o)
		{
			var ID = (Guid)o;
			receipt.RemoveFromReceipt(ID);

			MostPopularGood posMPGoodToUpdate = TheMostPopularGoods.Where(p => p.Goods.Unit.ID == ID)
													.FirstOrDefault();
			if (posMPGoodToUpdate != null)
			{
				posMPGoodToUpdate.Goods.QuantityToEnter = 0;
			}

			navigator.Refresh();
		}

		public ICommand RegisReceiptStartCommand { get; }
		/// <summary>
		/// For non-return receipts with checkExcise set, a failed excise stamp check returns early
		/// and leaves the screen in edit mode. For returns, the parent receipt's payment status is
		/// passed to the return payment view when both are available.
		/// </summary>
		public void ReceiptStart()
		{
			if (checkExcise && receipt != null && receipt.SubType != LANLARELCheckDocumentSubType.CheckReturn && !receipt.CheckPositionsOnExciseStamp())
				return;
			SearchGoodsEnabled = false;
			OnPropertyChanged(nameof(SearchGoodsEnabled));
			ReceiptGridVisible = false;
			OnPropertyChanged(nameof(ReceiptGridVisible));
			RegisterReceiptPanelVisible = true;
			OnPropertyChanged(nameof(RegisterReceiptPanelVisible));

			if (receipt != null && receipt.SubType == LANLARELCheckDocumentSubType.CheckReturn)
			{
				var returnPaymentOperation = navigator.OperationView as CashRegisterReturnPaymentOperation;
				if (returnPaymentOperation != null && receipt.HasParent && receipt.ParentReceipt != null)
				{
					returnPaymentOperation.ParentReceiptPayment = receipt.ParentReceipt.PaymentStatus;
				}
			}
		}

		public ICommand StartEditReceiptCommand { get; }
		/// <summary>
		/// Reverses ReceiptStart's visibility switches and lets the receipt itself accept edits
		/// again.
		/// </summary>
		public void ReceiptEdit()
		{
			SearchGoodsEnabled = true;
			OnPropertyChanged(nameof(SearchGoodsEnabled));
			ReceiptGridVisible = true;
			OnPropertyChanged(nameof(ReceiptGridVisible));
			RegisterReceiptPanelVisible = false;
			OnPropertyChanged(nameof(RegisterReceiptPanelVisible));
			if (ReceiptVM != null)
				ReceiptVM.ReceiptEditEnabled = true;
		}

		public ICommand MinusPositionCommand { get; }
		/// <summary>
		/// The argument is an operation ID. A quantity above 1 is decreased by one, for example 3
		/// becomes 2. At 1 or below the whole line is removed through RemoveUnit.
		/// </summary>
		private void MinusPosition(object o)
		{
			if (o is Guid)
			{
				Guid ID = (Guid)o;

				ReceiptPositionViewModel existsPos = receipt.Positions.Where(p => p.Operation.ID == ID)
													.FirstOrDefault();
				if (existsPos != null)
				{
					if (existsPos.QuantityToEnter > 1)
					{
						existsPos.QuantityToEnter -= 1;
					}
					else
					{
						RemoveUnit(existsPos.GoodsID);
					}
				}
			}
		}

		public ICommand PlusMostGoodCommand { get; }
		/// <summary>
		/// Adds one unit of the tile's goods to the receipt. The returned receipt position replaces
		/// the popular entry's Goods so the tile and the receipt share one object, and it is
		/// flagged popular for display.
		/// </summary>
		private void PlusMostGood(object o)
		{
			if (o is ReceiptPositionViewModel pos)
			{
				ReceiptPositionViewModel selectedPosition = receipt.AddToReceipt(pos.Unit);

				MostPopularGood posMPGoodToUpdate = TheMostPopularGoods.Where(p => p.Goods.Unit.ID == pos.Unit.ID)
												    .FirstOrDefault();
				if (posMPGoodToUpdate != null)
				{
					posMPGoodToUpdate.Goods = selectedPosition;
					posMPGoodToUpdate.Goods.IsTheMostPopularPosition = true;
				}
			}
		}

		public ICommand MinusMostGoodCommand { get; }
		/// <summary>
		/// Works on the popular entry, not on the argument. Above 1 its quantity is decreased by
		/// one. Otherwise the goods are removed from the receipt and the tile's quantity is reset.
		/// </summary>
		private void MinusMostGood(object o)
		{
			if (o is ReceiptPositionViewModel pos)
			{
				MostPopularGood posMPGoodToUpdate = TheMostPopularGoods.Where(p => p.Goods.Unit.ID == pos.Unit.ID)
														.FirstOrDefault();
				if (posMPGoodToUpdate != null)
				{
					if (posMPGoodToUpdate.Goods.QuantityToEnter > 1)
					{
						posMPGoodToUpdate.Goods.QuantityToEnter--;
					}
					else
					{
						RemoveUnit(posMPGoodToUpdate.Goods.Unit.ID);
					}
				}
			}
		}

		public ICommand PlusPositionCommand { get; }
		/// <summary>
		/// Only positions with a quantity above 0 are increased, so a zero-quantity line stays at
		/// zero.
		/// </summary>
		private void PlusPosition(object o)
		{
			if (o is Guid)
			{
				Guid ID = (Guid)o;

				ReceiptPositionViewModel existsPos = receipt.Positions.Where(p => p.Operation.ID == ID)
													.FirstOrDefault();
				if (existsPos != null && existsPos.QuantityToEnter > 0)
				{
					existsPos.QuantityToEnter += 1;
				}
			}
		}

		public bool RegisterReceiptPanelVisible { get; set; }

		public ICommand AddGoodsCommand { get; }
		private Predicate<object> AddGoodsEnabled => o => State.CanEdit;
		private void AddGoods()
		{
			// Opens an empty goods card for creating new goods.
			dialogService.ShowDialog("", new EditGoodsViewModel(Guid.Empty, Guid.Empty));
		}

		public ICommand ViewGoodsCommand { get; }
		private void ViewGoods(object unit)
		{
			// Expects a ReceiptPositionViewModel and opens its goods card in view-only mode.
			Goods goods = (unit as ReceiptPositionViewModel).Unit;
			EditGoodsViewModel viewGoods = new EditGoodsViewModel(goods.ID, goods.GoodsGroupID);
			viewGoods.ViewOnly = true;
			dialogService.ShowDialog("", viewGoods);
		}
		#endregion

		/// <summary>
		/// Runs on every receipt change event to re-evaluate the enablement and read-only bindings.
		/// </summary>
		public virtual void Refresh()
		{
			OnPropertyChanged(nameof(TxbEnterGoodsNameEnbaled));
			OnPropertyChanged(nameof(GridEnabled));
			OnPropertyChanged(nameof(FieldsReadonly));
		}

		#region Methods
		private async Task<IEnumerable> FindGoods(string searchValue)
		{
			// The search is scoped to the current register's firm and the receipt's type, so a
			// receipt must be set.
			return (await goodsEngine.SearchGoods(searchValue, LANLARELApi.CurrentRegister.FirmId, receipt.Type))
				.Select(g => new SearchableGoodsViewModel(g));
		}

		private void ConfirmGoods()
		{
			Goods selGoods = SelectedGoodsUnit.Unit;

			// Rate letters already used in the shift are merged with those of the current
			// receipt's sales. A letter is added only when no entry matches on letter, type and
			// amount. The combined list is then checked against the selected goods, and a hit
			// cancels the add.
			List<RateLT> rateLTs = ServiceLocator.Get<IReceiptEngine>().GetReceiptsRateLettersListByShift(LANLARELApi.CurrentRegister.DbShiftId);


			foreach (Operation op in receipt?.Model?.Sales)
			{
				foreach (Rate rt in op.CurGood?.Rates)
				{
					if (rateLTs.Where(x => x.Letter == rt.Letter && x.TypeID == rt.TypeID && x.Amount == rt.Amount).ToList().Count < 1)
					{
						rateLTs.Add(new RateLT { TypeID = rt.TypeID, Letter = rt.Letter, Amount = rt.Amount });
					}

				}
			}

			if (MainData.TryCheckDuplGoodsRateLetterAndAmmount(rateLTs, selGoods, false)) return;


			// Goods that are not temporary must have a sale price when FirmID is non-zero.
			if (selGoods.Status != GoodsStatus.Temp && 
				selGoods.Price.IsEmpty == true && 
				selGoods.FirmID != 0)
			{
				LANLARELMessageBox.ShowOK("У картці товару необхідно зазначити ціну продажу");
				return;
			}

			if (selGoods.Status != GoodsStatus.Temp &&
				selGoods.UKTZEDID.HasValue &&
				selGoods.UKTZED.IsDeprecatedVAT14 &&
				selGoods.Rates.Any(r => r.Is14Tax))
			{
				LANLARELMessageBox.ShowOK("У картці товару необхідно змінити ставку ПДВ для даного товару");
				return;
			}

			try
			{
				// Temporary goods are replaced by stored goods with the same vendor code and firm
				// if any exist. Otherwise they are inserted first, so the receipt always
				// references stored goods.
				if (SelectedGoodsUnit.Unit.Status == GoodsStatus.Temp)
				{
					var existGoods = goodsEngine.GetGoodsByVendorCode(SelectedGoodsUnit.Unit.VendorCode, SelectedGoodsUnit.Unit.FirmID); ;
					if (existGoods != null)
					{
						SelectedGoodsUnit.Unit = existGoods;
					}
					else
						goodsEngine.InsertRecord(SelectedGoodsUnit.Unit);
				}
				ReceiptPositionViewModel position = receipt.AddToReceipt(SelectedGoodsUnit.Unit);


				// selGoods is the unit picked before any replacement, so goods picked as temporary
				// never update a popular entry.
				if (TheMostPopularGoods != null && TheMostPopularGoods.Count > 0 && selGoods.Status != GoodsStatus.Temp)
				{
					MostPopularGood posMPGoodToUpdate = TheMostPopularGoods.Where(p => p.Goods.Unit.ID == position.Unit.ID)
															.FirstOrDefault();
					if (posMPGoodToUpdate != null)
					{
						posMPGoodToUpdate.Goods = position;
						posMPGoodToUpdate.Goods.IsTheMostPopularPosition = true;
					}
				}

				// Selecting the new position and setting column 5 runs the SelectedColumn setter,
				// which publishes the cell and refreshes the navigator.
				receipt.PositionsView.MoveCurrentTo(position);
				SelectedColumn = 5;
			}
			catch (VELVARIAException ex)
			{
				LANLARELMessageBox.Show(ex.Message);
			}
		}

		private void GoodsNotFound()
		{
			// New goods are offered only when the failed search came from a barcode scanner. The
			// last query is passed to the goods card.
			if (!MainData.BarcodeScanerManager.IsBarkodeInput)
				return;

			if (LANLARELMessageBox.ShowYesNo($"Товар відсутній у базі. Створити новий товар?") != MessageBoxResult.Yes)
				return;

			ServiceLocator.Get<IWindowDialogService>().ShowDialog("Новий товар/послуга", new EditGoodsViewModel(Guid.Empty, SearchResults.LastSearchedQuery, Guid.Empty));
		}
		#endregion
		/// <summary>
		/// Does nothing here. Derived view models can override it to release their own resources.
		/// </summary>
		public virtual void Dispose()
		{
		}
	}
}
