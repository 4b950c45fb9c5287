/*
 * Finds the most recent receipt with status 1 or 3 across all shifts of one register. It first
 * tries raw SQL, which picks the row whose ORDERNUM equals the maximum for that register. If that
 * finds nothing, it runs a LINQ join over receipts, shifts, users, certificates, registers and
 * business units and takes the highest Ordernum. Only the SQL path can call FillReceipt, and any
 * exception is rethrown as SQLiteMessageException.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;

namespace VELVARIA.Core.DataAccess
{
    internal partial class ReceiptEngine : IReceiptEngine, IGenericEngine<Receipt>
    {
        /// <summary>
        /// needFillOpr only affects the SQL path; the fallback ignores it. Returns null when
        /// neither query finds a row.
        /// </summary>
        public Receipt GetLastReceiptByRRO(long RroID, bool needFillOpr = true)
        {
            Receipt receipt = null;
            try
            {
                using (var s = DBConnect.GetConnection())
                {
                        // If several receipts share the maximum ORDERNUM, all of them match and
                        // FirstOrDefault keeps whichever the database returns first.
                        var cmd = new SQLiteCommand(s)
                        {
                            CommandText = "select rc.* from Receipt rc inner join Shift sh on sh.ID = rc.ShiftID where sh.rroid = @RroID " +
                                            " and rc.Status in (1,3) and rc.ORDERNUM = ( select max(rc.ORDERNUM) maxNum from RECEIPT rc\r\n                            " +
                                            "inner join Shift sh on sh.ID = rc.ShiftID\r\n                            " +
                                            "where sh.rroid = @RroID and rc.Status in (1,3) ) "
                        };
                        // The single parameter serves both the outer query and the subquery.
                        cmd.SetParamValue("RroID", RroID);
                        receipt = cmd.ExecuteQuery<Receipt>().FirstOrDefault();

                        if (receipt != null && needFillOpr)
                        {
                            // FillReceipt gets the still-open connection, so it must run inside
                            // this using block.
                            FillReceipt(receipt, s);
                        }
                }

                // The fallback query runs only when the SQL path produced no receipt.
                if (receipt == null)
                {
                    
                        using (var s = DBConnect.GetConnection())
                        {
                            // The cast to IEnumerable makes every later join run in memory, so
                            // whole tables are loaded. Users, certificates and parent receipts are
                            // left joins. Shift, register and business unit are inner joins, so
                            // receipts without them are dropped. Because OrderBy is stable,
                            // LastOrDefault returns the last of several equal Ordernum rows in
                            // join order.
                            receipt = (from r in (IEnumerable<Receipt>)s.Table<Receipt>()
                                       join sh in s.Table<Shift>() on r.ShiftID equals sh.ID
                                       join ruJ in s.Table<User>() on sh.UserID equals ruJ.ID into ru
                                       from ruJ in ru.DefaultIfEmpty()
                                       join certInfo in Certif on r.SubjectKeyID equals certInfo.CertKey into ruCr
                                       from certInfoJ in ruCr.DefaultIfEmpty()
                                       join rro in s.Table<Rro>() on sh.RROID equals rro.ID
                                       join bu in s.Table<BusinessUnit>() on rro.BusinessUnitID equals bu.ID
                                       join rp in s.Table<Receipt>() on r.ParentReceiptID equals rp.ID into rpr
                                       from rp in rpr.DefaultIfEmpty()
                                       where sh.RROID == RroID
                                             && (r.Status == DocumentStatus.Fiscalised
                                             || r.Status == DocumentStatus.Canceled)
                                       select new Receipt
                                       {
                                           // Cashier is built from the matching certificate's name
                                           // through GenerateFIO when SubjectKeyID matches a
                                           // certificate, and otherwise comes from the shift's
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
                                               BusinessUnitId = bu.ID,
                                           },
                                           FiscalNumber = r.FiscalNumber
                                       }).
                            OrderBy(x => x.Ordernum).LastOrDefault();
                        }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including one from FillReceipt, is wrapped with its message and
                // kept as the inner exception.
                throw new SQLiteMessageException(ex.Message, ex);
            }
            return receipt;
        }
    }
}
