/*
 * Runs the register's fiscal jobs end to end through LANLARELApi against the server process that
 * FiscalServerFixture starts. The tests cover server state and the objects list; a shift with a
 * sale, a cash in, a cash out, totals and a Z report; refusals for a closed shift and for a zero
 * local number; the lookup of a stored shift; and offline receipts sent on return to online. The
 * constructor runs before each test and resets the process-wide state: a fresh database, the
 * server addresses in the configuration, the API's callbacks, the cashier and an empty current
 * register. Login and Fiscalize repeat what the register does at sign-in and when it sends a
 * receipt, so a test calls Login before any job that needs registrars.
 */
using System;
using System.Linq;
using System.Text;
using VELVARIA.Core.DataAccess;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.Core.Models.Domain;
using VELVARIA.Core.Services;
using VELVARIA.Core.Utils;
using VELVARIA.LANLAREL;
using VELVARIA.Stubs;
using Xunit;

namespace VELVARIA.Tests
{
    /// <summary>
    /// The core's fiscal jobs run through LANLARELApi against the stand-in fiscal server, each on
    /// its own registrar of the server's seed (1: online shift, 2: no shift, 3: offline).
    /// </summary>
    [Collection("db")]
    public class FiscalJobsTests : IClassFixture<FiscalServerFixture>
    {
        /// <summary>
        /// KeyId ties the signer to the certificate that Login inserts, and UserId ties the cashier
        /// to the user record. The three registrar numbers are those that the objects list returns,
        /// in that order.
        /// </summary>
        const string KeyId = "CASHIER-KEY-1", UserId = "user-1";
        const long Rro1 = 4000000001, Rro2 = 4000000002, Rro3 = 4000000003;
        readonly FiscalServerFixture server;

        public FiscalJobsTests(FiscalServerFixture server)
        {
            this.server = server;
            // The fiscal documents are written in code page 1251, which .NET Core offers only
            // after this provider is registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            ServiceLocator.Initialize();
            TestDb.Create();
            PointAt(server.Url);
            // The signer signs data with StandInSigner under KeyId and unsigns the server's
            // answers. Of the other callbacks, one does nothing, three return true and the last
            // runs the given action at once and reports success, so no step waits on a user.
            LANLARELApi.Init((data, _) => StandInSigner.Sign(data, KeyId), data => StandInSigner.Unsign(data, out _),
                () => { }, (_, _, _) => true, _ => true, (action, _) => { action(); return true; });
            LANLARELApi.SetCashier(UserId, KeyId, "Іваненко Іван Іванович");
            // A new CurrentRegister drops any registrar, offline mode or state left behind by an
            // earlier test.
            LANLARELApi.CurrentRegister = new CurrentRegister();
        }

        static void PointAt(string url)
        {
            // All three service addresses share one base URL. Pointing them at DeadUrl is how the
            // offline test takes the server out of reach.
            Cfg.App.mPrm["apiCmd"] = url + "cmd";
            Cfg.App.mPrm["apiDoc"] = url + "doc";
            Cfg.App.mPrm["apiPck"] = url + "pck";
        }

        // As at login: the user with the key's certificate, then the objects list from the server
        // and the business units and registrars made from it.
        static void Login()
        {
            // The user and a certificate valid from a year before now to a year after must exist
            // before the objects list is turned into business units and registrars for that user.
            ServiceLocator.Get<UserEngine>().InsertRecord(new User { ID = UserId, FIO = "Іваненко Іван Іванович", DRFO = "3334445556", Login = "ivanenko" });
            ServiceLocator.Get<ICertificateEngine>().InsertRecord(new Certificate
            {
                ID = Guid.NewGuid(), UserID = UserId, CertKey = KeyId, DRFO = "3334445556", Surname = "Іваненко", GivenName = "Іван Іванович",
                StartDate = DateTime.Now.AddYears(-1), EndDate = DateTime.Now.AddYears(1),
            });
            var objects = LANLARELApi.CmdObjects();
            LANLARELApi.CreateBusinesUnitRROAndUserByTaxObjectItems(objects, UserId);
            // FirmId comes from the firm made for the first object's tax number; Fiscalize reads
            // it back through CurrentRegister.
            LANLARELApi.CurrentRegister.FirmId = DataHelper.GetFirmIDByTin(objects[0].Tin);
        }

        // A receipt as the register makes it: a sale of goods paid in cash, or a cash in/out.
        static Receipt NewReceipt(Guid shiftId, LANLARELCheckDocumentSubType subType, decimal sum)
        {
            // Both kinds of receipt are filed as SaleGoods; the subtype chooses between a goods
            // sale and a cash in or out.
            var receipt = new Receipt { ID = Guid.NewGuid(), ShiftID = shiftId, DocType = LANLARELCheckDocumentType.SaleGoods, DocSubType = subType };
            if (subType == LANLARELCheckDocumentSubType.CheckGoods)
            {
                // A goods sale gets one item at the given price with 20% VAT, and the line sums
                // are recalculated before the totals. A cash in or out carries only its Sum.
                var vat = new Rate { ID = 1, TypeID = RateType.VAT, Letter = "А", Amount = 20 };
                receipt.AddToReceipt(new Goods { ID = Guid.NewGuid(), VendorCode = "101", Name = "Хліб", Price = new Price { Sum = sum }, Rates = new() { vat } }, out _);
                receipt.RecalcSum();
                receipt.RecalcTotals();
            }
            else
                receipt.Sum = sum;
            receipt.SetPayment(new PaymentInfo(receipt, PaymentStatus.PayedWithCash));
            receipt.PaymentStatus = PaymentStatus.PayedWithCash;
            return receipt;
        }

        // As the register sends a receipt: mapped to the fiscal check with the next local number,
        // sent, and the answer stored on the receipt.
        static LANLARELTicket Fiscalize(Receipt receipt)
        {
            // The head data is read from the database for the current firm, registrar and shift.
            // Login must therefore come first, and receipt.ShiftID must have a value or .Value
            // throws.
            receipt.AdditionalInfo = ServiceLocator.Get<IReceiptEngine>().GetAdditionalInfo(
                LANLARELApi.CurrentRegister.FirmId, LANLARELApi.CurrentRegister.RRO.NumFiscal, receipt.ShiftID.Value);
            var check = Store.MapReceiptToLANLARELCheck(receipt);
            // The local number is taken just before sending; the refusal test shows that a refused
            // check does not use it up.
            check.OrderNum = LANLARELApi.GetNextCheckNum();
            var ticket = LANLARELApi.SendCheck(check);
            // The server's fiscal number, the signed XML and the sent flag are copied onto the
            // receipt before its status is set to Fiscalised.
            receipt.Ordernum = check.OrderNum;
            receipt.FiscalNumber = ticket.OrderTaxNum;
            receipt.XMLBlob = ticket.XML;
            receipt.OflsID = check.OFLSID;
            receipt.Sent = ticket.Sent;
            ServiceLocator.Get<IReceiptService>().SetStatus(receipt, DocumentStatus.Fiscalised);
            return ticket;
        }

        [Fact]
        public void ServerStateAndObjectsList()
        {
            // CmdServerState reports failure through error, and an empty string there means no
            // error.
            Assert.NotNull(LANLARELApi.CmdServerState(out var error));
            Assert.Equal(string.Empty, error);

            Login();
            // The objects list holds one tax object with the user as chief cashier and all three
            // registrars. Rro2 is stored with local number 2 and linked to its business unit.
            var taxObject = Assert.Single(LANLARELApi.CurrentRegister.TaxObjectItems);
            Assert.True(taxObject.ChiefCashier);
            Assert.Equal(new[] { Rro1, Rro2, Rro3 }, taxObject.TransactionsRegistrars.Select(r => r.NumFiscal));
            var rro = ServiceLocator.Get<IRroEngine>().GetRecord(Rro2);
            Assert.Equal(2, rro.LocalNumber);
            Assert.Equal("Магазин №1", ServiceLocator.Get<IBusinessUnitEngine>().GetBusinessUnit(rro.BusinessUnitID).Name);
        }

        [Fact]
        public void ShiftWithSaleCashInAndReports()
        {
            Login();
            Assert.Equal(ShiftState.Closed, LANLARELApi.CmdCashRegisterState(Rro1).ShiftState);
            Assert.True(LANLARELApi.OpenShift(Rro1, UserId, KeyId, 0, out var shiftId, out var message), message);
            Assert.Equal(ShiftState.Opened, LANLARELApi.CmdCashRegisterState(Rro1).ShiftState);

            // One line at 25.50 makes the sales totals read 25.50 and one order. The service
            // documents make 200 in and 50 out.
            var sale = NewReceipt(shiftId, LANLARELCheckDocumentSubType.CheckGoods, 25.50m);
            var ticket = Fiscalize(sale);
            Assert.False(ticket.IsError, ticket.ToString());
            Assert.NotNull(ticket.OrderTaxNum);
            Assert.Equal(ticket.OrderTaxNum, LANLARELApi.GetFiscalNumberByLocalNumberFromLANLAREL(Rro1, sale.Ordernum, LANLARELDocumentClass.Check));
            Assert.False(Fiscalize(NewReceipt(shiftId, LANLARELCheckDocumentSubType.ServiceDeposit, 200m)).IsError);
            Assert.False(Fiscalize(NewReceipt(shiftId, LANLARELCheckDocumentSubType.ServiceIssue, 50m)).IsError);

            var totals = LANLARELApi.GetLastShiftTotals().Totals;
            // The server's totals are doubles, hence 25.50, 200.0 and 50.0, while the Z report's
            // SumReal below is a decimal.
            Assert.Equal((25.50, 1, 200.0, 50.0), (totals.Real.Sum, totals.Real.OrdersCount, totals.ServiceInput, totals.ServiceOutput));

            // With a callback that returns false, CloseShift fails and the shift stays open. With
            // null it closes the shift and returns the Z report.
            Assert.False(LANLARELApi.CloseShift(shiftId, UserId, _ => false, out _, out message));
            Assert.True(LANLARELApi.CloseShift(shiftId, UserId, null, out var zrep, out message), message);
            Assert.Equal(25.50m, zrep.SumReal);
            Assert.Equal(ShiftState.Closed, LANLARELApi.CmdCashRegisterState(Rro1).ShiftState);

            // The shift's server number, stored on the local shift, keys the document list: the
            // open-shift document, three SaleGoods checks (sale, deposit, issue), the Z report
            // listed as Undefined, and the close-shift document.
            var openFiscalNum = ServiceLocator.Get<IShiftEngine>().GetRecord(shiftId).LANLARELNumber;
            var documents = LANLARELApi.GetDocumentsByShift(Rro1, openFiscalNum).Documents;
            Assert.Equal(new[] { LANLARELCheckDocumentType.OpenShift, LANLARELCheckDocumentType.SaleGoods, LANLARELCheckDocumentType.SaleGoods,
                LANLARELCheckDocumentType.SaleGoods, LANLARELCheckDocumentType.Undefined, LANLARELCheckDocumentType.CloseShift }, documents.Select(d => d.CheckDocType));
            Assert.Equal(zrep.OrderTaxNum, documents.Single(d => d.DocClass == LANLARELDocumentClass.ZRep).NumFiscal);
        }

        [Fact]
        public void ReceiptWithNoOpenShiftIsRefused()
        {
            Login();
            // Rro2 has no open shift, and the register is set to it directly instead of through
            // OpenShift.
            LANLARELApi.CurrentRegister.RRO = new TransactionsRegistrarItem { NumFiscal = Rro2, NumLocal = 2 };
            var state = LANLARELApi.GetRROState(Rro2);
            Assert.Equal(ShiftState.Closed, state.ShiftState);
            var next = LANLARELApi.GetNextCheckNum();

            // The server's ShiftNotOpened refusal comes out of SendCheck as a plain Exception with
            // the code in its message; the shift id here is new and not stored.
            var error = Assert.Throws<Exception>(() => Fiscalize(NewReceipt(Guid.NewGuid(), LANLARELCheckDocumentSubType.CheckGoods, 10m)));
            Assert.Contains("ShiftNotOpened", error.Message);
            // The refused receipt's number is left for the next document.
            Assert.Equal(next, LANLARELApi.GetNextCheckNum());
        }

        [Fact]
        public void NextLocalNumberOfZeroIsRefused()
        {
            Login();
            // With offline mode on and the stored next number set to 0, GetNextCheckNum does not
            // hand the number out. It throws instead, with the quoted value in the message.
            LANLARELApi.CurrentRegister.RRO = new TransactionsRegistrarItem { NumFiscal = Rro2, NumLocal = 2 };
            LANLARELApi.CurrentRegister.OfflineMode = true;
            LANLARELApi.SetNextCheckNum(0);

            var error = Assert.Throws<Exception>(() => LANLARELApi.GetNextCheckNum());
            Assert.Contains("\"0\"", error.Message);
        }

        [Fact]
        public void StoredShiftIsFoundAtTheSecondItOpened()
        {
            // As GetShiftByDateReceipt looks up the shift of a server's open-shift document.
            var opened = new DateTime(2026, 3, 5, 12, 0, 5);
            // The shift is written straight to the database, so only the lookup by registrar and
            // by the exact open time, in whole seconds, is tested.
            var shift = new Shift { ID = Guid.NewGuid(), RROID = Rro1, DateBeg = opened };
            using (var db = DBConnect.GetConnection())
                db.Insert(shift);

            Assert.Equal(shift.ID, ServiceLocator.Get<IShiftEngine>().GetShiftByDistinctDate(Rro1, opened)?.ID);
        }

        [Fact]
        public void OfflineReceiptsReachTheServerOnReturnToOnline()
        {
            Login();
            // Rro3's shift is opened while the server is still reachable.
            Assert.True(LANLARELApi.OpenShift(Rro3, UserId, KeyId, 0, out var shiftId, out var message), message);

            // The server goes out of reach: the receipt is numbered and signed offline.
            PointAt(FiscalServerFixture.DeadUrl());
            // DeadUrl is a free loopback port with no listener, so the send fails and the register
            // switches to offline mode.
            var sale = NewReceipt(shiftId, LANLARELCheckDocumentSubType.CheckGoods, 40m);
            var ticket = Fiscalize(sale);
            Assert.True(LANLARELApi.CurrentRegister.OfflineMode);
            // An offline fiscal number has three dot-separated parts, as MakeOfflineNum builds it
            // in FiscalXmlTests.
            Assert.Equal(3, ticket.OrderTaxNum.Split('.').Length);

            PointAt(server.Url);
            // With the addresses pointing back at the live server, LANLARELReturnToOnline sends
            // the stored offline documents. Afterwards the server knows the receipt by its local
            // number under the same offline fiscal number.
            new LANLARELReturnToOnline().Run();
            Assert.False(LANLARELApi.CurrentRegister.OfflineMode);
            Assert.Equal(ticket.OrderTaxNum, LANLARELApi.GetFiscalNumberByLocalNumberFromLANLAREL(Rro3, sale.Ordernum, LANLARELDocumentClass.Check));
        }
    }
}
