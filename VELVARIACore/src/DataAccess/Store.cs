/*
 * Stores and reads fiscal-register data in a local SQLite database: shifts, receipts, Z reports,
 * offline-session state, and the firm, business-unit and register reference data. Most methods
 * open a connection through DBConnect, run SQL, and map the rows onto model types. Methods that
 * use the async connection wrap it in Task.Run(...).Wait(), so every call blocks its caller until
 * the database work ends. The two mappers convert between Receipt and LANLARELCheck and undo each
 * other, for example the part-payment comment prefix and the return or storno parent numbers.
 * Offline-session methods share OFFLINE_SESSION_INFO rows keyed by session ID and register ID, and
 * SetRROState also pushes the counters into LANLARELApi.
 */
using Newtonsoft.Json;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.Core.Models.Domain.Discounts;
using VELVARIA.Core.Services;
using VELVARIA.Core.Utils;
using VELVARIA.LANLAREL;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace VELVARIA.Core.DataAccess
{
    /// <summary>
    /// Static class with no mutable state; the only shared member is the SQL header string. Several
    /// methods read LANLARELApi.CurrentRegister or ServiceLocator services, so those must be set up
    /// before the methods are called.
    /// </summary>
    public static class Store
    {
        /// <summary>
        /// Shared SELECT for DBShift. The column aliases (DBId, OperDRFO, TAXTIN, RROFISCAL and the
        /// rest) are what bind to DBShift properties, so renaming an alias silently drops that
        /// value. All joins are left joins, so a shift whose user, register, unit or firm row is
        /// missing still comes back, with those fields null. The string ends without a WHERE clause
        /// because each caller appends its own.
        /// </summary>
        static string sqlDBShiftHeader = @"SELECT sh.ID DBId, DATEBEG, DATEEND, DRFO OperDRFO, CashierName OperNAME,
                               Firm.EDRPOU TAXTIN, Firm.Name TaxFirmName, bu.Name TaxName, bu.Address TaxAddress, RRO.ID RROFISCAL, RRO.LocalNumber RROLOCAL, LANLARELNumber
                          FROM SHIFT sh
                          left join USER on USER.id=sh.UserID
                          left join RRO on RRO.Id=sh.RROID
                          left join BUSINESSUNIT bu on bu.ID=RRO.BusinessUnitID
                          left join FIRM on Firm.id=bu.FirmID
        ";

        /// <summary>
        /// Blocks on the async query. A failing query is logged, and the method then returns the
        /// empty list created up front rather than throwing.
        /// </summary>
        public static IEnumerable<DBShift> GetShifts(DateTime dateFrom, DateTime dateTo)
        {
            var ret = new List<DBShift>();
            var task = Task.Run(async () =>
            {
                try
                {
                    // The upper bound is the midnight after dateTo and is exclusive, so the whole
                    // of dateTo is included. With dateFrom and dateTo on the same day, the window
                    // runs from that midnight to the next. Rows with a NULL DATEBEG always match.
                    // Rows are sorted newest start first. For the same start, closed shifts (CASE
                    // gives 0) come before open ones (1), then latest end first.
                    ret = await DBConnect.GetConnectionAsync().QueryAsync<DBShift>(sqlDBShiftHeader + @"
                          WHERE (DATEBEG >=? and DATEBEG < ?) or DATEBEG is null
                          ORDER BY DATEBEG DESC, CASE WHEN DATEEND IS NULL THEN 1 ELSE 0 END, DATEEND DESC", dateFrom.Date, dateTo.Date.AddDays(1));
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
            });
            task.Wait();
            return ret;
        }
        /// <summary>
        /// ret starts as a blank DBShift. An exception therefore returns that blank object, while a
        /// query with no rows returns null from FirstOrDefault, so callers must handle both.
        /// </summary>
        public static DBShift GetShift(Guid ShiftID)
        {
            var ret = new DBShift();
            Task.Run(async () =>
            {
                try
                {
                    var dBShifts = await DBConnect.GetConnectionAsync().QueryAsync<DBShift>(sqlDBShiftHeader + @"
                          WHERE sh.ID = ?", ShiftID);
                    ret = dBShifts?.FirstOrDefault();
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
            }).Wait();
            return ret;
        }

        /// <summary>
        /// Changes and returns the same DBShift. It may fill UserID and TaxFirmName, stores a Shift
        /// row through IShiftEngine, and then writes the row's ID back into DBId. CreateShift
        /// builds its input and calls it.
        /// </summary>
        public static DBShift AddShift(DBShift shift)
        {
            // HACK: убедиться что дб создалась
            ServiceLocator.Get<RroEngine>();
            // The DRFO lookup runs only when UserID is exactly an empty string and a DRFO is
            // present. A null UserID skips it. When UserID is empty, OperDRFO must not be null,
            // because its Length is read. If no user matches, UserID stays empty.
            if (shift.UserID == string.Empty && shift.OperDRFO.Length > 0)
            {
                var operUser = ServiceLocator.Get<UserEngine>().GetUsersByDRFO(shift.OperDRFO);
                if (operUser != null)
                    shift.UserID = operUser.ID;
            }

            // The firm is found by tax number through DataHelper. Its stored name replaces the
            // shift's TaxFirmName only when a record with a non-zero ID exists; otherwise the
            // caller's name is kept.
            FirmEngine firmEngine = ServiceLocator.Get<FirmEngine>();
            long firmID = DataHelper.GetFirmIDByTin(shift.TaxTin);
            var firm = firmEngine.GetRecord(firmID);
            if (firm != null && firm.ID != 0)
                shift.TaxFirmName = firm.Name;

            var _shiftEngine = ServiceLocator.Get<IShiftEngine>();

            var shiftRecord = new Shift();

            shiftRecord.DateBeg = shift.DateBeg;
            shiftRecord.DateEnd = shift.DateEnd;
            shiftRecord.LANLARELNumber = shift.LANLARELNumber;
            // RROID gets the register's fiscal number. Registers are keyed by fiscal number
            // throughout this class, for example in GetLastShiftId and in the register lookup in
            // SyncFirmInfo.
            shiftRecord.RROID = shift.RROFiscal;
            shiftRecord.UserID = shift.UserID;
            shiftRecord.OpenSubjectKeyID = shift.OpenSubjectKeyID;
            shiftRecord.CloseSubjectKeyID = shift.CloseSubjectKeyID;
            // An existing DBId is kept, so storing a known shift reuses its ID. Guid.Empty gets a
            // freshly generated ID.
            shiftRecord.ID = shift.DBId != Guid.Empty ? shift.DBId : Guid.NewGuid();
            shiftRecord.BusinessUnitAddress = shift.TaxAddress;
            shiftRecord.BusinessUnitName = shift.TaxName;
            shiftRecord.CashierName = shift.OperNAME;
            shiftRecord.FirmName = shift.TaxFirmName;
            shiftRecord.TestMode = shift.TestMode;
            _shiftEngine.InsertRecord(shiftRecord);


            // Writing the stored ID back lets callers use the returned DBShift to refer to the new
            // row.
            shift.DBId = shiftRecord.ID;
            return shift;
        }

        /// <summary>
        /// There is no try/catch here. A database error reaches the caller wrapped in an
        /// AggregateException from Wait().
        /// </summary>
        public static void SetShiftDateEnd(Guid shiftId, DateTime endDate, string CloseSubjectKeyID)
        {
            Task.Run(async () =>
            {
                await DBConnect.GetConnectionAsync().ExecuteAsync("update SHIFT SET DATEEND = ?, CloseSubjectKeyID=? where ID = ?", endDate, CloseSubjectKeyID, shiftId);
            }).Wait();
        }


        /// <summary>
        /// Получить локальные номера чеков, находящихся в процессе фискализации
        /// </summary>
        /// <param name="ShiftId"></param>
        /// <returns></returns>
        public static List<long> GetReceipInFiscalizingProcess(Guid ShiftId)
        {
            using (SQLiteConnection db = DBConnect.GetConnection())
            {
                // Collects order numbers from receipts and from reports of the shift that are in
                // Fiscalising status. UNION drops duplicates, so a receipt and a report with the
                // same number appear once. The rows map onto Receipt only so OrderNum can be read
                // back as Ordernum.
                var lst = db.Query<Receipt>(@"select OrderNum from receipt  WHERE shiftID = ? and Status = ?
                                                 UNION
                                                 select OrderNum from report WHERE shiftID = ? and Status = ?",
                                                 ShiftId, DocumentStatus.Fiscalising, ShiftId, DocumentStatus.Fiscalising);

                // A null or empty result becomes an empty list. The list is sorted ascending, so
                // rows 7, 3, 5 give 3, 5, 7.
                var ret = (lst != null && lst.Count > 0) ? lst.Select(x => x.Ordernum).ToList() : new List<long>();
                ret.Sort();
                return ret;
            }
        }

        /// <summary>
        /// Изменить привязку чеков и ZReport друг к другу
        /// </summary>
        /// <param name="oldShiftID"></param>
        /// <param name="newShiftID"></param>
        /// <returns></returns>
        public static bool ChangeReceiptsAndReportShiftID(Guid oldShiftID, Guid newShiftID)
        {
            // Stays true unless a statement throws. The exception is then logged and turned into
            // false instead of propagating.
            bool ret = true;
            Task.Run(async () =>
            {
                var conn = DBConnect.GetConnectionAsync();
                try
                {
                    await conn.ExecuteAsync("PRAGMA foreign_keys = OFF");
                    await conn.ExecuteAsync(@"
					      update Receipt
					      set
					      ShiftID = ?
					      where ShiftID = ? ", newShiftID, oldShiftID);

                    await conn.ExecuteAsync(@"
					      update Report
					      set
					      ShiftID = ?
					      where ShiftID = ? ", newShiftID, oldShiftID);

                    // Once its documents are moved, the old shift is closed by setting DateEnd to
                    // DateBeg, but only if it was still open. An already closed shift keeps its
                    // end date.
                    await conn.ExecuteAsync(@"
					      update Shift
					      set
					      DateEnd = DateBeg
					      where ID = ? and DateEnd is null ", oldShiftID);

                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    ret = false;
                }
                finally
                {
                    await conn.ExecuteAsync("PRAGMA foreign_keys = ON");
                }
            }).Wait();
            return ret;
        }


        public static List<long> GetReceiptLocalNumberListByShiftId(Guid ShiftId)
        {
            // Same shape as GetReceipInFiscalizingProcess, but it filters on status codes 1 and 3
            // and uses the async connection. A failure is logged, and the empty list is returned.
            List<long> ret = new List<long>();
            Task.Run(async () =>
            {
                try
                {
                    var lst = await DBConnect.GetConnectionAsync().QueryAsync<Receipt>(@"select OrderNum from receipt  WHERE shiftID = ? and status in(1,3)
                                                 UNION
                                                 select OrderNum from report WHERE shiftID = ? and status in(1,3)", ShiftId, ShiftId);
                    ret = lst != null && lst.Count > 0 ? lst.Select(x => x.Ordernum).ToList() : new List<long>();
                    ret.Sort();
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
            }).Wait();
            return ret;
        }

        /// <summary>
        /// Synchronous version of GetShift using a named parameter. It returns the first matching
        /// row, or null when there is none. Errors are not caught here.
        /// </summary>
        public static DBShift GetShiftByShiftId(Guid id)
        {
            using (SQLiteConnection db = DBConnect.GetConnection())
            {
                SQLiteCommand sq = new SQLiteCommand(db);

                sq.CommandText = sqlDBShiftHeader + @"  WHERE sh.ID = @ID";
                sq.SetParamValue("ID", id);

                List<DBShift> shLst = sq.ExecuteQuery<DBShift>();
                if (shLst.Count > 0)
                    return shLst[0];
            }
            return null;
        }


        /// <summary>
        /// Проверка, не осталось ли записей про открытие смены в буфере операций. 
        /// </summary>
        /// <param name="rroID"></param>
        /// <returns></returns>
        public static bool IsPresentOpenShiftInReceipt(long rroID)
        {
            bool isFindOpenedShift = false;
            var isShiftClosed = false;
            // Finds the register's current shift using the receipt-joined search. isShiftClosed
            // reports whether that shift came from the latest-closed fallback rather than being
            // open.
            Guid shiftID = GetLastShiftId(rroID, out isShiftClosed, true);
            Task.Run(async () =>
         {
             try
             {
                 var conn = DBConnect.GetConnectionAsync();
                 // When no shift is found (Guid.Empty), the receipt lookup is skipped and
                 // isFindOpenedShift stays false. Query errors are logged and also leave it false.
                 if (shiftID != Guid.Empty)
                 {
                     // Looks for any receipt of document type 100 in that shift. A row with an
                     // empty ID counts as not found.
                     Receipt r = (await conn.QueryAsync<Receipt>(@"SELECT ID  FROM Receipt  WHERE ShiftID = ? and DOCTYPE=100", shiftID)).FirstOrDefault();
                     if (r != null && r.ID != Guid.Empty)
                         isFindOpenedShift = true;
                 }
             }
             catch (Exception ex)
             {
                 Logger.LogException(ex);
             }
         }).Wait();
            // The expression is true when either flag is true: the last shift is closed, or the
            // shift has a type 100 receipt. It is false only for an open shift with no such
            // receipt, or when no shift was found.
            return isShiftClosed && !isFindOpenedShift || isFindOpenedShift != false;
        }
        /// <summary>
        /// Convenience overload that discards the closed flag and uses the receipt-joined search.
        /// </summary>
        public static Guid GetLastShiftId(long fiscalNum)
        {
            var isShiftClosed = false;
            return GetLastShiftId(fiscalNum, out isShiftClosed);
        }
        public static Guid GetLastShiftId(long fiscalNum, out bool isShiftClosed, bool needCheckWithReceipt = true)
        {

            // The fiscal number is used directly as RROID, matching how AddShift stores it.
            var rroID = fiscalNum;
            isShiftClosed = false;
            Guid ret = Guid.Empty;
            using (SQLiteConnection db = DBConnect.GetConnection())
            {
                SQLiteCommand sq = new SQLiteCommand(db);

                // First pass looks for the register's shift with no end date (DateEnd NULL or 0).
                // When needCheckWithReceipt is true, the Receipt join is added, so only shifts
                // with a joined row whose status is not 5 qualify. An empty aggregate is read back
                // as Guid.Empty, which the following checks test.
                sq.CommandText = $@"SELECT MAX(shift.ID) ID
                          FROM SHIFT
                          {(needCheckWithReceipt ? " inner join receipt on shift.id=receipt.id AND receipt.status<>5 " : "")} 
                          WHERE RROID = @rroID AND IFNULL(DateEnd,0)=0 ";
                sq.SetParamValue("rroID", rroID);
                ret = sq.ExecuteScalar<Guid>();

                if (ret == Guid.Empty)
                {
                    // Second pass runs only when no open shift was found. It picks the shift whose
                    // DateEnd equals the register's latest DateEnd, with the same optional join. A
                    // hit sets isShiftClosed.
                    sq.CommandText = $@"SELECT MAX(shift.ID) ID
                          FROM SHIFT
                          {(needCheckWithReceipt ? " inner join receipt on shift.id=receipt.id AND receipt.status<>5 " : "")} 
                          WHERE RROID = @rroID AND (DateEnd=(select Max(DateEnd) from SHIFT where RROID = @rroID))";
                    sq.SetParamValue("rroID", rroID);
                    ret = sq.ExecuteScalar<Guid>();
                    if (ret != Guid.Empty)
                        isShiftClosed = true;
                }

                if (ret == Guid.Empty)
                {
                    // Last pass drops the join, so a closed shift is still found when it has no
                    // qualifying joined row. With needCheckWithReceipt false it repeats the second
                    // query. If every pass fails, the result is Guid.Empty and isShiftClosed stays
                    // false.
                    sq.CommandText = @"SELECT MAX(shift.ID) ID
                          FROM SHIFT
                          WHERE RROID = @rroID AND (DateEnd=(select Max(DateEnd) from SHIFT where RROID = @rroID))";
                    sq.SetParamValue("rroID", rroID);
                    ret = sq.ExecuteScalar<Guid>();
                    if (ret != Guid.Empty)
                        isShiftClosed = true;
                }
                return ret;
            }
        }
        /// <summary>
        /// Create a new shift and add in to database
        /// </summary>
        /// <param name="shiftId"></param>
        /// <param name="shiftLANLARELNumber"></param>
        /// <param name="taxItem"></param>
        /// <param name="rro"></param>
        /// <param name="operDRFO"></param>
        /// <param name="operName"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public static DBShift CreateShift(Guid shiftId, string shiftLANLARELNumber, TaxObjectItem taxItem, TransactionsRegistrarItem rro, string operDRFO, string operName, string userId)
        {
            // Builds a DBShift that starts at the current local time and carries the tax object's
            // firm, point and register data, then hands it to AddShift. AddShift may replace
            // TaxFirmName with the stored firm name, and resolves the user by DRFO when userId is
            // an empty string.
            var shift = new DBShift()
            {
                LANLARELNumber = shiftLANLARELNumber,
                DateBeg = DateTime.Now,
                OperDRFO = operDRFO,
                OperNAME = operName,
                TaxTin = taxItem.Tin.ToString(),
                TaxName = taxItem.Name,
                TaxFirmName = taxItem.OrgName,
                TaxAddress = taxItem.Address,
                RROFiscal = rro.NumFiscal,
                RROLocal = rro.NumLocal,
                UserID = userId
            };
            return AddShift(shift);
        }

        public static Guid? GetCheckUID(long localNum)
        {
            using (SQLiteConnection db = DBConnect.GetConnection())
            {
                SQLiteCommand sq = new SQLiteCommand(db);

                // Matches ORDERNUM across every receipt, whatever its register or shift, and takes
                // the first row. The Guid result is lifted into Guid?, so the method never returns
                // null; a missing row is read as Guid.Empty.
                sq.CommandText = @"select ID UID
                          from Receipt
                          where ORDERNUM = @ORDERNUM";
                sq.SetParamValue("ORDERNUM", localNum);
                return sq.ExecuteScalar<Guid>();
            }
        }

        public static bool IsTerminalTransactionPresent(string TerminalID, string rrn, long InvoiceNumber)
        {
            // An invoice number of 0 counts as no terminal transaction, and the method returns
            // false without querying.
            if (InvoiceNumber == 0)
                return false;
            using (SQLiteConnection db = DBConnect.GetConnection())
            {
                SQLiteCommand sq = new SQLiteCommand(db);

                // Counts payments with the same terminal, invoice number and RRN. IFNULL makes a
                // stored NULL rrn equal to an empty string, so passing "" matches payments saved
                // without one. Any count above zero means the transaction is already recorded.
                sq.CommandText = @"select count(*) from RECEIPTPAY where TerminalID = @TerminalID and InvoiceNumber = @InvoiceNumber and IFNULL(rrn,'') = @rrn";
                sq.SetParamValue("TerminalID", TerminalID);
                sq.SetParamValue("InvoiceNumber", InvoiceNumber);
                sq.SetParamValue("rrn", rrn);
                var number = sq.ExecuteScalar<long?>();
                return (number ?? 0) > 0;
            }
        }
        /// <summary>
        /// Удаляет конечный чек, возвращает локальный номер для продолжения
        /// </summary>
        /// <param name="sessionId"></param>
        /// <returns></returns>
        public static void DeleteEndOfflineCheckAndReturnLocalNum(long? sessionId)
        {
            // Uses the offline session ID from LANLARELApi.CurrentRegister's state. When an end
            // document with usable numbers was deleted, its local number becomes the next check
            // number, so it is issued again. The offline number parsed from its fiscal number
            // becomes the next offline number when it is positive.
            var resOper = DeleteEndOfflineCheckAndReturnNum(LANLARELApi.CurrentRegister.RROState.OfflineSessionId);

            if (resOper != null)
            {
                LANLARELApi.SetNextCheckNum(resOper.Item1);
                var num = LANLARELApi.ParseLocalOfflineNum(resOper.Item2);
                if (num > 0)
                    LANLARELApi.SetNextOfflineCheckNum(num);
            }
        }
        /// <summary>
        /// Удаляет конечный чек, возвращает локальный номер для продолжения
        /// </summary>
        /// <param name="sessionId"></param>
        /// <returns></returns>
        public static Tuple<long, string> DeleteEndOfflineCheckAndReturnNum(long? sessionId)
        {
            long offNum = 0;
            string fiscNum = "";
            using (SQLiteConnection db = DBConnect.GetConnection())
            {
                SQLiteCommand sq = new SQLiteCommand(db);
                // Reads the session's type 103 receipts and keeps the local and fiscal numbers of
                // the last row returned.
                sq.CommandText = @"select ORDERNUM, FiscalNumber
                          from Receipt
                          where OFLSID = @OFLSID  and DOCTYPE = 103";
                sq.SetParamValue("OFLSID", sessionId);
                var rc = sq.ExecuteQuery<Receipt>().LastOrDefault();
                if (rc != null)
                {
                    offNum = rc.Ordernum;
                    fiscNum = rc.FiscalNumber;
                }

                // All type 103 receipts of the session are deleted, whether or not the read found
                // one with usable numbers.
                sq.CommandText = @"delete
                          from Receipt
                          where OFLSID = @OFLSID and DOCTYPE = 103";

                sq.SetParamValue("OFLSID", sessionId);
                sq.ExecuteNonQuery();

            }
            // The pair is returned only when the order number is positive and the fiscal number is
            // not blank. Otherwise null comes back, even though the rows were already deleted.
            if (offNum > 0 && !string.IsNullOrWhiteSpace(fiscNum))
                return new Tuple<long, string>(offNum, fiscNum);

            return null;
        }

        public static Guid? GetCheckGuid(long orderNum, long RRONumFiscal, bool zRep = false)
        {
            Guid? ret = null;
            using (SQLiteConnection db = DBConnect.GetConnection())
            {
                SQLiteCommand sq = new SQLiteCommand(db);

                // zRep switches three things. The table becomes REPORT instead of Receipt. The
                // returned column becomes the report's SHIFTID, which GetZReport expects, instead
                // of the receipt ID. The status filter (codes 1 and 3) is applied only to
                // receipts. Both variants join through Shift to RRO, so the number is matched
                // within one register.
                sq.CommandText = @"select " + (zRep ? "tb.SHIFTID" : "tb.ID") + @" UID
						  from " + (zRep ? "REPORT" : "Receipt") + $@" tb
                          inner join Shift sh on sh.ID=tb.ShiftID
                          inner join RRO on rro.ID=sh.RROID   
						  where tb.ORDERNUM = @ORDERNUM
                          and RRO.ID = @RRONumFiscal
                          {(zRep ? "" : " AND tb.STATUS in (1,3) ")} ";
                sq.SetParamValue("ORDERNUM", orderNum);
                sq.SetParamValue("RRONumFiscal", RRONumFiscal);

                // The Guid scalar is lifted into Guid?, so ret is never null after this; no match
                // appears as Guid.Empty.
                ret = sq.ExecuteScalar<Guid>();
            }
            return ret;
        }
        public static byte[] GetPrevCheckXMLForRestoreOffXML(Receipt receipt, long RRONumFiscal)
        {

            // An offline-begin document has no earlier document to restore from, so null is
            // returned.
            if (receipt.DocType == LANLARELCheckDocumentType.OfflineBegin)
                return null;
            Receipt ret = null;
            // The earlier document is the one numbered one lower, so receipt 15 looks for 14. It
            // must be on the same register, have an earlier OrderDate, and have status
            // Fiscalising, Canceled or OfflineErrorReceipt; the latest by date wins. The result is
            // null when no match exists or its blob is null.
            long orderNum = receipt.Ordernum - 1;
            using (SQLiteConnection db = DBConnect.GetConnection())
            {



                ret = db.Table<Receipt>().Join(db.Table<Shift>(), rc => rc.ShiftID, sh => (Guid?)sh.ID, (rc, sh) => new { rc, sh }).
                    Where(a => (a.rc.Ordernum == orderNum)
                    && (a.rc.Status == DocumentStatus.Fiscalising || a.rc.Status == DocumentStatus.Canceled || a.rc.Status == DocumentStatus.OfflineErrorReceipt)
                    && a.rc.OrderDate < receipt.OrderDate && a.sh.RROID == RRONumFiscal)
                    .Select(a => a.rc).OrderByDescending(x => x.OrderDate).FirstOrDefault();
            }

            return ret?.XMLBlob;
        }
        public static byte[] GetCheckXML(long orderNum, long RRONumFiscal)
        {
            // Resolves the receipt ID by number within the register (statuses 1 and 3 only), then
            // loads the whole check just to return its XML. A null or empty ID gives null.
            var uid = GetCheckGuid(orderNum, RRONumFiscal);
            if (uid == null || uid == Guid.Empty)
                return null;
            return GetCheck(uid.Value)?.XML;
        }
        public static byte[] GetZRepXML(long orderNum, long RRONumFiscal)
        {
            // Looks up the Z report's shift ID by number and returns the report's stored XML. When
            // none is stored, the report is serialized with WriteByteArray and signed through
            // LANLARELApi.SignData; the signed bytes are returned but not saved here.
            var uid = GetCheckGuid(orderNum, RRONumFiscal, true);
            if (uid == null)
                return null;
            var rep = GetZReport(uid.Value);
            if (rep == null)
                return null;
            if (rep.XML != null)
                return rep.XML;
            return LANLARELApi.SignData(rep.WriteByteArray(), false);
        }

        public static LANLARELCheck GetCheck(Guid uid)
        {
            // Starts from a blank check, so an unknown ID returns an empty LANLARELCheck rather
            // than null, with no payments, taxes or lines loaded.
            LANLARELCheck ret = new LANLARELCheck();
            using (SQLiteConnection db = DBConnect.GetConnection())
            {
                SQLiteCommand sq = new SQLiteCommand(db);

                // Header columns are aliased to LANLARELCheck property names. ORDERRETNUM comes
                // from the parent receipt through ParentReceiptID, and VER is the constant 1. Left
                // joins keep the receipt even when its shift, user, register, unit or firm row is
                // missing.
                sq.CommandText = @"select rc.ID DBId, rc.SHIFTID, rc.ID UID, rc.DOCTYPE, rc.DOCSUBTYPE, 1 VER, Firm.EDRPOU TIN, Firm.INN IPN,
                                Firm.Name ORGNAME, bu.Name POINTNAME, bu.Address POINTADDR, rc.OrderDate ORDERDATE, rc.ORDERNUM ORDERNUM,
                                rc.FiscalNumber ORDERTAXNUM, RRO.LocalNumber CASHDESKNUM, RRO.ID CASHREGISTERNUM, rcRet.ORDERNUM ORDERRETNUM, USER.FIO CASHIER,
                                rc.Sum TOTALSUM, rc.XMLBlob XML, rc.Sent
                          from Receipt rc
                          left join Receipt rcRet on rc.ParentReceiptID = rcRet.ID
                          left join SHIFT sh on sh.ID=rc.ShiftID
                          left join USER on USER.id=sh.UserID
                          left join RRO on RRO.Id=sh.RROID
                          left join BUSINESSUNIT bu on bu.ID=RRO.BusinessUnitID
                          left join FIRM on Firm.id=bu.FirmID
                          where rc.ID = @UID";
                sq.SetParamValue("UID", uid);

                List<LANLARELCheck> rdr = sq.ExecuteQuery<LANLARELCheck>();
                if (rdr == null || rdr.Count == 0)
                    return ret;
                // The loop keeps the last row read; an ID lookup is expected to return one row.
                foreach (var chk in rdr)
                {
                    ret = chk;

                };

                // Payments, taxes and lines are then loaded by the header's DBId, reusing the same
                // command with new text. Payments are ordered by form name, and taxes by type,
                // then letter.
                sq.CommandText = @"select pf.Name PAYMENTFORM, TOTALSUM SUM
                          from RECEIPTPAY rp
                           left join PAYMENTFORM pf on rp.PAYMENTFORMID=pf.ID
                          where ReceiptID = @CHECKID
                          order by 1 ";
                sq.SetParamValue("CHECKID", ret.DBId);


                ret.Pays = sq.ExecuteQuery<LANLARELCheckPay>();

                sq.CommandText = @"select rt.TypeID Type, rt.Letter TAXCODE, rt.Amount TAXPRC, rcrt.Sum TAXSUM
                          from RECEIPTRATE rcrt
                          left join Rate rt on rcrt.RateID=Rt.ID
                          where rcrt.ReceiptID = @CHECKID
                          order by 1, 2";
                sq.SetParamValue("CHECKID", ret.DBId);
                ret.Taxes = sq.ExecuteQuery<LANLARELCheckTax>();


                // Line items join goods with the UKTZED, unit-type and rate tables. COST is
                // computed in SQL as price times quantity.
                sq.CommandText = @"select gd.VendorCode CODE, uz.Code UKTZED, gd.DKPP,BARCODE, gd.Name Name/*GOODSNAME*/, ut.ShortName UNITCODE, ut.Name UNITNAME,
                                opr.Quantity AMOUNT, opr.PriceOut PRICE, rt.Letter LETTER,rt.Letter TaxCode, rtE.Letter LETTEREXCISE,rtE.Letter  ExciseCode, (opr.PriceOut*opr.Quantity) COST
						  from Operation opr/*CHECKBODY*/
                            left join Goods gd on gd.ID=opr.GoodsID
                            left join UKTZED uz on uz.ID=gd.UKTZEDID
                            left join UnitType ut on ut.ID=gd.UnitTypeID
                            left join goodsrate gr on gr.GoodsID=opr.GoodsID
							left join Rate rt  on (gr.rateid=rt.ID AND rt.TypeID=0 )
							left join goodsrate grE on grE.GoodsID=opr.GoodsID 
							left join Rate rtE  on (grE.rateid=rtE.ID AND rtE.TypeID=0 )
                          where DocID=0 and DocID = @CHECKID
                          order by gd.VendorCode";
                sq.SetParamValue("CHECKID", ret.DBId);
                ret.Bodies = sq.ExecuteQuery<LANLARELCheckBody>();
            }
            return ret;
        }
        public static LANLARELCheck AddServiceCheck(LANLARELCheck check)
        {
            var recSrv = ServiceLocator.Get<IReceiptService>();

            var rec = new Receipt();
            var uid = check.Uid;
            // A missing Uid is replaced by a new Guid, which is also written back to the check, so
            // check and receipt share one ID.
            rec.ID = check.Uid = (uid != Guid.Empty) ? uid : Guid.NewGuid();
            rec.DocType = check.DocType;
            rec.DocSubType = check.DocSubType;
            // A Guid.Empty shift is stored as NULL, so a service document without a shift gets no
            // shift reference.
            rec.ShiftID = check.ShiftId != Guid.Empty ? check.ShiftId : (Guid?)null;
            rec.Ordernum = check.OrderNum;
            rec.OrderDate = check.OrderDate;
            rec.Sum = check.TotalSum;
            // A check without its own subject key takes the current user's key from LANLARELApi.
            rec.SubjectKeyID = check.SubjectKeyID ?? LANLARELApi.CurrentUserSubjectKeyId;
            rec.FiscalNumber = check.OrderTaxNum;
            rec.XMLBlob = check.XML;
            rec.Ordernum = check.OrderNum;
            rec.OflsID = check.OFLSID;
            rec.Sent = check.Sent;
            rec.Source = check.Source;

            // The receipt goes to the receipt service with status Fiscalised. Afterwards the
            // check's DBId and Uid are both set to the receipt ID.
            recSrv.SetStatus(rec, DocumentStatus.Fiscalised);
            check.DBId = check.Uid = rec.ID;
            return check;
        }

        /// <summary>
        /// Mapping Receipt to LANLARELCheck
        /// </summary>
        /// <param name="receipt"></param>
        /// <param name="notSetCurrentTime"></param>
        /// <returns></returns>
        public static LANLARELCheck MapReceiptToLANLARELCheck(Receipt receipt, bool notSetCurrentTime = false)
        {
            var check = new LANLARELCheck(receipt);
            check.DocType = receipt.DocType;
            check.DocSubType = receipt.DocSubType;
            check.DBId = check.Uid = receipt.ID;
            // ShiftID.Value throws InvalidOperationException for a receipt without a shift, so
            // callers must pass a receipt that already belongs to a shift.
            check.ShiftId = receipt.ShiftID.Value;
            // Firm, point, cash-desk and cashier fields come from the receipt's AdditionalInfo,
            // not from the database.
            DocumentAdditionalInfo info = receipt.AdditionalInfo;

            check.Tin = info.Tin;
            check.Ipn = info.Ipn;
            check.OrgName = info.FirmName;
            check.PointName = info.PointName;
            check.PointAddr = info.PointAddr;
            check.CashDeskNum = info.CashDeskNum;
            check.CashRegisterNum = info.CashRegisterNum;
            check.Cashier = info.Cashier;
            check.OrderTaxNum = receipt.FiscalNumber;
            check.OrderNum = receipt.Ordernum;
            check.TotalSum = receipt.Sum;
            check.PwnSumIssued = receipt.PwnSumIssued;
            check.PwnSumReceived = receipt.PwnSumReceived;

            check.RoundSum = receipt.RoundSum;
            check.NonRoundSum = receipt.NonRoundSum;



            check.PaymentStatus = receipt.PaymentStatus;
            check.PaymentOrder = receipt.PaymentOrder;
            check.PrePayOrderNum = receipt.PrePayOrderNum;
            check.ParentID = receipt.ParentReceiptID;
            check.Comment = receipt.Comment;
            check.PrevDocHash = receipt.ControlNumber;
            // A fiscal number that contains a dot marks the check as offline, and a null fiscal
            // number counts as online. GetLastSendedToLANLARELOfflineOrderNum searches these
            // dotted numbers by their "session.order." prefix.
            check.Offline = receipt.FiscalNumber?.Contains(".") ?? false;
            check.OFLSID = receipt.OflsID;
            check.TestMode = receipt.TestMode;
            // For a partial payment the total is the sum of the lines after discount, not the
            // receipt sum. The part-payment comment is put before the user comment, separated by a
            // newline. MapLANLARELCheckToReceipt strips it off again.
            if (receipt.IsPartPayReceipt)
            {
                check.PartPayType = (uint)receipt.PartPayType;
                // With a non-zero rounding sum, the part-pay sum is recalculated on the receipt
                // before it is read.
                if ((receipt.RoundSum ?? 0) != 0)
                    receipt.RecalcPartPaySum();
                check.PartPaySum = receipt.PartPaySum;
                check.PartPayOrdPrePayNum = receipt.PartPayOrdPrePayNum;
                check.TotalSum = receipt.Sales?.Sum(x => x.SumWithDiscount) ?? 0;
                var partPayComment = receipt.PartPayComment;
                if (!string.IsNullOrEmpty(partPayComment))
                    check.Comment = $"{partPayComment}\n{check.Comment ?? string.Empty}";
            }
            // Return and storno checks carry the parent fiscal number in their own fields
            // (OrderRetNum, OrderStorNum), and every other subtype uses ParentFiscalNumber.
            // MapLANLARELCheckToReceipt reads them back the same way.
            if (receipt.DocSubType == LANLARELCheckDocumentSubType.CheckReturn)
            {
                check.OrderRetNum = receipt.ParentFiscalNumber;
            }
            else if (receipt.DocSubType == LANLARELCheckDocumentSubType.CheckStorno)
            {
                check.OrderStorNum = receipt.ParentFiscalNumber;
            }
            else
                check.ParentFiscalNumber = receipt.ParentFiscalNumber;
            check.ParentRROFiscalNumber = receipt.ParentRROFiscalNumber;

            check.Pays = new List<LANLARELCheckPay>();
            // Payment fields are renamed for the check. The invoice number is turned into text,
            // and the reverse mapper parses it back with long.TryParse.
            foreach (var pay in receipt.Payments)
            {
                check.Pays.Add(new LANLARELCheckPay
                {
                    PayFormCode = (int)pay.PaymentFormID,
                    Sum = pay.TotalSum,
                    SumProvided = pay.ProvidedSum,
                    Remainder = pay.RemainderSum,
                    PaymentForm = pay.PaymentFormName,
                    IssuerName = pay.IssuerName,
                    AcquireName = pay.AcquireName,
                    AcquireTransactionID = pay.RRN,
                    PostTransNum = pay.InvoiceNumber?.ToString(),
                    PostTransDate = pay.TransactionDate,
                    DeviceID = pay.TerminalID,
                    EPZDetails = pay.PAN,
                    AuthCode = pay.ApprovalCode
                });
            }

            check.Taxes = new List<LANLARELCheckTax>();
            foreach (var tax in receipt.RateSummaries)
            {
                // SourceSum on the receipt's own rate summary is overwritten with its Turnover
                // before it is copied, so this mapping changes the receipt as well as the check.
                // TurnOver on the check takes TotalTurnover.
                tax.SourceSum = tax.Turnover;
                check.Taxes.Add(new LANLARELCheckTax
                {
                    Type = (int)tax.Rate.TypeID,
                    TaxCode = tax.Rate.Letter,
                    TaxPrc = tax.Rate.Amount ?? 0,
                    TaxSum = tax.Sum,
                    TurnOver = tax.TotalTurnover,
                    SourceSum = tax.SourceSum,
                    Name = tax.Rate.TypeName
                });
            }
            check.Bodies = new List<LANLARELCheckBody>();
            decimal DiscountTotal = 0;
            // Records whether any sale has an explicit discount, even a zero one, so that a zero
            // total discount is still written to the check in that case.
            var existsDiscount = receipt.Sales.Any(s => s.DiscountSum != null);
            foreach (var opr in receipt.Sales)
            {
                Models.Goods goods = opr.CurGood;
                check.Bodies.Add(new LANLARELCheckBody
                {
                    ID = opr.ID,
                    Code = goods.VendorCode,
                    Uktzed = goods.UKTZED?.Code,
                    Dkpp = goods.DKPPInfo?.Num,
                    Name = goods.Name,
                    BarCode = goods.Barcode,
                    ExciseStamp = opr.ExciseStamps,
                    UnitCode = goods.UnitInfo?.Num,
                    UnitName = goods.UnitInfo?.ShortName,
                    Amount = opr.Quantity,
                    Price = opr.UnitPrice,
                    Cost = opr.Sum,
                    PwnDir = opr.PwnDir,
                    PayerPactNum = opr.PayerPactNum,
                    PartPaySum = receipt.IsPartPayReceipt ? opr.PriceOut : null
                });
                // The body just added is fetched back so its discount and rate fields can be set.
                var bodyDiscount = check.Bodies.Last();
                var costContainer = opr.CreateDiscountContainer();
                // Discount fields are filled only when the sale's discount container reports a
                // discount. DiscountTotal adds the container's signed TotalWithDirection rather
                // than Total.
                if (costContainer.AnyDiscount)
                {
                    bodyDiscount.DiscountType = costContainer.Type;
                    bodyDiscount.DiscountPercent = costContainer.Percent;
                    bodyDiscount.DiscountSum = costContainer.Total;
                    bodyDiscount.LeftToPay = opr.LeftToPay;
                    bodyDiscount.AlreadyPayed = opr.AlreadyPayed;
                    DiscountTotal += costContainer.TotalWithDirection;
                }
                // On part-payment receipts, every line carries LeftToPay and AlreadyPayed, even
                // without a discount.
                if (receipt.PartPayType != PartPaymentType.None)
                {
                    bodyDiscount.LeftToPay = opr.LeftToPay;
                    bodyDiscount.AlreadyPayed = opr.AlreadyPayed;
                }
                // The first VAT rate and the first excise rate of the goods supply the line's
                // letters; a missing rate leaves its letter null.
                var rate = opr.CurGood.Rates.Where(r => r.TypeID == RateType.VAT).FirstOrDefault();
                var exciseRate = opr.CurGood.Rates.Where(r => r.TypeID == RateType.ExciseTax).FirstOrDefault();
                bodyDiscount.Letter = rate?.Letter;
                bodyDiscount.LetterExcise = exciseRate?.Letter;
            }
            // For example, three sales with null discounts and a zero total leave DiscountSum
            // unset, while a single sale with a discount of 0 makes DiscountSum 0.
            if (existsDiscount || DiscountTotal != 0)
                check.DiscountSum = DiscountTotal;

            // By default the current time is stamped on both the check and the receipt, so the
            // receipt changes too. With notSetCurrentTime, the receipt's own date is used.
            if (!notSetCurrentTime)
                check.OrderDate = receipt.OrderDate = DateTime.Now;
            else
                check.OrderDate = receipt.OrderDate;
            return check;
        }

        /// <summary>
        /// Mapping LANLARELCheck To Receipt
        /// </summary>
        /// <param name="check"></param>
        /// <param name="creteNoSynchroGoodsIfNotExist"></param>
        /// <returns></returns>
        public static Receipt MapLANLARELCheckToReceipt(LANLARELCheck check, bool creteNoSynchroGoodsIfNotExist = false)
        {
            Receipt receipt = new Receipt();

            // The rate engine resolves rate IDs for LANLARELApi.CurrentRegister's firm further
            // down, so a current register must be set.
            IRateEngine rateEngine = ServiceLocator.Get<IRateEngine>();

            receipt.DocType = check.DocType;
            receipt.DocSubType = check.DocSubType;
            receipt.ID = check.Uid;
            receipt.ShiftID = check.ShiftId;
            receipt.FiscalNumber = check.OrderTaxNum;
            receipt.Ordernum = check.OrderNum;
            receipt.Sum = check.TotalSum;
            receipt.PwnSumIssued = check.PwnSumIssued;
            receipt.PwnSumReceived = check.PwnSumReceived;
            receipt.RoundSum = check.RoundSum;
            receipt.NonRoundSum = check.NonRoundSum;
            receipt.Sent = check.Sent;
            receipt.PaymentOrder = check.PaymentOrder;
            receipt.ParentReceiptID = check.ParentID;
            receipt.Comment = check.Comment;
            receipt.OflsID = check.OFLSID;
            receipt.ControlNumber = check.PrevDocHash;
            receipt.TestMode = check.TestMode;
            receipt.SubjectKeyID = check.SubjectKeyID;
            if (check.PartPayType > 0)
            {
                // Part-pay type 1 maps to the prepayment share, 2 to the afterpayment share and
                // any other positive value to the partial-payment document, the PartPaymentType
                // numbers MapReceiptToLANLARELCheck writes. The receipt sum becomes the part-payment
                // sum when one is given.
                receipt.PaymentOrder = check.PartPayType == (uint)PartPaymentType.PartPayPrepayment
                    ? PaymentOrder.PartPayPrepayment
                    : check.PartPayType == (uint)PartPaymentType.PartPayAfterpayment
                        ? PaymentOrder.PartPayAfterpayment : PaymentOrder.PartPayPartial;
                receipt.PartPaySum = check.PartPaySum;
                receipt.PartPayOrdPrePayNum = check.PartPayOrdPrePayNum;
                receipt.Sum = check.PartPaySum ?? receipt.Sum;
            }
            // Reverses the parent-number routing of MapReceiptToLANLARELCheck: return and storno
            // numbers come from their own fields, and every other subtype uses ParentFiscalNumber.
            if (check.DocSubType == LANLARELCheckDocumentSubType.CheckReturn)
            {
                receipt.ParentFiscalNumber = check.OrderRetNum;
            }
            else if (check.DocSubType == LANLARELCheckDocumentSubType.CheckStorno)
            {
                receipt.ParentFiscalNumber = check.OrderStorNum;
            }
            else
                receipt.ParentFiscalNumber = check.ParentFiscalNumber;
            receipt.ParentRROFiscalNumber = check.ParentRROFiscalNumber;

            receipt.Payments = new List<ReceiptPay>();
            foreach (var check_pay in check.Pays)
            {
                // PayFormCode is cast straight to PaymentType, so the numeric codes must match the
                // enum values.
                PaymentType paymentType = (PaymentType)check_pay.PayFormCode;
                var rcPay = new ReceiptPay
                {
                    ID = Guid.NewGuid(),
                    PaymentFormID = paymentType,
                    TotalSum = check_pay.Sum ?? 0,
                    ProvidedSum = check_pay.SumProvided,
                    RemainderSum = check_pay.Remainder,
                    IssuerName = check_pay.IssuerName,
                    AcquireName = check_pay.AcquireName,
                    RRN = check_pay.AcquireTransactionID,
                    TerminalID = check_pay.DeviceID,
                    TransactionDate = check_pay.PostTransDate,
                    PAN = check_pay.EPZDetails,
                    ApprovalCode = check_pay.AuthCode
                };

                // Prepayments are split into certificate and plain prepayment by a
                // case-insensitive comparison of the form name with the certificate literal.
                // HandleReportPayment uses the same rule for Z reports.
                if (paymentType == PaymentType.PrePayment)
                {
                    if (check_pay.PayFormName.Equals("СЕРТИФІКАТ", System.StringComparison.OrdinalIgnoreCase))
                        rcPay.PaymentSubTypeID = PaymentSubType.Certificate;
                    else
                        rcPay.PaymentSubTypeID = PaymentSubType.None;
                }

                // A transaction number that is not a whole number leaves InvoiceNumber unset
                // instead of failing.
                long n;
                if (long.TryParse(check_pay.PostTransNum, out n))
                    rcPay.InvoiceNumber = n;
                receipt.Payments.Add(rcPay);
            }
            // The payment status comes from the check when given. Otherwise it is derived from the
            // payments, but only when at least one exists, because ParsePaymentStatus reads the
            // first payment.
            if (receipt.Payments.Count > 0)
            {
                if (check.PaymentStatus.HasValue)
                {
                    receipt.PaymentStatus = check.PaymentStatus.Value;
                }
                else
                {
                    ParsePaymentStatus(receipt);
                }
            }
            // Without an explicit prepayment order number, a receipt with status PayedPrepayment
            // uses the check comment as that number.
            if (!string.IsNullOrEmpty(check.PrePayOrderNum))
            {
                receipt.PrePayOrderNum = check.PrePayOrderNum;
            }
            else if (receipt.PaymentStatus == PaymentStatus.PayedPrepayment)
            {
                receipt.PrePayOrderNum = check.Comment;
            }
            receipt.RateSummaries = new List<ReceiptRate>();
            foreach (var check_tax in check.Taxes)
            {
                Rate rate = new Rate
                {
                    TypeID = (RateType)check_tax.Type,
                    Letter = check_tax.TaxCode,
                    Amount = check_tax.TaxPrc,
                };
                var rateSummary = new ReceiptRate(rate);
                // FillRateID fills the rate's ID for the current register's firm, and that ID is
                // copied to RateID. A missing tax sum becomes 0.
                rateEngine.FillRateID(rateSummary.Rate, LANLARELApi.CurrentRegister.FirmId);
                rateSummary.RateID = rateSummary.Rate.ID;
                rateSummary.Sum = check_tax.TaxSum ?? 0;
                // When a source sum is given, Turnover becomes that sum, and the gap to TurnOver
                // goes to RemovedTaxes for VAT or to DiscountSum for any other type. For example,
                // TurnOver 120 and SourceSum 100 give RemovedTaxes 20 for VAT, or DiscountSum 20
                // for excise. Without a source sum, Turnover is TurnOver, or 0.
                if (check_tax.SourceSum != null)
                {
                    rateSummary.SourceSum = check_tax.SourceSum;
                    rateSummary.Turnover = check_tax.SourceSum.Value;

                    switch (rate.TypeID)
                    {
                        case RateType.VAT:
                            {
                                rateSummary.RemovedTaxes = check_tax.TurnOver.Value - check_tax.SourceSum.Value;
                                break;
                            }

                        default:
                            {
                                rateSummary.DiscountSum = check_tax.TurnOver.Value - check_tax.SourceSum.Value;
                                break;
                            }
                    }
                }
                else
                {
                    rateSummary.Turnover = check_tax.TurnOver ?? 0;
                }
                receipt.RateSummaries.Add(rateSummary);
            }
            // Taxes are totalled before the lines are built. The rate objects gathered here are
            // then attached to goods by letter.
            receipt.SumTaxes();
            Rate[] rrates = receipt.RateSummaries.Select(rs => rs.Rate).ToArray();
            decimal totalDiscount = 0;
            decimal sumLeftToPay = 0;
            decimal sumAlreadyPayed = 0;
            receipt.Sales = new List<Models.Operation>();
            var goodsEngine = ServiceLocator.Get<IGoodsEngine>();

            foreach (var opr in check.Bodies)
            {
                // Goods are matched or created from the line's codes, name and unit. Only rates
                // whose letter appears in the line's Letters are attached, and
                // creteNoSynchroGoodsIfNotExist is passed on unchanged. GoodsID stays null when no
                // goods object comes back.
                var goodsAdd = new LANLARELGoods()
                {
                    FirmID = LANLARELApi.CurrentRegister.FirmId,
                    VendorCode = opr.Code,
                    Name = opr.Name,
                    Barcode = opr.BarCode,
                    UKTZED = opr.Uktzed,
                    DKPP = opr.Dkpp,
                    UnitName = opr.UnitName,
                    UnitCode = opr.UnitCode,
                    Rates = rrates.Where(r => opr.Letters.Contains(r.Letter)).ToList()
                };

                var goods = goodsEngine.GetOrAddGoodsByPrm(goodsAdd, creteNoSynchroGoodsIfNotExist);

                Models.Operation rperation = new Models.Operation()
                {
                    ID = Guid.NewGuid(),
                    CurGood = goods,
                    GoodsID = goods?.ID,
                    Quantity = opr.Amount, //AMOUNT
                    PriceOut = opr.PriceOut,
                    UnitPrice = opr.Price,
                    PwnDir = opr.PwnDir,
                    PayerPactNum = opr.PayerPactNum,
                    ExciseStamps = opr.ExciseStamp,
                    DocID = receipt.ID
                };
                rperation.SetCurentReceipt(receipt);
                if(receipt.IsPartPayReceipt)
                    rperation.PartPaySum = opr.PartPaySum;
                if (opr.DiscountSum != null || receipt.IsPartPayReceipt)
                {
                    rperation.LeftToPay = opr.LeftToPay;
                    rperation.AlreadyPayed = opr.AlreadyPayed;
                    // Outside part payment, the line's LeftToPay and AlreadyPayed are subtracted
                    // from DiscountSum to get the manual discount. For example, DiscountSum 30,
                    // LeftToPay 10 and AlreadyPayed 5 give 15, while a part-pay check uses the
                    // full 30. A null DiscountSum gives null, and no discount is applied.
                    var discountSum = opr.DiscountSum - (check.PartPayType > 0 ? 0 : (opr.LeftToPay ?? 0) + (opr.AlreadyPayed ?? 0));
                    // Only a positive result becomes a manual discount. The percent is copied only
                    // for percent-type discounts.
                    if (discountSum > 0)
                    {
                        rperation.DiscountSource = DiscountSource.Manual;
                        rperation.CustomDiscountType = opr.DiscountType;
                        if (rperation.CustomDiscountType == DiscountType.Percent)
                            rperation.CustomDiscountAmount = opr.DiscountPercent;
                        rperation.DiscountSum = discountSum;
                    }
                }
                totalDiscount += rperation.DiscountSum ?? 0;
                sumLeftToPay += rperation.LeftToPay ?? 0;
                sumAlreadyPayed += rperation.AlreadyPayed ?? 0;
                receipt.Sales.Add(rperation);
            }
            // Totals are written only when they carry a value: a non-zero discount, and positive
            // left-to-pay or already-paid sums. Otherwise the receipt's defaults remain.
            if (totalDiscount > 0 || totalDiscount < 0)
                receipt.DiscountSum = totalDiscount;
            if (sumLeftToPay > 0)
                receipt.LeftToPay = sumLeftToPay;
            if (sumAlreadyPayed > 0)
                receipt.AlreadyPayed = sumAlreadyPayed;

            receipt.OrderDate = check.OrderDate;
            if (receipt.IsPartPayReceipt)
            {
                // Strips the part-payment prefix that MapReceiptToLANLARELCheck puts before the
                // comment, so a round trip gives back the user's text. If PartPayComment is "P",
                // then "P\nhello" becomes "hello".
                var partPayComment = receipt.PartPayComment;
                if (!string.IsNullOrEmpty(partPayComment))
                    receipt.Comment = (receipt.Comment ?? string.Empty).Replace(partPayComment + "\n", "");
            }
            return receipt;
        }

        /// <summary>
        /// Needs at least one payment. More than one gives PayedCombined; a single payment is
        /// classified by its form, and any other form gives Undefined.
        /// </summary>
        private static void ParsePaymentStatus(Receipt receipt)
        {
            if (receipt.Payments.Count > 1)
            {
                receipt.PaymentStatus = PaymentStatus.PayedCombined;
                return;
            }
            var pay = receipt.Payments.First();
            switch (pay.PaymentFormID)
            {
                case PaymentType.Card:
                    receipt.PaymentStatus = PaymentStatus.PayedWithCard;
                    break;
                case PaymentType.Cash:
                    receipt.PaymentStatus = PaymentStatus.PayedWithCash;
                    break;
                case PaymentType.PrePayment:
                    receipt.PaymentStatus = PaymentStatus.PayedPrepayment;
                    break;
                default:
                    receipt.PaymentStatus = PaymentStatus.Undefined;
                    break;
            }
        }
        /// <summary>
        /// Marks every receipt of the offline session as sent and drops its stored XML blob.
        /// Nothing is caught, so errors surface from Wait().
        /// </summary>
        public static void UpdateReceiptSentPrzAndDelXML(long oflSID)
        {
            Task.Run(async () =>
            {
                await DBConnect.GetConnectionAsync().ExecuteAsync(@"
					  update Receipt
					  set
					  SENT = 1, XMLBlob=null
					  where OFLSID = ? ", oflSID);
            }).Wait();
        }
        /// <summary>
        /// Does the same for the session's reports, limited to type 0 rows, the same filter
        /// GetZReport uses for Z reports.
        /// </summary>
        public static void UpdateZreportSentPrzAndDelXML(long oflSID)
        {
            Task.Run(async () =>
            {
                await DBConnect.GetConnectionAsync().ExecuteAsync(@"
					  update Report
					  set
					  SENT = 1, XML=null
					where OFLSID = ? and type=0", oflSID);

            }).Wait();
        }
        public static long? GetLastSendedToLANLARELOfflineOrderNum(long oflSID, long? nextOfflineLocalNumFromSrw)
        {
            long? ret = null;
            using (SQLiteConnection db = DBConnect.GetConnection())
            {
                // The last number the server has is one below its next offline number. A missing
                // or non-positive result skips the search and returns null. For example, oflSID 42
                // with next number 8 gives ordNum 7 and the search text "42.7.".
                var ordNum = nextOfflineLocalNumFromSrw.HasValue ? nextOfflineLocalNumFromSrw - 1 : 0;

                if (ordNum > 0)
                {
                    var strFnd = String.Format("{0}.{1}.", oflSID, ordNum);
                    // Searches fiscalised receipts of the session whose fiscal number contains
                    // that text, then fiscalised reports, and returns the matching document's
                    // local order number.
                    ret = db.Table<Receipt>().Where(r => r.OflsID == oflSID && r.Status == DocumentStatus.Fiscalised && r.FiscalNumber.Contains(strFnd)).FirstOrDefault()?.Ordernum;
                    if (!ret.HasValue)
                        ret = db.Table<Report>().Where(r => r.OFLSID == oflSID && r.Status == DocumentStatus.Fiscalised && r.OrderTaxNum.Contains(strFnd)).FirstOrDefault()?.OrderNum;
                }

            }
            return ret;
        }
        public static void FoseCloseOfflSIDUpdateReceiptSentPrzAndDelXML(long oflSID, long? nextOfflineLocalNumFromSrw)
        {
            Task.Run(async () =>
            {
                // Documents numbered above the last one the server confirmed are set to status 5
                // and detached from the session. When no confirmed number is found, the number
                // condition is left off and every receipt of the session is changed. A confirmed
                // local number of 120 limits the update to ORDERNUM > 120.
                long? ordNum = GetLastSendedToLANLARELOfflineOrderNum(oflSID, nextOfflineLocalNumFromSrw);
                await DBConnect.GetConnectionAsync().ExecuteAsync(@"
					  update Receipt
					  set
					  STATUS = 5, OFLSID = NULL
					  where OFLSID = ? " + ((ordNum != null) ? $" AND ORDERNUM>{ordNum} " : "") + " ", oflSID);
            }).Wait();
        }
        /// <summary>
        /// Same as the receipt variant, for the session's type 0 reports.
        /// </summary>
        public static void FoseCloseOfflSIDUpdateZreportSentPrzAndDelXML(long oflSID, long? nextOfflineLocalNumFromSrw)
        {
            Task.Run(async () =>
            {
                long? ordNum = GetLastSendedToLANLARELOfflineOrderNum(oflSID, nextOfflineLocalNumFromSrw);
                await DBConnect.GetConnectionAsync().ExecuteAsync(@"
					  update Report
					  set
					  STATUS = 5, OFLSID=NULL
					where OFLSID = ? and type=0 " + ((ordNum != null) ? $" AND OrderNUM >{ordNum} " : "") + " ", oflSID);

            }).Wait();
        }
        public static void UpdateCheckXml(LANLARELCheck check, bool zRep = false)
        {
            // For a check, the receipt is loaded by DBId; for a Z report, the report is found by
            // the check's ShiftId. A missing record leaves the database unchanged.
            if (!zRep)
            {
                var rcService = ServiceLocator.Get<IReceiptEngine>();
                var rec = rcService.GetRecord(check.DBId);
                if (rec != null)
                {
                    rec.XMLBlob = check.XML;
                    rcService.UpdateRecord(rec);
                }
            }
            else
            {
                var rdEngine = ServiceLocator.Get<IReportEngine>();

                var rd = rdEngine.GetReportByShiftID(check.ShiftId, ReportType.ZReport);
                if (rd != null)
                {
                    rd.XML = check.XML;
                    rdEngine.UpdateRecord(rd);
                }
            }
        }

        public static Report GetZReport(Guid shiftID)
        {
            using (SQLiteConnection db = DBConnect.GetConnection())
            {
                SQLiteCommand sq = new SQLiteCommand(db);

                // A cheap existence check runs first. When the shift has no type 0 report, null is
                // returned without asking the report engine. The connection is closed before the
                // engine is called.
                sq.CommandText = @"select SHIFTID
                             from REPORT
                             where SHIFTID = @UID AND TYPE=0";
                sq.SetParamValue("UID", shiftID);

                if (sq.ExecuteScalar<Guid>() == Guid.Empty)
                    return null;
            }

            var repEngine = ServiceLocator.Get<IReportEngine>();
            return repEngine.GetReportByShiftID(shiftID, ReportType.ZReport);
        }

        /// <summary>
        /// Заново расчитать со										
        /// </summary>
        /// <param name="localReport"></param>
        /// <param name="serverRateSummary"></param>
        /// <returns></returns>
        public static void ReassignTurnover(Report localReport, LANLARELCheckDocumentSubType subType, Rate rate, ReceiptRate serverRateSummary)
        {
            // Finds the locally computed summary with the same receipt subtype and an equal rate,
            // as decided by Rate.Equals.
            var localSummary = localReport.RateSummaries.Where(r => r.ReceiptType == subType && r.Rate.Equals(rate)).FirstOrDefault();
            if (localSummary != null)
            {
                // When the local TotalTurnover equals the server's Turnover, the server summary
                // takes the local Turnover, DiscountSum and RemovedTaxes, keeping the total but
                // splitting it as calculated locally. For example, server Turnover 110 against
                // local TotalTurnover 110 and local Turnover 100 sets the server Turnover to 100.
                // On a mismatch, the server values stay.
                if (localSummary.TotalTurnover == serverRateSummary.Turnover)
                {
                    serverRateSummary.Turnover = localSummary.Turnover;
                    serverRateSummary.DiscountSum = localSummary.DiscountSum;
                    serverRateSummary.RemovedTaxes = localSummary.RemovedTaxes;
                }
            }
        }
        public static Report FillZReport(Report report, ShiftTotals totals)
        {
            // Fills the given report from the server's shift totals and returns the same instance.
            report.OrderLast = 0;
            report.ServiceInput = (decimal)totals.ServiceInput;
            report.ServiceOutput = (decimal)totals.ServiceOutput;
            IReportEngine reportEngine = ServiceLocator.Get<IReportEngine>();

            Report forCalc = new Report();
            // forCalc is a scratch report that the engine fills with locally calculated taxes for
            // the shift. It is used only to align the server summaries in ReassignTurnover and is
            // never returned.
            reportEngine.CalculateTaxes(report.ShiftId, forCalc);

            if (totals.Real != null)
            {
                report.SumReal = (decimal)totals.Real.Sum;
                report.OrderCount = totals.Real.OrdersCount;

                if (totals.Real.PayForm != null)
                    foreach (var payForm in totals.Real.PayForm)
                    {
                        HandleReportPayment(payForm, report, LANLARELCheckDocumentSubType.CheckGoods);
                    }

                if (totals.Real.Tax != null)
                {
                    // TaxSumReal is reset only when tax lines are present, then accumulated. Each
                    // line is also appended to RateSummaries.
                    report.TaxSumReal = 0;
                    foreach (var t in totals.Real.Tax)
                    {
                        Rate tax = new Rate
                        {
                            TypeID = (RateType)t.Type,
                            Letter = t.Letter,
                            Amount = (decimal)t.Prc,
                        };

                        ReceiptRate curTax = new ReceiptRate(tax, LANLARELCheckDocumentSubType.CheckGoods);
                        curTax.Turnover = (decimal)t.Turnover;
                        // A zero source sum from the server leaves SourceSum null.
                        if (t.SourceSum != 0)
                            curTax.SourceSum = (decimal?)t.SourceSum;
                        curTax.Sum = (decimal)t.Sum;
                        report.TaxSumReal += curTax.Sum;
                        report.RateSummaries.Add(curTax);

                        ReassignTurnover(forCalc, LANLARELCheckDocumentSubType.CheckGoods, tax, curTax);
                    }
                }
            }
            if (totals.Ret != null)
            {
                // Returns repeat the sales handling, but under the CheckReturn subtype, filling
                // SumRet, OrderExpCount and TaxSumRet.
                report.SumRet = (decimal)totals.Ret.Sum;
                report.OrderExpCount = totals.Ret.OrdersCount;
                if (totals.Ret?.Tax != null)
                {
                    report.TaxSumRet = 0;
                    foreach (var t in totals.Ret.Tax)
                    {
                        Rate tax = new Rate
                        {
                            TypeID = (RateType)t.Type,
                            Letter = t.Letter,
                            Amount = (decimal)t.Prc,
                        };

                        ReceiptRate curTax = new ReceiptRate(tax, LANLARELCheckDocumentSubType.CheckReturn);
                        curTax.Turnover = (decimal)t.Turnover;
                        if (t.SourceSum != 0)
                            curTax.SourceSum = (decimal?)t.SourceSum;
                        curTax.Sum = (decimal)t.Sum;
                        report.TaxSumRet += curTax.Sum;
                        report.RateSummaries.Add(curTax);
                        ReassignTurnover(forCalc, LANLARELCheckDocumentSubType.CheckReturn, tax, curTax);
                    }
                }

                if (totals.Ret.PayForm != null)
                    foreach (var payForm in totals.Ret.PayForm)
                    {
                        HandleReportPayment(payForm, report, LANLARELCheckDocumentSubType.CheckReturn);
                    }
            }
            return report;
        }

        static void HandleReportPayment(ShiftTotalsPayForm payForm, Report report, LANLARELCheckDocumentSubType subType)
        {
            // int.Parse throws when PayFormCode is not numeric, and the exception passes through
            // FillZReport to its caller.
            int formId = int.Parse(payForm.PayFormCode);
            PaymentSubType? pst = null;
            // Prepayment lines get the certificate subtype by the same form-name rule as
            // MapLANLARELCheckToReceipt; other forms get no subtype.
            if (formId == (int)PaymentType.PrePayment)
            {
                if (string.Compare(payForm.PayFormName, "СЕРТИФІКАТ", StringComparison.OrdinalIgnoreCase) == 0)
                    pst = PaymentSubType.Certificate;
                else
                    pst = PaymentSubType.None;
            }
            ReceiptPay repPay = new ReceiptPay((PaymentType)formId, pst, subType);
            repPay.TotalSum = (decimal)payForm.Sum;
            // A non-empty server form name is kept as the alternative display name.
            if (!string.IsNullOrEmpty(payForm.PayFormName))
                repPay.PaymentFormAlterName = payForm.PayFormName;
            report.Payments.Add(repPay);
        }

        /// <summary>
        /// Returns the offline session ID stored for the register, or 0 when there is no row or the
        /// value is not positive.
        /// </summary>
        public static long IsRROInfoOfflSessionPresent(long rroID)
        {
            long retVal = 0;
            using (SQLiteConnection db = DBConnect.GetConnection())
            {
                SQLiteCommand sq = new SQLiteCommand(db);

                sq.CommandText = @"select ID
                      from OFFLINE_SESSION_INFO
                      where RROID = @ID";
                sq.SetParamValue("ID", rroID);
                var val = sq.ExecuteScalar<long>();
                if (val > 0)
                    retVal = val;
            }
            return retVal;
        }
        static public void SetRROState(long rroID, CmdCashRegisterStateResp state)
        {
            // The ownership check runs first, so an exception from it stops the method before
            // anything is written.
            LANLARELApi.ThrowIfRROUsedAnotherUserOffline(rroID);
            // The whole state is stored as JSON in RROSTATE, next to the separate counter columns.
            var strStt = JsonConvert.SerializeObject(state);
            Task.Run(async () =>
            {
                var conn = DBConnect.GetConnectionAsync();
                // This lookup opens its own connection inside the task, and its result decides
                // between update and insert.
                var offSesId = IsRROInfoOfflSessionPresent(rroID);
                if (offSesId != 0)
                {
                    if (state.OfflineSessionId != null && offSesId != state.OfflineSessionId)
                    {
                        Logger.LogInfo($"Отримано новий OfflineSessionId = {state.OfflineSessionId} та OfflineSeed = {state.OfflineSeed}");
                    }
                    // The update rewrites every counter and the JSON. When the new state has no
                    // session ID, the existing ID is kept.
                    await conn.ExecuteAsync(@"update OFFLINE_SESSION_INFO
                         set NEXTLOCALNUM = ?,
                         SEED = ?,
                         NEXTOFFLINELOCALNUM = ?,
                         DURATION = ?,
                         MONTHLYDURATION = ?,
                         RROSTATE = ?,
                         ID = ?
                         where RROID = ? ", state.NextLocalNum, state.OfflineSeed, state.OfflineNextLocalNum, state.OfflineSessionDuration,
                        state.OfflineSessionsMonthlyDuration, strStt, state.OfflineSessionId == null ? offSesId : state.OfflineSessionId, rroID);
                }
                else
                {
                    try
                    {
                        // Before inserting, any row with the same session ID is deleted, whichever
                        // register it belongs to. Without a session ID, the current tick count is
                        // used as the ID. Errors from the delete or insert are ignored.
                        if (state.OfflineSessionId != null)
                        {
                            await conn.ExecuteAsync(@"delete from OFFLINE_SESSION_INFO where ID = ?", state.OfflineSessionId);
                        }
                        await conn.ExecuteAsync(@"
                            insert into OFFLINE_SESSION_INFO (ID, RROID,SEED, NEXTLOCALNUM, NEXTOFFLINELOCALNUM, DURATION, MONTHLYDURATION, RROSTATE)
                            values (?, ?, ?, ?, ?, ?, ?, ?)",
                            state.OfflineSessionId == null ? DateTime.Now.Ticks : state.OfflineSessionId,
                            rroID, state.OfflineSeed, state.NextLocalNum,
                            state.OfflineNextLocalNum, state.OfflineSessionDuration,
                            state.OfflineSessionsMonthlyDuration,
                            strStt
                       );
                    }
                    catch
                    {

                    }
                }
            }).Wait();
            // The in-memory counters are updated after the database write; a missing offline
            // number becomes 1.
            LANLARELApi.SetNextCheckNum(state.NextLocalNum);
            LANLARELApi.SetNextOfflineCheckNum(state.OfflineNextLocalNum ?? 1);
        }

        /// <summary>
        /// A null session ID matches no row, because ID = NULL is never true in SQL, so the update
        /// then changes nothing.
        /// </summary>
        public static void SetNextLocalNum(long? offlineSessionId, long nextLocalNum)
        {
            Task.Run(async () =>
            {
                await DBConnect.GetConnectionAsync().ExecuteAsync(@"
                    update OFFLINE_SESSION_INFO
                    set NEXTLOCALNUM = ?
                    where ID = ?", nextLocalNum, offlineSessionId);
            }).Wait();
        }
        /// <summary>
        /// Like SetNextLocalNum: only the NEXTOFFLINELOCALNUM column changes, and a null session ID
        /// updates no row.
        /// </summary>
        public static void SetNextOfflineLocalNum(long? offlineSessionId, long? nextOfflineLocalNum)
        {
            Task.Run(async () =>
            {
                await DBConnect.GetConnectionAsync().ExecuteAsync(@"
                      update OFFLINE_SESSION_INFO
                      set NEXTOFFLINELOCALNUM = ?
                      where ID = ?", nextOfflineLocalNum, offlineSessionId);
            }).Wait();
        }


        public static CmdCashRegisterStateResp GetRROState(long RroID)
        {
            // Returns null when the register has no row or the query fails. With several rows, the
            // last one read wins. The return inside the lambda only leaves the lambda.
            CmdCashRegisterStateResp ret = null;
            Task.Run(async () =>
            {
                try
                {
                    var lst = await DBConnect.GetConnectionAsync().QueryAsync<DFSRROState>(@"select ID, RROID, SEED, NEXTLOCALNUM,
                                        NEXTOFFLINELOCALNUM, DURATION,
                                        MONTHLYDURATION, RROSTATE
                      from OFFLINE_SESSION_INFO
                      where RROID = ?", RroID);

                    if (lst != null)
                    {
                        foreach (var x in lst)
                        {
                            ret = TransformRRoState(x);
                        }
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
            }).Wait();
            return ret;
        }
        public static CmdCashRegisterStateResp TransformRRoState(DFSRROState rdr)
        {
            CmdCashRegisterStateResp JState = null;
            // The JSON snapshot is preferred. Invalid JSON is treated like a missing snapshot, and
            // the state is rebuilt from the session ID, seed and duration columns.
            var RROSTATE = rdr.RROSTATE;
            if (RROSTATE != null)
            {
                try
                {
                    JState = JsonConvert.DeserializeObject<CmdCashRegisterStateResp>(RROSTATE);
                }
                catch (Exception)
                {
                    JState = null;
                }
            }
            if (JState == null)
            {
                JState = new CmdCashRegisterStateResp()
                {
                    OfflineSessionId = rdr.ID,
                    OfflineSeed = rdr.SEED,
                    OfflineSessionDuration = rdr.DURATION,
                    OfflineSessionsMonthlyDuration = rdr.MONTHLYDURATION
                };
            }
            // The counters always come from their own columns, because SetNextLocalNum and
            // SetNextOfflineLocalNum update those columns and not the JSON.
            JState.NextLocalNum = rdr.NEXTLOCALNUM;
            JState.OfflineNextLocalNum = rdr.NEXTOFFLINELOCALNUM;
            return JState;
        }

        /// <summary>
        /// Stores a document number for the session; GetDocNumToCheck reads it back and returns 0
        /// when there is no row.
        /// </summary>
        public static void SetDocNumToCheck(long? sessionId, long num)
        {
            Task.Run(async () =>
            {
                await DBConnect.GetConnectionAsync().ExecuteAsync(@"
                      update OFFLINE_SESSION_INFO
                      set
                      DOCNUMTOCHECK = ?
                      where ID = ?", num, sessionId);
            }).Wait();
        }

        public static long GetDocNumToCheck(long? sessionId)
        {
            long ret = 0;
            using (SQLiteConnection db = DBConnect.GetConnection())
            {
                SQLiteCommand sq = new SQLiteCommand(db);

                sq.CommandText = @"select DOCNUMTOCHECK
                      from OFFLINE_SESSION_INFO
                      where ID = @ID";
                sq.SetParamValue("ID", sessionId);
                ret = sq.ExecuteScalar<long>();
            }
            return ret;
        }

        public static Guid? GetUIDToBeginOfflineCheck(long? sessionId)
        {
            using (SQLiteConnection db = DBConnect.GetConnection())
            {
                SQLiteCommand sq = new SQLiteCommand(db);

                // Finds the session's offline-begin receipt (type 102), ignoring status 5
                // documents. Guid.Empty means none.
                sq.CommandText = @"select ID UID
                      from Receipt
                      where OFLSID = @OFLSID and DOCTYPE=102 AND Status<>5";
                sq.SetParamValue("OFLSID", sessionId);


                return sq.ExecuteScalar<Guid>();
            }
        }
        /// <summary>
        /// Same lookup as GetUIDToBeginOfflineCheck, returning the date. The DateTime result is
        /// lifted into DateTime?, so no match gives the default DateTime, not null.
        /// </summary>
        public static DateTime? GetDateBeginOfflineCheck(long? sessionId)
        {
            using (SQLiteConnection db = DBConnect.GetConnection())
            {
                SQLiteCommand sq = new SQLiteCommand(db);

                sq.CommandText = @"select OrderDate 
                      from Receipt
                      where OFLSID = @OFLSID and DOCTYPE=102 AND Status<>5";
                sq.SetParamValue("OFLSID", sessionId);


                return sq.ExecuteScalar<DateTime>();
            }
        }
        /// <summary>
        /// Latest offline-begin date for the register and user, counting only receipts whose
        /// session row belongs to the same register.
        /// </summary>
        public static DateTime? GetDateBeginOfflineCheckByRRO(long rroId, string userID)
        {
            using (SQLiteConnection db = DBConnect.GetConnection())
            {
                SQLiteCommand sq = new SQLiteCommand(db);

                sq.CommandText = @"select Max(OrderDate) 
                      from Receipt rc
                      inner join Shift sh on rc.ShiftId=sh.ID
                      inner join OFFLINE_SESSION_INFO ofl on ofl.id=rc.OFLSID AND sh.RROID=ofl.RROID
                      where sh.RroId = @RROID and DOCTYPE=102 and sh.UserId=@USERID AND rc.Status<>5";
                sq.SetParamValue("RROID", rroId);
                sq.SetParamValue("USERID", userID);


                return sq.ExecuteScalar<DateTime>();
            }
        }
        /// <summary>
        /// Latest offline-end (type 103) date for the register and user. Unlike the begin variant,
        /// it has no session join.
        /// </summary>
        public static DateTime? GetDateEndOfflineCheckByRRO(long rroId, string userID)
        {
            using (SQLiteConnection db = DBConnect.GetConnection())
            {
                SQLiteCommand sq = new SQLiteCommand(db);

                sq.CommandText = @"select Max(OrderDate) 
                      from Receipt rc
                      inner join Shift sh on rc.ShiftId=sh.ID
                      where sh.RroId = @RROID and DOCTYPE=103 and sh.UserId=@USERID AND rc.Status<>5";
                sq.SetParamValue("RROID", rroId);
                sq.SetParamValue("USERID", userID);


                return sq.ExecuteScalar<DateTime>();
            }
        }
        /// <summary>
        /// Same as the user variant without the user filter: latest offline-begin date on the
        /// register among receipts whose session row matches the register.
        /// </summary>
        public static DateTime? GetDateBeginOfflineCheckByRRO(long rroId)
        {
            using (SQLiteConnection db = DBConnect.GetConnection())
            {
                SQLiteCommand sq = new SQLiteCommand(db);

                sq.CommandText = @"select Max(OrderDate) 
                      from Receipt rc
                      inner join Shift sh on rc.ShiftId=sh.ID
                      inner join OFFLINE_SESSION_INFO ofl on ofl.id=rc.OFLSID AND sh.RROID=ofl.RROID
                      where sh.RroId = @RROID and DOCTYPE=102 AND rc.Status<>5";
                sq.SetParamValue("RROID", rroId);

                return sq.ExecuteScalar<DateTime>();
            }
        }
        /// <summary>
        /// Register-wide latest type 102 date without the session join, so receipts whose session
        /// row no longer exists still count.
        /// </summary>
        public static DateTime? GetLastDateBeginOfflineCheckByRRO(long rroId)
        {
            using (SQLiteConnection db = DBConnect.GetConnection())
            {
                SQLiteCommand sq = new SQLiteCommand(db);

                sq.CommandText = @"select Max(OrderDate) 
                      from Receipt rc
                      inner join Shift sh on rc.ShiftId=sh.ID
                      where sh.RroId = @RROID and DOCTYPE=102 AND rc.Status<>5";
                sq.SetParamValue("RROID", rroId);

                return sq.ExecuteScalar<DateTime>();
            }
        }
        /// <summary>
        /// End-document counterpart of GetLastDateBeginOfflineCheckByRRO: latest type 103 date on
        /// the register, excluding status 5.
        /// </summary>
        public static DateTime? GetLastDateEndOfflineCheckByRRO(long rroId)
        {
            using (SQLiteConnection db = DBConnect.GetConnection())
            {
                SQLiteCommand sq = new SQLiteCommand(db);

                sq.CommandText = @"select Max(OrderDate) 
                      from Receipt rc
                      inner join Shift sh on rc.ShiftId=sh.ID
                      where sh.RroId = @RROID and DOCTYPE=103 AND rc.Status<>5";
                sq.SetParamValue("RROID", rroId);

                return sq.ExecuteScalar<DateTime>();
            }
        }
        /// <summary>
        /// Returns the non-null discount sums of the shift's receipts dated up to and including
        /// dtEnd, or an empty list when there are none.
        /// </summary>
        public static List<decimal?> GetDiscountSumByShift(Guid shiftId, DateTime dtEnd)
        {
            using (SQLiteConnection db = DBConnect.GetConnection())
            {
                var lst = db.Query<Receipt>("select DiscountSum from Receipt where ShiftID = ? and OrderDate<=? and DiscountSum not null", shiftId, dtEnd);

                return lst?.Count > 0 ? lst.Select(x => x.DiscountSum).ToList() : new List<decimal?>();
            }
        }

        /// <summary>
        /// Stored as 1 or 0; NeedSendOfflineData treats any non-zero value as pending.
        /// </summary>
        public static void SetStartSend(long? sessionId, bool startSend)
        {
            Task.Run(async () =>
            {
                await DBConnect.GetConnectionAsync().ExecuteAsync(@"
                      update OFFLINE_SESSION_INFO
                      set
                      STARTSEND = ?
                      where ID = ?", startSend ? 1 : 0, sessionId);
            }).Wait();
        }
        public static List<StoredDoc> GetDocsToPack(long localNum, long FiscalNumberRRO, long offlSesId, out Guid? stopOnZRepUid, out long stopOnZRepLocalNum)
        {
            // The out values default to null and 0, meaning no stop point was reached.
            stopOnZRepUid = null;
            stopOnZRepLocalNum = 0;
            var rroEngine = ServiceLocator.Get<IRroEngine>();
            List<StoredDoc> lst = new List<StoredDoc>();
            using (SQLiteConnection db = DBConnect.GetConnection())
            {
                SQLiteCommand sq = new SQLiteCommand(db);

                // Receipts are class 0, and Z reports are class 1 with document type 0. Both must
                // be unsent, belong to the offline session (IFNULL maps a missing session to 0),
                // have a number of at least localNum, have status 1 or 3, and be on the given
                // register.
                sq.CommandText = @"
                          select 0 DOCCLASS, DOCTYPE, DOCSUBTYPE, ORDERNUM, Receipt.ID UID, XMLBlob XML, ShiftID
                          from Receipt
                          left join Shift sh on ShiftID=sh.ID
                          where ordernum >= @NUM
                          and IFNULL(sent,0) = 0 AND IFNULL(OFLSID,0)=@OFLSID AND STATUS in (1,3)
                          and sh.RROID = @RROID
                          union
                          select 1 DOCCLASS, 0 DOCTYPE, 0, ORDERNUM, Report.ID UID, XML, ShiftID
                          from REPORT
                          left join Shift sh on ShiftID=sh.ID
                          where ordernum >= @NUM
                           and IFNULL(sent,0) = 0 AND IFNULL(OFLSID,0)=@OFLSID
                          and sh.RROID = @RROID AND REPORT.TYPE=0 AND STATUS in (1,3)
                          order by ORDERNUM";
                sq.SetParamValue("NUM", localNum);
                sq.SetParamValue("RROID", FiscalNumberRRO);
                sq.SetParamValue("OFLSID", offlSesId);



                List<LANLARELDocToPack> rdr = sq.ExecuteQuery<LANLARELDocToPack>();
                if (rdr != null)
                {
                    // Rows are walked by number. The first Z report without XML ends the walk and
                    // reports its shift ID and number, and nothing after it is returned. For
                    // example, receipt 10, Z report 11 without XML and receipt 12 return only 10,
                    // with stop number 11.
                    foreach (var rdOrd in rdr.OrderBy(rdOrd => rdOrd.ORDERNUM))
                    {
                        var uid = rdOrd.UID;
                        LANLARELDocumentClass docClass = (LANLARELDocumentClass)rdOrd.DOCCLASS;
                        LANLARELCheckDocumentType checkType = (LANLARELCheckDocumentType)(int)rdOrd.DOCTYPE;
                        var XML = rdOrd.XML;
                        if (docClass == LANLARELDocumentClass.ZRep && (XML == null || XML.Length == 0))
                        {
                            stopOnZRepUid = rdOrd.ShiftID;
                            stopOnZRepLocalNum = rdOrd.ORDERNUM;
                            break;
                        }
                        var storeDoc = new StoredDoc()
                        {
                            UID = uid,
                            DocClass = docClass,
                            CheckDocType = checkType,
                            XML = XML,
                            ORDERNUM = rdOrd.ORDERNUM,

                        };
                        lst.Add(storeDoc);
                    }
                }
            }
            return lst;
        }

        public static long GetLastOrderNum(long cashRegNum)
        {
            long retLocalNum = 0;

            using (SQLiteConnection db = DBConnect.GetConnection())
            {
                SQLiteCommand sq = new SQLiteCommand(db);

                // Each branch gives the highest status 1 number for the register. Sorting
                // descending puts the larger first, and SQLite places NULL last in descending
                // order, so a branch without rows does not hide the other. Receipts up to 40 and a
                // report at 41 give 41; no rows at all give 0.
                sq.CommandText = @"
                          select Max(rc.ORDERNUM) ORDERNUM
                          from Receipt rc
                          left join Shift sh on rc.ShiftID=sh.ID
                           where sh.RROID = @CASHREGISTERNUM and rc.status = 1
                          union
                          select Max(zr.ORDERNUM)
                          from REPORT zr
                          left join Shift sh on zr.ShiftID=sh.ID
                          where sh.RROID = @CASHREGISTERNUM AND zr.TYPE=0 AND zr.Status = 1
                          
                          order By ORDERNUM desc";
                sq.SetParamValue("CASHREGISTERNUM", cashRegNum);
                retLocalNum = sq.ExecuteScalar<long>();
            }
            return retLocalNum;
        }
        public static long GetRroIDIfNeedSendOfflineDataByUser(string userId)
        {
            using (SQLiteConnection db = DBConnect.GetConnection())
            {
                SQLiteCommand sq = new SQLiteCommand(db);

                // Largest register ID among the user's shifts that have receipts in an offline
                // session of that register whose next offline number is above 1; NULL counts as 1.
                // Returns 0 when there is none.
                sq.CommandText = @"select MAx(sh.RROID) ID
                        from Receipt rc
                        inner join Shift sh on rc.ShiftID=sh.ID
                        inner join OFFLINE_SESSION_INFO ofs on (ofs.RROID=sh.RROID and ofs.ID=rc.OFLSID)
                        where sh.UserID = @USERID and ifnull(NEXTOFFLINELOCALNUM,1)>1 
                        order by ordernum desc";
                sq.SetParamValue("USERID", userId);
                return sq.ExecuteScalar<long>();
            }
        }
        public static bool NeedSendOfflineData(long? sessionId)
        {
            using (SQLiteConnection db = DBConnect.GetConnection())
            {
                SQLiteCommand sq = new SQLiteCommand(db);

                // A set STARTSEND flag means sending is pending. Otherwise the session's
                // highest-numbered receipt decides, and sending is needed unless that receipt is
                // an OfflineEnd document.
                sq.CommandText = @"select STARTSEND
                        from OFFLINE_SESSION_INFO
                        where ID = @ID";
                sq.SetParamValue("ID", sessionId);
                if (sq.ExecuteScalar<int>() != 0)
                    return true;
                else
                {
                    SQLiteCommand sqq = new SQLiteCommand(db);

                    sqq.CommandText = @"select DOCTYPE
                        from Receipt
                        where OFLSID = @OFLSID
                        order by ordernum desc";
                    sqq.SetParamValue("OFLSID", sessionId);
                    return sqq.ExecuteScalar<int>() != (int)LANLARELCheckDocumentType.OfflineEnd;
                }
            }
        }
        public static void UpdateShiftId(Guid uid, Guid shiftId)
        {

            Task.Run(async () =>
            {
                // IFNULL turns a NULL shift into Guid.Empty, so the receipt is moved only when it
                // has no shift yet; a receipt already in a shift is left as it is.
                await DBConnect.GetConnectionAsync().ExecuteAsync(@"
                      update Receipt set SHIFTID = ?
                      where ID = ? AND ifnull(SHIFTID,?) = ?", shiftId, uid, Guid.Empty, Guid.Empty);
            }).Wait();
        }
        public static TaxObjectItem[] GetTaxObjectItemFromRRO(long rroID)
        {
            // Returns null when the register or its business unit is not found, or when an error
            // is logged. Otherwise it returns one item whose only transaction registrar is this
            // register.
            TaxObjectItem[] TaxItems = null;
            try
            {
                var buEngine = ServiceLocator.Get<IBusinessUnitEngine>();
                var firmEngine = ServiceLocator.Get<IFirmEngine>();
                var iRroEngine = ServiceLocator.Get<IRroEngine>();
                var rro = iRroEngine.GetRecord(rroID);
                if (rro != null)
                {
                    var bu = buEngine.GetRecord(rro.BusinessUnitID);
                    if (bu != null)
                    {
                        TaxItems = new TaxObjectItem[1];
                        var firm = firmEngine.GetRecord(bu.FirmID);
                        var taxItem = new TaxObjectItem()
                        {
                            Address = bu.Address,
                            Entity = bu.ID,
                            Name = bu.Name,
                            OrgName = firm.Name,
                            Tin = firm.EDRPOU.ToString(),
                            TransactionsRegistrars = new TransactionsRegistrarItem[1] { new TransactionsRegistrarItem() { NumFiscal = rro.FiscalNumber, NumLocal = rro.LocalNumber } }
                        };
                        // The IPN is set only when the firm has one.
                        if (!string.IsNullOrEmpty(firm.INN))
                            taxItem.Ipn = firm.INN;
                        TaxItems[0] = taxItem;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            return TaxItems;
        }

        public static TaxObjectItem[] GetTaxObjectItemsFromUser(string userID)
        {
            TaxObjectItem[] TaxItems = null;
            try
            {
                var buEngine = ServiceLocator.Get<IBusinessUnitEngine>();
                var firmEngine = ServiceLocator.Get<IFirmEngine>();
                var iRroEngine = ServiceLocator.Get<IRroEngine>();
                var bus = buEngine.GetBusinessUnitsByUserID(userID);
                TaxItems = new TaxObjectItem[bus.Count];
                int i = 0;
                int j = 0;
                Firm firm = null;
                List<Rro> rros = null;
                foreach (var bu in bus)
                {
                    // The firm is cached across iterations and reloaded only when a unit's firm
                    // differs from the previous unit's, so units listed together by firm need
                    // fewer lookups.
                    if (firm?.ID != bu.FirmID)
                        firm = firmEngine.GetRecord(bu.FirmID);
                    var taxItem = new TaxObjectItem()
                    {
                        Address = bu.Address,
                        Entity = bu.ID,
                        Name = bu.Name,
                        OrgName = firm.Name,
                        Tin = firm.EDRPOU.ToString()
                    };
                    if (!string.IsNullOrEmpty(firm.INN))
                        taxItem.Ipn = firm.INN;
                    // Only units with at least one register are placed in the array, each with one
                    // registrar entry per register.
                    rros = iRroEngine.GetRroByBusinessID(bu.ID);
                    if (rros.Count > 0)
                    {
                        var trgs = new TransactionsRegistrarItem[rros.Count];
                        j = 0;
                        foreach (var rro in rros)
                        {
                            trgs[j++] = new TransactionsRegistrarItem() { NumFiscal = rro.FiscalNumber, NumLocal = rro.LocalNumber };
                        }
                        taxItem.TransactionsRegistrars = trgs;
                        TaxItems[i++] = taxItem;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            return TaxItems;
        }

        public static bool CreateBusinesUnitRROAndUserByTaxObjectItems(TaxObjectItem[] data, string userID)
        {
            bool retVal = false;
            try
            {
                // Empty input raises an exception that the catch below logs, so neither the sync
                // nor the shift refresh runs.
                if (data == null || data.Length == 0)
                    throw new Exception("Користувач не зареєстрований на сервері ФСКО!");
                SyncFirmInfo(data, userID);
                var shiftEngine = ServiceLocator.Get<IShiftEngine>();
                // After syncing, stored shifts are refreshed from the firm and business-unit data.
                shiftEngine.UpdateShiftFirmAndBusinesUnitsPrm();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            return retVal;
        }

        public static void SyncFirmInfo(TaxObjectItem[] data, string userID)
        {
            long buID = 0;
            Logger.LogInfo("Початок виконання SyncFirmInfo: " + DateTime.Now.ToString());
            using (var connection = DBConnect.GetConnection())
            {
                // All inserts, updates and deletes run in one transaction. sqlite-net's
                // RunInTransaction rolls back when the action throws, so no part of a failed sync
                // is kept.
                connection.RunInTransaction(() =>
                {
                    // The user's existing register links are loaded first; links not met again in
                    // data are deleted at the end.
                    var oldRroUsers = connection.Table<RroUser>().Where(ru => ru.UserID == userID).ToList();
                    var syncedRroUsers = new HashSet<(long, string)>();
                    foreach (var tlm in data)
                    {
                        var ipn = tlm.Ipn;
                        if (string.IsNullOrWhiteSpace(tlm.Ipn))
                        {
                            ipn = String.Empty;
                        }

                        // A tax number that gives firm ID 0 is logged, and that tax object is
                        // skipped entirely, along with its units and registers.
                        var firmID = DataHelper.GetFirmIDByTin(tlm.Tin);
                        if (firmID == 0)
                        {
                            Logger.LogError("Невірний номер Tin");
                            continue;
                        }
                        var firm = connection.Table<Firm>().FirstOrDefault(f => f.ID == firmID);
                        if (firm == null)
                        {
                            //temp save firm
                            firm = new Firm()
                            {
                                ID = firmID,
                                Name = tlm.OrgName,
                                NameShort = tlm.OrgName,
                                EDRPOU = tlm.Tin,
                                INN = ipn,
                                IsFiz = tlm.SingleTax ? 1 : 0
                            };
                            Logger.LogInfo("Додавання до бази FIRM з ЄДРПОУ=" + firm.EDRPOU);
                            connection.Insert(firm);
                        }
                        else
                        {
                            // Compare returns the server value and raises changed when any field
                            // differs, so the row is written once, and only if something changed.
                            var changed = false;
                            firm.INN = Compare(firm.INN, ipn, ref changed);
                            firm.Name = Compare(firm.Name, tlm.OrgName, ref changed);
                            firm.NameShort = Compare(firm.NameShort, tlm.OrgName, ref changed);
                            firm.EDRPOU = Compare(firm.EDRPOU, tlm.Tin, ref changed);
                            firm.IsFiz = Compare(firm.IsFiz, tlm.SingleTax ? 1 : 0, ref changed);
                            if (changed)
                                connection.Update(firm);
                        }
                        buID = tlm.Entity;
                        var bsUnt = connection.Table<BusinessUnit>().FirstOrDefault(bu => bu.ID == buID);
                        if (bsUnt == null)
                        {
                            Logger.LogInfo("Нова ГО '" + tlm.Name + "'");
                            bsUnt = new BusinessUnit()
                            {
                                ID = buID,
                                Address = tlm.Address,
                                FullName = tlm.Name,
                                Name = tlm.Name,
                                FirmID = firmID
                            };
                            connection.Insert(bsUnt);
                        }
                        else
                        {
                            var changed = false;
                            bsUnt.Name = Compare(bsUnt.Name, tlm.Name, ref changed);
                            bsUnt.Address = Compare(bsUnt.Address, tlm.Address, ref changed);
                            bsUnt.FullName = Compare(bsUnt.FullName, tlm.Name, ref changed);
                            if (changed)
                                connection.Update(bsUnt);
                        }
                        var buUser = connection.Table<BusinessUnitUser>().Where(bu => bu.BusinessUnitID == bsUnt.ID && bu.UserID == userID).FirstOrDefault();
                        if (buUser == null)
                        {
                            buUser = new BusinessUnitUser()
                            {
                                ID = Guid.NewGuid(),
                                BusinessUnitID = bsUnt.ID,
                                UserID = userID
                            };
                            connection.Insert(buUser);
                        }
                        foreach (var rro in tlm.TransactionsRegistrars)
                        {
                            // Registers are looked up by an ID equal to the fiscal number. An
                            // existing register only has its business unit updated.
                            var _rro = connection.Table<Rro>().FirstOrDefault(r => r.ID == rro.NumFiscal);
                            if (_rro == null)
                            {
                                _rro = new Rro()
                                {
                                    FiscalNumber = rro.NumFiscal,
                                    LocalNumber = rro.NumLocal,
                                    Name = $"ПРРО №{rro.NumLocal}",
                                    BusinessUnitID = buID,
                                    CurrentState = CashRegisterState.Empty
                                };
                                connection.Insert(_rro);
                                Logger.LogInfo("Додавання до бази " + _rro.Name);
                            }
                            else
                            {
                                var changed = false;
                                _rro.BusinessUnitID = Compare(_rro.BusinessUnitID, buID, ref changed);
                                if (changed)
                                    connection.Update(_rro);
                            }
                            syncedRroUsers.Add((_rro.ID, userID));
                            if (oldRroUsers.Where(ru => ru.RroID == _rro.ID && ru.UserID == ru.UserID).Count() == 0)
                            {
                                var user_rro = new RroUser
                                {
                                    ID = Guid.NewGuid(),
                                    RroID = _rro.ID,
                                    UserID = userID
                                };
                                connection.Insert(user_rro);
                            }
                        }
                    }
                    // Removes the user's links to registers that the server data no longer lists
                    // for this user.
                    foreach (var rroUser in oldRroUsers)
                    {
                        if (!syncedRroUsers.Contains((rroUser.RroID, rroUser.UserID)))
                            connection.Delete(rroUser);
                    }
                });
            }
            Logger.LogInfo("Закінчення виконання SyncFirmInfo: " + DateTime.Now.ToString());
        }

        /// <summary>
        /// Never clears changed, so one flag collects the result of several calls. After
        /// Compare("a","a") and Compare("a","b") the flag is true, and the second call returns "b".
        /// </summary>
        private static T Compare<T>(T leftSide, T rightSide, ref bool changed)
        {
            if (!EqualityComparer<T>.Default.Equals(leftSide, rightSide))
                changed = true;
            return rightSide;
        }
    }

}
