/*
 * Header data attached to a fiscal document: the public three-argument constructor copies the firm
 * codes and register numbers, then fills the firm name, cashier and business-unit point details
 * from the shift when one is given.
 */
namespace VELVARIA.Core.Models
{
    public class DocumentAdditionalInfo
    {
        public DocumentAdditionalInfo()
        {
        }
        
        /// <summary>
        /// Private, so this part is only reached through the shift-aware constructor; firm and
        /// cashRegister are dereferenced and must be non-null.
        /// </summary>
        private DocumentAdditionalInfo(Firm firm, Rro cashRegister)
        {
            this.Tin = firm.EDRPOU;
            this.Ipn = firm.INN;
            this.CashDeskNum = cashRegister.LocalNumber;
            this.CashRegisterNum = cashRegister.FiscalNumber;
        }

        public DocumentAdditionalInfo(Firm firm, Rro cashRegister, Shift shift) : this(firm, cashRegister)
        {
            // Without a shift these four fields stay null.
            if (shift != null)
            {
                this.FirmName = shift.FirmName;
                this.Cashier = shift.CashierName;
                this.PointAddr = shift.BusinessUnitAddress;
                this.PointName = shift.BusinessUnitName;
            }
        }

        public string UserID { get; set; }

        public long BusinessUnitId { get; set; }

        public long RroID { get; set; }
        
        public long CashDeskNum { get; set; }
        public long CashRegisterNum { get; set; }
        public string Cashier { get; set; }
        public string CashierCrt { get; set; }
        public string Tin { get; set; }
        public string Ipn { get; set; }
        public string FirmName { get; set; }
        public string PointName { get; set; }
        public string PointAddr { get; set; }
    }
}
