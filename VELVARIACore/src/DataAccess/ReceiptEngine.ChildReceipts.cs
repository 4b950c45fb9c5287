/*
 * Reads the child receipts of one parent receipt that are fiscalised or canceled, and returns them
 * as new Receipt objects with cashier, cash register and business unit details. Each child row is
 * joined to its shift, that shift's register and the register's business unit, while the user,
 * certificate and parent rows are optional. Failures surface as SQLiteMessageException, and the
 * connection lasts only for the call.
 */
#pragma warning disable CS0436

using System;
using System.Collections.Generic;
using System.Linq;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using SQLite;

namespace VELVARIA.Core.DataAccess
{
    internal partial class ReceiptEngine : IReceiptEngine, IGenericEngine<Receipt>
    {
        /// <summary>
        /// Returns an empty list when no child matches. A receipt whose shift, register or business
        /// unit row is absent is dropped by the inner joins, but a missing user or certificate
        /// keeps the row.
        /// </summary>
        public List<Receipt> GetChildReceipts(Guid receiptParentID)
        {
            try
            {
                using (SQLiteConnection conn = DBConnect.GetConnection())
                {
                    // The left joins (into ... DefaultIfEmpty) yield null for ruJ and certInfoJ
                    // when nothing matches, which the projection handles with ?. and a null check.
                    var receiptList = from r in conn.Table<Core.Models.Receipt>()
                                      join sh in conn.Table<Shift>()
                                      on r.ShiftID equals sh.ID
                                      join ruJ in conn.Table<User>()
                                      on sh.UserID equals ruJ.ID into ru
                                      from ruJ in ru.DefaultIfEmpty()
                                      join certInfo in Certif
                                      on r.SubjectKeyID equals certInfo.CertKey into ruCr
                                      from certInfoJ in ruCr.DefaultIfEmpty()
                                      join rro in conn.Table<Rro>()
                                      on sh.RROID equals rro.ID
                                      join bu in conn.Table<BusinessUnit>()
                                      on rro.BusinessUnitID equals bu.ID
                                      join rp in conn.Table<Receipt>()
                                      on r.ParentReceiptID equals rp.ID into rpr
                                      from rp in rpr.DefaultIfEmpty()
                                      where (r.ParentReceiptID == receiptParentID && (r.Status == DocumentStatus.Fiscalised || r.Status == DocumentStatus.Canceled))
                                      select new Receipt
                                      {
                                          // Only scalar fields of the child row are copied. The
                                          // cashier name prefers the certificate's name formatted
                                          // by TextUtil.GenerateFIO and falls back to the shift's
                                          // CashierName.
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
                                              Cashier = certInfoJ != null ? TextUtil.GenerateFIO(certInfoJ.Name) : sh.CashierName,
                                              CashDeskNum = rro.LocalNumber,
                                              CashRegisterNum = rro.FiscalNumber,
                                              RroID = rro.ID,
                                              BusinessUnitId = bu.ID
                                          },
                                          FiscalNumber = r.FiscalNumber
                                      };
                    // ToList runs the deferred query here while the connection is still open,
                    // because enumerating it after the using block would use a disposed
                    // connection.
                    return receiptList.ToList();
                }
            }
            catch (Exception e)
            {
                // Any exception, including one from opening the connection, is rethrown with its
                // message and the original as the inner exception.
                throw new SQLiteMessageException(e.Message, e);
            }
        }
    }
}
