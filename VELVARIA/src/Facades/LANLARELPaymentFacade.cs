/*
 * Passes setting, validating and confirming payments through to the receipt service, showing a
 * message box when validation fails. Terminal payment is switched off: CanPayWithTermnial is
 * always false, so SendRequestToTerminal throws TerminalNotAvailableException before running its
 * operation. That helper sorts errors: an unavailable terminal shows its message unless
 * QuerySettings is set and is rethrown, an internal error is only shown, and other non-socket
 * exceptions are logged and rethrown.
 */
using VELVARIA.Core.Exceptions.Terminal;
using VELVARIA.Core.Models;
using VELVARIA.Core.Models.Domain;
using VELVARIA.Core.Services;
using VELVARIA.Core.Utils;
using VELVARIA.MainHelpers;
using VELVARIA.ViewModels;
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;

namespace VELVARIA.Facades
{
	public class LANLARELPaymentFacade : IPaymentFacade
	{
		private readonly IReceiptService receiptService;
		private readonly MainHelper manager;

		public bool CanPayWithTermnial => false;

		public LANLARELPaymentFacade(IReceiptService receiptService)
		{
			this.receiptService = receiptService;
			manager = MainHelper.Instance;
		}

		public void SetPayment(ReceiptViewModel receipt, PaymentInfo info)
		{
			receiptService.SetPayment(receipt.Model, info);
		}

		public bool ValidatePayment(PaymentInfo payment)
		{
			if (!receiptService.ValidatePayment(payment, out string message))
			{
				LANLARELMessageBox.ShowOK(message, MessageBoxImage.Hand);
				return false;
			}
			return true;
		}

		public void ConfirmPayment(ReceiptViewModel receipt, PaymentStatus status)
		{
			receiptService.PerformPayment(status, receipt.Model);
		}

		private async Task SendRequestToTerminal(Func<Task> operation)
		{
			try
			{
				if (!CanPayWithTermnial)
					throw new TerminalNotAvailableException();

				await operation();
			}
			catch (TerminalNotAvailableException ex)
			{
				if (!ex.QuerySettings)
					LANLARELMessageBox.ShowOK(ex.Message);
				throw;
			}
			catch (TerminalInternalErrorException ex)
			{
				LANLARELMessageBox.ShowOK(ex.Message);
			}
			catch (SocketException ex)
			{
				// Only host-not-found, timeout and refused connection become
				// TerminalNotAvailableException; any other socket error is swallowed.
				switch (ex.ErrorCode)
				{
					case (int)SocketError.HostNotFound:
					case (int)SocketError.TimedOut:
					case (int)SocketError.ConnectionRefused:
						throw new TerminalNotAvailableException();
				}
			}
			catch (Exception e)
			{
				Logger.LogException(e);
				throw;
			}
		}


	}

}
