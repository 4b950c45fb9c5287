/*
 * Loads one register's fiscalised and canceled receipts for a listing, optionally limited to a
 * date range. Each receipt is joined to its shift, register and business unit, plus an optional
 * user and certificate match. The result is a new Receipt whose AdditionalInfo carries the cashier
 * and register details, ordered by Ordernum.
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
    partial class ReceiptEngine : IReceiptEngine, IGenericEngine<Receipt>
    {
        public List<Receipt> GetReceiptsByDate(long RroID, DateTime startDate, DateTime endDate)
        {
            try
            {
                // Filtering is off when either bound is its sentinel. An end of
                // DateTime.MaxValue.Date or a start of DateTime.MinValue.Date returns the receipts
                // of every date.
                bool filterDate = endDate != DateTime.MaxValue.Date && startDate != DateTime.MinValue.Date;

                if (filterDate)
                {
                    startDate = startDate.Date;
                    // Makes the end bound cover its whole day, so an end at 15:30 becomes
                    // 23:59:59.999 of that day. An end equal to DateTime.MinValue instead widens
                    // to DateTime.MaxValue.
                    endDate = (endDate == DateTime.MinValue) ? DateTime.MaxValue : endDate.Date.AddDays(1).AddMilliseconds(-1);
                }
                using (SQLiteConnection dbConn = DBConnect.GetConnection())
                {
                    // Shift, register and business unit are inner joins, so a receipt lacking any
                    // of them is dropped, while the user and certificate matches may be absent.
                    // The cashier comes from the matched certificate's name via
                    // TextUtil.GenerateFIO, otherwise from the shift's CashierName.
                    var receipts = from r in dbConn.Table<Receipt>()
                        join sh in dbConn.Table<Shift>() on r.ShiftID equals sh.ID
                        join ru in dbConn.Table<User>() on sh.UserID equals ru.ID into users
                        from user in users.DefaultIfEmpty()
                        join certInfo in Certif on r.SubjectKeyID equals certInfo.CertKey into certs
                        from certInfoJ in certs.DefaultIfEmpty()
                        join rro in dbConn.Table<Rro>() on sh.RROID equals rro.ID
                        join bu in dbConn.Table<BusinessUnit>() on rro.BusinessUnitID equals bu.ID
                        join rp in dbConn.Table<Receipt>() on r.ParentReceiptID equals rp.ID
                        into rpr
                        from rp in rpr.DefaultIfEmpty()
                        where sh.RROID == RroID
                           && (!filterDate ||(r.OrderDate >= startDate && r.OrderDate <= endDate)) 
                           && (r.Status == DocumentStatus.Fiscalised || r.Status == DocumentStatus.Canceled)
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
                            AdditionalInfo = new DocumentAdditionalInfo()
                            {
                                UserID = user?.ID,
                                Cashier = certInfoJ != null ? TextUtil.GenerateFIO(certInfoJ.Name) : sh.CashierName,
                                CashDeskNum = rro.LocalNumber,
                                CashRegisterNum = rro.FiscalNumber,
                                RroID = rro.ID,
                                BusinessUnitId = bu.ID
                            },
                            FiscalNumber = r.FiscalNumber
                        };
                    // The query is deferred, so ToList must run here, before the connection is
                    // disposed.
                    return receipts.OrderBy(x => x.Ordernum).ToList();
                }
            }
            catch (Exception e)
            {
                // Any failure resurfaces as SQLiteMessageException, with the original kept as the
                // inner exception.
                throw new SQLiteMessageException(e.Message, e);
            }
        }
}
}
