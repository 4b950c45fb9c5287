using System;
using System.Collections.Generic;
using System.Linq;
using VELVARIA.LANLAREL;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using VELVARIA.Core.DataAccess.Interfaces;

namespace VELVARIA.Core.DataAccess
{
    partial class ReceiptEngine : IReceiptEngine, IGenericEngine<Receipt>
    {
        /// <summary>
        /// Matches by prefix on the trimmed number, so "123" also finds "12345". A zero rroID or an
        /// Undefined type or subtype switches that filter off, while test mode is always compared.
        /// A null fiscalNumber fails at Trim and comes out as SQLiteMessageException, like any
        /// query error.
        /// </summary>
        public List<Receipt> SearchReceiptsByFiscalNumber(string fiscalNumber, long rroID = 0, bool bFillSubTablesAndAdditionData = false, LANLARELCheckDocumentType docType = LANLARELCheckDocumentType.Undefined, LANLARELCheckDocumentSubType docSubType = LANLARELCheckDocumentSubType.Undefined, bool rroTestMode = false)
        {
            List<Receipt> res = null;
            try
            {
                fiscalNumber = fiscalNumber.Trim();
                using (var con = DBConnect.GetConnection())
                {
                    // The inner join with Shift drops receipts whose ShiftID has no matching shift
                    // row, whatever the other filters say.
                    res = (from r in con.Table<Receipt>()
                           join sh in con.Table<Shift>() on r.ShiftID equals sh.ID
                           where (r.FiscalNumber?.StartsWith(fiscalNumber) ?? false)
                           && ( rroID == 0 || sh.RROID == rroID )
                           && r.Status == DocumentStatus.Fiscalised
                           && ( docType == LANLARELCheckDocumentType.Undefined || r.DocType == docType )
                           && ( docSubType == LANLARELCheckDocumentSubType.Undefined || r.DocSubType == docSubType )
                           && sh.TestMode == rroTestMode
                           select r)?.ToList<Receipt>();
                    // Child data is loaded on the same open connection, one FillReceipt call per
                    // matched receipt.
                    if (res != null && bFillSubTablesAndAdditionData)
                        foreach (var rec in res) FillReceipt(rec, con);
                }
            }
            catch (Exception ex)
            {
                // Only the message of the original exception is kept, so callers see one exception
                // type for every failure here.
                throw new SQLiteMessageException(ex.Message);
            }
            return res;
        }

        /// <summary>
        /// Takes the newest fiscalised sale by OrderDate across all shifts, RROs and test modes. It
        /// returns null when there is none.
        /// </summary>
        public Receipt LookUpLastFiscalisedReceipt()
        {
            Receipt res;
            try
            {
                using (var con = DBConnect.GetConnection())
                    res = con.Table<Receipt>().Where(r => r.Status == DocumentStatus.Fiscalised && r.DocType == LANLARELCheckDocumentType.SaleGoods).OrderByDescending(r => r.OrderDate).FirstOrDefault();
            }
            catch (Exception ex)
            {
                throw new SQLiteMessageException(ex.Message);
            }
            return res;
        }


        /// <summary>
        /// Copies the receipt's current ID into every rate summary, sale and payment, so it must
        /// run after record.ID holds its final value. A null collection makes its foreach throw.
        /// </summary>
        private void FillReceiptID(Receipt record)
        {
            foreach (var rateSum in record.RateSummaries)
            {
                rateSum.ReceiptID = record.ID;
            };
            foreach (var op in record.Sales)
            {
                op.DocID = record.ID;
            };
            foreach (var pay in record.Payments)
            {
                pay.ReceiptID = record.ID;
            };
        }

        /// <summary>
        /// Moves a receipt and its rows in Operation, ReceiptPay and ReceiptRate from record.ID to
        /// newID in one transaction, blocking until done. Errors are logged and reported as false.
        /// The in-memory record.ID is left unchanged.
        /// </summary>
        public bool UpdateReceiptID(Receipt record, Guid newID)
        {
            bool ret = true;
            System.Threading.Tasks.Task.Run( async () =>
             {
                 var conn = DBConnect.GetConnectionAsync();
                 try
                 {
                     await conn.ExecuteAsync("PRAGMA foreign_keys = OFF");
                     await conn.RunInTransactionAsync(tran =>
                     {
                         tran.Execute(
                             @"
					          update Receipt
					          set
					          ID = ?
					          where ID = ?",
       newID, record.ID);
                         // Only operations with DocType 0 are moved. Operation rows of other
                         // document types that happen to share the old ID keep it.
                         tran.Execute(@"update Operation
                              set
                              DocID = ?
                              where DocType = 0 AND DocID = ? ", newID, record.ID);
                         tran.Execute(
       @"
					          update ReceiptPay
					          set
					          ReceiptID = ?
					          where ReceiptID = ? ", newID, record.ID);
                         tran.Execute(
       @"
					          update ReceiptRate
					          set
					          ReceiptID = ?
					          where ReceiptID = ? ", newID, record.ID);
                     });


                 }
                 catch (Exception ex)
                 {
                     Logger.LogException(ex);
                     ret = false;
                 }
                 finally
                 {
                     // Runs on success and failure alike, so the connection never stays with
                     // foreign key checks off.
                     await conn.ExecuteAsync("PRAGMA foreign_keys = ON");
                 }
             }).Wait();
            return ret;

        }

        /// <summary>
        /// Any ID with no matching row yields null for that part, and the nulls are passed on to
        /// the constructor. There is no exception wrapping here.
        /// </summary>
        public DocumentAdditionalInfo GetAdditionalInfo(long firmID, long rroID, Guid shiftID)
        {
            DocumentAdditionalInfo res;
            using (var con = DBConnect.GetConnection())
            {
                var f = con.Table<Firm>().FirstOrDefault((fr) => fr.ID == firmID);
                var r = con.Table<Rro>().FirstOrDefault((rr) => rr.ID == rroID);
                var sh = con.Table<Shift>().FirstOrDefault((s) => s.ID == shiftID);
                res = new DocumentAdditionalInfo(f, r, sh);
            }
            return res;
        }

        /// <summary>
        /// The receipt row and then each payment are updated one by one with no transaction, so a
        /// failure part way keeps the earlier updates. Errors surface from Wait wrapped in
        /// AggregateException.
        /// </summary>
        public void UpdateReceiptPayments(Receipt receipt)
        {
            System.Threading.Tasks.Task.Run( async () =>
             {
                 var conn = DBConnect.GetConnectionAsync();
                 await conn.UpdateAsync(receipt);
                 foreach (var pay in receipt.Payments)
                     await conn.UpdateAsync(pay);
             }).Wait();
        }

        /// <summary>
        /// Overwrites the fiscal fields of the caller's instance with the stored values. A receipt
        /// missing from the table leaves rec null and throws at the first copy.
        /// </summary>
        public void RefreshFiscalizationInfo(Receipt receipt)
        {
            using (var con = DBConnect.GetConnection())
            {
                var rec = con.Table<Receipt>().FirstOrDefault((r) => r.ID == receipt.ID);
                receipt.Status = rec.Status;
                receipt.FiscalNumber = rec.FiscalNumber;
                receipt.OflsID = rec.OflsID;
                receipt.Ordernum = rec.Ordernum;
                receipt.OrderDate = rec.OrderDate;
                receipt.XMLBlob = rec.XMLBlob;
            }
        }


        public void CancelReceipt(Guid ID)
        {
            System.Threading.Tasks.Task.Run(
                async () =>
                {
                    var conn = DBConnect.GetConnectionAsync();
                    // An ID with no row changes nothing and raises no error. Only Status is
                    // touched, and child rows stay as they are.
                    await conn.ExecuteAsync("UPDATE RECEIPT SET Status = ? WHERE ID = ?", DocumentStatus.Canceled, ID);
                }
            ).Wait();

        }

    }
}
