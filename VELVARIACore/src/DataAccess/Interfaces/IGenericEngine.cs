/*
 * Declares the write contract shared by the typed engines and adds asynchronous wrappers that push
 * those writes onto the thread pool. The wrappers only call interface methods, so every
 * implementation gets them without extra code.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace VELVARIA.Core.DataAccess.Interfaces
{
    public interface IGenericEngine<T>
    {
        void UpdateRecord(T record);
        void UpdateAll(IEnumerable<T> records);

        void InsertRecord(T record);
        void InsertAllRecords(IEnumerable<T> records);

        void DeleteRecord(T record);
    }

    /// <summary>
    /// Asynchronous forms of the writes, for every engine: each runs the engine's own write off
    /// the calling thread.
    /// </summary>
    public static class GenericEngineAsyncExtensions
    {
        public static Task DeleteRecordAsync<T>(this IGenericEngine<T> engine, T record)
        {
            return Task.Run(() => engine.DeleteRecord(record));
        }

        /// <summary>
        /// Deletes one record at a time, in enumeration order, inside a single task. If a delete
        /// throws, the remaining records are not deleted and the returned task faults.
        /// </summary>
        public static Task DeleteAllRecordsAsync<T>(this IGenericEngine<T> engine, IEnumerable<T> records)
        {
            return Task.Run(() =>
            {
                foreach (var record in records)
                    engine.DeleteRecord(record);
            });
        }

        public static Task InsertAllRecordsAsync<T>(this IGenericEngine<T> engine, IEnumerable<T> records)
        {
            return Task.Run(() => engine.InsertAllRecords(records));
        }
    }
}
