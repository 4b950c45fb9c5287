/*
 * Returns the fiscalised or cancelled receipts of one shift, each with its cashier, cash register
 * and business unit details. Whole tables are read into memory and joined in LINQ, so filtering by
 * shift and status happens only after every join.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VELVARIA.Core.DataAccess
{
    internal partial class ReceiptEngine : IReceiptEngine, IGenericEngine<Receipt>
    {
        /// <summary>
        /// Receipts whose shift, register or business unit row is missing are dropped by the inner
        /// joins. A receipt matching two Certif entries appears twice in the result.
        /// </summary>
        public List<Receipt> GetReceiptsByShift(Guid shiftID)
        {
            try
            {
                // The connection is disposed on exit, after every table has already been copied
                // into a list.
                using (SQLiteConnection conn = DBConnect.GetConnection())
                {
					// The cashier is the GenerateFIO form of the matching Certif name, or the
					// shift's CashierName when no entry matches. UserID is null when the shift's
					// user is missing.
					var vals= from r in conn.Table<Receipt>().ToList()
                              join sh in conn.Table<Shift>().ToList() on r.ShiftID equals sh.ID
                              join u in conn.Table<User>().ToList() on sh.UserID equals u.ID into ru
                              from ruJ in ru.DefaultIfEmpty()
                              join certInfo in Certif on r.SubjectKeyID equals certInfo.CertKey into ruCr
                              from certInfoJ in ruCr.DefaultIfEmpty()
                              join rro in conn.Table<Rro>().ToList() on sh.RROID equals rro.ID
                              join bu in conn.Table<BusinessUnit>().ToList() on rro.BusinessUnitID equals bu.ID
                              join rp in conn.Table<Receipt>().ToList() on r.ParentReceiptID equals rp.ID into rpr
                              from rp in rpr.DefaultIfEmpty()
                              where r.ShiftID == shiftID && (r.Status == DocumentStatus.Fiscalised || r.Status == DocumentStatus.Canceled)
                              select new Receipt
                              {
                                  ID = r.ID,
                                  Status = r.Status,
                                  DocType = r.DocType,
                                  DocSubType = r.DocSubType,
                                  OrderDate = r.OrderDate,
                                  Sum = r.Sum,
                                  Note = r.Note,
                                  Ordernum = r.Ordernum,
                                  ShiftID = r.ShiftID,
                                  PaymentStatus = r.PaymentStatus,
                                  Source = r.Source,
                                  AdditionalInfo = new DocumentAdditionalInfo
                                  {
                                      UserID = ruJ?.ID,
                                      Cashier = certInfoJ != null  ? TextUtil.GenerateFIO(certInfoJ.Name) : sh.CashierName,
                                      CashDeskNum = rro.LocalNumber,
                                      CashRegisterNum = rro.FiscalNumber,
                                      RroID = rro.ID,
                                      BusinessUnitId = bu.ID,
                                  },
                                  FiscalNumber = r.FiscalNumber
                              };
                    // The joins run lazily, so materialising here keeps their errors inside the
                    // try block.
                    return vals.ToList();
                }
            }
            catch (Exception e)
            {
                // Any failure is rethrown as SQLiteMessageException, keeping the message and the
                // original exception as the inner exception.
                throw new SQLiteMessageException(e.Message, e);
            }
        }
    }
}
