/*
 * Checks the fiscal XML the register writes and reads back. The documents are a sale check built
 * from a Receipt through Store.MapReceiptToLANLARELCheck, a cash deposit, and a Z report. Each is
 * parsed with LINQ to XML and compared element by element, and the sale check and Z report are
 * also read back through LANLARELCheck.ReadXml and DFSZReport.FillFromXml. SaleCheck and ZReport
 * build the same documents for the writing and the reading tests, so the expected sums in both
 * follow from them. The last test covers MakeOfflineNum, which needs a current register with an
 * offline session id and seed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using VELVARIA.Core.DataAccess;
using VELVARIA.Core.Models;
using VELVARIA.Core.Models.Domain;
using VELVARIA.LANLAREL;
using Xunit;

namespace VELVARIA.Tests
{
    // LANLARELApi's cashier and current register are process-wide.
    [Collection("db")]
    public class FiscalXmlTests
    {
        /// <summary>
        /// A static constructor runs once, before the first test of this class.
        /// </summary>
        static FiscalXmlTests()
        {
            // The documents are written in code page 1251.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// One 20% VAT rate with letter А is shared by every goods line, so each line's LETTERS and
        /// the single tax row carry it.
        /// </summary>
        private static readonly Rate Vat20 = new Rate { ID = 1, TypeID = RateType.VAT, Letter = "А", Amount = 20 };

        /// <summary>
        /// The head data that Fiscalize in FiscalJobsTests reads from the database is filled in by
        /// hand here. CashRegisterNum becomes the head's CASHREGISTERNUM.
        /// </summary>
        private static DocumentAdditionalInfo Info() => new DocumentAdditionalInfo
        {
            Tin = "1234567890", FirmName = "ФОП Коваль", PointName = "Крамниця", PointAddr = "Київ, вул. Січова, 1",
            CashDeskNum = 1, CashRegisterNum = 4000000001, Cashier = "Коваль І."
        };

        private static Goods Goods(string code, string name, decimal price) => new Goods
        {
            ID = Guid.NewGuid(), VendorCode = code, Name = name, Price = new Price { Sum = price }, Rates = new() { Vat20 }
        };

        /// <summary>
        /// Loading from a stream lets the XML reader apply the document's own encoding before the
        /// text is compared.
        /// </summary>
        private static XElement Parse(byte[] xml) => XDocument.Load(new MemoryStream(xml)).Root;

        // As the register does it: goods added, a line discount, totals, cash paid with change;
        // then mapped to the fiscal check and written.
        private static LANLARELCheck SaleCheck()
        {
            // Ordernum 7 is what the head's ORDERNUM must show.
            var receipt = new Receipt
            {
                ID = Guid.NewGuid(), ShiftID = Guid.NewGuid(), Ordernum = 7, AdditionalInfo = Info(),
                DocType = LANLARELCheckDocumentType.SaleGoods, DocSubType = LANLARELCheckDocumentSubType.CheckGoods
            };
            receipt.AddToReceipt(Goods("101", "Хліб", 25.50m), out _);
            var milk = receipt.AddToReceipt(Goods("102", "Молоко", 40m), out _);
            // Incrementing makes the second line quantity 2 (cost 80.00). The manual 10.00 sum
            // discount is applied and the line sum recalculated before the receipt's sum and
            // totals, giving 25.50 + 80.00 - 10.00 = 95.50.
            milk.Increment();
            milk.SetDiscount(DiscountType.Sum, DiscountSource.Manual, 10m);
            milk.RecalcSum();
            receipt.RecalcSum();
            receipt.RecalcTotals();

            var payment = new PaymentInfo(receipt, PaymentStatus.PayedWithCash);
            // Cash of 100.00 given against 95.50 leaves 4.50 to return. RecalcRemainder works this
            // out before the payment is set on the receipt.
            payment[PaymentType.Cash].ProvidedSum = 100m;
            payment[PaymentType.Cash].RecalcRemainder();
            receipt.SetPayment(payment);
            receipt.PaymentStatus = PaymentStatus.PayedWithCash;

            return Store.MapReceiptToLANLARELCheck(receipt);
        }

        [Fact]
        public void SaleReceiptXmlCarriesTotalsLinesRatesAndCashPayment()
        {
            var check = SaleCheck();
            var doc = Parse(check.WriteByteArray());

            var head = doc.Element("CHECKHEAD");
            // DOCTYPE and DOCSUBTYPE 0 stand for SaleGoods and CheckGoods, and ORDERDATE is
            // written day, month, year with no separators.
            Assert.Equal("0", (string)head.Element("DOCTYPE"));
            Assert.Equal("0", (string)head.Element("DOCSUBTYPE"));
            Assert.Equal("7", (string)head.Element("ORDERNUM"));
            Assert.Equal("4000000001", (string)head.Element("CASHREGISTERNUM"));
            Assert.Equal(check.OrderDate.ToString("ddMMyyyy"), (string)head.Element("ORDERDATE"));

            // 25.50 + 2 x 40.00 - 10.00 discount
            Assert.Equal("95.50", (string)doc.Element("CHECKTOTAL").Element("SUM"));
            Assert.Equal("10.00", (string)doc.Element("CHECKTOTAL").Element("DISCOUNTSUM"));

            var pay = Assert.Single(doc.Element("CHECKPAY").Elements("ROW"));
            // PAYFORMCD 0 is the cash form. The payment SUM is the check total, while PROVIDED and
            // REMAINS hold the cash given and the change.
            Assert.Equal("0", (string)pay.Element("PAYFORMCD"));
            Assert.Equal("ГОТІВКОВА", (string)pay.Element("PAYFORMNM"));
            Assert.Equal("95.50", (string)pay.Element("SUM"));
            Assert.Equal("100.00", (string)pay.Element("PROVIDED"));
            Assert.Equal("4.50", (string)pay.Element("REMAINS"));

            // VAT 20% included in 95.50 is 15.92.
            var tax = Assert.Single(doc.Element("CHECKTAX").Elements("ROW"));
            Assert.Equal("0", (string)tax.Element("TYPE"));
            Assert.Equal("А", (string)tax.Element("LETTER"));
            Assert.Equal("20.00", (string)tax.Element("PRC"));
            // The tax is worked out on the total after the discount: 95.50 × 20 / 120 = 15.9166…,
            // rounded to 15.92.
            Assert.Equal("15.92", (string)tax.Element("SUM"));

            var rows = doc.Element("CHECKBODY").Elements("ROW").ToList();
            Assert.Equal(2, rows.Count);
            // Quantities are written with three decimals and money with two. COST is quantity
            // times price before the discount, and DISCOUNTSUM is left out on a line that has
            // none.
            Assert.Equal(new[] { "101", "1.000", "25.50", "25.50", "А", null },
                new[] { "CODE", "AMOUNT", "PRICE", "COST", "LETTERS", "DISCOUNTSUM" }.Select(n => (string)rows[0].Element(n)));
            Assert.Equal(new[] { "102", "2.000", "40.00", "80.00", "А", "10.00" },
                new[] { "CODE", "AMOUNT", "PRICE", "COST", "LETTERS", "DISCOUNTSUM" }.Select(n => (string)rows[1].Element(n)));
        }

        [Fact]
        public void SaleReceiptXmlReadsBackIntoTheSameCheck()
        {
            var written = SaleCheck();
            var read = new LANLARELCheck().ReadXml(written.WriteByteArray());

            Assert.Equal(written.Uid, read.Uid);
            // The written time keeps only whole seconds, so the ticks past the last whole second
            // are cut from the original before the comparison.
            Assert.Equal(written.OrderDate.AddTicks(-(written.OrderDate.Ticks % TimeSpan.TicksPerSecond)), read.OrderDate);
            Assert.Equal(95.50m, read.TotalSum);
            Assert.Equal(10m, read.DiscountSum);
            // The payment status travels in the header's service comment.
            Assert.Equal(PaymentStatus.PayedWithCash, read.PaymentStatus);
            var pay = Assert.Single(read.Pays);
            // Reading back restores the cash form code 0, the sum, the amount given and the change
            // from the CHECKPAY row.
            Assert.Equal((0, 95.50m, 100m, 4.50m), (pay.PayFormCode, pay.Sum.Value, pay.SumProvided.Value, pay.Remainder.Value));
            Assert.Equal(new[] { "А", "А" }, read.Bodies.Select(b => b.Letter));
            // The first line's null shows that a missing DISCOUNTSUM reads back as null, not 0.
            Assert.Equal(new decimal?[] { null, 10m }, read.Bodies.Select(b => b.DiscountSum));
        }

        [Fact]
        public void ServiceDepositXmlCarriesOnlyTheSum()
        {
            // A service deposit has only a Sum, with no goods and no payment; it is mapped to
            // DOCTYPE 0 and DOCSUBTYPE 2.
            var receipt = new Receipt
            {
                ID = Guid.NewGuid(), ShiftID = Guid.NewGuid(), Ordernum = 3, AdditionalInfo = Info(), Sum = 500m,
                DocType = LANLARELCheckDocumentType.SaleGoods, DocSubType = LANLARELCheckDocumentSubType.ServiceDeposit
            };

            var doc = Parse(Store.MapReceiptToLANLARELCheck(receipt).WriteByteArray());

            Assert.Equal("0", (string)doc.Element("CHECKHEAD").Element("DOCTYPE"));
            Assert.Equal("2", (string)doc.Element("CHECKHEAD").Element("DOCSUBTYPE"));
            Assert.Equal("500.00", (string)doc.Element("CHECKTOTAL").Element("SUM"));
            // Sections with nothing in them are left out of the XML entirely rather than written
            // empty.
            Assert.Null(doc.Element("CHECKBODY"));
            Assert.Null(doc.Element("CHECKPAY"));
        }

        // A Z report as LANLARELApi.CloseShift builds it and Store.FillZReport fills it from the
        // server's shift totals: one payment per form and side.
        private static Report ZReport()
        {
            // The cashier is set on the process-wide LANLARELApi before the report is built; it
            // and the shift carry the same name, which the head's CASHIER shows.
            LANLARELApi.SetCashier("user", "key", "Коваль І.");
            var shift = new Shift { ID = Guid.NewGuid(), FirmName = "ФОП Коваль", BusinessUnitName = "Крамниця", BusinessUnitAddress = "Київ", CashierName = "Коваль І." };
            var taxItem = new TaxObjectItem { Tin = "1234567890", OrgName = "ФОП Коваль", Name = "Крамниця", Address = "Київ" };
            var report = new Report(shift, taxItem, new TransactionsRegistrarItem { NumFiscal = 4000000001, NumLocal = 1 })
            {
                ID = Guid.NewGuid(), OrderNum = 12, OrderDate = new DateTime(2026, 2, 1, 21, 0, 0),
                SumReal = 450m, OrderCount = 3, SumRet = 20m, OrderExpCount = 1, ServiceInput = 500m
            };
            // Payments are split by subtype: the cash 300 and card 150 sales go under ZREPREALIZ,
            // and the cash 20 return goes under ZREPRETURN.
            report.Payments.Add(new ReceiptPay(PaymentType.Cash, null, LANLARELCheckDocumentSubType.CheckGoods) { TotalSum = 300m });
            report.Payments.Add(new ReceiptPay(PaymentType.Card, null, LANLARELCheckDocumentSubType.CheckGoods) { TotalSum = 150m });
            report.Payments.Add(new ReceiptPay(PaymentType.Cash, null, LANLARELCheckDocumentSubType.CheckReturn) { TotalSum = 20m });
            // Only a sales rate summary is given, so ZREPRETURN has no TAXES.
            report.RateSummaries.Add(new ReceiptRate(Vat20, LANLARELCheckDocumentSubType.CheckGoods) { Turnover = 450m, Sum = 75m });
            return report;
        }

        [Fact]
        public void ZReportXmlCarriesShiftTotalsByPaymentForm()
        {
            var report = ZReport();
            var doc = Parse(report.WriteByteArray());

            var head = doc.Element("ZREPHEAD");
            Assert.Equal(report.ID.ToString(), (string)head.Element("UID"));
            // ORDERDATE and ORDERTIME are the report's OrderDate written as ddMMyyyy and HHmmss.
            Assert.Equal("01022026", (string)head.Element("ORDERDATE"));
            Assert.Equal("210000", (string)head.Element("ORDERTIME"));
            Assert.Equal("12", (string)head.Element("ORDERNUM"));
            Assert.Equal("Коваль І.", (string)head.Element("CASHIER"));

            var real = doc.Element("ZREPREALIZ");
            Assert.Equal(("450.00", "3"), ((string)real.Element("SUM"), (string)real.Element("ORDERSCNT")));
            // ROWNUM counts from 1 within each section; PAYFORMCD 0 is cash and 1 is card.
            Assert.Equal(new[] { ("1", "0", "ГОТІВКОВА", "300.00"), ("2", "1", "БЕЗГОТІВКОВА", "150.00") },
                real.Element("PAYFORMS").Elements("ROW").Select(r => ((string)r.Attribute("ROWNUM"), (string)r.Element("PAYFORMCD"), (string)r.Element("PAYFORMNM"), (string)r.Element("SUM"))));
            var tax = Assert.Single(real.Element("TAXES").Elements("ROW"));
            Assert.Equal(("А", "450.00", "75.00"), ((string)tax.Element("LETTER"), (string)tax.Element("TURNOVER"), (string)tax.Element("SUM")));

            var ret = doc.Element("ZREPRETURN");
            Assert.Equal(("20.00", "1"), ((string)ret.Element("SUM"), (string)ret.Element("ORDERSCNT")));
            Assert.Equal(new[] { ("1", "0", "20.00") },
                ret.Element("PAYFORMS").Elements("ROW").Select(r => ((string)r.Attribute("ROWNUM"), (string)r.Element("PAYFORMCD"), (string)r.Element("SUM"))));
            Assert.Null(ret.Element("TAXES"));

            // ServiceOutput is not set here, and it is written as 0.00 rather than left out.
            Assert.Equal(("500.00", "0.00"), ((string)doc.Element("ZREPBODY").Element("SERVICEINPUT"), (string)doc.Element("ZREPBODY").Element("SERVICEOUTPUT")));
        }

        [Fact]
        public void ZReportXmlReadsBackThroughDFSZReport()
        {
            var report = ZReport();
            // DFSZReport reads the Z report from its XML property, and its fields hold values only
            // after FillFromXml.
            var z = new DFSZReport { XML = report.WriteByteArray() };
            z.FillFromXml();

            // OrderDate reads back equal because the report's time has no fraction of a second.
            Assert.Equal((report.ID, report.OrderDate, 12L, "Коваль І."), (z.Uid, z.OrderDate, z.OrderNum, z.Cashier));
            Assert.Equal((450m, 20m, 500m), (z.ZFormPay.SumReal, z.ZFormPay.SumRet, z.ServiceInput));
            Assert.Equal(new[] { ("0", "ГОТІВКОВА", 300m), ("1", "БЕЗГОТІВКОВА", 150m) },
                z.ZFormPay.ZFormRealiz.Select(p => (p.CodePayReal, p.FormPayReal, p.SumPayReal.Value)));
            Assert.Equal(new[] { ("0", 20m) }, z.ZFormPay.ZFormReturn.Select(p => (p.CodePayRet, p.SumPayRet.Value)));
        }

        [Fact]
        public void MakeOfflineNumGivesTheSeedDependentControlNumber()
        {
            // The register's offline session as the server handed it out (read from an empty
            // store, then filled).
            TestDb.Create();
            // MakeOfflineNum reads the registrar and the offline session from the process-wide
            // CurrentRegister. The RROState object is changed in place, so MakeOfflineNum sees the
            // session id and seed set on it.
            LANLARELApi.CurrentRegister = new CurrentRegister { RRO = new TransactionsRegistrarItem { NumFiscal = 4000000001, NumLocal = 1 } };
            var state = LANLARELApi.CurrentRegister.RROState;
            state.OfflineSessionId = 42;
            state.OfflineSeed = 1234567890123;

            // Only the fields that go into the number are set: type, date, order number, total,
            // previous hash and the offline number it extends.
            var check = new LANLARELCheck
            {
                DocType = LANLARELCheckDocumentType.SaleGoods, DocSubType = LANLARELCheckDocumentSubType.CheckGoods,
                OrderDate = new DateTime(2026, 2, 1, 10, 30, 0), OrderNum = 7, TotalSum = 95.5m, PrevDocHash = "ab12", OrderTaxNum = "42.5.0"
            };

            // CRC-32 of "1234567890123,01022026,103000,7,4000000001,1,95.50,ab12" in cp1251 is
            // 1057645551; its last four digits are the control number.
            Assert.Equal("42.5.5551", LANLARELApi.MakeOfflineNum(check));

            // The sum, the order number and the seed are changed one at a time, each restored
            // before the next change. Each change must give a number different from the first and
            // from the others, so all three go into the control number.
            check.TotalSum = 95.4m;
            var otherSum = LANLARELApi.MakeOfflineNum(check);
            check.TotalSum = 95.5m;
            check.OrderNum = 8;
            var otherNum = LANLARELApi.MakeOfflineNum(check);
            check.OrderNum = 7;
            state.OfflineSeed = 1234567890124;
            var otherSeed = LANLARELApi.MakeOfflineNum(check);
            Assert.Equal(4, new[] { "42.5.5551", otherSum, otherNum, otherSeed }.Distinct().Count());
        }
    }
}
