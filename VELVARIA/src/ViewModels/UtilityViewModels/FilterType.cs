/*
 * Flags enum of distinct powers of two, combinable with bitwise OR; for example Date | User yields
 * 3.
 */
using System;

namespace VELVARIA.ViewModels.UtilityViewModels
{
    [Flags]
    public enum FilterType
    {
        None = 0,
        Date = 1, 
        User = 2,
        CashRegister = 4,
        PaymentType = 8,
        BusinessUnit = 16,
        PaymentOrder = 32,
        CashDocType = 64,
        CashDocOpperation = 128
    }
}
