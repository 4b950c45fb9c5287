/*
 * Declares Koatuu record storage: lookup by Guid, single and bulk inserts, update and delete.
 */
using System;
using System.Collections.Generic;
using VELVARIA.Core.Models;

namespace VELVARIA.Core.DataAccess.Interfaces
{
    public interface IKoatuuEngine
    {
        Koatuu GetRecord(Guid guid);
        void DeleteRecord(Koatuu record);
        void InsertAllRecords(IEnumerable<Koatuu> records);
        void InsertRecord(Koatuu record);
        void UpdateRecord(Koatuu record);
    }

}
