using System;
using System.Collections.Generic;
using VELVARIA.Core.Models;

namespace VELVARIA.Core.DataAccess.Interfaces
{
    /// <summary>
    /// Declares goods group storage: a current firm can be set, groups are listed per firm or found
    /// by Guid or by name within a firm, and records are written one at a time.
    /// </summary>
    public interface IGoodsGroupEngine
    {
        void SetCurrentFirm(long firmID);
        List<GoodsGroup> GetRecords(long firmID);
        GoodsGroup GetRecord(Guid guid);
        GoodsGroup GetRecordsByName(string name,long firmID);
        void InsertRecord(GoodsGroup record);
        void DeleteRecord(GoodsGroup record);
        void UpdateRecord(GoodsGroup record);
    }
}
