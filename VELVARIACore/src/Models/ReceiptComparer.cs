/*
 * Treats two receipts as equal when their IDs match, whatever the object references.
 */
using System;
using System.Collections.Generic;

namespace VELVARIA.Core.Models
{
    class ReceiptComparer : IEqualityComparer<Receipt>
    {
        public bool Equals(Receipt x, Receipt y)
        {
            // Two null receipts compare equal, because both sides give null.
            return x?.ID == y?.ID;
        }

        public int GetHashCode(Receipt rcp)
        {
            if (rcp == null || rcp.ID == Guid.Empty)
                return 0;

            return rcp.ID.GetHashCode();
        }
    }
}
