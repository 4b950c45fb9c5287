/*
 * Wraps garbage-collector calls: one forces a collection, the other also waits for pending
 * finalizers before and after it.
 */
using System;

namespace VELVARIA.Config
{
    public class GcHelper
    {

        public static void CollectAndWaitForPendingFinalizers()
        {
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        public static void Collect()
        {
            GC.Collect();
        }

    }
}
