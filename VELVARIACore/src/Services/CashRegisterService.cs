/*
 * Rebuilds a cash register's running totals for one shift from that shift's fiscalised receipts
 * and saves them. ReCalcCashRegister zeroes the totals on the Rro record and walks the receipts
 * returned by the receipt engine. For each receipt it adjusts cash, service deposits, service
 * issues and receipt count according to the receipt subtype. It then writes the record through the
 * Rro engine and calls RaiseRecaclulated on the current register's RRO, if there is one.
 * GetRROByUser turns a user's register links into register ID strings.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Models;
using VELVARIA.LANLAREL;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VELVARIA.Core.Services
{
    internal class CashRegisterService : ICashRegisterService
    {
        private readonly IReceiptEngine receiptEngine;
        private readonly IRroEngine rroEngine;

        public CashRegisterService (IReceiptEngine receiptEngine, IRroEngine rroEngine)
        {
            this.receiptEngine = receiptEngine;
            this.rroEngine = rroEngine;
        }

        /// <summary>
        /// Расчет кассы
        /// </summary>
        /// <param name="rro"></param>
        public void ReCalcCashRegister(Rro rro, Guid shiftID)
        {
            // Totals are reset first so that a repeated call rebuilds them from the receipts
            // instead of adding to earlier results.
            rro.CashAmount = rro.ServiceInputedMoney = rro.ServiceOutputedMoney = 0;
            rro.ReceiptCount = 0;

            var receipts = receiptEngine.GetFiscalisedReceipts(shiftID, true);

            foreach (var rcp in receipts)
            {
                // Only SaleGoods documents affect the totals; other document types are skipped.
                // Example: a deposit of 100, a sale paid 50 in cash, a return of 20 in cash and a
                // storno of that sale leave CashAmount at 100 + 50 - 20 - 50 = 80,
                // ServiceInputedMoney at 100 and ReceiptCount at 2.
                if (rcp.DocType == LANLARELCheckDocumentType.SaleGoods)
                {
                    switch (rcp.DocSubType)
                    {
                        case LANLARELCheckDocumentSubType.ServiceDeposit:
                            rro.ServiceInputedMoney += rcp.Sum;
                            rro.CashAmount += rcp.Sum;
                            break;
                        case LANLARELCheckDocumentSubType.ServiceIssue:
                            rro.ServiceOutputedMoney += rcp.Sum;
                            rro.CashAmount -= rcp.Sum;
                            break;
                        // Sales and returns move CashAmount by the cash part of the payment only,
                        // so a receipt without CashPayment still counts but leaves cash unchanged.
                        case LANLARELCheckDocumentSubType.CheckReturn:
                            if (rcp.CashPayment != null)
                            {
                                rro.CashAmount -= rcp.CashPayment.TotalSum;
                            }
                            rro.ReceiptCount++;
                            break;
                        case LANLARELCheckDocumentSubType.CheckGoods:
                            if (rcp.CashPayment != null)
                            {
                                rro.CashAmount += rcp.CashPayment.TotalSum;
                            }
                            rro.ReceiptCount++;
                            break;
                        case LANLARELCheckDocumentSubType.CheckStorno:
                            // The reversed receipt is looked up in this shift's list. If it is not
                            // there or had no cash part, the storno changes nothing, and a storno
                            // never changes ReceiptCount.
                            var priorcp = receipts.FirstOrDefault(r => r.ID == rcp.ParentReceiptID);
                            if (priorcp != null && priorcp.CashPayment != null)
                            {
                                if (priorcp.DocSubType == LANLARELCheckDocumentSubType.CheckReturn)
                                {
                                    rro.CashAmount += priorcp.CashPayment.TotalSum;
                                }
                                else
                                {
                                    rro.CashAmount -= priorcp.CashPayment.TotalSum;
                                }
                            }
                            break;
                    }
                }
            }

            rroEngine.UpdateRecord(rro);
            LANLARELApi.CurrentRegister.RRO?.RaiseRecaclulated();
        }

        public IEnumerable<string> GetRROByUser(string userID)
        {
            var links = rroEngine.GetAllRroUserLinks(userID);
            return links.Select(l => l.RroID.ToString()).ToArray();
        }
    }
}
