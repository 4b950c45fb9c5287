/*
 * Reads and writes goods records in a local SQLite database and links them to rates, prices, unit
 * types and classifier codes. Each query opens its own short-lived connection from DBConnect, and
 * many of them keep only rows whose ArchiveDate is null. Single-record writes and the two batch
 * writes first call MakeSearchable and set MainID, then hand the record to the injected generic
 * engine. SaveRecord upserts a goods row and then replaces its rate links. GetOrAddGoodsByPrm uses
 * GetGoodsByPrm to find an incoming goods by its attributes, and creates and saves a new one when
 * nothing matches. The bulk deletes run in one transaction: goods still referenced by operations
 * are archived, and the rest are removed along with their rates and prices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VELVARIA.Core.Models;
using VELVARIA.Core.DataAccess.Interfaces;
using Newtonsoft.Json;
using VELVARIA.Core.Utils;
using Ninject.Infrastructure.Language;
using VELVARIA.LANLAREL;
using System.Threading.Tasks;

namespace VELVARIA.Core.DataAccess
{
	/// <summary>
	/// Besides its own goods queries it implements the generic lookup and create/update/delete
	/// contracts for Goods. GetRecord forwards to the lookup engine, and the insert and update
	/// methods add preparation steps before forwarding to the generic engine.
	/// </summary>
	internal class GoodsEngine : IGoodsEngine, IGenericLookupWithGuidEngine<Goods>, IGenericEngine<Goods>
	{
		// -----------------------------------------------------------------------------

		private readonly IGenericLookupWithGuidEngine<Goods> lookupEngine;
		/// <summary>
		/// Performs the actual inserts and updates once UpdateRecord, UpdateAll, InsertRecord or
		/// InsertAllRecords have prepared the record.
		/// </summary>
		private readonly IGenericEngine<Goods> genericCUD;
		private readonly IPriceEngine priceEngine;
		private readonly IRateEngine rateEngine;
		private readonly IUnitTypeEngine unitTypeEngine;
		private readonly IUktzedEngine uktzedEngine;
		private readonly IDKPPTypeEngine dKPPTypeEngine;
        private readonly IBusinessUnitUserEngine businessUnitUserEngine;
        // -----------------------------------------------------------------------------

        private static System.Linq.Expressions.Expression<System.Func<Goods, bool>> OnlyNotArchived
        {
            // This is an expression tree rather than a compiled delegate, so the filter can be
            // passed to Where on a table query and evaluated together with the other conditions.
            get { return g => g.ArchiveDate == null; }
        }

		// -----------------------------------------------------------------------------

		public GoodsEngine(
			IGenericLookupWithGuidEngine<Goods> lookupEngine,
			IGenericEngine<Goods> _genericCUD,
			IPriceEngine priceEngine,
			IRateEngine rateEngine,
			IUnitTypeEngine unitTypeEngine,
			IUktzedEngine uktzedEngine,
			IDKPPTypeEngine dKPPTypeEngine,
            IBusinessUnitUserEngine businessUnitUserEngine)
		{
			this.lookupEngine = lookupEngine;
			this.genericCUD = _genericCUD;
			this.priceEngine = priceEngine;
			this.rateEngine = rateEngine;
			this.unitTypeEngine = unitTypeEngine;
			this.uktzedEngine = uktzedEngine;
			this.dKPPTypeEngine = dKPPTypeEngine;
            this.businessUnitUserEngine = businessUnitUserEngine;
        }

		// -----------------------------------------------------------------------------

		public Goods GetGoodsByID(Guid goodsId)
		{
			Goods goods = null;


			// A non-archived row with an empty MainID is updated through UpdateRecord before it is
			// returned. A plain read can therefore write MainID = ID back to the database.
			// SaveRecord triggers this as a side effect whenever it checks whether a record
			// exists.
			using (var db = DBConnect.GetConnection())
			{
				goods = db.Table<Models.Goods>().Where(g => g.ID == goodsId).FirstOrDefault();

				if (goods != null)
				{
					if((goods.MainID ?? Guid.Empty) == Guid.Empty)
					{
						if (!goods.ArchiveDate.HasValue)
						{
							UpdateRecord(goods);
						}
					}

					// Rates are attached only after the MainID update, so the UpdateRecord call
					// above works on the record without its GoodsRates.
					goods.GoodsRates = db.Table<GoodsRate>().Where(gr => gr.GoodsID == goodsId)
						.ToList();
				}
			}
			return goods;
		}

        // -----------------------------------------------------------------------------

        public Goods GetGoodsByBarcode(string barcode, long FirmId)
        {
            Goods goods = null;

            using (var db = DBConnect.GetConnection())
            {
                // A barcode match is accepted from the given firm or from firm 0, so firm-0 goods
                // are shared across firms here. When several live rows match, FirstOrDefault
                // returns one of them with no defined order.
                goods = db.Table<Models.Goods>().Where(g => g.Barcode == barcode && (g.FirmID == FirmId || g.FirmID == 0)).Where(OnlyNotArchived).FirstOrDefault();
            }
            return goods;
        }

        // -----------------------------------------------------------------------------

        public Goods GetGoodsByVendorCode(string VendorCode, long FirmId)
        {
            Goods goods = null;

            using (var db = DBConnect.GetConnection())
            {
                // Unlike the barcode lookup, firm 0 is not included. Only live goods owned by this
                // firm count.
                goods = db.Table<Models.Goods>().Where(g => g.VendorCode == VendorCode && g.FirmID == FirmId).Where(OnlyNotArchived).FirstOrDefault();
            }
            return goods;
        }

        // -----------------------------------------------------------------------------

        public bool CanCreate(Goods good)
        {
            using( var db = DBConnect.GetConnection())
            {
                // Checks whether the vendor code is unique among the firm's live goods. No match
                // returns true. One match returns true only when it is the same record, which
                // covers re-saving an existing goods. Two or more matches return false even if one
                // of them is this record. Example: one live row with the same code and a different
                // ID returns false.
                var tmp = db.Table<Models.Goods>().Where(g => g.VendorCode == good.VendorCode && g.FirmID == good.FirmID).Where(OnlyNotArchived).ToList();
                if (tmp.Count > 1)
                    return false;
                if (tmp.Count == 0)
                    return true;
                if (tmp[0].ID != good.ID)
                    return false;
            }
            return true;

        }
        // -----------------------------------------------------------------------------

        public Goods GetTheLastGood(string vendorCode, long firmID)
        {
            Goods goods = null;
            using (var db = DBConnect.GetConnection())
            {
                // Archived rows are included. In an ascending SQLite sort null sorts first, so a
                // live row wins over archived ones, and otherwise the row with the earliest
                // ArchiveDate is returned.
                goods = db.Table<Models.Goods>().Where(g => g.VendorCode == vendorCode && g.FirmID == firmID).OrderBy(g=> g.ArchiveDate).FirstOrDefault();
            }
            return goods;
        }

        // -----------------------------------------------------------------------------

        public Goods GetGoodsByNameAndFirm(string name, long FirmId)
        {
            Goods goods = null;

            using (var db = DBConnect.GetConnection())
            {
                // Uses the same ordering as GetTheLastGood: a live row is preferred, otherwise the
                // earliest-archived row with this exact name.
                goods = db.Table<Models.Goods>().Where(g => g.Name == name && g.FirmID == FirmId).OrderBy(g => g.ArchiveDate).FirstOrDefault();
            }
            return goods;
        }

        // -----------------------------------------------------------------------------

        public async Task<List<Goods>> SearchGoods(
			string searchValue,
			long firmID,
            LANLARELCheckDocumentType docType)
		{
			// The trimmed text keeps its case for the barcode pattern. The lowercased copy is used
			// for the name and vendor-code search columns.
			searchValue = searchValue.Trim(new char[] { ' ', '\r', '\n', '\t' });
			var searchValueLower = searchValue.ToLower();
			var connection = DBConnect.GetConnectionAsync();

			// firmID is formatted into the SQL text, while the three LIKE patterns bind to the ?
			// placeholders in order: name, vendor code, barcode. Each pattern is wrapped in % on
			// both sides, so a match anywhere in the value counts. Pawnshop documents add a TypeID
			// filter, and at most 50 rows are returned.
			var queryStr = $@"
                    select g.* 
                    from goods g
                    where 
                    (g.FirmID == {firmID} or g.FirmID == 0 )
                    and g.Status !=3
                    and (g.NameToSearch like ? or g.VendorCodeToSearch like ? or g.Barcode like ? )
                    and g.ArchiveDate is null
                    {(docType == LANLARELCheckDocumentType.Pawnshop? " AND g.TypeID in(1,2) " : "")}
                    limit 50
                    ";

            return (await connection.QueryAsync<Goods>(queryStr, $"%{searchValueLower}%", $"%{searchValueLower}%", $"%{searchValue}%")).ToList();
				
		}

		// -----------------------------------------------------------------------------

		public List<Goods> GetGoods(long firmID, bool noStatus3 = false)
		{
			// Guid.Empty means no group filter in the overload below.
			return GetGoods(firmID, Guid.Empty, noStatus3);
		}

		// -----------------------------------------------------------------------------

		public void DeleteAllGoodsByFirm(long firmID)
		{
			using (var db = DBConnect.GetConnection())
			{
				// The statement order matters. Goods referenced by OPERATION are first moved to
				// status 1, so the later steps, which only touch status 0, skip them. Rates and
				// prices are deleted while their goods rows still exist, because their EXISTS
				// subqueries look those rows up.
				db.BeginTransaction();

				try
				{
					db.Execute($@"update goods set status = 1, ArchiveDate = ? where FirmID = ? and status = 0 and EXISTS(select 1 from OPERATION where GoodsID = goods.Id )", DateTime.Now, firmID);
                    db.Execute($@"delete from goodsrate where  EXISTS(select 1 from goods where GoodsID = goods.Id and goods.status = 0 and  goods.FirmID = ?)", firmID);
                    db.Execute($@"delete from price where  EXISTS(select 1 from goods where GoodsID = goods.Id and goods.status = 0 and  goods.FirmID = ?)", firmID);
                    db.Execute($@"delete from goods where status = 0 and FirmID = ? ", firmID);

					db.Commit();
				}
				catch(Exception ex)
				{
					// Any failure rolls back all four statements. The exception is logged and not
					// rethrown, so the caller gets no signal.
					db.Rollback();
					Logger.LogException(ex);
				}
			}

		}

		// -----------------------------------------------------------------------------

		public void DeleteMarkedRecords()
		{
			using (var db = DBConnect.GetConnection())
			{
				db.BeginTransaction();

				try
				{
                    // Follows the same steps as DeleteAllGoodsByFirm, but selects goods that have
                    // a TableMarks row with TableID 1 and ID_Guid equal to the goods Id, across
                    // all firms.
                    db.Execute($@"update goods set status = 1, ArchiveDate = ? where status = 0 AND EXISTS(select 1 from TableMarks where TableID = 1 and ID_Guid=goods.Id ) and EXISTS(select 1 from OPERATION where GoodsID = goods.Id )", DateTime.Now);
                    db.Execute($@"delete from goodsrate where  EXISTS(select 1 from goods inner join TableMarks on (TableID = 1 and ID_Guid=goods.Id) where GoodsID = goods.Id and goods.status = 0 )");
					db.Execute($@"delete from price where  EXISTS(select 1 from goods inner join TableMarks on (TableID = 1 and ID_Guid=goods.Id) where GoodsID = goods.Id and goods.status = 0 )");
                    db.Execute($@"delete from goods where status = 0 AND EXISTS(select 1 from TableMarks where TableID = 1 and ID_Guid=goods.Id ) ");

					db.Commit();
				}
				catch(Exception ex)
				{
					db.Rollback();
					Logger.LogException(ex);
				}
			}
		}

		// -----------------------------------------------------------------------------

		public List<Goods> GetGoods(long firmID, Guid goodsGroupID, bool noStatus3 = false)
		{
			var goodsList = new List<Goods>();
			using (var db = DBConnect.GetConnection())
			{
				// With noStatus3 set, Temp-status goods are excluded. Firm-0 goods are not
				// included, unlike in the search methods.
				var q = db.Table<Goods>().Where( g => g.FirmID == firmID && (!noStatus3 || ( noStatus3 && g.Status != GoodsStatus.Temp ) ) && g.ArchiveDate == null);


				if ( goodsGroupID != Guid.Empty )
				{
					q = q.Where(g => g.GoodsGroupID == goodsGroupID);
				}

				goodsList = q.ToList();
			}

			return goodsList;
		}

		// -----------------------------------------------------------------------------

		// -----------------------------------------------------------------------------
		// Полегшена версія для відображення в списку, так значно швидше
		public List<Models.Goods> GetGoodsForDisplay(long firmID, string userID,Guid goodsGroupID, bool isPawnDefGoodsShow)
		{
            // The allowed business units are read before the connection is opened. Price rows pass
            // the filter when their BusinessUnitID is 0 or in this list.
            var allowedBusinessUnits = businessUnitUserEngine.GetAllowedBusinessUnitIDs(userID);
            var goodsList = new List<Goods>();
			using (var db = DBConnect.GetConnection())
			{
				// Pairs each goods-rate link with its Rate. The goods query below joins this
				// twice, once filtered to VAT and once to excise, so each goods gets its VAT and
				// excise rate.
				var rates = from gr in db.Table<GoodsRate>()
							join r in db.Table<Rate>() on gr.RateID equals r.ID
							select new RateEx
							{
								ID = r.ID,
								TypeID = r.TypeID,
								Code = r.Code,
								Amount = r.Amount,
								Letter = r.Letter,
								ArchiveDate = r.ArchiveDate,
								FirmID = r.FirmID,
								ParentID = r.ParentID,
								GoodsID = gr.GoodsID
							};

				// The group join is an inner join, so goods whose group is missing are dropped.
				// UKTZED, unit type, VAT and excise use DefaultIfEmpty and come back null when
				// absent. All matching prices are collected into GoodsPrices.
				var goods = from g in db.Table<Goods>()
							join gp in db.Table<Price>().Where( p=>p.BusinessUnitID == 0 || allowedBusinessUnits.Contains(p.BusinessUnitID) ) on g.ID equals gp.GoodsID into gpJoin
							join grp in db.Table<GoodsGroup>() on g.GoodsGroupID equals grp.ID
							join u in db.Table<UKTZED>() on g.UKTZEDID equals u.ID into uJoin
							from subuktzed in uJoin.DefaultIfEmpty()
							join ut in db.Table<UnitType>() on g.UnitTypeID equals ut.ID into utJoin
							from subunittype in utJoin.DefaultIfEmpty()
							join Vat in rates.Where(xV => xV.TypeID == RateType.VAT) on g.ID equals Vat.GoodsID into VAtT
							from subVat in VAtT.DefaultIfEmpty()
							join Exc in rates.Where(xE => xE.TypeID == RateType.ExciseTax) on g.ID equals Exc.GoodsID into ExcT
							from subExc in ExcT.DefaultIfEmpty()
							where (g.FirmID == firmID || g.FirmID == 0) && g.ArchiveDate == null && g.Status != GoodsStatus.Temp
							
							select new Models.Goods
							{
								ID = g.ID,
								MainID = g.MainID,
								Name = g.Name,
								TypeID = g.TypeID,
								VendorCode = g.VendorCode,
								DKPPTypeID = g.DKPPTypeID,
								UKTZEDID = g.UKTZEDID,
								UnitTypeID = g.UnitTypeID,
								GoodsGroupID = g.GoodsGroupID,
								NameToSearch = g.NameToSearch,
								VendorCodeToSearch = g.VendorCodeToSearch,
								Barcode = g.Barcode,
								UKTZED = subuktzed,
								Group = grp,
								UnitInfo = subunittype,
								GoodsPrices = gpJoin.ToArray(),
								FirmID = g.FirmID,
								RateVAT = subVat,
								RateExcise = subExc
							};
					
				if( goodsGroupID != Guid.Empty )
				{
					goods = goods.Where(g => g.GoodsGroupID == goodsGroupID);
				}

				goodsList = goods.ToList();
			}

			return goodsList;
		}

		// -----------------------------------------------------------------------------

		/// <summary>
		/// Знайти актуальну ціну для товару з к-ю GoodsID. Ціна підрозділу має перевагу над загальною
		/// </summary>
		/// <param name="goodsID"></param>
		/// <param name="businesUnitId"></param>
		/// <returns></returns>
		public Price GetActualPriceByGoodsID(Guid goodsID, long businesUnitId)
		{
			Price goodsPrice = null;

			using (var db = DBConnect.GetConnection())
			{
				// Only open prices (no EndDate) for the general unit 0 or the requested unit
				// qualify. Sorting BusinessUnitID in descending order puts the unit's own price
				// first. Example: rows for units 0 and 7 with businesUnitId 7 sort as 7, 0, so
				// unit 7's price is returned. When no row qualifies, a new empty Price is returned
				// instead of null.
				goodsPrice = db.Table<Price>().Where(p => p.GoodsID == goodsID && p.EndDate == null && (p.BusinessUnitID == 0 || p.BusinessUnitID == businesUnitId)).OrderByDescending(p=> p.BusinessUnitID).DefaultIfEmpty(new Price()).First();
			}

			return goodsPrice;
		}

		// -----------------------------------------------------------------------------

		private Price GetMaxPriceDateByGoodsAndBusinesUnit( Guid goodsID, long bsUnitID, DateTime dtPrice )
		{
			// A date equal to the MinValue or MaxValue day is treated as "no date" and becomes the
			// MaxValue day, so every price that has already started qualifies.
			var prodDate = dtPrice.Date == DateTime.MinValue.Date || dtPrice.Date == DateTime.MaxValue.Date ? DateTime.MaxValue.Date : dtPrice;

			Price goodsPrice = null;

			using ( var db = DBConnect.GetConnection() )
			{
				var query = new SQLite.SQLiteCommand(db);
				
				// Dates are compared as raw tick counts formatted into the SQL, so this only works
				// when Price dates are stored as ticks. A missing BegDate counts as the earliest
				// tick and a missing EndDate as the earliest tick in the filter. In the selected
				// maximum, a missing EndDate counts as the latest tick. Rows are grouped by
				// BusinessUnitID.
				query.CommandText = string.Format(@"select BusinessUnitID, Max(ifnull(p.EndDate,{0})) EndDate
						  from  Price p 
                           where
                           GoodsId = @GoodsId and (BusinessUnitID=@BusinessUnitID or BusinessUnitID is null) and
                           ifnull(p.BegDate,{1}) <= {2} and ifnull(p.EndDate,{3}) <= {4} 
                           group by 1
                           ",
						   DateTime.MaxValue.Date.Ticks.ToString(),
						   DateTime.MinValue.Date.Ticks.ToString(), 
						   prodDate.Ticks.ToString(), 
						   DateTime.MinValue.Date.Ticks, 
						   prodDate.Ticks.ToString());


				query.SetParamValue("GoodsId", goodsID);
				query.SetParamValue("BusinessUnitID", bsUnitID);

				// Each returned Price carries only BusinessUnitID and EndDate, which are the two
				// columns selected.
				var prices = query.ExecuteQuery<Price>();

				if (prices.Count>=1)
				{
					// The row for the requested unit wins and stops the loop. Otherwise the last
					// row read is kept. With no rows the result is null.
					foreach (var singlePrice in prices)
					{
						goodsPrice = singlePrice;
						if (goodsPrice.BusinessUnitID == bsUnitID) break;
					}
				}
			}

			return goodsPrice;
		}

		// -----------------------------------------------------------------------------

		public List<Rate> GetRatesByGoodsID(Guid goodsID)
		{
			List<Rate> rates = new List<Rate>();
			using (var db= DBConnect.GetConnection())
			{
				// Joins the goods-rate links to Rate, so a link whose RateID has no Rate row is
				// left out.
				rates = (from gr in db.Table<GoodsRate>()
						 join r in db.Table<Rate>() on gr.RateID equals r.ID
						 where gr.GoodsID == goodsID
						 select r).ToList();


			}

			return rates;
		}

		// -----------------------------------------------------------------------------

		public GoodsType GetGoodsType(long typeID)
		{
			GoodsType goodsType;

			using (var db = DBConnect.GetConnection())
			{
				goodsType = db.Table<GoodsType>().Where(u => u.ID == typeID).FirstOrDefault();
			}

			return goodsType;
		}

		// -----------------------------------------------------------------------------

		public List<GoodsType> GetGoodsTypes()
		{
			List<GoodsType> goodstypeList;
			using (var db = DBConnect.GetConnection())
			{
				goodstypeList = (from u in db.Table<GoodsType>()
								 select u).ToList();
			}

			return goodstypeList;
		}

		// -----------------------------------------------------------------------------

		public List<Models.UnitType> GetUnitTypes()
		{
			List<UnitType> unittypeList = null;
			using (var db = DBConnect.GetConnection())
			{
				unittypeList = (from u in db.Table<UnitType>()
								select u).ToList();
				
			}
			return unittypeList;
		}

		// -----------------------------------------------------------------------------

		public Models.UnitType GetUnitType(long? unitID)
		{
			UnitType unitType;

			using (var db = DBConnect.GetConnection())
			{
				unitType = db.Table<UnitType>().Where(u => u.ID == unitID).FirstOrDefault();
			}

			return unitType;
		}

		// -----------------------------------------------------------------------------

		/// <summary>
		/// Отримати назву заданої одиниці виміру по id
		/// </summary>
		/// <param name="unitID"></param>
		/// <returns></returns>
		public string GetUnitNameByID(long? unitID)
		{
			string unitName = string.Empty;

			using (var db = DBConnect.GetConnection())
			{
				// FirstOrDefault yields null rather than the initial empty string when no unit has
				// this ID.
				unitName = db.Table<UnitType>().Where(u => u.ID == unitID).Select(u => u?.Name).FirstOrDefault();
			}
			return unitName;
		}

		// -----------------------------------------------------------------------------

		/// <summary>
		/// Отримати код заданої одиниці виміру по id
		/// </summary>
		/// <param name="unitID"></param>
		/// <returns></returns>
		public string GetUnitCodeByID(long? unitID)
		{
			string unitCode = string.Empty;

			using (var db = DBConnect.GetConnection())
			{
				// As with the name lookup, a missing unit gives null, not string.Empty.
				unitCode = db.Table<UnitType>().Where(u => u.ID == unitID).Select(u => u?.ShortName).FirstOrDefault();
			}
			return unitCode;
		}

		// -----------------------------------------------------------------------------

		/// <summary>
		/// Отримати запис УКТЗЕД по І-ку
		/// </summary>
		/// <param name="uktzedID"></param>
		/// <returns></returns>
		public UKTZED GetUKTZEDByID(long uktzedID)
		{
			UKTZED uktzed;

			using (var db = DBConnect.GetConnection())
			{
				// A missing code returns a new blank UKTZED instead of null.
				uktzed = db.Table<UKTZED>().Where(u => u.ID == uktzedID).DefaultIfEmpty(new UKTZED()).First();
			}

			return uktzed;
		}

		// -----------------------------------------------------------------------------

		public bool SaveRecord(Goods goods)
		{
			// The existence check goes through GetGoodsByID, which may itself write MainID on the
			// stored row before this update runs.
			if (GetGoodsByID(goods.ID) != null)
			{
				UpdateRecord(goods);
			}
			else
			{
				InsertRecord(goods);
			}


			// -- Продукт-Ставки

			using (var db = DBConnect.GetConnection())
			{
				// The rate links are replaced as a whole: all existing links are deleted first. A
				// null or empty Rates list leaves the goods with no links. This runs on a separate
				// connection after the goods write, not in one transaction with it.
				db.Table<GoodsRate>().Delete(gr => gr.GoodsID == goods.ID);

				// Записати ставки
				if( goods.Rates?.Count > 0 )
				{
					var goodsrates = new List<GoodsRate>();

					foreach (var rate in goods.Rates)
					{
						var gr = new GoodsRate()
						{
							GoodsID = goods.ID,
							RateID = rate.ID
						};
						goodsrates.Add(gr);
					}

					// The second argument runs the batch insert in its own transaction.
					db.InsertAll(goodsrates, true);
				}
			}
			return true;
		}

		// -----------------------------------------------------------------------------

		/// <summary>
		/// Чи є отримала доку із відповивним id для даного товару
		/// </summary>
		/// <param name="goodsID"></param>
		/// <returns></returns>
		public bool CheckIfHasRefences(Guid goodsID)
		{
			using (var db = DBConnect.GetConnection())
			{
				// With no matching row the scalar is null, which counts as false. Any row returns
				// 1, which counts as true.
				var fnd = db.ExecuteScalar<bool?>("SELECT 1 FROM OPERATION WHERE GoodsID = ?", goodsID);

				return fnd == true;
			}
		}

		// -----------------------------------------------------------------------------

		private long FindUnitTypeID(string UnitCode, string UnitName)
		{
			List<UnitType> fndUnitTypeList = null;
			// Lookup order: unit code first, then unit name if the code gave nothing, then the
			// fixed fallback name below. The first entry of whichever list succeeds is used, so
			// the final list must not be empty.
			if (!string.IsNullOrWhiteSpace(UnitCode))
			{
				fndUnitTypeList = unitTypeEngine.GetUnitTypeByNum(UnitCode);
			}

			if (fndUnitTypeList == null || fndUnitTypeList.Count == 0)
			{
				if (!string.IsNullOrWhiteSpace(UnitName))
				{
					fndUnitTypeList = unitTypeEngine.GetUnitTypeByName(UnitName);
				}
			}

			if (fndUnitTypeList == null || fndUnitTypeList.Count == 0)
			{
				fndUnitTypeList = unitTypeEngine.GetUnitTypeByName("шт");
			}

			return fndUnitTypeList[0].ID;
		}

		// -----------------------------------------------------------------------------

		public Goods GetGoodsByPrm(LANLARELGoods LANLARELGood)
		{
			Goods retGoods = null;

            try
            {
                // Classifier codes and the unit are turned into IDs first, so the goods query can
                // compare stored foreign keys. Blank codes give null IDs.
                var fndUkt = !string.IsNullOrWhiteSpace(LANLARELGood.UKTZED) ? uktzedEngine.GetRecordCode(LANLARELGood.UKTZED) : null;
                var fndDKPP = !string.IsNullOrWhiteSpace(LANLARELGood.DKPP) ? dKPPTypeEngine.GetDKPPTypeByNum(LANLARELGood.DKPP) : null;

                var fndUktzedID = fndUkt?.ID;
                var fndDKPPID = fndDKPP?.ID;
                var unitTypeID = FindUnitTypeID(LANLARELGood.UnitCode, LANLARELGood.UnitName);

                using (var db = DBConnect.GetConnection())
                {
                    // Every listed attribute must match exactly. Ordering by ArchiveDate puts live
                    // rows before archived ones, so a live candidate is tried first.
                    var goods = db.Table<Goods>()
                        .Where(g =>
                            g.FirmID == LANLARELGood.FirmID && g.VendorCode == LANLARELGood.VendorCode &&
                            g.Name == LANLARELGood.Name &&
                            g.Barcode == LANLARELGood.Barcode &&
                            g.UKTZEDID == fndUktzedID &&
                            g.DKPPTypeID == fndDKPPID &&
                            g.UnitTypeID == unitTypeID).OrderBy(g => g.ArchiveDate).ToList();


                    // With offered rates, a candidate needs the same number of rate links, and
                    // each stored link must appear among the offered rate IDs. Example: offered
                    // {A,B} and stored {A,C} have equal counts, but C is not offered, so that
                    // candidate is skipped and the next one is tried.
                    if (LANLARELGood.Rates != null)
                    {
                        var ratesCount = LANLARELGood.Rates.Count();

                        foreach (var gd in goods)
                        {
                            var grList = db.Table<GoodsRate>().Where(gr => gr.GoodsID == gd.ID).ToList();
                            if (ratesCount == grList.Count) // Кількість ставок в продукті таже що у запропанованій
                            {
                                // Немає запропанованих ставок що нема в канному товарі
                                if (ratesCount == 0)
                                {
                                    retGoods = gd;
                                    break;
                                }
                                else
                                {
                                    var hasUnmatchedRate = false;

                                    foreach (var gr in grList)
                                    {
                                        var isOffered = LANLARELGood.Rates.Any(r => r.ID == gr.RateID);
                                        if (!isOffered)
                                        {
                                            // A stored rate has no match among the offered
                                            // rates, so this goods is rejected.
                                            hasUnmatchedRate = true;
                                            break;
                                        }
                                    }

                                    if (!hasUnmatchedRate)
                                    {
                                        retGoods = gd;
                                        break;
                                    }

                                }
                            }
                        }
                    }
                    else // Чекаємо поки задовольнить рейтам або за рейтами по ПДВ і акцизі
                    {
                        foreach (var gd in goods)
                        {
                            // The flags are per goods, so both rates must match on one candidate.
                            bool fVat = false;
                            bool fExc = false;

                            // A candidate can only be accepted when TaxVal is given and equals the
                            // Amount of one of its VAT rates, because fVat stays false otherwise.
                            if (LANLARELGood.TaxVal != null)
                            {
                                if (GetRatesByGoodsID(gd.ID).Any(x => x.TypeID == Models.RateType.VAT && x.Amount == LANLARELGood.TaxVal))
                                {
                                    fVat = true;
                                }
                            }


                            if (LANLARELGood.IsExcise == true)
                            {
                                // An excise rate counts as a match only when its Amount is exactly
                                // 5.
                                if (GetRatesByGoodsID(gd.ID).Any(x => x.TypeID == Models.RateType.ExciseTax && x.Amount == 5))
                                {
                                    fExc = true;
                                }
                            }

                            if (fVat && (LANLARELGood.IsExcise == null || fExc))
                            {
                                retGoods = gd;
                                break;
                            }

                        }
                    }

                }
            }catch(Exception ex)
            {
                // Any failure, including in the rate checks, is logged and reported as "not found"
                // by returning null.
                Logger.LogException(ex);
            }


            return retGoods;
		}

		// -----------------------------------------------------------------------------

		public Goods GetOrAddGoodsByPrm(LANLARELGoods goodToSearch, bool creteNoSynchroGoodsIfNotExist)
		{
			Goods retGoods = null;
			// New goods created here are placed in this fixed group ID.
			// UpdateGoodsGroupIDIfArchive writes the same value.
			var syncGuid = new Guid("63862ca9-d6aa-4101-99f9-20047c54fb69");
			retGoods = GetGoodsByPrm(goodToSearch);

			if (retGoods == null)
			{

				// The unit and classifier lookups repeat those done in GetGoodsByPrm, because that
				// method returns only the goods and not the resolved IDs.
				var unitTypeID = FindUnitTypeID(goodToSearch.UnitCode, goodToSearch.UnitName);

				UKTZED fndUkt = null;
				if (!string.IsNullOrWhiteSpace(goodToSearch.UKTZED))
				{
					fndUkt = uktzedEngine.GetRecordCode(goodToSearch.UKTZED); 
				}

				DKPPType fndDKPP = null;
				if (!string.IsNullOrWhiteSpace(goodToSearch.DKPP))
				{
					fndDKPP = dKPPTypeEngine.GetDKPPTypeByNum(goodToSearch.DKPP);
				}


				Logger.LogDebug("Товара немає в нашій базі, додаємо");
				retGoods = new Models.Goods()
				{
					ID = Guid.NewGuid(),
					VendorCode = goodToSearch.VendorCode ?? string.Empty,
					Name = goodToSearch.Name ?? string.Empty,
					Barcode = goodToSearch.Barcode,
					UnitTypeID = unitTypeID,
					GoodsGroupID = syncGuid,
					FirmID = goodToSearch.FirmID,
					UKTZEDID = fndUkt?.ID,
					DKPPTypeID = fndDKPP?.ID
				};

				if(goodToSearch.GoodsType !=null)
				{
					retGoods.TypeID = (long)goodToSearch.GoodsType;
				}else
				{
					// Without an explicit GoodsType, the type is 2 when a DKPP record was found
					// and 1 otherwise.
					retGoods.TypeID = fndDKPP != null ? 2 : 1;
				}

                // With this flag, the new goods is stored already archived. Queries that require a
                // null ArchiveDate will not list it, and FixGoodsMainID leaves its MainID unset.
                if (creteNoSynchroGoodsIfNotExist)
                {
                    retGoods.Status = (int)Models.Status.Archived;
                    retGoods.ArchiveDate = DateTime.Now;
                }

				Logger.LogDebug($@"InsertRecord: goods = {JsonConvert.SerializeObject(retGoods)} ");

				if (goodToSearch.Rates!=null)
				{
					foreach (var gr in goodToSearch.Rates)
					{
						// Rates are added to the new object before SaveRecord, which writes them
						// as goods-rate links after inserting the goods. The fresh Guid makes
						// SaveRecord take the insert branch.
						retGoods.AddRate(gr);
					}
				}

                SaveRecord(retGoods);
			}

			return retGoods;
		}

		// -----------------------------------------------------------------------------

		public Goods GetRecord(Guid guid)
		{
			return lookupEngine.GetRecord(guid);
		}

		private void FixGoodsMainID(Goods goods)
		{
			// Only a live record with an empty MainID gets MainID = ID. Archived records and
			// records that already have a MainID are left unchanged.
			if ((goods.MainID ?? Guid.Empty) == Guid.Empty)
			{
				if (!goods.ArchiveDate.HasValue)
				{
					goods.MainID = goods.ID;
				}
			}
		}

        // -----------------------------------------------------------------------------

        public void UpdateRecord(Goods record)
		{
			// The same preparation (MakeSearchable, then FixGoodsMainID) runs before every insert
			// and update in this class.
			record.MakeSearchable();
			FixGoodsMainID(record);
			genericCUD.UpdateRecord(record);
		}

		// -----------------------------------------------------------------------------

		public void UpdateAll(IEnumerable<Goods> records)
		{
			// records is enumerated twice, here and in genericCUD.UpdateAll. The changes reach the
			// database only if both passes see the same objects, for example a list.
			foreach( var record in records )
			{
				record.MakeSearchable();
				FixGoodsMainID(record);
			}

			genericCUD.UpdateAll(records);
		}

		// -----------------------------------------------------------------------------

		public void InsertRecord(Goods record)
		{
			record.MakeSearchable();
			FixGoodsMainID(record);
			genericCUD.InsertRecord(record);
		}

		// -----------------------------------------------------------------------------

		public void InsertAllRecords(IEnumerable<Goods> records)
		{
			// Same preparation and double enumeration as UpdateAll.
			foreach (var record in records)
			{
				record.MakeSearchable();
				FixGoodsMainID(record);
			}

			genericCUD.InsertAllRecords(records);
		}

		// -----------------------------------------------------------------------------

		public void DeleteRecord(Goods record)
		{
			using (var db = DBConnect.GetConnection())
			{
				// Rate links and prices are removed before the goods row itself. No archive check
				// or OPERATION check is made here, unlike in the bulk deletes.
				db.Execute($"DELETE FROM GOODSRATE WHERE GoodsID = ?", record.ID);
				db.Execute($"DELETE FROM PRICE WHERE GoodsID = ?", record.ID);
				db.Delete(record);
			}
		}

		// -----------------------------------------------------------------------------

		/// <summary>
		/// Відправка в архів "Видалення" продукту
		/// </summary>
		/// <param name="good"></param>
		public void SendToArchive(Goods good)
		{
			// Firm-0 goods are the ones shared with every firm in the barcode and search queries,
			// and this method refuses to archive them.
			if (good.FirmID == 0)
			{
				throw new InvalidOperationException("Спроба відправки до архіву системного товару");
			}
			// ArchiveDate is set before UpdateRecord, so FixGoodsMainID does not assign a MainID.
			// The same timestamp is then passed to the price engine.
			good.ArchiveDate = DateTime.Now;
			good.Status = (int)Models.Status.Archived;
			UpdateRecord(good);
			priceEngine.SendToArchive(good.ID, good.ArchiveDate.Value);
		}

		public void UpdateGoodsGroupIDIfArchive()
		{
			// Moves live goods that sit in an archived group into the fixed group also used by
			// GetOrAddGoodsByPrm. Wait blocks the caller until the update finishes and surfaces
			// any failure as an AggregateException.
			Task.Run(async () =>
			{
                await DBConnect.GetConnectionAsync().ExecuteAsync(@" update goods set GoodsGroupID = ? where ID in
                    (select gd.ID from goods gd 
                        inner join goodsgroup grp on GoodsGroupID = grp.ID
                        where grp.ArchiveDate is not null and  gd.ArchiveDate is null)
                    ", "63862ca9-d6aa-4101-99f9-20047c54fb69");
            }).Wait();

        }
    }
}
