/*
 * Keeps a scratch table in the database. Each FillTable call drops and recreates the table, then
 * fills it from a SQL script or a list of Guids, and Dispose drops it again. Every database step
 * runs inside DBConnect.LockAsync, so it does not interleave with other work holding that lock.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace VELVARIA.Core.DataAccess.Helpers
{
    /// <summary>
	/// Temp storage in the database, can be faster than storing it in memory
	/// The table is created and is destroyed as soon as the class is destroyed
	/// </summary>
	public class TempTable : IDisposable
    {
        /// <summary>
        /// name is placed directly into the SQL text, and createScript must create a table with
        /// that name; the Guid overload inserts one value per row, so that table needs exactly one
        /// column.
        /// </summary>
        readonly string name, createScript;
        public TempTable(string name, string createScript)
        {
            this.name = name;
            this.createScript = createScript;
        }

        public async Task FillTable(string script, params object[] parameters)
        {
            await DBConnect.LockAsync(async () =>
            {
                SQLiteAsyncConnection connection = DBConnect.GetConnectionAsync();
                await CreateTable(connection);
                await connection.ExecuteAsync(script, parameters);
            });
        }

        public async Task FillTable(IEnumerable<Guid> idList)
        {
            await DBConnect.LockAsync(async () =>
            {
                var connection = DBConnect.GetConnectionAsync();
                await CreateTable(connection);

                // All inserts share one transaction and are written in a single commit.
                await connection.RunInTransactionAsync(trans =>
                {
                    foreach (var id in idList)
                    {
                        trans.Execute("INSERT INTO " + name + " VALUES(?)", id);
                    }

                    trans.Commit();
                });
            });
        }

        public void Dispose()
        {
            // Wait blocks the caller until the drop finishes, because Dispose cannot be awaited.
            DBConnect.LockAsync(async () =>
            {
                await DBConnect.GetConnectionAsync().ExecuteAsync("DROP TABLE IF EXISTS " + name);
            }).Wait();
        }

        private async Task CreateTable(SQLiteAsyncConnection connection)
        {
            // Dropping first means a repeated fill starts from an empty table.
            await connection.ExecuteAsync("DROP TABLE IF EXISTS " + name);
            await connection.ExecuteAsync(createScript);
        }
    }
}
