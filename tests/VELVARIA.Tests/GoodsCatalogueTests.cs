/*
 * Three tests of the goods catalogue, each starting from a fresh test database and a newly
 * initialized ServiceLocator from which every engine is taken. The first saves a group, a goods
 * item with the 20% VAT rate and a price, then finds it by ID, vendor code, barcode and name
 * search, checks the firm scoping and refuses a duplicate vendor code. The second checks that
 * matching a goods item by its parameters does not pick a candidate whose rates differ from those
 * asked for. The third adds one goods item to a receipt twice and checks the receipt's line and
 * VAT total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Models;
using VELVARIA.LANLAREL;
using Xunit;

namespace VELVARIA.Tests
{
    /// <summary>
    /// Tests in one xUnit collection do not run in parallel, so these tests never rebuild the
    /// database while another test in the collection is using it.
    /// </summary>
    [Collection("db")]
    public class GoodsCatalogueTests
    {
        [Fact]
        public void GroupAndGoodsWithPriceAndVatAreStoredAndFoundByCodeAndBarcode()
        {
            // The database is created before the locator is initialized, and engines are taken
            // only after both steps, so each test sets up its own state instead of relying on an
            // earlier test.
            TestDb.Create();
            ServiceLocator.Initialize();
            var groups = ServiceLocator.Get<IGoodsGroupEngine>();
            var goodsEngine = ServiceLocator.Get<IGoodsEngine>();
            var prices = ServiceLocator.Get<IPriceEngine>();
            const long firmID = 7;

            var group = new GoodsGroup { ID = Guid.NewGuid(), FirmID = firmID, Name = "Напої" };
            groups.InsertRecord(group);
            // Single throws unless the firm has exactly one VAT rate of 20, so this line also
            // checks the seeded rates.
            var vat20 = ServiceLocator.Get<IRateEngine>().GetRateByType(RateType.VAT, firmID).Single(r => r.Amount == 20);
            var unit = ServiceLocator.Get<IUnitTypeEngine>().GetUnitType("2009");
            var goods = new Goods
            {
                ID = Guid.NewGuid(), FirmID = firmID, Name = "Вода мінеральна 0,5 л", VendorCode = "W-05",
                Barcode = "4820000000017", TypeID = 1, GoodsGroupID = group.ID, UnitTypeID = unit.ID,
                Rates = new List<Rate> { vat20 }
            };
            Assert.True(goodsEngine.CanCreate(goods));
            goodsEngine.SaveRecord(goods);
            prices.InsertRecord(new Price { ID = Guid.NewGuid(), GoodsID = goods.ID, Sum = 18.50m, BegDate = DateTime.Now });

            Assert.Contains(groups.GetRecords(firmID), g => g.ID == group.ID && g.Name == "Напої");
            var stored = goodsEngine.GetGoodsByID(goods.ID);
            Assert.Equal("Вода мінеральна 0,5 л", stored.Name);
            Assert.Equal(group.ID, stored.GoodsGroupID);
            // A newly saved goods item is expected to be its own main record.
            Assert.Equal(goods.ID, stored.MainID);
            Assert.Equal("шт", goodsEngine.GetUnitType(stored.UnitTypeID).ShortName);
            Assert.Equal("А", Assert.Single(goodsEngine.GetRatesByGoodsID(goods.ID)).Letter);
            Assert.Equal(18.50m, goodsEngine.GetActualPriceByGoodsID(goods.ID, 0).Sum);
            Assert.Equal(goods.ID, goodsEngine.GetGoodsByVendorCode("W-05", firmID).ID);
            Assert.Equal(goods.ID, goodsEngine.GetGoodsByBarcode("4820000000017", firmID).ID);
            // The same barcode looked up in another firm (8 instead of 7) gives nothing, so
            // barcode lookups are scoped by firm.
            Assert.Null(goodsEngine.GetGoodsByBarcode("4820000000017", firmID + 1));
            Assert.Equal(goods.ID, Assert.Single(goodsEngine.SearchGoods("мінеральна", firmID, LANLARELCheckDocumentType.SaleGoods).Result).ID);

            // A second goods with the same vendor code in the firm is refused.
            Assert.False(goodsEngine.CanCreate(new Goods { ID = Guid.NewGuid(), FirmID = firmID, VendorCode = "W-05" }));
        }

        [Fact]
        public void SyncedGoodsMatchBothRatesOnOneCandidate()
        {
            TestDb.Create();
            ServiceLocator.Initialize();
            var goodsEngine = ServiceLocator.Get<IGoodsEngine>();
            var vat = ServiceLocator.Get<IRateEngine>().GetRateByType(RateType.VAT, 7);
            var excise = new Rate { ID = 901, TypeID = RateType.ExciseTax, Amount = 5, Letter = "Д" };
            ServiceLocator.Get<IRateEngine>().InsertRecord(excise);
            var unitID = ServiceLocator.Get<IUnitTypeEngine>().GetUnitType("2009").ID;
            var vatOnly = new Goods { ID = Guid.NewGuid(), FirmID = 7, Name = "Пиво", VendorCode = "B-1", TypeID = 1, UnitTypeID = unitID };
            vatOnly.AddRate(vat.Single(r => r.Amount == 20));
            // Same name and vendor code as vatOnly, but archived and carrying 7% VAT with the
            // excise, so neither candidate has both 20% VAT and the excise.
            var exciseOnly = new Goods { ID = Guid.NewGuid(), FirmID = 7, Name = "Пиво", VendorCode = "B-1", TypeID = 1, UnitTypeID = unitID, ArchiveDate = DateTime.Now };
            exciseOnly.AddRate(vat.Single(r => r.Amount == 7));
            exciseOnly.AddRate(excise);
            goodsEngine.SaveRecord(vatOnly);
            goodsEngine.SaveRecord(exciseOnly);

            // Neither candidate has 20% VAT together with the excise, so the excise one is not taken.
            var found = goodsEngine.GetOrAddGoodsByPrm(new LANLARELGoods { FirmID = 7, Name = "Пиво", VendorCode = "B-1", UnitCode = "2009", TaxVal = 20, IsExcise = true });
            // found may be null, hence found?.ID; the test only requires that the excise candidate
            // is not returned.
            Assert.NotEqual(exciseOnly.ID, found?.ID);
        }

        [Fact]
        public void GoodSavedAsTheCardDoesIsFoundAndSoldAtItsPriceAndRate()
        {
            TestDb.Create();
            ServiceLocator.Initialize();
            var goodsEngine = ServiceLocator.Get<IGoodsEngine>();
            var card = new Goods
            {
                ID = Guid.NewGuid(), FirmID = 7, Name = "Сік яблучний 1 л", VendorCode = "J-1", Barcode = "4820000000024",
                TypeID = 1, GoodsGroupID = new Guid("63862ca9-d6aa-4101-99f9-20047c54fb69"), UnitTypeID = ServiceLocator.Get<IUnitTypeEngine>().GetUnitType("2009").ID
            };
            card.AddRate(ServiceLocator.Get<IRateEngine>().GetRateByType(RateType.VAT, 7).Single(r => r.Amount == 20));
            goodsEngine.SaveRecord(card);
            ServiceLocator.Get<IPriceEngine>().InsertRecord(new Price { ID = Guid.NewGuid(), GoodsID = card.ID, Sum = 36m, BegDate = DateTime.Now });

            var receipt = new Receipt { ID = Guid.NewGuid(), DocType = LANLARELCheckDocumentType.SaleGoods, DocSubType = LANLARELCheckDocumentSubType.CheckGoods };
            // The same goods item is found once by a word of its name and once by its barcode.
            var line = receipt.AddToReceipt(Assert.Single(goodsEngine.SearchGoods("яблучний", 7, LANLARELCheckDocumentType.SaleGoods).Result), out _);
            receipt.AddToReceipt(Assert.Single(goodsEngine.SearchGoods("4820000000024", 7, LANLARELCheckDocumentType.SaleGoods).Result), out _);
            // Sums are recalculated first, then totals, and only after both is VATSum read.
            receipt.RecalcSum();
            receipt.RecalcTotals();

            // Found twice, the same line: 2 x 36.00 with 20% VAT inside.
            Assert.Equal(36m, line.UnitPrice);
            Assert.Equal(2, line.Quantity);
            // VAT is included in the price: 2 × 36.00 = 72.00, and 72.00 × 20 / 120 = 12.00.
            Assert.Equal(12m, receipt.VATSum);
        }
    }
}
