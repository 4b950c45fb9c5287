/*
 * Reads and writes receipts for the ReceiptEngine. Queries return postponed receipts joined to
 * their shift, user, cash register and optional certificate, or the fiscalised receipts of a shift
 * with their payments if asked. Scalar SQL lookups fetch a receipt's business unit and an offline
 * session seed. Inserts and full updates write the receipt row first and then its rate, sales and
 * payment rows. Failures surface as SQLiteMessageException, and UpsertRecord picks insert or full
 * update from the ID and whether a stored row exists.
 */
using Newtonsoft.Json;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using SQLite;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace VELVARIA.Core.DataAccess
{
	partial class ReceiptEngine : IReceiptEngine, IGenericEngine<Models.Receipt>
	{
        public List<Models.Receipt> GetPostponedReceipts(DateTime startDate, DateTime endDate, User user, Rro cashRegister)
		{
            try
            {
                // The date filter applies only when neither bound is its sentinel; one open end
                // turns off date filtering entirely.
                bool filterDate = endDate != DateTime.MaxValue.Date && startDate != DateTime.MinValue.Date;
                if (filterDate)
                {
                    // The upper test is a strict '<', so a midnight end date moved to the next
                    // midnight keeps every receipt from the end day. The lower test is also
                    // strict, so a receipt stamped exactly at startDate is excluded.
                    endDate = endDate.AddDays(1);
                }
                using (var conn = DBConnect.GetConnection())
                {
                    // Shift, user and register are inner joins, so a receipt missing any of them
                    // is dropped. Certif is left-joined, and without a match the cashier name
                    // falls back to the shift's CashierName. The user and register conditions run
                    // after projection through WhereIf: user non-null with a non-empty ID, and
                    // register non-null with a non-zero ID.
                    return
                        (from r in conn.Table<Models.Receipt>()
                         join sh in conn.Table<Shift>() on r.ShiftID equals sh.ID
                         join ru in conn.Table<User>() on sh.UserID equals ru.ID
                         join certInfo in Certif on r.SubjectKeyID equals certInfo.CertKey into ruCr
                         from certInfoJ in ruCr.DefaultIfEmpty()
                         join rro in conn.Table<Rro>() on sh.RROID equals rro.ID
                         where r.Status == DocumentStatus.Postponed && (!filterDate || ((r.OrderDate > startDate) && (r.OrderDate < endDate)))
                         select new Models.Receipt()
                         {
                             // Only these fields are copied into a fresh Receipt; all other
                             // properties keep their defaults.
                             ID = r.ID,
                             Status = r.Status,
                             OrderDate = r.OrderDate,
                             Sum = r.Sum,
                             Note = r.Note,
                             Ordernum = r.Ordernum,
                             AdditionalInfo = new DocumentAdditionalInfo()
                             {
                                 UserID = ru.ID,
                                 RroID = rro.ID,

                                 Cashier = certInfoJ != null ? TextUtil.GenerateFIO(certInfoJ.Name) : sh.CashierName,
                                 CashDeskNum = rro.LocalNumber,
                                 CashRegisterNum = rro.FiscalNumber
                             }
                         }).WhereIf(user != null && user.ID != string.Empty, r => r.AdditionalInfo.UserID == user.ID)
                           .WhereIf(cashRegister != null && cashRegister.ID != 0, r => r.AdditionalInfo.RroID == cashRegister.ID)
                           .ToList();
                }
            }
            catch (Exception ex)
            {
                // Any query failure is rethrown as SQLiteMessageException, with the original kept
                // as inner exception.
                throw new SQLiteMessageException(ex.Message, ex);
            }
		}

		public List<Models.Receipt> GetFiscalisedReceipts(Guid shiftID, bool withPayments)
		{
			using (var conn = DBConnect.GetConnection())
			{
				var receipts = conn.Table<Models.Receipt>().Where(x => x.ShiftID == shiftID && x.Status == DocumentStatus.Fiscalised).ToList();
				if (withPayments)
				{
					foreach (var rcpt in receipts)
					{
						// Payments are loaded with one query per receipt on the same connection.
						rcpt.Payments = conn.Table<ReceiptPay>().Where(rp => rp.ReceiptID == rcpt.ID).ToList();
					}
				}
				return receipts;
			}
		}
        
		public long GetBusinessUnitByReceipt(Guid receipID)
		{
			using (var conn = DBConnect.GetConnection())
			{
				var cmd = new SQLiteCommand(conn);
				// Looks up the BusinessUnitID of the register that ran the receipt's shift.
				cmd.CommandText = @"select RRO.BusinessUnitID
                        from Receipt rc
                        left join Receipt rcRet on rc.ParentReceiptID = rcRet.ID
                        left join SHIFT sh on sh.ID=rc.ShiftID
                        left join USER on USER.id=sh.UserID
                        left join RRO on RRO.Id=sh.RROID 
                        where rc.ID = @UID";
				cmd.SetParamValue("UID", receipID);

				var res = cmd.ExecuteScalar<long?>();
				// No row, or a null BusinessUnitID, is reported as 0.
				if (res == null)
				{
					return 0;
				}
				return res.Value;
			}

		}

		public long GetOfflineSessionSeed(long offlineID)
		{
			using (var conn = DBConnect.GetConnection())
			{
				SQLiteCommand cmd = new SQLiteCommand(conn);
				cmd.CommandText = @"select SEED
                      from OFFLINE_SESSION_INFO
                      where ID = @ID";

				cmd.SetParamValue("ID", offlineID);

				return cmd.ExecuteScalar<long>();
			}
		}

		public void InsertAllRecords(IEnumerable<Models.Receipt> records)
		{
			cudEngine.InsertAllRecords(records);
		}

		public void InsertRecord(Models.Receipt record)
		{
			try
			{
				DBConnect.Lock(() =>
				{
					// The ID is assigned before FillReceiptID, so child rows are linked to a real
					// ID rather than an empty Guid.
					if (record.ID == Guid.Empty)
						record.ID = Guid.NewGuid();

					FillReceiptID(record);

					// The receipt row goes in first, then rates, sales and payments, all inside
					// the same DBConnect.Lock call.
					cudEngine.InsertRecord(record);
					               
					receiptRateEngine.InsertAllRecords(record.RateSummaries);
					operationEngine.InsertAllRecords(record.Sales);
					receiptPayEngine.InsertAllRecords(record.Payments);
				});
			}
			catch (SQLiteMessageException ex)
			{
				// A SQLiteMessageException is logged as JSON and rethrown unchanged; any other
				// exception is wrapped below.
				Debug.WriteLine(JsonConvert.SerializeObject(ex));
				throw;
			}
			catch (Exception ex)
			{
				throw new SQLiteMessageException(ex.Message, ex);
			}
		}

		public void DeleteRecord(Models.Receipt record)
		{
			try
			{
                Exception tasksEx = null;

                // The deletes run one after another on the thread pool while the caller blocks on
                // Wait. A failure arrives as an AggregateException and is wrapped below.
                Task.Run(async () =>
                {
                    await cudEngine.DeleteRecordAsync(record);
                    await operationEngine.DeleteAllRecordsAsync(record.Sales);
                    await receiptRateEngine.DeleteAllRecordsAsync(record.RateSummaries);
                }).Wait();

                if (tasksEx != null)
                {
                    throw tasksEx;
                }
            }
            catch (Exception ex)
			{
				throw new SQLiteMessageException(ex.Message, ex);
			}
		}

		public void UpdateRecord(Models.Receipt record)
		{
			// Updates only the receipt row; child rows are left as they are.
			DBConnect.Lock(() => cudEngine.UpdateRecord(record));
		}

		public void UpdateAll(IEnumerable<Models.Receipt> records)
		{
			DBConnect.Lock(() => cudEngine.UpdateAll(records));
		}

		public void UpdateRecordFull(Models.Receipt record)
		{
			try
			{
				// New rates, lines and payments take the receipt's ID, as on insert.
				FillReceiptID(record);
				// The receipt row is updated under the lock before its child rows are replaced.
				UpdateRecord(record);

                Exception tasksEx = null;

                try
                {
                    // All stored sales, rate and payment rows of the receipt are removed before the
                    // current lists are reinserted, so an update replaces them rather than adding
                    // duplicates or keeping rows taken off the receipt.
                    Task.Run(async () =>
                    {
                        var conn = DBConnect.GetConnectionAsync();
                        await conn.ExecuteAsync("DELETE FROM Operation WHERE DocID = ?", record.ID);
                        await conn.ExecuteAsync("DELETE FROM ReceiptRate WHERE ReceiptID = ?", record.ID);
                        await conn.ExecuteAsync("DELETE FROM ReceiptPay WHERE ReceiptID = ?", record.ID);

                        await receiptRateEngine.InsertAllRecordsAsync(record.RateSummaries);
                        await operationEngine.InsertAllRecordsAsync(record.Sales);
                        await receiptPayEngine.InsertAllRecordsAsync(record.Payments);

                    }).Wait();
                }
                catch (Exception taskEx)
                {
                    // The exception from Wait, usually an AggregateException, is kept and rethrown
                    // below, where the general catch wraps it.
                    tasksEx = taskEx;
                }

                if (tasksEx != null)
                {
                    throw tasksEx;
                }
			}
			catch (SQLiteMessageException ex)
			{
				Debug.WriteLine(JsonConvert.SerializeObject(ex));
				throw;
			}
			catch (Exception ex)
			{
				throw new SQLiteMessageException(ex.Message, ex);
			}
		}

		public void UpsertRecord(Models.Receipt record)
		{
			// An empty ID means a new receipt. A non-empty ID with no stored row is inserted under
			// that same ID.
			if (record.ID == Guid.Empty)
				InsertRecord(record);
			else if (GetRecord(record.ID) != null)
				UpdateRecordFull(record);
			else
				InsertRecord(record);
		}
    }
}
