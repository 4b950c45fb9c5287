/*
 * Read-only view of a cash document: names, date, status, register and cashier names, comment, and
 * a decimal sum.
 */
using VELVARIA.Core.Models;
using VELVARIA.Core.Models.Domain;
using System;

namespace VELVARIA.ViewModels.UtilityViewModels
{
    public interface ICashDocumentViewModel
    {
        string Name { get; }
        string TypeName { get; }
        DateTime OrderDate { get; }
        /// <summary>
        /// Typed as object, so callers must cast or check the runtime type to use it.
        /// </summary>
        object Type { get; }
        string Comment { get; }
        string CashDocumentStatus { get; }
        string RROName { get; }
        string CashierName{ get; }
        decimal Sum { get; }
    }
}
