/*
 * Builds shift reports from fiscalised receipt rows in the local SQLite database, and stores,
 * loads and lists them. FillReport assembles a report in steps: it sums payment rows per receipt
 * subtype, payment form and payment subtype, calls CalculateTaxes to merge per-rate tax rows,
 * counts receipts and finds the highest order number, and finally takes the service totals from
 * GetServiceSum. InsertRecord writes the report row and then its payment and rate children, each
 * stamped with the report's ID. The single-report getters attach those children, plus the shift,
 * register and firm, through GetReportData, while the list queries return lightweight Report
 * projections. Connections are opened per call rather than shared, and most methods turn
 * unexpected errors into SQLiteMessageException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VELVARIA.LANLAREL;
using VELVARIA.Core.Models;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Utils;
using SQLite;

namespace VELVARIA.Core.DataAccess.Engines
{
    public class ReportEngine : IReportEngine
    {
        /// <summary>
        /// rateEngine is used only by InsertRecord to resolve missing rate IDs, and the two generic
        /// engines insert the payment and rate children of a saved report.
        /// </summary>
        private IRateEngine rateEngine;
        private IGenericEngine<ReceiptPay> receiptPayEngine;
        private IGenericEngine<ReceiptRate> receiptRateEngine;

        /// <summary>
        /// The certificate list is fetched once per instance as a field initializer, which runs
        /// before the constructor body. Construction therefore depends on ServiceLocator resolving
        /// ICertificateEngine, and GetReportsHistory sees only the certificates returned at that
        /// moment.
        /// </summary>
        public List<Certificate> Certif = ServiceLocator.Get<ICertificateEngine>().GetAllLastActualCertificates();

        public ReportEngine(IRateEngine rateEngine, IGenericEngine<ReceiptPay> receiptPayEngine, IGenericEngine<ReceiptRate> receiptRateEngine)
        {
            this.rateEngine = rateEngine;
            this.receiptPayEngine = receiptPayEngine;
            this.receiptRateEngine = receiptRateEngine;
        }
        /// <summary>
        /// Returns one shift's fiscalised service totals through two out values. Each value stays
        /// null when the shift has no receipt of that subtype, and becomes 0 rather than null when
        /// such receipts exist but all their sums are null.
        /// </summary>
        public void GetServiceSum(Guid shiftID, out decimal? serviceInput, out decimal? serviceOutput)
        {
            // Out parameters must be assigned before return, and null here marks that no row of
            // this subtype was found.
            serviceInput = null;
            serviceOutput = null;
            using (SQLiteConnection db = DBConnect.GetConnection())
            {
                SQLiteCommand cmd = new SQLiteCommand(db)
                {
                    CommandText = $@"select DOCSUBTYPE, SUM(C.Sum) TOTALSUM                       
                    from Receipt C 
                    where SHIFTID = @SHIFTID 
                    AND C.DOCTYPE = 0 AND C.DOCSUBTYPE IN ( 2, 4 ) 
                    AND C.STATUS = {(int)DocumentStatus.Fiscalised}
                    group by DOCSUBTYPE"
                };
                // The shift ID is bound as a named parameter, while the status code is written
                // into the SQL text as an integer constant.
                cmd.SetParamValue("SHIFTID", shiftID);
                foreach (LANLARELChecTaxZ serviceRow in cmd.ExecuteQuery<LANLARELChecTaxZ>())
                {
                    LANLARELCheckDocumentSubType subType = (LANLARELCheckDocumentSubType)serviceRow.DOCSUBTYPE;
                    // Rows are grouped by subtype, so each subtype appears at most once and each
                    // out value is assigned at most once in this loop.
                    if (subType == LANLARELCheckDocumentSubType.ServiceDeposit)
                    {
                        serviceInput = serviceRow.TOTALSUM ?? 0;
                    }
                    else if (subType == LANLARELCheckDocumentSubType.ServiceIssue)
                    {
                        serviceOutput = serviceRow.TOTALSUM ?? 0;
                    }
                }
            }
        }

        /// <summary>
        /// Fills the given report with one shift's totals by running two grouped queries on its own
        /// connection plus CalculateTaxes and GetServiceSum. Counters and service fields are reset
        /// first, but SumReal, SumRet, the tax totals, Payments and RateSummaries are added to as
        /// they stand. The report should therefore arrive without data for this shift, or its sums
        /// are counted twice.
        /// </summary>
        public void FillReport(Guid shiftId, Report report)
        {
            // These zeros are later replaced by GetServiceSum results, which may be null; they
            // remain only if an exception stops the method before that point.
            report.ServiceInput = 0;
            report.ServiceOutput = 0;
            report.OrderCount = 0;
            report.OrderExpCount = 0;
            report.OrderLast = 0;
            try
            {
                using (SQLiteConnection db = DBConnect.GetConnection())
                {
                    // The left join keeps receipts without payment rows; for those, the payment
                    // columns and the SUM are null, and the HasValue check below skips such
                    // groups. Document type codes 0 and 4 are both read here, while CalculateTaxes
                    // reads only type 0.
                    string sqlForPays =
                        @"select C.DOCSUBTYPE, 
                        P.PaymentFormID PAYMENTFORM, 
                        P.PaymentSubTypeID PAYSUBTYPE, 
                        SUM(P.TotalSum) TOTALSUM
                        
                        from Receipt C
                        left join RECEIPTPAY P on P.RECEIPTID = C.ID                         
                        where C.SHIFTID = ? AND C.DOCTYPE in (0,4) AND C.DOCSUBTYPE IN ( 0, 1 ) AND C.STATUS = ?
                        group by C.DOCSUBTYPE, PAYMENTFORM, PAYSUBTYPE";
                    // Positional ? parameters are bound in order: first the shift ID, then the
                    // fiscalised status code.
                    foreach (LANLARELChecPayZ che in db.Query<LANLARELChecPayZ>(sqlForPays, shiftId, (int)DocumentStatus.Fiscalised))
                    {
                        LANLARELCheckDocumentSubType docSubType = (LANLARELCheckDocumentSubType)che.DOCSUBTYPE;
                        PaymentType paymentType = che.PAYMENTFORM;
                        PaymentSubType? paymnetSubType = che.PAYSUBTYPE;
                        var sum = che.TOTALSUM;
                        if (sum.HasValue)
                        {
                            // Report-level sums stay null until a goods or return row is met. (x
                            // ?? 0) + sum starts them from zero, because adding to a null decimal?
                            // would leave the result null.
                            if (docSubType == LANLARELCheckDocumentSubType.CheckGoods)
                                report.SumReal = (report.SumReal ?? 0) + sum.Value;
                            else if (docSubType == LANLARELCheckDocumentSubType.CheckReturn)
                                report.SumRet = (report.SumRet ?? 0) + sum.Value;

                            // Payments are merged by the triple of payment form, payment subtype
                            // and receipt subtype. For example, an existing entry holding 100
                            // receives this row's 50 and becomes 150; when no entry matches, a new
                            // one is added.
                            var findPay = report.Payments.Where(p => p.PaymentFormID == paymentType && p.PaymentSubTypeID == paymnetSubType && p.ReceiptType == docSubType).FirstOrDefault();
                            if (findPay == null)
                            {
                                findPay = new ReceiptPay(paymentType, paymnetSubType, docSubType);
                                report.Payments.Add(findPay);
                            }
                            findPay.TotalSum += sum.Value;
                        }
                    }
                    // Tax summaries are computed before the order counts and service totals.
                    // CalculateTaxes opens its own connection while this one stays open.
                    CalculateTaxes(shiftId, report);

                    // Every subtype group can raise OrderLast, but only goods and return groups
                    // add to OrderCount and OrderExpCount.
                    string sqlOrderCount = @"select DOCSUBTYPE, count(*) ORDERCOUNT,
                            MAX(ORDERNUM) ORDERNUM,
                            SUM(PWNSUMISSUED) PWNSUMISSUED,
                            SUM(PWNSUMRECEIVED) PWNSUMRECEIVED
                        from Receipt C 
                        where SHIFTID = ?
                        AND (C.DOCTYPE = 0 OR C.DOCTYPE = 4) AND C.DOCSUBTYPE IN ( 0, 1, 2, 4 ) AND C.STATUS = ?
                        group by DOCSUBTYPE";

                    foreach (LANLARELCheckTotals check in db.Query<LANLARELCheckTotals>(sqlOrderCount, shiftId, (int)DocumentStatus.Fiscalised))
                    {
                        LANLARELCheckDocumentSubType docSubType = (LANLARELCheckDocumentSubType)check.DOCSUBTYPE;
                        if (docSubType == LANLARELCheckDocumentSubType.CheckReturn)
                        {
                            report.OrderExpCount += check.ORDERCOUNT;
                        }
                        if (docSubType == LANLARELCheckDocumentSubType.CheckGoods)
                        {
                            report.OrderCount += check.ORDERCOUNT;
                        }
                        // OrderLast ends as the largest ORDERNUM over all groups. Starting from 0,
                        // with group maxima of 12 and 15, it becomes 15.
                        int orderNum = check.ORDERNUM;
                        if (report.OrderLast < orderNum)
                            report.OrderLast = orderNum;
                    }
                    decimal? serviceInput;
                    decimal? serviceOutput;
                    // The service totals come from a separate query on another connection and may
                    // be null when the shift had no receipts of those subtypes.
                    this.GetServiceSum(shiftId, out serviceInput, out serviceOutput);
                    report.ServiceInput = serviceInput;
                    report.ServiceOutput = serviceOutput;
                    // The shift ID is filled in only when the report has none, so a report already
                    // bound to a shift keeps its ID even if it differs from shiftId.
                    if (report.ShiftId == Guid.Empty)
                        report.ShiftId = shiftId;
                }
            }
            catch (SQLiteMessageException)
            {
                // Exceptions that are already SQLiteMessageException are rethrown unchanged so
                // they are not wrapped twice; any other error is wrapped, with itself as the inner
                // exception.
                throw;
            }
            catch (Exception ex)
            {
                throw new SQLiteMessageException(ex.Message, ex);
            }

        }

        /// <summary>
        /// Merges one shift's per-rate tax rows for fiscalised receipts with subtype codes 0 and 1
        /// into report.RateSummaries, and adds the tax amounts to TaxSumReal or TaxSumRet. Rows are
        /// grouped by the five rate columns and the receipt subtype, and entries already on the
        /// report are added to rather than replaced.
        /// </summary>
        public void CalculateTaxes(Guid shiftId, Report report)
        {
            using (SQLiteConnection db = DBConnect.GetConnection())
            {
                // RECEIPT is left-joined, but the WHERE conditions on its columns drop any rate
                // rows without a matching receipt, so only this shift's fiscalised receipts are
                // summed. OLDSOURCESUM adds the turnover only of lines that have removed taxes or
                // a non-zero discount.
                string sql = $@"select r.ID TAXID, C.DOCSUBTYPE, r.TypeID RATETYPE, r.LETTER TAXCODE, 
                              r.Amount TAXPRC, SUM(T.TURNOVER) TURNOVER,
                              SUM(C.SUM) TOTALSUM, SUM(T.SUM) TAXSUM, 
                              SUM(T.DISCOUNTSUM) DISCOUNTSUM, SUM(T.REMOVEDTAXES) REMOVEDTAXES,
							  SUM(CASE WHEN (T.RemovedTaxes > 0 OR T.DiscountSum > 0 OR T.DiscountSum < 0) THEN T.Turnover ELSE 0 END) OLDSOURCESUM
                              from RECEIPTRATE T
                              left join RECEIPT C on C.ID = T.RECEIPTID
                              left join RATE r on r.ID = T.RATEID
                              where C.SHIFTID = @SHIFTID AND C.DOCTYPE = 0 AND C.DOCSUBTYPE IN ( 0, 1 ) AND C.STATUS = {(int)DocumentStatus.Fiscalised}
                              group by 1,2,3,4,5 ";
                SQLiteCommand cmd = new SQLiteCommand(db)
                {
                    CommandText = sql
                };
                cmd.SetParamValue("SHIFTID", shiftId);
                // Never set to true, so SourceSum always takes the accumulated Turnover and
                // OLDSOURCESUM (oldSourceSum) is not used.
                bool isFirstCheck = false;
                foreach (LANLARELChecTaxZ che in cmd.ExecuteQuery<LANLARELChecTaxZ>())
                {
                    LANLARELCheckDocumentSubType docSubType = (LANLARELCheckDocumentSubType)che.DOCSUBTYPE;
                    // The Rate is rebuilt from the grouped columns and serves as the matching key;
                    // InsertRecord later resolves its ID when that ID is 0 or less.
                    Rate rate = new Rate { ID = che.TAXID, Letter = che.TAXCODE, Amount = che.TAXPRC, TypeID = che.RATETYPE };
                    var sumTaxPure = che.TAXSUM; // - Сумма всех налогов по данной ставке - полная сумма налогов
                    var turnoverAmount = che.TURNOVER; // - Оборот по данной ставке - полная сумма оборота

                    // Rows where both the tax sum and the turnover are null are skipped.
                    if (sumTaxPure != null || turnoverAmount != null)
                    {
                        var discountSum = che.DISCOUNTSUM ?? 0;
                        var removedTaxes = che.REMOVEDTAXES ?? 0;
                        var oldSourceSum = che.OLDSOURCESUM ?? 0;
                        // Summaries are matched by receipt subtype and Rate.Equals, so the same
                        // rate can hold separate entries for goods and for returns.
                        var findRate = report.RateSummaries.Where(r => r.ReceiptType == docSubType && r.Rate.Equals(rate)).FirstOrDefault();
                        if (findRate == null)
                        {
                            findRate = new ReceiptRate(rate, docSubType);
                            report.RateSummaries.Add(findRate);
                        }
                        // DiscountSum stays null until a non-zero discount appears, and is then
                        // set to 0 so the += below adds to a number; adding to a null decimal?
                        // would keep it null. Example: a null value with a discount of -5 becomes
                        // 0 and then -5.
                        if (findRate.DiscountSum == null)
                        {
                            if (discountSum > 0 || discountSum < 0)
                            {
                                findRate.DiscountSum = 0;
                            }
                        }
                        // RemovedTaxes changes from null to 0 only for a positive amount. A null
                        // value with an amount of 3 becomes 0 and then 3, while a zero amount
                        // leaves it null.
                        if (findRate.RemovedTaxes == null)
                        {
                            if (removedTaxes > 0) findRate.RemovedTaxes = 0;
                        }
                        findRate.Sum += sumTaxPure.Value;
                        findRate.Turnover += turnoverAmount.Value;
                        findRate.DiscountSum += discountSum;
                        findRate.RemovedTaxes += removedTaxes;

                        if (isFirstCheck)
                            findRate.SourceSum = (findRate.SourceSum ?? 0) + oldSourceSum;
                        else
                            findRate.SourceSum = findRate.Turnover;

                        // Each tax total starts at 0 on the first matching row and then
                        // accumulates; rows of other subtypes change only RateSummaries.
                        if (docSubType == LANLARELCheckDocumentSubType.CheckGoods)
                        {
                            if (report.TaxSumReal == null) report.TaxSumReal = 0;
                            report.TaxSumReal = report.TaxSumReal + sumTaxPure.Value;
                        }
                        else if (docSubType == LANLARELCheckDocumentSubType.CheckReturn)
                        {
                            if (report.TaxSumRet == null) report.TaxSumRet = 0;
                            report.TaxSumRet = report.TaxSumRet + sumTaxPure.Value;
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Saves the report row first, then its payment and rate children, each stamped with
        /// report.ID so that GetReportData can find them again by ReportID.
        /// </summary>
        public void InsertRecord(Report report)
        {
            try
            {
                using (SQLiteConnection db = DBConnect.GetConnection())
                {
                    db.Insert(report);
                    foreach (ReceiptPay pay in report.Payments)
                    {
                        pay.ReportID = report.ID;
                    }
                    receiptPayEngine.InsertAllRecords(report.Payments);
                    foreach (ReceiptRate rate in report.RateSummaries)
                    {
                        rate.ReportID = report.ID;
                        // Rates without a stored ID (0 or less) are resolved through rateEngine
                        // for the current register's firm. The resolved ID is copied into RateID,
                        // the column GetReportData later uses to look up the Rate.
                        if (rate.Rate.ID <= 0)
                        {
                            rateEngine.FillRateID(rate.Rate, LANLARELApi.CurrentRegister.FirmId);
                            rate.RateID = rate.Rate.ID;
                        }
                    }
                    // Rate summaries are inserted only after the loop above has set ReportID, and
                    // RateID where needed, on each entry.
                    receiptRateEngine.InsertAllRecords(report.RateSummaries);
                }
            }
            catch (SQLiteMessageException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new SQLiteMessageException(ex.Message, ex);
            }
        }
        /// <summary>
        /// The update runs inside DBConnect.Lock, unlike the inserts and reads in this class. Only
        /// the report row is touched; its payment and rate rows are not updated here.
        /// </summary>
        public void UpdateRecord(Report report)
        {
            DBConnect.Lock(() =>
            {
                using (SQLiteConnection db = DBConnect.GetConnection())
                {
                    db.Update(report);
                }
            });
        }
        /// <summary>
        /// Deletes only the report row, under the same lock; payment and rate rows tied to it by
        /// ReportID remain in their tables.
        /// </summary>
        public void DeleteRecord(Report report)
        {
            DBConnect.Lock(() =>
            {
                using (SQLiteConnection db = DBConnect.GetConnection())
                {
                    db.Delete(report);
                }
            });
        }
        /// <summary>
        /// Получение отчета по фискальному номеру
        /// </summary>
        /// <returns>Report</returns>
        public Report GetReportByFiscalNumber(string fiscalNumber, long rroID)
        {
            Report report = null;
            try
            {
                using (SQLiteConnection db = DBConnect.GetConnection())
                {
                    // The fiscal number argument is trimmed before comparison, while stored
                    // OrderTaxNum values are compared as they are. The shift join limits the match
                    // to the given register, and the first matching report is taken.
                    report = db.Table<Report>().Join(db.Table<Shift>(),
                                                                    r => r.ShiftId,
                                                                    sh => sh.ID,
                                                                    (r, sh) => new { r, sh })
                                                        .Where(a => a.r.OrderTaxNum == fiscalNumber.Trim() && a.sh.RROID == rroID)
                                                        .Select(a => a.r)
                                                        .FirstOrDefault();
                    if (report != null)
                        GetReportData(report, db);
                }
            }
            catch (Exception ex)
            {
                // Every error here, including an existing SQLiteMessageException, is rewrapped
                // with only its message, so the original exception is not kept as the inner
                // exception.
                throw new SQLiteMessageException(ex.Message);
            }
            return report;
        }
        /// <summary>
        /// Получение отчета о смене
        /// </summary>
        /// <returns>Report</returns>
        public Report GetReportByShiftID(Guid shiftID, ReportType type)
        {
            Report r = null;
            try
            {
                using (SQLiteConnection db = DBConnect.GetConnection())
                {
                    // Reports with the OfflineErrorReceipt status are excluded, and when several
                    // reports match, the first one returned is used.
                    r = db.Table<Report>().Where(zr => zr.ShiftId == shiftID && zr.Type == type && zr.Status != DocumentStatus.OfflineErrorReceipt).FirstOrDefault();
                    // GetReportData accepts null, so when no report is found this method returns
                    // null instead of throwing.
                    GetReportData(r, db);
                }
            }
            catch (SQLiteMessageException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new SQLiteMessageException(ex.Message, ex);
            }
            return r;
        }

        /// <summary>
        /// Получение последнего отчета о смене
        /// </summary>
        /// <returns>Report</returns>
        public Report GetLastZReportByRRO(long rroID)
        {
            Report report = null;
            try
            {
                using (SQLiteConnection db = DBConnect.GetConnection())
                {
					// Sorting by OrderDate and taking the last element gives the register's latest
					// Z report, or null when the register has none.
					report = db.Table<Report>().Join(db.Table<Shift>(),
                                                                   r => r.ShiftId,
                                                                   sh => sh.ID,
                                                                  (r, sh) => new { r, sh })
                                            .Where(a => (a.sh.RROID == rroID) && a.r.Type == ReportType.ZReport)
                                            .Select(a => a.r)
                                            .OrderBy(x => x.OrderDate)
                                            .LastOrDefault();

					if (report != null)
						GetReportData(report, db);

                }
            }
            catch (Exception ex)
            {
                // As in GetReportByFiscalNumber, errors are rewrapped with their message only.
                throw new SQLiteMessageException(ex.Message);
            }
			return report;
        }

		public Report GetReportID(Guid ID)
		{

			Report report;
			try
			{
				using (SQLiteConnection db = DBConnect.GetConnection())
				{
					// Returns null when no report has this ID, and GetReportData then does
					// nothing.
					report = db.Table<Report>().Where(r => r.ID == ID).FirstOrDefault();

					GetReportData(report, db);
				}

			}
			catch (SQLiteMessageException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new SQLiteMessageException(ex.Message, ex);
			}
			return report;
		}

        /// <summary>
        /// Loads a report's related data on the caller's connection: payments and rate summaries by
        /// ReportID, each summary's Rate by RateID, then the shift, register and firm for
        /// AdditionalInfo. The lists are appended to, so loading into a report that already holds
        /// children would duplicate them.
        /// </summary>
        private void GetReportData(Report report, SQLiteConnection conn)
        {
            if (report != null)
            {
                IEnumerable<ReceiptPay> payments = conn.Table<ReceiptPay>()
                    .Where(rp => rp.ReportID == report.ID);
                report.Payments.AddRange(payments);

                IEnumerable<ReceiptRate> rateSummaries = conn.Table<ReceiptRate>()
                    .Where(rr => rr.ReportID == report.ID);

                report.RateSummaries.AddRange(rateSummaries);

                // A summary whose RateID matches no Rate row gets a null Rate.
                foreach (ReceiptRate rate in report.RateSummaries)
                    rate.Rate = conn.Table<Rate>().Where(r => r.ID == rate.RateID).FirstOrDefault();

                // Shift, register and firm are read with First, which throws when no row matches;
                // every caller turns that into a SQLiteMessageException.
                Shift shift = conn.Table<Shift>().Where(sh => sh.ID == report.ShiftId).First();
                Rro rro = conn.Table<Rro>().Where(cr => cr.ID == shift.RROID).First();
                // The firm is reached through the business unit that owns the register.
                Firm firm = conn.Table<BusinessUnit>()
                    .Join(conn.Table<Firm>(),
                        bu => bu.FirmID,
                        f => f.ID,
                        (bu, f) => new { bu, f })
                    .Where(a => a.bu.ID == rro.BusinessUnitID)
                    .Select(a => a.f)
                    .First();
                report.AdditionalInfo = new DocumentAdditionalInfo(firm, rro, shift);
            }
        }

        /// <summary>
        /// Lists reports of every type for a period, optionally for one register. The results are
        /// projections carrying header fields, sales and return sums, and register and cashier
        /// info; children are not loaded.
        /// </summary>
        public List<Report> GetReports(DateTime startDate, DateTime endDate, long rroId)
        {
            // Date filtering is on only when neither bound is at its open-ended extreme (the
            // MinValue date for the start, the MaxValue date for the end); otherwise all dates
            // pass.
            bool filterDate = (endDate != DateTime.MaxValue.Date && startDate != DateTime.MinValue.Date);
            if (filterDate)
            {
                // The end is moved one day on and both bounds are exclusive. With an end of day D
                // at midnight, reports up to just before midnight of D+1 pass, while a report
                // stamped exactly at the start value does not.
                endDate = endDate.AddDays(1);
            }
            using (SQLiteConnection db = DBConnect.GetConnection())
            {
                // The user join is an inner join, so reports whose shift has no matching user row
                // are left out here, unlike in GetReportsHistory. The register condition is passed
                // to WhereIf together with rroId != 0.
                return db.Table<Report>()
                    .Join(db.Table<Shift>(),
                        r => r.ShiftId,
                        sh => sh.ID,
                        (r, sh) => new { r, sh })
                    .Join(db.Table<User>(),
                        a => a.sh.UserID,
                        u => u.ID,
                        (a, u) => new { a.r, a.sh, u })
                    .Join(db.Table<Rro>(),
                        a => a.sh.RROID,
                        rro => rro.ID,
                        (a, rro) => new { a.r, a.sh, a.u, rro })
                    .Where(a => !filterDate || (a.r.OrderDate > startDate && a.r.OrderDate < endDate))
                    .Select(a => new Report()
                    {
                        ID = a.r.ID,
                        OrderDate = a.r.OrderDate,
                        Status = a.r.Status,
                        Type = a.r.Type,
                        OrderTaxNum = a.r.OrderTaxNum,
                        ShiftId = a.r.ShiftId,
                        Comment = a.r.Comment,
                        SumReal = a.r.SumReal,
                        SumRet = a.r.SumRet,
                        AdditionalInfo = new DocumentAdditionalInfo()
                        {
                            RroID = a.rro.ID,
                            CashDeskNum = a.rro.LocalNumber,
                            Cashier = a.sh.CashierName
                        },
                        Sent = a.r.Sent
                    })
                    .WhereIf(rroId != 0, r => r.AdditionalInfo.RroID == rroId)
                    .ToList();
            }

        }

        /// <summary>
        /// Получение отчета по локальному номеру
        /// </summary>
        /// <returns>Report</returns>
        public Report GetReportByLocalNumber(long localNumber, long rroID, bool onlyFiscalised)
        {
            Report report = null;
            try
            {
                using (SQLiteConnection db = DBConnect.GetConnection())
                {
                    // When onlyFiscalised is false, status is ignored; when it is true, only
                    // fiscalised reports match. The local number is looked up within the given
                    // register.
                    report = db.Table<Report>().Join(db.Table<Shift>(),
                                                    r => r.ShiftId,
                                                    sh => sh.ID,
                                                    (r, sh) => new { r, sh })
                                        .Where(a => a.r.OrderNum == localNumber && a.sh.RROID == rroID && (!onlyFiscalised || (onlyFiscalised && a.r.Status == DocumentStatus.Fiscalised)))
                                        .Select(a => a.r)
                                        .FirstOrDefault();
                    if (report != null)
                        GetReportData(report, db);
                }
            }
            catch (Exception ex)
            {
                // As in the other single-report lookups, errors are rewrapped with their message
                // only.
                throw new SQLiteMessageException(ex.Message);
            }

            return report;
        }

        /// <summary>
        /// Lists a firm's Z reports for a period, with optional filters by user, register, business
        /// unit and part of the order number. Users and certificates are outer-joined, so a report
        /// keeps its row when either is missing. The cashier name comes from the certificate whose
        /// CertKey equals the shift's CloseSubjectKeyID, and otherwise from the shift.
        /// </summary>
        public List<Report> GetReportsHistory(long FirmID, DateTime startDate, DateTime endDate, BusinessUnit businessUnit, User user, Rro rroModel, string findCheckNumber)
        {
            try
            {
                // Uses the same date window as GetReports: the end is moved one day on and both
                // bounds are exclusive.
                bool filterDate = (endDate != DateTime.MaxValue.Date && startDate != DateTime.MinValue.Date);
                if (filterDate)
                {
                    endDate = endDate.AddDays(1);
                }
                using (SQLiteConnection db = DBConnect.GetConnection())
                {
                    // The certificate join runs against the Certif list loaded at construction,
                    // not against a table. The order-number filter matches substrings of the
                    // number's text, so "12" finds 12, 112 and 1205.
                    return db.Table<Report>()
                        .Join(db.Table<Shift>(),
                            r => r.ShiftId,
                            sh => sh.ID,
                            (r, sh) => new { r, sh })
                        .GroupJoin(db.Table<User>(),
                            a => a.sh.UserID,
                            u => u.ID,
                            (a, RU) => new { a.r, a.sh, RU })
                        .SelectMany(a => a.RU.DefaultIfEmpty(),
                            (a, ru) => new { a.r, a.sh, ru })
                        .GroupJoin(Certif,
                            a => a.sh.CloseSubjectKeyID,
                            certInfo => certInfo.CertKey,
                            (a, RCr) => new { a.r, a.sh, a.ru, RCr })
                        .SelectMany(a => a.RCr.DefaultIfEmpty(),
                            (a, certInfoJ) => new { a.r, a.sh, a.ru, certInfoJ })
                        .Join(db.Table<Rro>(),
                            a => a.sh.RROID,
                            rro => rro.ID,
                            (a, rro) => new { a.r, a.sh, a.ru, a.certInfoJ, rro })
                        .Join(db.Table<BusinessUnit>(),
                            a => a.rro.BusinessUnitID,
                            bu => bu.ID,
                            (a, bu) => new { a.r, a.sh, a.ru, a.certInfoJ, a.rro, bu })
                        .Where(a => a.bu.FirmID == FirmID
                                    && a.r.Type == ReportType.ZReport
                                    && (!filterDate || (a.r.OrderDate > startDate && a.r.OrderDate < endDate)))
                        .Select(a => new Report()
                        {
                            ID = a.r.ID,
                            Status = a.r.Status,
                            Type = a.r.Type,
                            OrderDate = a.r.OrderDate,
                            Comment = a.r.Comment,
                            OrderNum = a.r.OrderNum,
                            ShiftId = a.r.ShiftId,
                            Source = a.r.Source,
                            AdditionalInfo = new DocumentAdditionalInfo()
                            {

                                UserID = a.ru?.ID,
                                Cashier = a.certInfoJ != null ? TextUtil.GenerateFIO(a.certInfoJ.Name) : a.sh.CashierName,
                                CashDeskNum = a.rro.LocalNumber,
                                CashRegisterNum = a.rro.FiscalNumber,
                                RroID = a.rro.ID,
                                BusinessUnitId = a.bu.ID
                            },
                            OrderTaxNum = a.r.OrderTaxNum
                        })
                        .WhereIf(user != null && user.ID != string.Empty, r => r.AdditionalInfo.UserID == user.ID)
                        .WhereIf(rroModel != null && rroModel.ID != 0, r => r.AdditionalInfo.RroID == rroModel.ID)
                        .WhereIf(businessUnit != null && businessUnit.ID != 0, r => r.AdditionalInfo.BusinessUnitId == businessUnit.ID)
                        .WhereIf(!string.IsNullOrWhiteSpace(findCheckNumber), r => r.OrderNum.ToString().Contains(findCheckNumber)) //номер чека
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                throw new SQLiteMessageException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Получение отчетов о смене по кассе за период
        /// </summary>
        /// <returns>Report</returns>
        public List<Report> GetZReportsByDate(long RroID, DateTime startDate, DateTime endDate)
        {
            try
            {
                // Unlike the other list queries, the bounds here are inclusive. The start is cut
                // to its date and the end is set to the last millisecond of its day, so an end of
                // day D covers everything through D 23:59:59.999.
                bool filterDate = (endDate != DateTime.MaxValue.Date && startDate != DateTime.MinValue.Date);
                if (filterDate)
                {
                    startDate = startDate.Date;
                    // Handles an end of DateTime.MinValue when filtering is still on, turning it
                    // into the largest date, which is used as is without extending it by a day.
                    if (endDate == DateTime.MinValue)
                        endDate = DateTime.MaxValue;
                    else
                        endDate = endDate.Date.AddDays(1).AddMilliseconds(-1);
                }
                using (SQLiteConnection db = DBConnect.GetConnection())
                {
                    // Only fiscalised Z reports of the one register are returned, sorted by
                    // OrderNum; users are outer-joined, so reports with no matching user stay in.
                    return db.Table<Report>()
                        .Join(db.Table<Shift>(),
                            r => r.ShiftId,
                            sh => sh.ID,
                            (r, sh) => new { r, sh })
                        .GroupJoin(db.Table<User>(),
                            a => a.sh.UserID,
                            u => u.ID,
                            (a, RU) => new { a.r, a.sh, RU })
                        .SelectMany(a => a.RU.DefaultIfEmpty(),
                            (a, ru) => new { a.r, a.sh, ru })
                        .Join(db.Table<Rro>(),
                            a => a.sh.RROID,
                            rro => rro.ID,
                            (a, rro) => new { a.r, a.sh, a.ru, rro })
                        .Join(db.Table<BusinessUnit>(),
                            a => a.rro.BusinessUnitID,
                            bu => bu.ID,
                            (a, bu) => new { a.r, a.sh, a.ru, a.rro, bu })
                        .Where(a => a.rro.ID == RroID
                            && a.r.Type == ReportType.ZReport
                            && a.r.Status == DocumentStatus.Fiscalised
                            && (!filterDate || (a.r.OrderDate >= startDate && a.r.OrderDate <= endDate))
                        )
                        .Select(a => new Report()
                        {
                            ID = a.r.ID,
                            Status = a.r.Status,
                            Type = a.r.Type,
                            OrderDate = a.r.OrderDate,
                            Comment = a.r.Comment,
                            OrderNum = a.r.OrderNum,
                            ShiftId = a.r.ShiftId,
                            Source = a.r.Source,
                            AdditionalInfo = new DocumentAdditionalInfo()
                            {
                                UserID = a.ru?.ID,
                                Cashier = a.sh.CashierName,
                                CashDeskNum = a.rro.LocalNumber,
                                CashRegisterNum = a.rro.FiscalNumber,
                                RroID = a.rro.ID,
                                BusinessUnitId = a.bu.ID
                            },
                            OrderTaxNum = a.r.OrderTaxNum
                        })
                        .OrderBy(x => x.OrderNum)
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                throw new SQLiteMessageException(ex.Message, ex);
            }
        }
        
        /// <summary>
        /// Delegates to GetReportByShiftID with the Z report type. Because every exception is
        /// rewrapped here, a SQLiteMessageException thrown there arrives wrapped in a second one.
        /// </summary>
        public Report GetZReportByShift(Guid shiftID)
        {
            try
            {
                return GetReportByShiftID(shiftID, ReportType.ZReport);
            }
            catch (Exception ex)
            {
                throw new SQLiteMessageException(ex.Message, ex);
            }

        }

        /// <summary>
        /// Lists a firm's Z reports in a period, with optional register and business unit filters
        /// and the same exclusive date window as GetReports. No user or certificate data is joined,
        /// and the projection leaves Source and UserID at their defaults.
        /// </summary>
        public List<Report> GetZReports(long FirmID, DateTime startDate, DateTime endDate, BusinessUnit businessUnit, Models.Rro rroModel)
        {
            try
            {
                bool filterDate = (endDate != DateTime.MaxValue.Date && startDate != DateTime.MinValue.Date);
                if (filterDate)
                {
                    endDate = endDate.AddDays(1);
                }
                using (SQLiteConnection db = DBConnect.GetConnection())
                {
                    return db.Table<Report>()
                        .Join(db.Table<Shift>(),
                            r => r.ShiftId,
                            sh => sh.ID,
                            (r, sh) => new { r, sh })
                        .Join(db.Table<Rro>(),
                            a => a.sh.RROID,
                            rro => rro.ID,
                            (a, rro) => new { a.r, a.sh, rro })
                        .Join(db.Table<BusinessUnit>(),
                            a => a.rro.BusinessUnitID,
                            bu => bu.ID,
                            (a, bu) => new { a.r, a.sh, a.rro, bu })
                        .Where(a => a.bu.FirmID == FirmID && a.r.Type == ReportType.ZReport
                            && (!filterDate || (a.r.OrderDate > startDate && a.r.OrderDate < endDate)))
                        .Select(a => new Report()
                        {
                            ID = a.r.ID,
                            Status = a.r.Status,
                            Type = a.r.Type,
                            OrderDate = a.r.OrderDate,
                            Comment = a.r.Comment,
                            OrderNum = a.r.OrderNum,
                            ShiftId = a.r.ShiftId,
                            OrderTaxNum = a.r.OrderTaxNum,
                            AdditionalInfo = new DocumentAdditionalInfo()
                            {
                                Cashier = a.sh.CashierName,
                                CashDeskNum = a.rro.LocalNumber,
                                CashRegisterNum = a.rro.FiscalNumber,
                                RroID = a.rro.ID,
                                BusinessUnitId = a.bu.ID
                            }
                        })
                        .WhereIf(rroModel != null && rroModel.ID != 0, r => r.AdditionalInfo.RroID == rroModel.ID)
                        .WhereIf(businessUnit != null && businessUnit.ID != 0, r => r.AdditionalInfo.BusinessUnitId == businessUnit.ID)
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                throw new SQLiteMessageException(ex.Message, ex);
            }
        }
    }
}
