/*
 * Declares the receipt store, the widest engine here. Besides generic writes it offers full or
 * payments-only updates and an upsert. Reads cover ID, shift, date range, cash register, fiscal or
 * local number and parent receipt, plus filtered history and goods-report queries. Helpers handle
 * offline sessions, rate letters and additional document info. Most queries narrow the set by a
 * firm or register ID together with a date range or a shift Guid.
 */
using VELVARIA.Core.Models;
using System;
using System.Collections.Generic;
using VELVARIA.LANLAREL;

namespace VELVARIA.Core.DataAccess.Interfaces
{
    public interface IReceiptEngine : IGenericEngine<Receipt>
    {
        /// <summary>
        /// Обновить запись чека, включая зависимые от него записи оплат и операций
        /// </summary>
        /// <param name="record"></param>
        void UpdateRecordFull(Receipt record);
        /// <summary>
        /// Обновить только данные оплат чека
        /// </summary>
        /// <param name="receipt"></param>
        void UpdateReceiptPayments(Receipt receipt);
        /// <summary>
        /// Вставить или обновлить запись в БД в зависимости от того существует ли чек в БД уже или нет (атомарно в пределах транзакции)
        /// </summary>
        /// <param name="record"></param>
        void UpsertRecord(Receipt record);
        /// <summary>
        /// Besides firm, dates, business unit, user, register, payment status and payment order,
        /// the search can match a check number or a prepayment order number. The three service
        /// flags default to false.
        /// </summary>
        List<Receipt> GetReceiptsHistory(long firmID, DateTime startDate, DateTime endDate, BusinessUnit businessUnit, User user, Rro rroModel, PaymentStatus paymentStatus, PaymentOrder paymentOrder, string findCheckNumber, string findPrePayOrderNum, bool IsServiceDepositOperation = false, bool IsServiceIssueOperation = false, bool IsAllServiceOperation = false);
        List<Receipt> GetReceiptsByDate(long RroID, DateTime startDate, DateTime endDate);
        List<Receipt> GetReceiptsByShift(Guid shiftID);
        List<Receipt> GetChildReceipts(Guid receiptParentID);
        Receipt GetLastReceiptByRRO(long RroID, bool needFillOpr = true);
        /// <summary>
        /// The subtype defaults to CheckGoods and ShiftID to null. Unlike GetReceiptsHistory, this
        /// query takes no payment order.
        /// </summary>
        List<Receipt> GetReportGoods(long FirmID, DateTime startDate, DateTime endDate, BusinessUnit businessUnit, User user, Rro rroModel, PaymentStatus paymentStatus, string findCheckNumber, LANLARELCheckDocumentSubType docSubType = LANLARELCheckDocumentSubType.CheckGoods, Guid? ShiftID = null);
        List<Receipt> GetPostponedReceipts(DateTime startDate, DateTime endDate, User user, Rro cashRegister);

        List<Receipt> GetFiscalisedReceipts(Guid shiftID, bool withPayments);
        Receipt GetRecord(Guid ID);
        Receipt GetLastReceiptByDocType(Guid shiftID, LANLARELCheckDocumentType docType, LANLARELCheckDocumentSubType docSubType, DocumentStatus docStatus);
        Receipt GetCurrentReceipt(Guid shiftID);

        /// <summary>
        /// This overload takes only a fiscal number and returns one receipt; the overload below
        /// returns a list.
        /// </summary>
        Receipt SearchReceiptsByFiscalNumber(string fiscalNumber);
        /// <summary>
        /// onlyFiscalised defaults to false.
        /// </summary>
        Receipt GetReceiptsByLocalNumber(long localNumber, long rroID, bool onlyFiscalised = false);
        Receipt GetReceiptsByFiscalNumber(string fiscalNumber, long rroID);
        /// <summary>
        /// When omitted, rroID is 0, both document types are Undefined and both flags are false.
        /// </summary>
        List<Receipt> SearchReceiptsByFiscalNumber(string fiscalNumber, long rroID = 0, bool bFillSubTablesAndAdditionData = false, LANLARELCheckDocumentType docType = LANLARELCheckDocumentType.Undefined, LANLARELCheckDocumentSubType docSubType = LANLARELCheckDocumentSubType.Undefined, bool rroTestMode = false);
        List<Receipt> GetNoSendReceiptsByShift(Guid shiftID);
        Receipt LookUpLastFiscalisedReceipt();
        long GetBusinessUnitByReceipt(Guid receiptID);
        long GetOfflineSessionSeed(long offlineID);
        List<RateLT> GetReceiptsRateLettersListByShift(Guid shiftID);

        bool UpdateReceiptID(Receipt record, Guid newID);
        void RefreshFiscalizationInfo(Receipt receipt);
        void DeleteOfflineEndReceipt(long oflSID);
        void CancelReceipt(Guid ID);

        /// <summary>
        /// Builds one DocumentAdditionalInfo from a firm, a register and a shift together.
        /// </summary>
        DocumentAdditionalInfo GetAdditionalInfo(long firmID, long rroID, Guid shiftID);
    }
}
