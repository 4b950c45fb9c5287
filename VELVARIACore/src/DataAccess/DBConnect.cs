/*
 * Provides one process-wide lock and a factory for SQLite connections to the database file under
 * App.DataPath. The four Lock and LockAsync overloads run a caller's delegate while holding a
 * single-slot semaphore, and release it in finally even when the delegate throws. GetConnection
 * and GetConnectionAsync build a new connection on every call, and the caller owns and disposes
 * it.
 */
using SQLite;
using System.IO;
using System.Threading.Tasks;
using System.Threading;
using System;
using static VELVARIA.Core.Utils.Cfg;

namespace VELVARIA.Core.DataAccess
{
    public class DBConnect
    {
        public static string ConnectionString { get; set; } = (Path.Combine(App.DataPath, "VELVARIA.db")) ?? "";

        /// <summary>
        /// Single-count semaphore shared by every Lock and LockAsync overload, so sync and async
        /// work is serialized together; it is not reentrant, and a worker that calls any Lock
        /// overload again waits forever.
        /// </summary>
        public static SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Waits asynchronously so no thread is blocked while queued; the finally block frees the
        /// slot even when the worker throws.
        /// </summary>
        public static async Task LockAsync(Func<Task> worker)
        {
            await semaphore.WaitAsync();
            try
            {
                await worker();
            }
            finally
            {
                semaphore.Release();
            }
        }

        public static async Task<T> LockAsync<T>(Func<Task<T>> worker)
        {
            await semaphore.WaitAsync();
            try
            {
                return await worker();
            }
            finally
            {
                semaphore.Release();
            }
        }

        /// <summary>
        /// Blocks the calling thread until the slot is free, then runs the worker and always
        /// releases the slot.
        /// </summary>
        public static void Lock(Action worker)
        {
            semaphore.Wait();
            try
            {
                worker();
            }
            finally
            {
                semaphore.Release();
            }
        }

        public static T Lock<T>(Func<T> worker)
        {
            semaphore.Wait();
            try
            {
                return worker();
            }
            finally
            {
                semaphore.Release();
            }
        }

        public static SQLiteConnection GetConnection()
        {
            // The true flag makes sqlite-net store DateTime values as ticks; each call opens a
            // separate connection that the caller must dispose.
            return new SQLiteConnection(new SQLiteConnectionString(ConnectionString, true));
        }

        public static SQLiteAsyncConnection GetConnectionAsync()
        {
            return new SQLiteAsyncConnection(new SQLiteConnectionString(ConnectionString, true));
        }
    }
}
