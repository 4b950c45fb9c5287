/*
 * Moves receipts through document statuses and payments, saving them through the receipt engine,
 * and finds receipts by fiscal number for returns. SetStatus applies status-specific changes
 * through SetStatusWihoutSave, which reads the register, shift and cashier from LANLARELApi. It
 * then upserts, and for a fiscalised storno cancels the parent. Payment checks route by method to
 * the combined-sum and cash checks and report a user-facing message. Fiscal-number lookups try
 * local data first and reach the fiscal server only when online and it answers a ping.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure.Results;
using VELVARIA.Core.Models;
using VELVARIA.Core.Models.Domain;
using VELVARIA.Core.Models.Domain.Receipts;
using VELVARIA.Core.Utils;
using VELVARIA.LANLAREL;

namespace VELVARIA.Core.Services
{
    public class ReceiptService : IReceiptService
    {
        private readonly IReceiptEngine receiptEngine;

        private readonly IRroEngine rroEngine;

        private readonly IGoodsEngine goodsEngine;

        public ReceiptService(IReceiptEngine receiptEngine, IRroEngine rroEngine, IGoodsEngine goodsEngine)
        {
            this.receiptEngine = receiptEngine;
            this.rroEngine = rroEngine;
            this.goodsEngine = goodsEngine;
        }

        /// <summary>
        /// A receipt that cannot have positions and is moving to Fiscalising changes only in
        /// memory; every other transition is saved, and only Fiscalised triggers the follow-up.
        /// </summary>
        public void SetStatus(Receipt receipt, DocumentStatus status)
        {
            this.SetStatusWihoutSave(receipt, status);

            if (status == DocumentStatus.Fiscalising && !receipt.CanHavePositions)
            {
                return;
            }

            this.receiptEngine.UpsertRecord(receipt);
            if (status == DocumentStatus.Fiscalised)
            {
                this.AfterFiscalization(receipt);
            }
        }

        /// <summary>
        /// The side effects read the old receipt.Status before it is overwritten at the end, so the
        /// switch can tell which state the receipt is leaving.
        /// </summary>
        public void SetStatusWihoutSave(Receipt receipt, DocumentStatus status)
        {
            switch (status)
            {
                // Back to Preparing: the comment is cleared and the receipt joins the current
                // shift; leaving Fiscalising undoes it via RevertReceipt, and leaving Postponed
                // clears the note.
                case DocumentStatus.Preparing:
                    receipt.Comment = null;
                    receipt.ShiftID = LANLARELApi.CurrentRegister.DbShiftId;
                    if (receipt.Status == DocumentStatus.Fiscalising)
                    {
                        receipt.RevertReceipt();
                    }
                    else if (receipt.Status == DocumentStatus.Postponed)
                    {
                        receipt.Note = null;
                    }

                    break;
                case DocumentStatus.Fiscalising:
                    // The header is rebuilt from the current register's firm, fiscal number and
                    // shift; the cashier name from LANLARELApi replaces the stored one only when
                    // it is non-empty.
                    receipt.AdditionalInfo = this.receiptEngine.GetAdditionalInfo(
                        LANLARELApi.CurrentRegister.FirmId,
                        LANLARELApi.CurrentRegister.RRO.NumFiscal,
                        LANLARELApi.CurrentRegister.DbShiftId);
                    if (receipt.AdditionalInfo != null)
                    {
                        var cashierName = TextUtil.GenerateFIO(LANLARELApi.GetCashier());
                        if (!string.IsNullOrEmpty(cashierName))
                        {
                            receipt.AdditionalInfo.Cashier = cashierName;
                        }
                    }

                    // Totals are recalculated before fiscalising only for receipts that can hold
                    // positions.
                    if (receipt.CanHavePositions)
                    {
                        receipt.RecalcTotals();
                    }

                    break;
                case DocumentStatus.Postponed:
                    // A postponed receipt with no payment chosen has its sums reset.
                    if (receipt.PaymentStatus == PaymentStatus.Undefined)
                    {
                        receipt.ResetSum();
                    }

                    break;
            }

            receipt.Status = status;
        }

        /// <summary>
        /// A fiscalised storno cancels the receipt it reverses; ParentReceiptID must then have a
        /// value, or Value throws InvalidOperationException.
        /// </summary>
        private void AfterFiscalization(Receipt receipt)
        {
            if (receipt.IsStorno)
            {
                this.receiptEngine.CancelReceipt(receipt.ParentReceiptID.Value);
            }
        }

        /// <summary>
        /// Reloads the receipt by ID first, so the parent link comes from stored data rather than
        /// the passed instance; returns null when there is no parent.
        /// </summary>
        public Receipt GetParent(Receipt receipt)
        {
            receipt = this.GetFullReceipt(receipt.ID);
            if (!receipt.ParentReceiptID.HasValue)
            {
                return null;
            }

            return this.receiptEngine.GetRecord(receipt.ParentReceiptID.Value);
        }

        /// <summary>
        /// The payment is applied in memory before the upsert, so the stored record includes it.
        /// </summary>
        public void SetPayment(Receipt receipt, PaymentInfo paymentInfo)
        {
            receipt.SetPayment(paymentInfo);
            this.receiptEngine.UpsertRecord(receipt);
        }

        /// <summary>
        /// Prepayment needs only the combined sums to match. Combined payment also needs the cash
        /// part checked, except for returns or when no cash is allocated. Other methods pass with
        /// an empty message. Example: a combined sale of 100 split as 60 cash and 40 card passes
        /// the sum check, then fails if less than 60 cash was provided.
        /// </summary>
        public bool ValidatePayment(PaymentInfo payment, out string errorText)
        {
            errorText = string.Empty;
            switch (payment.Method)
            {
                case PaymentStatus.PayedWithCash:
                    return this.CheckCashPayment(payment, out errorText);
                case PaymentStatus.PayedPrepayment:
                    return this.CheckCombined(payment, out errorText);
                case PaymentStatus.PayedCombined:
                    if (!this.CheckCombined(payment, out errorText)) return false;
                    if (payment.DocumentType == LANLARELCheckDocumentSubType.CheckReturn) return true;
                    if (payment[PaymentType.Cash].TotalSum == decimal.Zero) {
                        return true;
                    }

                    return this.CheckCashPayment(payment, out errorText);
            }

            return true;
        }

        /// <summary>
        /// Only the payment status is changed here, and it is saved through UpdateReceiptPayments
        /// rather than a full upsert.
        /// </summary>
        public void PerformPayment(PaymentStatus status, Receipt receipt)
        {
            receipt.PaymentStatus = status;
            this.receiptEngine.UpdateReceiptPayments(receipt);
        }

        /// <summary>
        /// Compares the distributed ActualSum with the receipt Sum. Nothing distributed against a
        /// positive sum asks for a split; otherwise, more or less than the sum gives a
        /// method-specific message. It succeeds only when no text was produced, so equal sums pass,
        /// and so does a zero sum with nothing distributed.
        /// </summary>
        private bool CheckCombined(PaymentInfo payment, out string errorText)
        {
            var actualSum = payment.ActualSum;
            string paymentName;
            if (payment.Method == PaymentStatus.PayedCombined)
            {
                // Used only by the messages for methods other than combined payment.
                paymentName = payment.DocumentType == LANLARELCheckDocumentSubType.CheckReturn ? "готівкового/безготівкового повернення" : "готівкової/безготівкової оплати";
            }
            else
            {
                paymentName = "предоплати-післяплати";
            }

            var messageText = new StringBuilder();
            if (messageText.Length == 0)
            {
                if (actualSum == decimal.Zero && payment.Sum > decimal.Zero) {
                    messageText.AppendLine("Розподіліть суму між способами оплати");
                } else if (actualSum > payment.Sum) {
                    if (payment.Method == PaymentStatus.PayedCombined) {
                        messageText.AppendLine("Сума рядків \"Готівкова\" та \"Безготівкова\" не може\nбути більша за загальну суму чеку.\nБудь ласка, перевірте вказану суму.\n");
                    }
                    else {
                        messageText.AppendLine("Увага! Загальна сума " + paymentName + " більша за суму чека. Вкажіть коректне значення суми");
                    }
                } else if (actualSum < payment.Sum) {
                    if (payment.Method == PaymentStatus.PayedCombined) {
                        messageText.AppendLine("Сума рядків \"Готівкова\" та \"Безготівкова\" не може\nбути менша за загальну суму чеку.\nБудь ласка, перевірте вказану суму.\n");
                    }
                    else {
                        messageText.AppendLine("Увага! Загальна сума " + paymentName + " менша за суму чека. Вкажіть коректне значення суми");
                    }
                }
            }

            errorText = messageText.ToString();
            return errorText.Length == 0;
        }

        /// <summary>
        /// Cash received must cover the cash share. Nothing provided against a non-zero cash total
        /// fails, and so does providing less than the total, while overpaying passes. Example: a
        /// cash total of 50 fails with 40 provided and passes with 70.
        /// </summary>
        private bool CheckCashPayment(PaymentInfo payment, out string errorText)
        {
            errorText = string.Empty;
            var sum = payment[PaymentType.Cash].TotalSum;
            var providedSum = payment[PaymentType.Cash].ProvidedSum;
            var remainder = payment[PaymentType.Cash].RemainderSum;
            if (providedSum == 0 && sum != 0) {
                errorText = "Заповніть суму готівки\nотриманої від клієнта";
            }
            else if (providedSum < sum) {
                errorText = "Сума отриманої готівки від клієнта менша за загальну суму чеку. Будь ласка, перевірте вказану суму.";
            }
            
            if (!string.IsNullOrEmpty(errorText))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Finds the sales receipt a return is based on; a missing register, lost connection, a
        /// non-sales or missing receipt, offline mode without a local copy and an already canceled
        /// receipt each give a failed result with a message.
        /// </summary>
        public async Task<GenericResult<Receipt>> AttemptGetReturnReceipt(long rroFiscalNumber, string fiscalNumber)
        {
            if (LANLARELApi.CurrentRegister == null)
            {
                return new GenericResult<Receipt>("Не відкрита жодна каса");
            }

            Receipt record;
            try
            {
                record = await this.AttemptGetReceipt(rroFiscalNumber, fiscalNumber);
            }
            catch (System.Net.WebException ex)
            {
                Logger.LogException(ex);
                return new GenericResult<Receipt>("Відсутній зв'язок з фіскальним сервером.\nПеревірка по ФН зареєстрованого чека продажу на фіскальному сервері та " +
                                                  "реєстрація чека повернення можливі після відновлення зв'язку.");
            }

            // Only sales receipts can be returned against, so any other type is treated as not
            // found.
            if (record != null && !record.IsSalesReceipt)
            {
                record = null;
            }

            // The offline case is checked before the general not-found case, so the user is told
            // the lookup needs online mode.
            if (LANLARELApi.CurrentRegister.OfflineMode && record == null) {
                return new GenericResult<Receipt>("У реєстрі «Історія операцій» відсутній чек продажу з ФН " + fiscalNumber + ", " +
                                                  "який підтверджує придбання товару (отримання послуги). " +
                                                  "Перевірка по ФН зареєстрованого чека продажу на ФСКО та реєстрація чека повернення можлива у режимі онлайн");
            }

            if (record == null)
            {
                return new GenericResult<Receipt>("Чек продажу, на підставі якого здійснюється повернення, не знайдено на сервері ДПС");
            }

            if (record.Status == DocumentStatus.Canceled)
            {
                return new GenericResult<Receipt>("Неможливо повернути вже сторнований чек");
            }

            return new GenericResult<Receipt>(record);
        }

        /// <summary>
        /// Besides being found, the receipt must satisfy request.Correspond, or the same not-found
        /// message is returned.
        /// </summary>
        public async Task<GenericResult<Receipt>> AttemptGetReceipt(ReceiptRequest request)
        {
            Receipt record;
            try
            {
                record = await this.AttemptGetReceipt(request.RroFisclaNumber, request.ReceiptFiscalNumber);
                if (record == null || !request.Correspond(record))
                {
                    return new GenericResult<Receipt>("Не знайдено відповідного чека з фіскальним номером " + request.ReceiptFiscalNumber);
                }
            }
            catch (System.Net.WebException ex)
            {
                Logger.LogException(ex);
                return new GenericResult<Receipt>("Відсутній зв'язок з фіскальним сервером.");
            }

            return new GenericResult<Receipt>(record);
        }

        /// <summary>
        /// A local match wins. In offline mode the local result is returned even when null, so the
        /// server is asked only when online and the ping succeeds. A failed ping throws
        /// WebException, which both public callers turn into a failed result.
        /// </summary>
        private async Task<Receipt> AttemptGetReceipt(long rroFiscalNumber, string fiscalNumber)
        {
            var localrecord = this.receiptEngine.SearchReceiptsByFiscalNumber(fiscalNumber);
            if (localrecord != null || LANLARELApi.CurrentRegister.OfflineMode)
            {
                return localrecord;
            }

            if (!LANLARELApi.PingLANLARELSrw())
            {
                throw new System.Net.WebException("Відсутній доступ до фіскального сервера");
            }

            Receipt record = null;
            // The blocking server call runs on a worker thread; a result that is not a Receipt
            // becomes null.
            await Task.Run(() => record = LANLARELApi.GetCheckFromFSKO(rroFiscalNumber, 0, fiscalNumber, LANLARELDocumentClass.Check, false, false) as Receipt);
            return record;
        }

        public Receipt GetFullReceipt(Guid ID)
        {
            return this.receiptEngine.GetRecord(ID);
        }

        public void RefreshReceipt(Receipt receipt)
        {
            this.receiptEngine.RefreshFiscalizationInfo(receipt);
        }
    }
}
