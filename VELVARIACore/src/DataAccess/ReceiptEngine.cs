/*
 * Reads receipts from a SQLite database by identifier, by shift and by document state. Each lookup
 * gets a connection from DBConnect, filters the Receipt table and then passes what it found,
 * together with that same connection, to FillReceipt or FillReceiptAsync before the connection is
 * released. Any failure other than SQLiteMessageException is rethrown as a SQLiteMessageException
 * that carries the original message and inner exception. The injected engines are stored by the
 * constructor, and Certif is loaded through the service locator whenever an instance is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using VELVARIA.LANLAREL;
using SQLite;

namespace VELVARIA.Core.DataAccess
{
    /// <summary>
    /// Файл: ReceiptEngine.cs
    /// Предназначение: Реализация интерфейса IReceiptEngine
    /// </summary>
    partial class ReceiptEngine: IReceiptEngine
    {
        #region Поля

        private IGenericEngine<Receipt> cudEngine;
        private IGenericEngine<ReceiptRate> receiptRateEngine;
        private IGenericEngine<ReceiptPay> receiptPayEngine;
        private IOperationEngine operationEngine;
        private IGoodsEngine goodsEngine;

        /// <summary>
        /// This initializer runs before the constructor body, so ICertificateEngine must already be
        /// resolvable when ReceiptEngine is built, and any exception it throws comes out of the
        /// constructor.
        /// </summary>
        public List<Certificate> Certif = ServiceLocator.Get<ICertificateEngine>().GetAllLastActualCertificates();

        #endregion

        #region Конструкторы

        public ReceiptEngine(IGenericEngine<Receipt> cudEngine, IGenericEngine<ReceiptRate> receiptRateEngine,
            IOperationEngine operationEngine, IGenericEngine<ReceiptPay> receiptPayEngine,
            IGoodsEngine goodsEngine)
        {
            this.cudEngine = cudEngine;
            this.receiptRateEngine = receiptRateEngine;
            this.operationEngine = operationEngine;
            this.receiptPayEngine = receiptPayEngine;
            this.goodsEngine = goodsEngine;
        }

        #endregion

        #region Методы

        /// <summary>
        /// Метод по получению чека по ID
        /// </summary>
        /// <param name="ID">Идентификатор чека</param>
        /// <returns></returns>
        public Receipt GetRecord(Guid ID)
        {
            try
            {
                Receipt receipt = null;
                
                // The async query is run on the thread pool and the caller blocks on Wait. A
                // failure inside therefore surfaces as an AggregateException, which the general
                // catch below wraps using the AggregateException's message rather than the inner
                // one.
                Task.Run(async () =>
                {
                    SQLiteAsyncConnection conn = DBConnect.GetConnectionAsync();
                    receipt = await conn.Table<Receipt>()
                        .Where(r => r.ID == ID)
                        .FirstOrDefaultAsync();

                    // FillReceiptAsync is called even when no row matched and receipt is still
                    // null.
                    await FillReceiptAsync(receipt, conn);
                }).Wait();

                return receipt;
            }
            catch (SQLiteMessageException)
            {
                // Rethrowing here keeps an existing SQLiteMessageException from being caught by
                // the general handler below and wrapped a second time.
                throw;
            }
            catch (Exception e)
            {
                throw new SQLiteMessageException(e.Message, e);
            }
        }

        /// <summary>
        /// Метод по получению текущего чека в смене
        /// </summary>
        /// <param name="shiftID">Идентификатор смены</param>
        /// <returns></returns>
        public Receipt GetCurrentReceipt(Guid shiftID)
        {
            try
            {
                Receipt result;

                using (SQLiteConnection connection = DBConnect.GetConnection())
                {
                    // The current receipt is a SaleGoods document of subtype CheckGoods or
                    // CheckReturn whose status is not Postponed, Canceled or Fiscalised. The query
                    // has no ordering, so if several rows match, which one is returned is not
                    // fixed by this code.
                    result = connection.Table<Receipt>()
                        .Where(r => r.ShiftID == shiftID &&
                            r.DocType == LANLARELCheckDocumentType.SaleGoods &&
                            (r.DocSubType == LANLARELCheckDocumentSubType.CheckGoods ||
                                r.DocSubType == LANLARELCheckDocumentSubType.CheckReturn) &&
                            r.Status != DocumentStatus.Postponed && r.Status != DocumentStatus.Canceled &&
                                r.Status != DocumentStatus.Fiscalised)
                        .FirstOrDefault();

                    // This call is inside the using block so the connection is still open. The
                    // result may be null here when nothing matched.
                    FillReceipt(result, connection);
                }
                
                return result;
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
        /// Получение последнего чека в смене по типу документа
        /// </summary>
        /// <param name="shiftID">Уникальный идентификатор смены</param>
        /// <param name="docType">Тип документа</param>
        /// <param name="docSubType">Подтип документа</param>
        /// <returns></returns>
        public Receipt GetLastReceiptByDocType(Guid shiftID, LANLARELCheckDocumentType docType, LANLARELCheckDocumentSubType docSubType,
            DocumentStatus docStatus)
        {
            try
            {
                Receipt result;

                using(SQLiteConnection connection = DBConnect.GetConnection())
                {
                    // Sorting by Ordernum descending makes FirstOrDefault return the highest
                    // number among matches. For example, with Ordernum values 3, 7 and 5, the
                    // receipt with 7 is returned, and null is returned if no row matches all four
                    // filters.
                    result = connection.Table<Receipt>()
                        .Where(r => r.ShiftID == shiftID && r.DocType == docType && r.DocSubType == docSubType
                            && r.Status == docStatus)
                        .OrderByDescending(x => x.Ordernum)
                        .FirstOrDefault();

                    FillReceipt(result, connection);
                }
                
                return result;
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
        /// Метод по получению не отправленных чеков
        /// </summary>
        /// <param name="shiftID">Идентификатор смены</param>
        /// <returns></returns>
        public List<Receipt> GetNoSendReceiptsByShift(Guid shiftID)
        {
            try
            {
                List<Receipt> result;

                using (SQLiteConnection connection = DBConnect.GetConnection())
                {
                    // Receipts in Fiscalising status are returned in ascending Ordernum order, so
                    // values 9, 2 and 5 come back as 2, 5, 9. With no match, the list is empty
                    // rather than null.
                    result = connection.Table<Receipt>()
                        .Where(r => r.ShiftID == shiftID && r.Status == DocumentStatus.Fiscalising)
                        .OrderBy(x => x.Ordernum)
                        .ToList();

                    // Every receipt is filled over the one shared connection, which stays open
                    // until the loop finishes. On an empty list the loop does nothing.
                    foreach(Receipt item in result)
                        FillReceipt(item, connection);
                }

                return result;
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
        #endregion
    }
}
