/*
 * Reads and writes goods groups in the SQLite store, scoped to a firm. List and name lookups open
 * their own connection through DBConnect, while single-record lookup, insert, update and delete go
 * to the injected generic engines. A firm set by SetCurrentFirm is used when GetRecords is called
 * with zero, so calling it first changes what a zero request returns. Listed groups also get their
 * unit and the display text of their VAT and excise rates.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VELVARIA.Core.DataAccess
{
    internal class GoodsGroupEngine : IGoodsGroupEngine
    {
        private readonly IGenericLookupWithGuidEngine<GoodsGroup> lookupEngine;
        private readonly IGenericEngine<GoodsGroup> genericCUD;

        /// <summary>
        /// Firm remembered by SetCurrentFirm. It stays zero until that is called, and while it is
        /// zero, GetRecords(0) lists only shared groups.
        /// </summary>
        long FirmID;

        public GoodsGroupEngine(
            IGenericLookupWithGuidEngine<GoodsGroup> lookupEngine,
            IGenericEngine<GoodsGroup> _genericCUD)
        {
            this.lookupEngine = lookupEngine;
            genericCUD = _genericCUD;
        }

        public void SetCurrentFirm(long firmID)
        {
            FirmID = firmID;
        }

        public List<GoodsGroup> GetRecords(long firmID)
        {
            List<GoodsGroup> goodsGroups = new List<GoodsGroup>();
            // A zero argument means the remembered firm, if one was set. For example,
            // SetCurrentFirm(5) followed by GetRecords(0) lists firm 5's groups plus the shared
            // ones.
            if (firmID == 0 && FirmID != 0)
                firmID = FirmID;
            {
                int isFltByFirm = firmID != 0 ? 1 : 0;

                using (var dbConnection = DBConnect.GetConnection())
                {
                    // Groups with FirmID 0 are shared and always included, whatever the filter.
                    // Groups with an ArchiveDate are left out.
                    goodsGroups = dbConnection.Table<GoodsGroup>().Where(g => (((isFltByFirm == 1) && g.FirmID == firmID) || g.FirmID == 0) && g.ArchiveDate == null).ToList();
                    // The unit and rates the groups name, for the groups list
                    var units = dbConnection.Table<UnitType>().ToList().ToDictionary(u => u.ID);
                    var rates = dbConnection.Table<Rate>().ToList().ToDictionary(r => r.ID);
                    foreach (var group in goodsGroups)
                    {
                        // A missing or unknown unit ID leaves UnitInfo null. Each rate display
                        // name is set only when its ID is found among the rates.
                        group.UnitInfo = group.UnitTypeID.HasValue && units.TryGetValue(group.UnitTypeID.Value, out var unit) ? unit : null;
                        if (group.RateVATID.HasValue && rates.TryGetValue(group.RateVATID.Value, out var vat))
                            group.RateVATDisplayName = vat.ToString();
                        if (group.RateExciseID.HasValue && rates.TryGetValue(group.RateExciseID.Value, out var excise))
                            group.RateExciseDisplayName = excise.ToString();
                    }
                }
            }
            return goodsGroups;
        }

        public GoodsGroup GetRecordsByName (string name, long firmID)
        {
            GoodsGroup goodsGroup;
            using (var dbConnection = DBConnect.GetConnection())
            {
              // When both the firm and the shared list hold the name, sorting FirmID descending
              // picks the firm's own group over the FirmID 0 one. The result is null if neither
              // exists.
              goodsGroup = dbConnection.Table<GoodsGroup>().Where(g => g.Name == name && g.ArchiveDate == null && (g.FirmID == 0 || g.FirmID == firmID)).OrderByDescending(g => g.FirmID).FirstOrDefault();
            }

            return goodsGroup;
        }

        public bool Save(GoodsGroup goodsGroup)
        {
            bool isNew = false;
            // Insert or update is chosen by whether a record with this ID can already be found.
            if (GetRecord(goodsGroup.ID) == null) {
                InsertRecord(goodsGroup);
            } else
            {
                UpdateRecord(goodsGroup);
            }
            return isNew;
        }

        public GoodsGroup GetRecord(Guid guid)
        {
            return lookupEngine.GetRecord(guid);
        }

        public void UpdateRecord(GoodsGroup record)
        {
            genericCUD.UpdateRecord(record);
        }

        public void UpdateAll(IEnumerable<GoodsGroup> records)
        {
            genericCUD.UpdateAll(records);
        }

        public void InsertRecord(GoodsGroup record)
        {
            genericCUD.InsertRecord(record);
        }

        public void InsertAllRecords(IEnumerable<GoodsGroup> records)
        {
            genericCUD.InsertAllRecords(records);
        }

        public void DeleteRecord(GoodsGroup record)
        {
            genericCUD.DeleteRecord(record);
        }
    }
}
