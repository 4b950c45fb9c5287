/*
 * Builds a goods-sale report from the SQLite database. It picks one firm's fiscalised sale
 * receipts of the given subtype, limited by a date range or by one shift, and narrows them by
 * user, register, business unit, payment status and order-number text. The query joins each
 * receipt to its shift, user, certificate, register, business unit and child receipts, and
 * projects new Receipt objects whose AdditionalInfo carries cashier and register details. Each
 * result is then completed by FillReceipt on the same connection. Any failure is rethrown as
 * SQLiteMessageException.
 */
#nullable enable
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using VELVARIA.LANLAREL;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VELVARIA.Core.DataAccess
{
    internal partial class ReceiptEngine : IReceiptEngine, IGenericEngine<Receipt>
    {
        /// <summary>
        /// Passing DateTime.MinValue.Date as startDate or DateTime.MaxValue.Date as endDate
        /// switches the date filter off. A null or zero-ID user, register or business unit,
        /// PaymentStatus.Undefined, or a blank findCheckNumber switches off that filter.
        /// </summary>
        public List<Receipt> GetReportGoods(long FirmID, DateTime startDate, DateTime endDate, BusinessUnit businessUnit, User user, Rro rroModel, PaymentStatus paymentStatus, string findCheckNumber, LANLARELCheckDocumentSubType docSubType = LANLARELCheckDocumentSubType.CheckGoods, Guid? ShiftID = null)
        {
            // The try covers the query and every FillReceipt call, so errors from either are
            // wrapped.
            try
            {
                // Dates filter only when both bounds are real values.
                bool filterDate = endDate != DateTime.MaxValue.Date && startDate != DateTime.MinValue.Date;
                // A non-empty ShiftID overrides the date range, so a shift report is never cut off
                // by dates.
                if (filterDate)
                    filterDate = ShiftID == null || ShiftID == Guid.Empty;
                // The upper bound is exclusive, so one day is added to include the whole end day.
                // For example, start 1 March and end 5 March give OrderDate > 1 March 00:00 and
                // OrderDate < 6 March 00:00. The lower bound is strict as well.
                if (filterDate)
                    endDate = endDate.AddDays(1);

                // The WhereIf calls after the projection filter the built objects, not database
                // columns. The PayedWithCash filter also matches PayedWithoutChange. The
                // order-number search matches a substring of Ordernum's text, so "12" matches
                // 3120.
                using (SQLiteConnection db = DBConnect.GetConnection())
                {
                    // User, certificate and child-receipt joins are left joins, so a receipt is
                    // kept when they are missing; register and business unit joins are inner and
                    // drop receipts without them. Child receipts add no rows, so each parent
                    // appears once.
                    List<Receipt> resultList = (from r in db.Table<Receipt>()
                                                join sh in db.Table<Shift>() on r.ShiftID equals sh.ID
                                                join ruJ in db.Table<User>() on sh.UserID equals ruJ.ID into SelectAllUser //пользователь
                                                from ru in SelectAllUser.DefaultIfEmpty()
                                                join certInfo in Certif on r.SubjectKeyID equals certInfo.CertKey into SelectAllCertsJ //для отображения имени кассира в чеке
                                                from certInfoJ in SelectAllCertsJ.DefaultIfEmpty()
                                                join rro in db.Table<Rro>() on sh.RROID equals rro.ID
                                                join bu in db.Table<BusinessUnit>() on rro.BusinessUnitID equals bu.ID
                                                join rp in db.Table<Receipt>() on r.ID equals rp.ParentReceiptID into SelectAllreceipts
                                                let rpr = SelectAllreceipts.FirstOrDefault()
                                                where (bu.FirmID == FirmID && (!filterDate || (r.OrderDate > startDate && r.OrderDate < endDate))
                                                      && (r.Status == DocumentStatus.Fiscalised) && r.DocType == LANLARELCheckDocumentType.SaleGoods && r.DocSubType == docSubType
                                                         && (ShiftID == null || r.ShiftID == ShiftID))
                                                select new Receipt
                                                {
                                                    // The cashier is the certificate holder's name
                                                    // passed through TextUtil.GenerateFIO when a
                                                    // certificate matches SubjectKeyID. Otherwise it is
                                                    // the shift's CashierName. UserID stays null when
                                                    // the shift has no user, and such receipts fail a
                                                    // user filter.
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
                                                    AdditionalInfo = new DocumentAdditionalInfo()
                                                    {
                                                        UserID = ru?.ID,
                                                        Cashier = certInfoJ != null ? TextUtil.GenerateFIO(certInfoJ.Name) : sh.CashierName,
                                                        CashDeskNum = rro.LocalNumber,
                                                        CashRegisterNum = rro.FiscalNumber,
                                                        RroID = rro.ID,
                                                        BusinessUnitId = bu.ID
                                                    },
                                                    FiscalNumber = r.FiscalNumber
                                                })
                                              .WhereIf(user != null && user.ID != string.Empty, r => r.AdditionalInfo.UserID == user.ID)
                                               .WhereIf(rroModel != null && rroModel.ID != 0, r => r.AdditionalInfo.RroID == rroModel.ID)
                                               .WhereIf(businessUnit != null && businessUnit.ID != 0, r => r.AdditionalInfo.BusinessUnitId == businessUnit.ID)
                                               .WhereIf(paymentStatus != PaymentStatus.Undefined, r => r.PaymentStatus == paymentStatus || (paymentStatus == PaymentStatus.PayedWithCash && r.PaymentStatus == PaymentStatus.PayedWithoutChange))
                                               .WhereIf(!string.IsNullOrWhiteSpace(findCheckNumber), r => r.Ordernum.ToString().Contains(findCheckNumber)
                                               ).ToList();
                    // FillReceipt is given the open connection, so it must run before the using
                    // block disposes it.
                    foreach (Receipt item in resultList)
                        FillReceipt(item, db);

                    // The list is empty, not null, when nothing matches.
                    return resultList;
                }
            }
            catch (Exception e)
            {
                // The original exception is kept as the inner exception.
                throw new SQLiteMessageException(e.Message, e);
            }
        }
    }
}
