using VELVARIA.Core.Services;
using VELVARIA.LANLAREL;
using VELVARIA.Helpers;
using VELVARIA.MainHelpers;
using VELVARIA.Core.Infrastructure.Results;
using VELVARIA.Core.Models.Domain.Receipts;
using VELVARIA.ViewModels;
using System;
using System.Threading.Tasks;
using VELVARIA.Core.Models;

namespace VELVARIA.Facades
{
	/// <summary>
	/// Facade over the receipt service that sends receipts for registration, shows the wait window
	/// and errors, and applies the result to the current cash register.
	/// </summary>
	public class LANLARELReceiptFacade : IReceiptFacade
	{
		private readonly IReceiptService receiptService;
		private readonly IWaitWindowFactory waitWindowFactory;
		private readonly IWindowDialogService windowDialogService;
		private readonly IPaymentFacade paymentFacade;
		private readonly MainHelper manager;

		public LANLARELReceiptFacade(IReceiptService receiptService, IWaitWindowFactory waitWindowFactory, IWindowDialogService windowDialogService, IPaymentFacade paymentFacade)
		{
			this.receiptService = receiptService;
			this.waitWindowFactory = waitWindowFactory;
			this.windowDialogService = windowDialogService;
			this.paymentFacade = paymentFacade;
			manager = MainHelper.Instance;
		}

		public ReceiptViewModel GetParent(ReceiptViewModel receiptViewModel)
		{
			if (!receiptViewModel.HasParent)
				return null;

			var parent = receiptService.GetParent(receiptViewModel.Model);
			return new ReceiptViewModel(parent);
		}

		public async Task<GenericResult<ReceiptViewModel>> AttemptGetReturnReceipt(long rroFiscalNumber, string fiscalNumber)
		{
			var result = await receiptService.AttemptGetReturnReceipt(rroFiscalNumber, fiscalNumber);
			return result.Decorate(() =>
				new ReceiptViewModel(result.Value)
			);
		}

		public async Task<GenericResult<ReceiptViewModel>> AttemptGetReceipt(ReceiptRequest request)
		{
			var result = await receiptService.AttemptGetReceipt(request);
			return result.Decorate(() =>
				new ReceiptViewModel(result.Value)
			);
		}

		/// <summary>
		/// Creates a new cancellation service receipt tied to the given receipt and registers it;
		/// the original is marked Canceled only after registration succeeds.
		/// </summary>
		public async Task<bool> StornoReceipt(ReceiptViewModel receipt)
		{
			var returnReceipt = new ReceiptViewModel(LANLARELCheckDocumentType.SaleGoods, LANLARELCheckDocumentSubType.CheckStorno);
			returnReceipt.FillParentInfo(receipt);
			// The cancellation receipt must be Fiscalising before sending, because SendToLANLAREL refuses any
			// other status.
			returnReceipt.SetStatus(DocumentStatus.Fiscalising, persist: true);

			var wait = waitWindowFactory.CreateAnimatedWaitWindow("Виконується сторнування чеку...");

			bool result = false;
			try
			{
				wait.ShowWaiter();
				result = await SendToLANLAREL(returnReceipt);
			}
			finally
			{
				// Closed in finally so the waiter does not stay open when registration throws.
				wait.CloseWaiter();
			}
			if (!result)
				return result;

			var cashRegister = manager.CurrentCashRegister;
			// Without a current cash register the cancellation still counts as sent, but the
			// original keeps its status and the balance is not touched.
			if (cashRegister == null)
				return result;

			receipt.SetStatus(DocumentStatus.Canceled, persist: true);

			// Reloads the full receipt from the service so the register invalidates the stored
			// state rather than the view model's copy.
			var model = receiptService.GetFullReceipt(receipt.ID);
			var returnedReceiptVM = new ReceiptViewModel(model);
			cashRegister.InvalidateReceipt(returnedReceiptVM);
			return result;

		}

		public async Task<bool> SendSalesReceipt(ReceiptViewModel receipt)
		{
			if (receipt == null)
				return false;

			// Refreshing first catches a receipt already registered elsewhere; a Fiscalised receipt is
			// not sent twice and still reports success.
			receiptService.RefreshReceipt(receipt.Model);
			if (receipt.Status == DocumentStatus.Fiscalised)
			{
				receipt.RefreshAfterSending();
				return true;
			}

			var result = await SendToLANLAREL(receipt);
			if (!result)
				return result;

			// Without a current cash register the sale still counts as sent, as a cancellation
			// does, and the balance is not touched.
			manager.CurrentCashRegister?.HandleSoldReceipt(receipt);
			return result;
		}

		public async Task<bool> SendServiceReceipt(ReceiptViewModel receipt, bool noShowReceipt)
		{
			var result = await SendToLANLAREL(receipt);
			if (!result)
				return result;

			// Only withdrawals and deposits change the cash balance, so other service receipts
			// stop after registration.
			if (receipt.SubType != LANLARELCheckDocumentSubType.ServiceIssue && receipt.SubType != LANLARELCheckDocumentSubType.ServiceDeposit)
				return result;

			var rro = manager.CurrentCashRegister;
			rro?.HandlesServiceReceipt(receipt);

			// The receipt stores the register balance after this operation, so it must run after
			// HandlesServiceReceipt; without a current cash register it keeps the stored one.
			receipt.Model.SumOnCashRegister = rro?.CashAmount ?? receipt.Model.SumOnCashRegister;
			receipt.UpdateModel();

			if (!noShowReceipt)
			{
				var viewModel = new DocumentForPrintViewModel(receipt, true);
				if (!MainData.NoPrintMode)
				{
					windowDialogService.ShowDialog("", viewModel);
				}
			}

			return result;
		}

		/// <summary>
		/// Registers a Fiscalising receipt off the UI thread. Success sets Fiscalised; a failure with error text
		/// returns it to Preparing unless the receipt is blocked; a failure with no text leaves the status
		/// unchanged.
		/// </summary>
		private async Task<bool> SendToLANLAREL(ReceiptViewModel receipt)
		{
			if (receipt.Status != DocumentStatus.Fiscalising)
				return false;

			string errorText = string.Empty;
			bool res = false;
			try
			{
				// The out parameter is captured by the lambda, so errorText holds what
				// RegisterCheck wrote once the task finishes.
				res = await Task.Run( () => MainData.RegisterCheck(receipt.Model, out errorText) );
			}
			catch (Exception ex)
			{
				errorText = ex.Message;
			}

			if (res)
			{
				receipt.SetStatus(DocumentStatus.Fiscalised, persist: true);
			} else if (!string.IsNullOrEmpty(errorText))
			{
				LANLARELMessageBox.ShowOK("Помилка під час реєстрації чека.\n" + errorText);
				// A blocked receipt keeps its status even when registration fails.
				if (!receipt.IsBlocked)
					receipt.SetStatus(DocumentStatus.Preparing, persist: true);
			}

			receipt.RefreshAfterSending();
			return res;
		}
	}

}
