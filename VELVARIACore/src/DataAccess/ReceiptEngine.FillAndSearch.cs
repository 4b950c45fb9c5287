/*
 * Loads receipts from the local SQLite store and fills in their dependent data: sale lines with
 * their goods, per-rate summaries with their rate rows, payments, and shift, register and firm
 * details. Each public lookup opens a connection, finds the first matching receipt and passes it,
 * with that same connection, to FillReceipt, so the connection is disposed only after the fill
 * ends. FillReceiptAsync does the same fill over an async connection, using one SQL join for the
 * header details. DeleteOfflineEndReceipt blocks on an async delete, and errors in these methods
 * leave as SQLiteMessageException.
 */
using Newtonsoft.Json;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using VELVARIA.LANLAREL;
using SQLite;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Threading.Tasks;

namespace VELVARIA.Core.DataAccess
{
    internal partial class ReceiptEngine : IReceiptEngine, IGenericEngine<Receipt>
    {
        /// <summary>
        /// Mutates the given receipt in place and returns nothing; a null receipt is left alone.
        /// Sales and their goods come through the operation and goods engines, while rate
        /// summaries, payments, rates and header details are read through conn.
        /// </summary>
        private void FillReceipt(Receipt receipt, SQLiteConnection conn)
        {
            try
            {
                if (receipt == null)
                {
                    return;
                }

                receipt.Sales = operationEngine.GetRecordsByDocID(receipt.ID);

                foreach (Operation o in receipt.Sales)
                {
                    // Lines without a goods ID keep CurGood unset. The operation engine has already
                    // attached each line's goods with its rates; only a line left without one costs
                    // a lookup.
                    if (o.GoodsID != null && o.CurGood == null) o.CurGood = goodsEngine.GetRecord((Guid)o.GoodsID);
                }
                // Both lists are filtered on the receipt's ID, so a receipt without summaries or
                // payments gets empty lists rather than null.
                receipt.RateSummaries = conn.Table<ReceiptRate>().Where(rr => rr.ReceiptID == receipt.ID).ToList();
                receipt.Payments = conn.Table<ReceiptPay>().Where(p => p.ReceiptID == receipt.ID).ToList();
                foreach (ReceiptRate rate in receipt.RateSummaries)
                {
                    // One query per summary row; Rate stays null when RateID matches no Rate row.
                    rate.Rate = conn.Table<Rate>().Where(r => r.ID == rate.RateID).FirstOrDefault();
                }

                // The certificate left join is keyed on receipt.SubjectKeyID rather than on any
                // shift column, so every joined row gets the same certificate, or null through
                // DefaultIfEmpty. Shift, register, business unit and firm are inner joins: if any
                // link is missing for the receipt's shift, AdditionalInfo ends up null. Each join
                // wraps the previous anonymous object, which is why the shift sits at
                // a.a.a.a.a.sh.
                receipt.AdditionalInfo = conn.Table<Shift>()
                    .Join(conn.Table<Rro>(), sh => sh.RROID, rro => rro.ID, (sh, rro) => new { sh, rro })
                    .GroupJoin(Certif, a => receipt.SubjectKeyID, certInfo => certInfo.CertKey, (a, ru) => new { a, ru })
                    .SelectMany(a => a.ru.DefaultIfEmpty(), (a, certInfoJ) => new { a, certInfoJ })
                    .Join(conn.Table<BusinessUnit>(), a => a.a.a.rro.BusinessUnitID, bu => bu.ID, (a, bu) => new { a, bu })
                    .Join(conn.Table<Firm>(), a => a.bu.FirmID, f => f.ID, (a, f) => new { a, f })
                    .Where(a => receipt.ShiftID == a.a.a.a.a.sh.ID)
                    .Select(a => new DocumentAdditionalInfo
                    {
                        BusinessUnitId = a.a.bu.ID,
                        Cashier = a.a.a.a.a.sh.CashierName,
                        CashierCrt = a.a.a.certInfoJ?.Name,
                        CashRegisterNum = a.a.a.a.a.rro.FiscalNumber,
                        CashDeskNum = a.a.a.a.a.rro.LocalNumber,
                        PointAddr = a.a.a.a.a.sh.BusinessUnitAddress,
                        PointName = a.a.a.a.a.sh.BusinessUnitName,
                        Tin = a.f.EDRPOU,
                        Ipn = a.f.INN,
                        FirmName = a.a.a.a.a.sh.FirmName,
                        RroID = a.a.a.a.a.sh.RROID
                    }).FirstOrDefault();
                // The null-conditional covers a null AdditionalInfo; only when a certificate name
                // was found does the cashier name derived from it replace the shift's CashierName.
                if (!string.IsNullOrWhiteSpace(receipt.AdditionalInfo?.CashierCrt))
                {
                    receipt.AdditionalInfo.Cashier = TextUtil.GenerateFIO(receipt.AdditionalInfo.CashierCrt);
                }
            }
            catch (SQLiteMessageException)
            {
                // Already wrapped exceptions pass through unchanged so they are not wrapped twice;
                // anything else below is wrapped with the original kept as the inner exception.
                throw;
            }
            catch (Exception e)
            {
                throw new SQLiteMessageException(e.Message, e);
            }
        }

        /// <summary>
        /// Same result as FillReceipt, but the sales and goods lookups still run synchronously
        /// through the engines; only the direct table reads are awaited.
        /// </summary>
        private async Task FillReceiptAsync(Receipt receipt, SQLiteAsyncConnection conn)
        {
            try
            {
                if (receipt == null)
                {
                    return;
                }

                receipt.Sales = operationEngine.GetRecordsByDocID(receipt.ID);

                foreach (Operation o in receipt.Sales)
                {
                    if (o.GoodsID != null && o.CurGood == null) o.CurGood = goodsEngine.GetRecord((Guid)o.GoodsID);
                }
                receipt.RateSummaries = await conn.Table<ReceiptRate>().Where(rr => rr.ReceiptID == receipt.ID).ToListAsync();
                receipt.Payments = await conn.Table<ReceiptPay>().Where(p => p.ReceiptID == receipt.ID).ToListAsync();
                foreach (ReceiptRate rate in receipt.RateSummaries)
                {
                    // Rates are awaited one after another, one query per summary row.
                    rate.Rate = await conn.Table<Rate>().Where(r => r.ID == rate.RateID).FirstOrDefaultAsync();
                }

                // Placeholders are positional: the first ? takes SubjectKeyID for the certificate
                // join and the second takes ShiftID, so the argument order must match. Column
                // aliases must equal DocumentAdditionalInfo property names for the mapping. Here
                // CashRegisterNum is read from rro.ID and UserID is selected as well.
                List<DocumentAdditionalInfo> data = await conn.QueryAsync<DocumentAdditionalInfo>(@"select
                                                                 bu.ID BusinessUnitId,
                                                                 sh.UserID UserID,
                                                                 sh.CashierName Cashier,
                                                                 crt.Name CashierCrt,
                                                                 rro.ID CashRegisterNum,
                                                                 rro.LocalNumber CashDeskNum,
                                                                 sh.BusinessUnitAddress PointAddr,
                                                                 sh.BusinessUnitName PointName, 
                                                                 f.EDRPOU Tin,
                                                                 f.INN Ipn,
                                                                 sh.FirmName FirmName,
                                                                 sh.RROID RroID 
                                                                from Shift sh inner join Rro rro on sh.RROID = rro.ID 
                                                                inner join BusinessUnit bu  on rro.BusinessUnitID = bu.ID
                                                                inner join Firm f on bu.FirmID = f.ID 
                                                                left join Certificate crt on crt.CertKey = ? 
                                                                where sh.ID = ? ", receipt.SubjectKeyID, receipt.ShiftID);

                // Null when no row matched the shift through the inner joins.
                receipt.AdditionalInfo = data.FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(receipt.AdditionalInfo?.CashierCrt))
                {
                    receipt.AdditionalInfo.Cashier = TextUtil.GenerateFIO(receipt.AdditionalInfo.CashierCrt);
                }
            }
            catch (SQLiteMessageException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new SQLiteMessageException(e.Message, e);
            }
        }

        /// <summary>
        /// Matches the fiscal number exactly, with no trimming and no register filter, and returns
        /// the first hit filled, or null.
        /// </summary>
        public Receipt SearchReceiptsByFiscalNumber(string fiscalNumber)
        {
            Receipt result;
            try
            {
                using (SQLiteConnection conn = DBConnect.GetConnection())
                {
                    result = conn.Table<Receipt>().Where(r => r.FiscalNumber == fiscalNumber).FirstOrDefault();
                    if (result != null)
                    {
                        FillReceipt(result, conn);
                    }
                }
            }
            catch (Exception e)
            {
                // Only the message is carried over, and exceptions already of this type from
                // FillReceipt are wrapped again.
                throw new SQLiteMessageException(e.Message);
            }

            return result;
        }

        /// <summary>
        /// Removes every receipt of type OfflineEnd whose OflsID equals oflSID; zero matches is not
        /// an error.
        /// </summary>
        public void DeleteOfflineEndReceipt(long oflSID)
        {
            try
            {
                Exception ex = null;
                // The async delete is run and waited on, which blocks the caller. The error is
                // captured in ex inside the lambda, so the original exception, not an
                // AggregateException from Wait, is rethrown and then wrapped below.
                Task.Run(async () =>
                {
                    try
                    {
                        await DBConnect.GetConnectionAsync().Table<Receipt>().DeleteAsync(o => o.DocType == LANLARELCheckDocumentType.OfflineEnd && o.OflsID == oflSID);
                    }
                    catch (Exception e)
                    {
                        ex = e;
                    }
                }).Wait();
                if (ex != null)
                {
                    throw ex;
                }
            }
            catch (Exception e)
            {
                throw new SQLiteMessageException(e.Message);
            }
        }

        /// <summary>
        /// Joining on Shift limits the search to receipts whose shift belongs to rroID. With
        /// onlyFiscalised false any status matches; with true only Fiscalised ones. For example,
        /// localNumber 15, rroID 3 and true return the first fiscalised receipt with Ordernum 15 on
        /// a shift of register 3.
        /// </summary>
        public Receipt GetReceiptsByLocalNumber(long localNumber, long rroID, bool onlyFiscalised)
        {
            Receipt result;
            try
            {
                using (SQLiteConnection conn = DBConnect.GetConnection())
                {
                    result = (from r in conn.Table<Receipt>()
                              join sh in conn.Table<Shift>() on r.ShiftID equals sh.ID
                              where r.Ordernum == localNumber && sh.RROID == rroID && (!onlyFiscalised || (onlyFiscalised && r.Status == DocumentStatus.Fiscalised))
                              select r)
                            .FirstOrDefault();
                    if (result != null)

                    {
                        FillReceipt(result, conn);
                    }
                }
            }
            catch (Exception e)
            {
                // Wraps with the message only, like the other lookups.
                throw new SQLiteMessageException(e.Message);
            }

            return result;
        }

        /// <summary>
        /// The argument is trimmed before comparing, but the stored FiscalNumber is not. A null
        /// fiscalNumber fails at Trim and surfaces as SQLiteMessageException; no match returns
        /// null.
        /// </summary>
        public Receipt GetReceiptsByFiscalNumber(string fiscalNumber, long rroID)
        {
            Receipt result = null;
            try
            {
                using (SQLiteConnection conn = DBConnect.GetConnection())
                {
                    result = (from r in conn.Table<Receipt>()
                              join sh in conn.Table<Shift>() on r.ShiftID equals sh.ID
                              where r.FiscalNumber == fiscalNumber.Trim() && sh.RROID == rroID
                              select r)
                            .FirstOrDefault();
                    if (result != null)

                    {
                        FillReceipt(result, conn);
                    }
                }
            }
            catch (Exception e)
            {
                throw new SQLiteMessageException(e.Message);
            }

            return result;
        }
        
    }

}
