using VELVARIA.Core.DataAccess;
using VELVARIA.Core.DataAccess.Helpers;
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Models;
using SQLite;

namespace VELVARIA.Core.DataAccess
{
    /// <summary>
    /// Receipt kinds kept in the receipt header table.
    /// </summary>
    public enum DBCheckHeadsType
    {
        /// <summary>
        /// Фискальный чек с товарами
        /// </summary>
        Fiscal,

        /// <summary>
        /// Чек открытия смены
        /// </summary>
        OpenShift,

        /// <summary>
        /// Чек закрытия смены
        /// </summary>
        CloseShift,

        /// <summary>
        /// Чек возврата
        /// </summary>
        FiscalReturn,

        /// <summary>
        /// Внесение денег
        /// </summary>
        InFunds,

        /// <summary>
        /// Выплата денег
        /// </summary>
        OutFunds,

        /// <summary>
        /// Z-отчет
        /// </summary>
        ZReport = 999,
    }
}
