/*
 * Backs a dialog holding a receipt fiscal number and a cash register fiscal number. The
 * constructor resolves its engines from the service locator. It then loads the register list
 * returned for the current register's TaxItem.Entity into RroByGo and installs OkClick as the
 * asynchronous OK handler. OkClick checks only that a receipt number was entered and shows a
 * message when it is blank.
 */
namespace VELVARIA.ViewModels
{
    using System.Collections.Generic;
    using System.Threading.Tasks;

    using VELVARIA.Core.DataAccess.Interfaces;
    using VELVARIA.Core.Infrastructure;
    using VELVARIA.Core.Infrastructure.LocalStorage;
    using VELVARIA.Core.Models;
    using VELVARIA.Core.Services;
    using VELVARIA.LANLAREL;
    using VELVARIA.Helpers;
    using VELVARIA.Facades;

    public class GetReturnReceiptViewModel : DialogViewModelBase
    {
        private IRroEngine rroEngine;
        private IReceiptEngine receiptEngine;
        private readonly IReceiptFacade receiptFacade;

        private List<Rro> rroByGo = new List<Rro>();
        private string fiscalNumberRro = string.Empty;

        public GetReturnReceiptViewModel(string receiptFN, string rroFN)
        {
            // The value goes through the property setter, so it is stored raw and only cleaned
            // when read.
            FiscalNumberRro = rroFN;
            FiscalNumberReceipt = receiptFN;

            receiptEngine = ServiceLocator.Get<IReceiptEngine>();
            rroEngine = ServiceLocator.Get<IRroEngine>();
            receiptFacade = ServiceLocator.Get<IReceiptFacade>();

            this.okActionAsync = OkClick;

            this.RroByGo = this.rroEngine.GetRroByBusinessID(LANLARELApi.CurrentRegister.TaxItem.Entity);            
        }

        public List<Rro> RroByGo
        {
            get
            {
                return this.rroByGo;
            }

            set
            {
                this.SetField(ref rroByGo, value);
            }
        }

        public string FiscalNumberRro
        {
            get
            {
                // The getter strips every "ФН" marker and the surrounding whitespace, so "ФН 123 "
                // reads as "123". The stored field keeps the raw text.
                return this.fiscalNumberRro.Replace("ФН", "").Trim();
            }

            set
            {
                this.SetField(ref fiscalNumberRro, value);
            }
        }

        public string FiscalNumberReceipt { get; set; }

        private async Task<bool> OkClick()
        {
            // Whitespace-only input counts as missing, the same as null or empty.
            if (string.IsNullOrWhiteSpace(this.FiscalNumberReceipt))
            {
                LANLARELMessageBox.Show("Не вказано фіскальний номер чека для завантаження");

                // Returning false reports the check as failed to the dialog base.
                return false;
            }

            return true;
        }

    }
}
