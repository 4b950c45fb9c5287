/*
 * Exposes the current cash register and a show-cash flag that is stored locally. The flag is read
 * from storage at construction with a default of true, and it is written back whenever its value
 * actually changes.
 */
using VELVARIA.Core.Infrastructure.LocalStorage;
using VELVARIA.MainHelpers;

namespace VELVARIA.ViewModels
{
    public class CashRegisterFundsViewModel : ViewModelBase
    {
        private RROViewModel cashRegister;
        private readonly LocalStorage storage;
        private readonly string cashStatusPrmName = "ShowCashInRegister";

        private bool incomeShown;
        public CashRegisterFundsViewModel(LocalStorage storage)
        {
            // This is read once at construction, so a later change to MainHelper's current
            // register is not picked up here.
            cashRegister = MainHelper.Instance.CurrentCashRegister;
            this.storage = storage;
            IncomeShown = storage.GetStorageVal(cashStatusPrmName, defaultValue: true);
        }

        public RROViewModel CashRegister => cashRegister;
        public bool IncomeShown
        {

            get => incomeShown;
            set
            {
                // Storage is written only when SetField reports a change. During construction it
                // is written only if the loaded value is true, because the field starts as false.
                if (SetField(ref incomeShown, value, nameof(IncomeShown)))
                {
                    storage.SetStorageVal(cashStatusPrmName, incomeShown);
                }
            }
        }
    }
}
