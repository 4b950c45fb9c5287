/*
 * Builds a firm's receipt history. A single LINQ query joins each receipt with its shift, the
 * shift's user, a matching Certif entry, its child and parent receipts, the register and the
 * register's business unit. Optional filters then narrow the rows. Because the first source is
 * cast to IEnumerable, the joins and filters run in memory over whole tables rather than inside
 * SQLite. The rows are de-duplicated and materialised before the connection closes, and any
 * failure reaches the caller as SQLiteMessageException.
 */
using SQLite;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VELVARIA.Core.DataAccess
{
    partial class ReceiptEngine: IReceiptEngine, IGenericEngine<Receipt>
    {
        /// <summary>
        /// Null objects, an empty user ID, zero IDs, Undefined enums and blank search strings are
        /// guard values under which the matching WhereIf predicate is passed a false condition. The
        /// three service flags are applied together, so setting both IsServiceIssueOperation and
        /// IsServiceDepositOperation leaves no rows.
        /// </summary>
        public List<Receipt> GetReceiptsHistory(long FirmID, DateTime startDate, DateTime endDate, BusinessUnit businessUnit, User user, Rro rroModel, PaymentStatus paymentStatus, PaymentOrder paymentOrder, string findCheckNumber, string findPrePayOrderNum, bool IsServiceDepositOperation = false, bool IsServiceIssueOperation = false, bool IsAllServiceOperation = false)
        {
            try
            {
                List<Receipt> ReceiptResult;
                // The dates are filtered only when neither bound is its sentinel, so passing
                // DateTime.MinValue.Date or DateTime.MaxValue.Date switches off the date filter
                // completely.
                bool filterDate = endDate != DateTime.MaxValue.Date && startDate != DateTime.MinValue.Date;
                if(filterDate)
                {
                    // This makes the end day inclusive for the strict comparison below. For
                    // example, an endDate of 10 March becomes 11 March 00:00, so orders placed at
                    // any time on 10 March pass OrderDate < endDate.
                    endDate = endDate.AddDays(1);
                }
                // ToList runs inside this block because the query is lazy, and enumerating it
                // after the connection is disposed would fail.
                using (SQLiteConnection conn = DBConnect.GetConnection())
                {
                    // Shift, Rro and BusinessUnit are inner joins, so a receipt with no matching
                    // shift, register or unit is dropped. User, Certif, child and parent receipts
                    // are left joins that may give null. The child join keeps only children
                    // without LeftToPay and yields one row per such child, which is why Distinct
                    // with ReceiptComparer follows. Only Fiscalised, Canceled, OfflineErrorReceipt
                    // and Fiscalising receipts are kept.
                    ReceiptResult = (from rp in (IEnumerable<Receipt>)conn.Table<Receipt>()
                               join sh in conn.Table<Shift>() on rp.ShiftID equals sh.ID
                               join ru in conn.Table<User>() on sh.UserID equals ru.ID into ruGJ
                               from ruJ in ruGJ.DefaultIfEmpty()
                               join certInfo in Certif on rp.SubjectKeyID equals certInfo.CertKey into CertifGJ
                               from certInfoJ in CertifGJ.DefaultIfEmpty()
                               join sr in conn.Table<Receipt>() on rp.ID equals sr.ParentReceiptID into srGJ
                               from srGJs in srGJ.Where(g => !g.LeftToPay.HasValue).DefaultIfEmpty()
                               join rro in conn.Table<Rro>() on sh.RROID equals rro.ID
                               join bu in conn.Table<BusinessUnit>() on rro.BusinessUnitID equals bu.ID
                               join sr2 in conn.Table<Receipt>() on rp.ParentReceiptID equals sr2.ID into sr2GJ
                               from sr2GJs in sr2GJ.DefaultIfEmpty()
                               where bu.FirmID == FirmID && 
                                           (!filterDate || (rp.OrderDate > startDate && rp.OrderDate < endDate)) &&
                                           (rp.Status == DocumentStatus.Fiscalised ||
                                            rp.Status == DocumentStatus.Canceled ||
                                            rp.Status == DocumentStatus.OfflineErrorReceipt ||
                                            rp.Status == DocumentStatus.Fiscalising)
                               select new Receipt
                               {
                                   // ParentFiscalNumber falls back to the joined parent's
                                   // FiscalNumber. Cashier comes from the certificate name via
                                   // TextUtil.GenerateFIO, or otherwise from the shift's
                                   // CashierName. IsLeftPayedPrePayment reads the unfiltered child
                                   // group, so it is true only when no receipt at all names this
                                   // one as its parent. In the filters, a user filter also keeps
                                   // rows with no user, PayedWithCash also matches
                                   // PayedWithoutChange, and the check-number search matches
                                   // substrings, so "12" finds 312 and 1205.
                                   ID = rp.ID,
                                   Status = rp.Status,
                                   ParentFiscalNumber = rp.ParentFiscalNumber ?? sr2GJ.FirstOrDefault()?.FiscalNumber,
                                   ParentDocSubType = sr2GJ.FirstOrDefault()?.DocSubType,
                                   DocType = rp.DocType,
                                   DocSubType = rp.DocSubType,
                                   OrderDate = rp.OrderDate,
                                   Sum = rp.Sum,
                                   ParentReceiptID = rp.ParentReceiptID,
                                   Note = rp.Note,
                                   Comment = rp.Comment,
                                   LeftToPay = rp.LeftToPay,
                                   Ordernum = rp.Ordernum,
                                   ShiftID = rp.ShiftID,
                                   PaymentStatus = rp.PaymentStatus,
                                   PaymentOrder = rp.PaymentOrder,
                                   PrePayOrderNum = rp.PrePayOrderNum,
                                   Source = rp.Source,
                                   DiscountSum = rp.DiscountSum,
                                   TestMode = sh.TestMode,
                                   AdditionalInfo = new DocumentAdditionalInfo
                                   {
                                       UserID = ruJ?.ID,
                                       Cashier = certInfoJ != null ? TextUtil.GenerateFIO(certInfoJ.Name) : sh.CashierName,
                                       CashDeskNum = rro.LocalNumber,
                                       CashRegisterNum = rro.FiscalNumber,
                                       RroID = rro.ID,
                                       BusinessUnitId = bu.ID
                                   },
                                   FiscalNumber = rp.FiscalNumber,
                                   IsLeftPayedPrePayment = srGJ.FirstOrDefault() == null
                               })
                                    .WhereIf(user != null && user.ID != string.Empty, r => r.AdditionalInfo.UserID == user.ID || r.AdditionalInfo.UserID == null)
                                    .WhereIf(rroModel != null && rroModel.ID != 0, r => r.AdditionalInfo.RroID == rroModel.ID)
                                    .WhereIf(businessUnit != null && businessUnit.ID != 0, r => r.AdditionalInfo.BusinessUnitId == businessUnit.ID)
                                    .WhereIf(paymentStatus != PaymentStatus.Undefined,
                                        r => r.PaymentStatus == paymentStatus || (paymentStatus == PaymentStatus.PayedWithCash && r.PaymentStatus == PaymentStatus.PayedWithoutChange))
                                    .WhereIf(!string.IsNullOrWhiteSpace(findCheckNumber), r => r.Ordernum.ToString().Contains(findCheckNumber))
                                    .WhereIf(!string.IsNullOrWhiteSpace(findPrePayOrderNum), r => r.PrePayOrderNum != null && r.PrePayOrderNum.Contains(findPrePayOrderNum))
                                    .WhereIf(paymentOrder != PaymentOrder.Undefined, r => r.PaymentOrder == paymentOrder)
                                    .WhereIf(IsAllServiceOperation, r => (r.DocSubType == LANLAREL.LANLARELCheckDocumentSubType.ServiceIssue || r.DocSubType == LANLAREL.LANLARELCheckDocumentSubType.ServiceDeposit) && r.DocType == LANLAREL.LANLARELCheckDocumentType.SaleGoods)
                                    .WhereIf(IsServiceIssueOperation, r => r.DocSubType == LANLAREL.LANLARELCheckDocumentSubType.ServiceIssue && r.DocType == LANLAREL.LANLARELCheckDocumentType.SaleGoods)
                                    .WhereIf(IsServiceDepositOperation, r => r.DocSubType == LANLAREL.LANLARELCheckDocumentSubType.ServiceDeposit && r.DocType == LANLAREL.LANLARELCheckDocumentType.SaleGoods)
                                    .Distinct(new ReceiptComparer())
                                    .ToList();
                }
                // The returned list is a new projection, so edits to it do not change the stored
                // rows.
                return ReceiptResult;
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown while the query enumerates, is wrapped with
                // its message and kept as the inner exception.
                throw new SQLiteMessageException(ex.Message, ex);
            }

        }
    }
}
