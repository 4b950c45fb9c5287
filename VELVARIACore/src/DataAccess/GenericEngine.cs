/*
 * Gives synchronous insert, update and delete for any table type by running sqlite-net's async
 * connection calls and blocking until they finish. Each method wraps any failure in
 * SQLiteMessageException, and the row counts the async calls return are dropped.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Utils;
using SQLite;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace VELVARIA.Core.DataAccess
{
    class GenericEngine<T> : IGenericEngine<T>
    {
        public void UpdateRecord(T record)
        {
            try
            {
                var connection = DBConnect.GetConnectionAsync();

                // Running the await inside Task.Run lets it continue on the thread pool while Wait
                // blocks the calling thread. A failure comes out of Wait as an AggregateException,
                // so the wrapped message is the aggregate's, and the database error sits among its
                // inner exceptions.
                Task.Run(async () =>
                {
                    return await connection.UpdateAsync(record);

                }).Wait();
            }
            catch (Exception ex)
            {
                throw new SQLiteMessageException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Same pattern as UpdateRecord, for a whole sequence in one call.
        /// </summary>
        public void UpdateAll(IEnumerable<T> records)
        {
            try
            {
                var connection = DBConnect.GetConnectionAsync();

                Task.Run(async () =>
                {
                    return await connection.UpdateAllAsync(records);

                }).Wait();
            }
            catch (Exception ex)
            {
                throw new SQLiteMessageException(ex.Message, ex);
            }
        }

        public void InsertRecord(T record)
        {
            try
            {
                var connection = DBConnect.GetConnectionAsync();

                Task.Run(async () =>
                {
                    return await connection.InsertAsync(record);
                }).Wait();
            }
            catch (Exception ex)
            {
                throw new SQLiteMessageException(ex.Message, ex);
            }
        }

        public void InsertAllRecords(IEnumerable<T> records)
        {
            try
            {
                var connection = DBConnect.GetConnectionAsync();

                Task.Run(async () =>
                {
                    return await connection.InsertAllAsync(records);
                }).Wait();
            }
            catch (Exception ex)
            {
                throw new SQLiteMessageException(ex.Message, ex);
            }

        }

        public void DeleteRecord(T record)
        {

            try
            {
                // A null record is ignored before any connection is fetched, so deleting nothing
                // is not an error.
                if (record == null)
                    return;

                var connection = DBConnect.GetConnectionAsync();

                Task.Run(async () =>
                {
                    return await connection.DeleteAsync(record);
                }).Wait();
            }
            catch (Exception ex)
            {
                throw new SQLiteMessageException(ex.Message, ex);
            }
        }
    }
}
