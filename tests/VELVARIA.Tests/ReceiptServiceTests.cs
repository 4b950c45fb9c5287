/*
 * Checks sale, payment, return and lookup rules on a new database for each test, building receipts
 * in memory and handing them to the receipt service. The constructor creates the database, inserts
 * the firm, register row, shift and excise rate the receipts refer to, saves two goods, and sets
 * the static current register and cashier. NewSale then builds the same sale each test starts
 * from. Tests move a receipt through SetPayment, PerformPayment and SetStatus, then read it back
 * with GetFullReceipt or the register engine, so the assertions check stored values. The nested
 * Register gives the cash-register state classes a context built on the sale.
 */
using System;
using System.Linq;
using VELVARIA.Core.DataAccess;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.Core.Models.Domain;
using VELVARIA.Core.Models.Domain.CashRegister;
using VELVARIA.Core.Models.Domain.CashRegister.States;
using VELVARIA.Core.Models.Domain.Receipts;
using VELVARIA.Core.Services;
using VELVARIA.LANLAREL;
using Xunit;

namespace VELVARIA.Tests
{
    /// <summary>
    /// Sale, payment and return rules through the services ServiceLocator hands out, on a
    /// database made by DBSetup. The sale: 2 x 52.50 of a good with VAT 20% and excise 5%, less
    /// a 10.00 discount, and 1 x 30.00 of a good with VAT 20% only.
    /// </summary>
    [Collection("db")]
    public class ReceiptServiceTests
    {
        /// <summary>
        /// Used as the Rro row's ID, as the current register's fiscal number and as the key for
        /// receipt lookups, so all three must stay equal.
        /// </summary>
        private const long RroNumber = 4000000001;
        private readonly IReceiptService service;
        /// <summary>
        /// xUnit creates the class once for each test, so each test gets its own shift ID on its
        /// own database.
        /// </summary>
        private readonly Guid shiftId = Guid.NewGuid();
        private readonly Rate vat;
        private readonly Rate excise;
        private readonly Goods beer;
        private readonly Goods bread;

        public ReceiptServiceTests()
        {
            TestDb.Create();
            ServiceLocator.Initialize();
            service = ServiceLocator.Get<IReceiptService>();

            // The system's 20% VAT as DBSetup writes it, and a 5% excise.
            vat = ServiceLocator.Get<IRateEngine>().GetRateByType(RateType.VAT, 1).Single(r => r.Amount == 20);
            // The excise rate gets a fixed ID because it is inserted directly below and the rate
            // summaries are matched on it.
            excise = new Rate { ID = 901, TypeID = RateType.ExciseTax, Amount = 5, Letter = "Д" };
            beer = new Goods { ID = Guid.NewGuid(), FirmID = 1, TypeID = 1, Name = "Пиво", Price = new Price { Sum = 52.50m } };
            beer.AddRate(vat);
            beer.AddRate(excise);
            bread = new Goods { ID = Guid.NewGuid(), FirmID = 1, TypeID = 1, Name = "Хліб", Price = new Price { Sum = 30m } };
            bread.AddRate(vat);
            // The firm, the Rro and the shift go in as raw rows so the goods, the receipts'
            // ShiftID and the current register refer to records that exist.
            using (var db = DBConnect.GetConnection())
            {
                db.Insert(excise);
                db.Insert(new Firm { ID = 1, EDRPOU = "12345678" });
                db.Insert(new Rro { ID = RroNumber, LocalNumber = 1 });
                db.Insert(new Shift { ID = shiftId, RROID = RroNumber, CashierName = "Касир" });
            }
            // Both goods are saved after their rates are attached, so the stored goods carry VAT,
            // and beer also carries excise.
            ServiceLocator.Get<IGoodsEngine>().SaveRecord(beer);
            ServiceLocator.Get<IGoodsEngine>().SaveRecord(bread);

            // The static current register carries firm 1 and this test's shift, and its fiscal
            // number matches the inserted Rro row.
            LANLARELApi.CurrentRegister = new CurrentRegister { FirmId = 1, DbShiftId = shiftId };
            LANLARELApi.CurrentRegister.RRO = new TransactionsRegistrarItem { NumFiscal = RroNumber };
            LANLARELApi.SetCashier("1", "key", "Петренко Петро Петрович");
        }

        [Fact]
        public void SaleOfTwoLinesGivesLineSumsTaxesByRateAndTotal()
        {
            var receipt = NewSale();
            // The receipt is stored first because GetFullReceipt reads it from the database.
            ServiceLocator.Get<IReceiptEngine>().UpsertRecord(receipt);

            // As the program does on fiscalising a stored receipt: it is read back, totalled and saved.
            var stored = service.GetFullReceipt(receipt.ID);
            service.SetStatus(stored, DocumentStatus.Fiscalising);
            // The receipt is read again after SetStatus because the totals asserted below are the
            // stored ones.
            stored = service.GetFullReceipt(receipt.ID);

            // Beer's two units end up on one line: 2 x 52.50 = 105.00, less 10.00, is 95.00. Bread
            // is 30.00. Sorting in descending order puts 95 before 30.
            Assert.Equal(new[] { 95m, 30m }, stored.Sales.OrderByDescending(s => s.PriceOut).Select(s => s.PriceOut.Value));
            // 95 + 30 = 125. The 10.00 discount is reported separately in DiscountSum.
            Assert.Equal(125m, stored.Sum);
            Assert.Equal(10m, stored.DiscountSum);
            var vatSummary = stored.RateSummaries.Single(r => r.RateID == vat.ID);
            var exciseSummary = stored.RateSummaries.Single(r => r.RateID == excise.ID);
            // Excise is taken out of 95.00 first (4.52), VAT from the rest and from 30.00.
            Assert.Equal(4.52m, exciseSummary.Sum);
            Assert.Equal(15.08m + 5.00m, vatSummary.Sum);
            // Turnovers are the undiscounted line sums: VAT covers 105 + 30 = 135, and excise
            // covers only beer's 105.
            Assert.Equal(135m, vatSummary.TotalTurnover);
            Assert.Equal(105m, exciseSummary.TotalTurnover);
            Assert.Equal(20.08m, stored.VATSum);
            Assert.Equal(4.52m, stored.ExciseSum);
        }

        [Fact]
        public void CashPaymentOfTheTotalMovesTheRegisterFromPaymentToFiscalizing()
        {
            var receipt = NewSale();
            // The states read HasSales and Payed through this wrapper around the sale.
            var register = new Register(receipt);
            // The register starts in PrepareReceipt for a sales document, with no payment chosen
            // yet.
            register.State = new CashRegisterStateFactory().CreateState(
                new RROState(CashRegisterState.PrepareReceipt, CashRegisterDocType.Sales, PaymentStatus.Undefined, PaymentOrder.Sales), register);

            // Choosing cash while the receipt is being prepared moves the register into
            // PaymentState.
            register.State.ChangePaymentMethod(PaymentStatus.PayedWithCash);
            Assert.IsType<PaymentState>(register.State);

            var payment = new PaymentInfo(receipt, register.State.PaymentMethod);
            payment[PaymentType.Cash].ProvidedSum = 200m;
            // 200.00 covers the 125.00 total, so the payment passes.
            Assert.True(service.ValidatePayment(payment, out _));
            service.SetPayment(receipt, payment);
            service.PerformPayment(payment.Method, receipt);
            // Reporting AfterPay with the payment method moves the register to FiscalizingState,
            // whose operation is WaitAnswerFromGov.
            register.State.ChangeOperation(CashRegisterState.AfterPay, payment.Method);

            Assert.IsType<FiscalizingState>(register.State);
            Assert.Equal(CashRegisterState.WaitAnswerFromGov, register.State.Operation);

            // The receipt goes through Fiscalising to Fiscalised before the register totals for
            // the shift are recalculated.
            service.SetStatus(receipt, DocumentStatus.Fiscalising);
            service.SetStatus(receipt, DocumentStatus.Fiscalised);
            var rro = ServiceLocator.Get<IRroEngine>().GetRecord(RroNumber);
            ServiceLocator.Get<ICashRegisterService>().ReCalcCashRegister(rro, shiftId);
            rro = ServiceLocator.Get<IRroEngine>().GetRecord(RroNumber);
            // The register's cash is the 125.00 total, not the 200.00 handed over, and the one
            // fiscalised receipt is counted.
            Assert.Equal(125m, rro.CashAmount);
            Assert.Equal(1, rro.ReceiptCount);
        }

        [Fact]
        public void PaymentShortOfTheTotalIsRefused()
        {
            var receipt = NewSale();

            var cash = new PaymentInfo(receipt, PaymentStatus.PayedWithCash);
            cash[PaymentType.Cash].ProvidedSum = 100m;
            // 100.00 is short of 125.00, and the error text must contain the checked word.
            Assert.False(service.ValidatePayment(cash, out var cashError));
            Assert.Contains("менша", cashError);

            var combined = new PaymentInfo(receipt, PaymentStatus.PayedCombined);
            // The combined parts add up to 60 + 30 = 90, still under 125, so the combined payment
            // is refused as well.
            combined[PaymentType.Cash].TotalSum = 60m;
            combined[PaymentType.Cash].ProvidedSum = 60m;
            combined[PaymentType.Card].TotalSum = 30m;
            Assert.False(service.ValidatePayment(combined, out var combinedError));
            Assert.Contains("менша", combinedError);
        }

        [Fact]
        public void PrepaymentLeavesTheRestToPay()
        {
            var receipt = NewSale();
            // Marks 50.00 of the 125.00 as a prepayment. True means the part was accepted.
            Assert.True(receipt.SetPartPayPrepayment(50m));

            var payment = new PaymentInfo(receipt, PaymentStatus.PayedWithCash);
            payment[PaymentType.Cash].ProvidedSum = 50m;
            // The payment's Sum follows the prepaid part, not the receipt's full total.
            Assert.Equal(50m, payment.Sum);
            Assert.True(service.ValidatePayment(payment, out _));
            service.SetPayment(receipt, payment);
            service.PerformPayment(payment.Method, receipt);

            var stored = service.GetFullReceipt(receipt.ID);
            Assert.Equal(50m, stored.Sum);
            // 125 - 50 = 75 remains, and the lines' own LeftToPay values add up to the same 75.
            Assert.Equal(75m, stored.LeftToPay);
            Assert.Equal(75m, stored.Sales.Sum(s => s.LeftToPay));
            Assert.Equal(50m, stored.CashPayment.TotalSum);
        }

        [Fact]
        public void ReturnTakesNoMoreThanTheSoldReceiptHolds()
        {
            var sale = NewSale();
            // The lookup below finds the sale by this fiscal number together with RroNumber.
            sale.FiscalNumber = "1001";
            var payment = new PaymentInfo(sale, PaymentStatus.PayedWithCash);
            payment[PaymentType.Cash].ProvidedSum = 125m;
            service.SetPayment(sale, payment);
            // The sale is stored as fiscalised with a full cash payment, so it can be found for a
            // return.
            service.SetStatus(sale, DocumentStatus.Fiscalised);

            var found = service.AttemptGetReturnReceipt(RroNumber, "1001").Result;
            Assert.False(found.HasError);

            // One of the two discounted units comes back with half the line's discount.
            var ret = new Receipt { ID = Guid.NewGuid(), ShiftID = shiftId, DocType = LANLARELCheckDocumentType.SaleGoods, DocSubType = LANLARELCheckDocumentSubType.CheckReturn };
            // Links the return to the found sale, which the GetParent check below confirms.
            ret.FillFromParent(found.Value);
            var line = ret.MoveToReceipt(found.Value.Sales.Single(s => s.GoodsID == beer.ID));
            line.Quantity = 1;
            // 52.50 less 10.00 / 2 gives 47.50 for the single returned unit.
            line.RecalcSum(true, 2, 10m);
            ret.RecalcSum();
            Assert.Equal(47.50m, ret.Sum);

            var refund = new PaymentInfo(ret, PaymentStatus.PayedCombined);
            refund[PaymentType.Cash].TotalSum = 50m;
            // A refund of 50.00 exceeds the 47.50 return, so it is refused.
            Assert.False(service.ValidatePayment(refund, out var error));
            Assert.Contains("більша", error);
            refund[PaymentType.Cash].TotalSum = 47.50m;
            Assert.True(service.ValidatePayment(refund, out _));
            service.SetPayment(ret, refund);
            Assert.Equal(sale.ID, service.GetParent(ret).ID);

            // A storno cancels the sale; nothing is left to return.
            var storno = new Receipt { ID = Guid.NewGuid(), ShiftID = shiftId, DocType = LANLARELCheckDocumentType.SaleGoods, DocSubType = LANLARELCheckDocumentSubType.CheckStorno, ParentReceiptID = sale.ID };
            service.SetStatus(storno, DocumentStatus.Fiscalised);
            // Once the storno for the sale is fiscalised, the lookup by the same fiscal number
            // reports an error.
            Assert.True(service.AttemptGetReturnReceipt(RroNumber, "1001").Result.HasError);
        }

        [Fact]
        public void AfterPaymentFindsThePrepaymentReceiptAskedWithUndefinedSubtype()
        {
            var prepaid = NewSale();
            prepaid.FiscalNumber = "2001";
            prepaid.PaymentOrder = PaymentOrder.Prepayment;
            service.SetStatus(prepaid, DocumentStatus.Fiscalised);

            // The request AfterPaymentOrderViewModel.SearchReceipt makes.
            var request = new ReceiptRequest(RroNumber, "2001", LANLARELCheckDocumentSubType.Undefined) { PaymentOrder = PaymentOrder.Prepayment, Status = DocumentStatus.Fiscalised };
            Assert.Equal(prepaid.ID, service.AttemptGetReceipt(request).Result.Value.ID);
        }

        /// <summary>
        /// Builds the shared unsaved sale. The beer line is recalculated after its discount, and
        /// the receipt after all lines, giving 95.00 + 30.00 = 125.00.
        /// </summary>
        private Receipt NewSale()
        {
            var receipt = new Receipt { ID = Guid.NewGuid(), ShiftID = shiftId, DocType = LANLARELCheckDocumentType.SaleGoods, DocSubType = LANLARELCheckDocumentSubType.CheckGoods };
            receipt.AddToReceipt(beer, out _);
            // Adding beer a second time yields the line that now holds two units, and the manual
            // 10.00 sum discount goes on that line.
            var discounted = receipt.AddToReceipt(beer, out _);
            discounted.SetDiscount(DiscountType.Sum, DiscountSource.Manual, 10m);
            discounted.RecalcSum();
            receipt.AddToReceipt(bread, out _);
            receipt.RecalcSum();
            return receipt;
        }

        /// <summary>
        /// The register screen's side of the states: it holds the current state and tells them
        /// about the receipt.
        /// </summary>
        private class Register : ICashRegisterContext, IReceiptState
        {
            private readonly Receipt receipt;

            public Register(Receipt receipt)
            {
                this.receipt = receipt;
            }

            public ICashRegisterState State { get; set; }
            /// <summary>
            /// The register also serves as its own receipt state, answering from the wrapped
            /// receipt.
            /// </summary>
            public IReceiptState ReceiptState => this;
            public bool HasSales => receipt.Sales.Any();
            /// <summary>
            /// The receipt counts as paid once any payment status other than Undefined is set.
            /// </summary>
            public bool Payed => receipt.PaymentStatus != PaymentStatus.Undefined;
            public bool HasParent => receipt.ParentReceiptID.HasValue;
        }
    }
}
