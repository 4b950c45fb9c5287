/*
 * Loads the operations of one document together with their goods and each goods item's rate links
 * and rates, and passes writes through to the injected generic engine. The read runs four queries
 * on one connection, each keyed by the same document ID, then joins the results in memory.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using VELVARIA.Core.DataAccess.Interfaces;

namespace VELVARIA.Core.DataAccess
{
    public class OperationEngine : IOperationEngine
    {
        IGenericEngine<Operation> cudEngine;

        public OperationEngine(IGenericEngine<Operation> cudEngine)
        {
            this.cudEngine = cudEngine;
        }

        public List<Operation> GetRecordsByDocID(Guid DocID)
        {
            using (var dbConnection = DBConnect.GetConnection())
            {
                var operations = dbConnection.Table<Operation>().Where(o => o.DocID == DocID).ToList();
                // Subqueries limit the goods, rate links and rates to those the document's
                // operations reference, so each read stays per-document.
                var goodsSQL = @"SELECT * FROM  GOODS 
                                WHERE ID IN 
                                (SELECT GoodsID from OPERATION WHERE DocID = ?)";
                var goods = dbConnection.Query<Goods>(goodsSQL, DocID).ToDictionary(g => g.ID);

                var goodsRatesSQL = @"SELECT * FROM  GoodsRate 
                                WHERE GoodsID IN 
                                (SELECT GoodsID from OPERATION WHERE DocID = ?)";
                // The lookup yields an empty sequence for goods with no rate links, so such goods
                // get an empty GoodsRates list.
                var goodsRates = dbConnection.Query<GoodsRate>(goodsRatesSQL, DocID).ToLookup(gr => gr.GoodsID);

                var ratesSQL = @"Select Distinct R.* FROM RATE R WHERE ID IN ( SELECT RateID FROM  GoodsRate 
                                WHERE GoodsID IN 
                                (SELECT GoodsID from OPERATION WHERE DocID = ?))";
                var rates = dbConnection.Query<Rate>(ratesSQL, DocID).ToDictionary(x => x.ID);

                foreach(var operation in operations)
                {
                    // Operations without goods get no CurGood. Each GoodsID must be present in
                    // GOODS and each RateID in RATE, otherwise the dictionary indexers throw
                    // KeyNotFoundException.
                    if(operation.GoodsID.HasValue)
                    {
                        List<Rate> currRates = new List<Rate>();
                        // Operations with the same GoodsID share one Goods instance from the
                        // dictionary, so its GoodsRates and Rates are rebuilt for each such
                        // operation.
                        operation.CurGood = goods[operation.GoodsID.Value];
                        operation.CurGood.GoodsRates = new List<GoodsRate>(goodsRates[operation.GoodsID.Value]);
                        foreach (GoodsRate gr in operation.CurGood.GoodsRates)
                        {
                            // Rates follow the order of the goods item's rate links, one rate per
                            // link.
                            currRates.Add(rates[gr.RateID]);
                        }
                        operation.CurGood.Rates = currRates;
                    }
                }

                return operations;
            }
        }

        public void InsertAllRecords(List<Operation> records)
        {
            cudEngine.InsertAllRecords(records);
        }

        public void InsertRecord(Operation record)
        {
            cudEngine.InsertRecord(record);
        }

        public Task InsertAllRecordsAsync(List<Operation> records)
        {
            return cudEngine.InsertAllRecordsAsync(records);
        }

        public Task DeleteAllRecordsAsync(List<Operation> records)
        {
            return cudEngine.DeleteAllRecordsAsync(records);
        }

        public void UpdateRecord(Operation record)
        {
            cudEngine.UpdateRecord(record);
        }
    }
}
