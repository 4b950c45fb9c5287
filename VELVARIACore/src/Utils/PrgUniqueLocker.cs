/*
 * Keeps two processes from using one data folder at once by opening a "lock" file there with no
 * sharing. The stream and a use count are static and shared by all instances, so later calls in
 * the same process reuse the open stream and only raise the count. Each instance also counts its
 * own locks, Dispose releases just those, and the file closes when the shared count reaches zero.
 */
using System;
using System.IO;
using System.Threading;

namespace VELVARIA.Core.Utils
{
    public class PrgUniqueLocker : IDisposable
    {
        private static FileStream fileLock { get; set; }
        private static long counterUsed;
        private long ownedLocks;
        public PrgUniqueLocker(bool autoLock = false, bool throwIfUsed = false)
        {
            // With autoLock set, a failed lock stays silent unless throwIfUsed is also set.
            if (autoLock && !LockUsingApp())
                if (throwIfUsed)
                    throw new Exception("Неможливо виконати операцію, ПРРО зайнято іншим процесом");
        }

        /// <summary>
        /// Выполняет блокировку приложения
        /// </summary>
        /// <returns></returns>
        public bool LockUsingApp()
        {
            if (fileLock == null)
            {
                try
                {
                    // If another process holds the file, this open throws; the catch leaves
                    // fileLock null, so the call returns false.
                    fileLock = File.Open(Path.Combine(Cfg.App.DataPath, "lock"), FileMode.OpenOrCreate, FileAccess.Read, FileShare.None);
                }
                catch { }
            }

            var res = fileLock != null;

            if (res)
            {
                Interlocked.Increment(ref counterUsed);
                ownedLocks++;
            }

            return res;
        }

        public void UnLockUsingApp()
        {
            if (ownedLocks > 0)
                ownedLocks--;

            if (fileLock != null)
            {
                if (counterUsed > 0)
                    Interlocked.Decrement(ref counterUsed);

                if (counterUsed == 0)
                {
                    fileLock.Close();
                    fileLock = null;
                }
            }
        }

        public void Dispose()
        {
            while (ownedLocks > 0)
                UnLockUsingApp();
        }
    }
}
