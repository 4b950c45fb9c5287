using System.Collections.Generic;

namespace VELVARIA.Core.DataAccess.Interfaces
{
    /// <summary>
    /// Basic write operations shared by the storage engines; reads are declared per engine.
    /// </summary>
    public interface IGenericEngine<T>
    {
        void UpdateRecord(T record);
        void UpdateAll(IEnumerable<T> records);

        void InsertRecord(T record);
        void InsertAllRecords(IEnumerable<T> records);

        void DeleteRecord(T record);
    }
}
