/*
 * Prepares a dialog for opening a cash-register shift and carries it out when confirmed. The
 * constructor copies the register name from the given shop item and the cashier from the current
 * user, keeps the shop item for its register id, and assigns OkAction as the inherited
 * asynchronous OK action. OkAction opens the shift through MainHelper with the entered amount.
 * When that amount is positive, it also sends a service deposit receipt for it. Temporary
 * operation data is cleared afterwards, whatever the outcome.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.LANLAREL;
using VELVARIA.Facades;
using VELVARIA.Helpers;
using VELVARIA.MainHelpers;

namespace VELVARIA.ViewModels.GOandRRO
{
    public class OpenNewShiftViewModel : DialogViewModelBase
    {
        private IRroEngine rroEngine;
        private readonly IReceiptFacade receiptFacade;
        private ShopItemViewModel shopItemViewModel;

        public string CashRegisterName { get; set; }
        public string CashierName { get; set; }
        public string CertPathToken { get; set; }
        public bool IsSafePassword { get; set; }
        public bool OpenLicPage = false;

        private decimal inputMoney;
        public decimal InputMoney
        {
            get => inputMoney;
            set => SetField(ref inputMoney, value);
        }
        public Shift OpenedShift => MainHelper.Instance.OpenedShift;

        public OpenNewShiftViewModel(ShopItemViewModel shopItemViewModel)
        {
            CashRegisterName = shopItemViewModel.RROName;
            CashierName = MainHelper.Instance.CurrentUser.FIO;
            CertPathToken = "......";
            IsSafePassword = true;
            // The dialog's OK behaviour is supplied by placing OkAction in the inherited
            // okActionAsync field.
            okActionAsync = OkAction;
            this.shopItemViewModel = shopItemViewModel;
            rroEngine = ServiceLocator.Get<IRroEngine>();

            receiptFacade = ServiceLocator.Get<IReceiptFacade>();
        }




        private async Task<bool> OkAction()
        {
            try
            {
                // If opening the shift fails, false is returned before any receipt is sent.
                // Example: InputMoney 0 opens the shift and returns true with no receipt, while
                // InputMoney 150 also sends a deposit receipt with Sum 150.
                if (!MainHelper.Instance.OpenNewShift(inputMoney, shopItemViewModel.RroID))
                    return false;

                if (inputMoney > 0)
                {
                    var receiptViewModel = new ReceiptViewModel(LANLARELCheckDocumentType.SaleGoods, LANLARELCheckDocumentSubType.ServiceDeposit)
                    {
                        Sum = inputMoney,
                    };

                    // The receipt is marked Fiscalising before it is sent. The awaited send is not
                    // caught here, so a failure propagates after the shift is already open.
                    receiptViewModel.SetStatus(DocumentStatus.Fiscalising);

                    await receiptFacade.SendServiceReceipt(receiptViewModel, false);
                }

                return true;

            }
            finally
            {
                // Runs on success, on a false return and when an exception escapes, so the
                // temporary operation data is cleared in every case.
                MainData.ClearOprTmpInfo();
            }
        }

    }
}
