/*
 * Declares the goods catalogue store. It covers lookups by ID, vendor code, barcode or name within
 * a firm, lists filtered by firm or goods group, and an async search bound to a document type. It
 * also reads the rates, prices, unit types and goods types a good refers to. Besides the inherited
 * Guid lookup and generic writes, it adds saving, archiving and deletion by firm or by mark.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VELVARIA.Core.Models;
using VELVARIA.LANLAREL;

namespace VELVARIA.Core.DataAccess.Interfaces
{
    public interface IGoodsEngine : IGenericLookupWithGuidEngine<Goods>, IGenericEngine<Goods>
    {
        /// <summary>
        /// This method and the inherited GetRecord(Guid) both take a goods Guid.
        /// </summary>
        Goods GetGoodsByID(Guid goodsId);
        Goods GetGoodsByVendorCode(string VendorCode, long FirmId);
        bool CanCreate(Goods good);
        Goods GetTheLastGood(string vendorCode, long firmID);
        Goods GetGoodsByBarcode(string barcode, long FirmId);
        /// <summary>
        /// When omitted, firmID is 0 and noStatus3 is false.
        /// </summary>
        List<Goods> GetGoods(long firmID = 0, bool noStatus3 = false);
        List<Goods> GetGoods(long firmID, Guid goodsGroupID, bool noStatus3 = false);
        List<Goods> GetGoodsForDisplay(long firmID, string userID, Guid goodsGroupID, bool isPawnDefGoodsShow);
        Goods GetGoodsByNameAndFirm(string name, long FirmId);
        Task<List<Goods>> SearchGoods(string searchValue, long firmID, LANLARELCheckDocumentType docType);

        List<Rate> GetRatesByGoodsID(Guid ID);
        Price GetActualPriceByGoodsID(Guid goodsID, long businesUnitId);
        UKTZED GetUKTZEDByID(long uktzedID);

        List<UnitType> GetUnitTypes();
        UnitType GetUnitType(long? unitID);
        GoodsType GetGoodsType(long typeID);
        List<GoodsType> GetGoodsTypes();

        bool SaveRecord(Goods goods);
        bool CheckIfHasRefences(Guid goodsID);
        Goods GetOrAddGoodsByPrm(LANLARELGoods goodToSearch, bool creteNoSynchroGoodsIfNotExist = false);
        void SendToArchive(Goods good);


        void UpdateGoodsGroupIDIfArchive();
        void DeleteAllGoodsByFirm(long firmID);
        void DeleteMarkedRecords();
    }
}
