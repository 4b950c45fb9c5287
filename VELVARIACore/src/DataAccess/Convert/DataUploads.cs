/*
 * One-off data conversions for the local SQLite database, each opening its own connection through
 * DBConnect and closing it when done. Some fill UNITTYPE columns from embedded resources, one
 * backfills the lowercase vendor-code search field in GOODS in batches, and PreScriptLoads stages
 * GUID-to-integer ID mappings for version 8. ConvertGroupsFirmID splits groups with FirmID 0 into
 * one copy per firm and repoints goods at their firm's copy. The methods share no state, but
 * ChangeIDToInt needs the GUIDINTConversion table, so CreateConversionIntGuidTable runs first.
 */
using Newtonsoft.Json;
using VELVARIA.Core.Models;
using VELVARIA.Core.Utils;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VELVARIA.Core.DataAccess.Convert
{
    public static class DataUploads
    {
        public static void UploadWeightsToUnits()
        {
            // Runs only while some unit still has HasWeight NULL; once every row has a value,
            // later calls return without reading the resource.
            if (DBConvert.CallSQLScalar("SELECT COUNT(*) AS CNTREC FROM UNITTYPE WHERE HasWeight IS NULL") < 1) return;
            var units = JsonConvert.DeserializeObject<List<UnitType>>(DBConvert.ReadResources("VELVARIA.Core.DataAccess.Convert.Json.02-UnitType_data.json"));
            using (var db = DBConnect.GetConnection())
            {
                // UpdateAll matches rows by primary key, so JSON units missing from the table
                // aren't added, and table rows absent from the JSON keep their NULL HasWeight.
                db.UpdateAll(units);
                db.Close();
            }
        }

        public static void UploadNumberOfDecimalsToUnits()
        {
            var unitsWithoutWeight = DBConvert.ReadCSV("VELVARIA.Core.DataAccess.Convert.Csv.UnitType_NumberOfDecimals.csv");
            var unitIds = new object[unitsWithoutWeight.Count];
            for (var i = 0; i < unitsWithoutWeight.Count; i++)
            {
                // Only the first comma-separated field is used, as the unit ID: a line "12,..."
                // puts 12 in the list. int.Parse is outside the try, so a malformed line throws to
                // the caller.
                unitIds[i] = int.Parse(unitsWithoutWeight[i].Split(',')[0]);
            }

            using (var db = DBConnect.GetConnection())
            {
                try
                {
                    // The blanket value must come first: every unit gets 3, then the listed IDs
                    // are set to 0, so with IDs 12 and 40 listed those two end at 0 and the rest
                    // at 3.
                    db.Execute("UPDATE UNITTYPE SET NumberOfDecimals = 3");
                    db.Execute("UPDATE UNITTYPE SET NumberOfDecimals = 0 WHERE ID IN (" + SQLHelper.GetPlaceholders(unitIds.Length) + ")", unitIds);
                }
                catch (Exception ex)
                {
                    // Failures are logged, not rethrown; the two statements share no transaction,
                    // so if the second fails every unit stays at 3.
                    Logger.LogException(ex);
                }
                db.Close();
            }
        }

        public static void MakeVendorCodeLower()
        {
            using (var db = DBConnect.GetConnection())
            {
                // The filter doubles as the progress marker: an updated row gets a non-empty
                // lowercase code, drops out of the match, and the next pass takes the next 1000.
                // Rows with NULL VendorCodeToSearch don't match '' and are skipped.
                var query = "SELECT * FROM GOODS WHERE VendorCodeToSearch = '' AND VendorCode <> '' LIMIT 1000";
                bool loadingNeeded;
                do
                {
                    var loadedData = db.Query<Goods>(query);
                    foreach (var row in loadedData)
                    {
                        row.VendorCodeToSearch = row.VendorCode.ToLower();
                    }
                    if (loadedData.Count > 0)
                    {
                        db.UpdateAll(loadedData);
                        loadingNeeded = true;
                    }
                    else
                    {
                        loadingNeeded = false;
                    }
                }
                while (loadingNeeded);
                db.Close();
            }
        }

        public static void PreScriptLoads(int ver)
        {
            // Only version 8 does anything; the table is created before either mapping is loaded,
            // and both mappings go into that one table.
            if (ver == 8)
            {
                CreateConversionIntGuidTable();
                ChangeIDToInt("UKTZED", "VELVARIA.Core.DataAccess.Convert.Csv.UKTZED_IntID-GUID_Mapping.csv");
                ChangeIDToInt("UNITTYPE", "VELVARIA.Core.DataAccess.Convert.Csv.UnitType_IntID-GUID_Mapping.csv");
            }
        }

        private static void CreateConversionIntGuidTable()
        {
            DBConvert.CallSQL(@"CREATE TABLE GUIDINTConversion (
                                      GUIDID TEXT,
                                      INTID INTEGER,
                                      PRIMARY KEY(GUIDID))");
        }

        private static void ChangeIDToInt(string tableName, string csvFileName)
        {
            // An empty table stages nothing. The table itself is not altered here; only its
            // mapping rows are inserted into GUIDINTConversion.
            if (DBConvert.CallSQLScalar($"SELECT COUNT(*) AS CNTREC FROM {tableName}") == 0) return;
            var mapping = DBConvert.ReadCSV(csvFileName);
            var conversions = new List<GUIDINTConversion>();
            foreach (string line in mapping)
            {
                var args = line.Split(',');
                // Each line is "guid,int": field 0 stays text, field 1 is parsed as the integer. A
                // GUID already present, from either CSV, breaks the primary key and makes
                // InsertAll throw.
                conversions.Add(new GUIDINTConversion { GUIDID = args[0], INTID = int.Parse(args[1]) });
            }
            using (var db = DBConnect.GetConnection())
            {
                db.InsertAll(conversions);
                db.Close();
            }

        }

        public static void ConvertGroupsFirmID()
        {
            using (var db = DBConnect.GetConnection())
            {
                // Foreign-key checks stay off on this connection until the end, so the copies, the
                // GOODS remap and the deletion of shared groups aren't blocked midway.
                db.Execute("PRAGMA foreign_keys = OFF");
                var otherGroupID = new Guid("63862ca9-d6aa-4101-99f9-20047c54fb69");
                // The group with the fixed ID is neither copied nor deleted and stays with FirmID
                // 0.
                var goodsGroups = db.Table<GoodsGroup>().Where(g => g.FirmID == 0 && g.ID != otherGroupID).ToList();
                var firmIDs = db.Table<Firm>().ToList().Select(f => f.ID).ToList();
                Dictionary<Guid, (long, Guid)> groupConversion = new Dictionary<Guid, (long, Guid)>();

                foreach (var group in goodsGroups)
                {
                    // One copy per firm: 2 shared groups and 3 firms give 6 new groups, each with
                    // a fresh GUID and the original name. With no firms nothing is copied.
                    for (int j = 0; j < firmIDs.Count; j++)
                    {
                        var newGroup = new GoodsGroup
                        {
                            ID = Guid.NewGuid(),
                            FirmID = firmIDs[j],
                            Name = group.Name
                        };
                        db.Insert(newGroup);
                        // Keyed by the new GUID, so keys never collide; the value pairs the copy's
                        // firm with the group it came from.
                        groupConversion.Add(newGroup.ID, (newGroup.FirmID, group.ID));
                    }
                }

                var createTable = @"CREATE TABLE GroupConversion (
                                        NEWGROUPID TEXT,
                                        OLDGROUPID TEXT,       
                                        FIRMID INTEGER,
                                        PRIMARY KEY(NEWGROUPID))";

                // The mapping goes into a table so the GOODS update can join against it in SQL; it
                // is dropped once goods are remapped.
                db.Execute(createTable);

                foreach (var kvp in groupConversion)
                {
                    var row = new GroupConversion
                    {
                        NEWGROUPID = kvp.Key,
                        OLDGROUPID = kvp.Value.Item2,
                        FIRMID = kvp.Value.Item1
                    };
                    db.Insert(row);
                }

                // Only goods in copied shared groups are remapped; those with no matching copy in
                // their firm get GoodsGroupID set to NULL by the subquery.
                var query1 = @"update GOODS set GoodsGroupID = 
                                    ( select GOODSGROUP.id from GOODSGROUP 
                                    JOIN GroupConversion ON  GroupConversion.NEWGROUPID = GOODSGROUP.ID
                                    where GOODSGROUP.FirmID= GOODS.FirmID AND GroupConversion.OLDGROUPID = GOODS.GoodsGroupID
                                    and id <> '63862ca9-d6aa-4101-99f9-20047c54fb69')
                                    where GOODS.GoodsGroupID in (select OLDGROUPID from GroupConversion);";

                db.Execute(query1);
                // Must run after the remap, which reads the old group IDs still stored in GOODS.
                db.Execute("DELETE FROM GOODSGROUP WHERE FIRMID = 0 and id <> '63862ca9-d6aa-4101-99f9-20047c54fb69'");
                db.Execute("DROP TABLE GroupConversion");
                db.Execute("PRAGMA foreign_keys = ON");
                db.Close();
            }
        }

        /// <summary>
        /// Row shape for GUIDINTConversion; sqlite-net maps class and property names to table and
        /// column names.
        /// </summary>
        private class GUIDINTConversion
        {
            public string GUIDID { get; set; }
            public int INTID { get; set; }
        }
        private class GroupConversion
        {
            public Guid NEWGROUPID { get; set; }
            public Guid OLDGROUPID { get; set; }
            public long FIRMID { get; set; }
        }
    }
}
