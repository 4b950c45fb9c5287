/*
 * Read-only contract for a displayable document: header details for firm, shop and register, core
 * identity and totals, and display extras such as footer strings and images. Besides properties it
 * exposes four methods: PrepareForDisplay, Save, GetCompleteViewModel returning another
 * IDocumentViewModel, and a bool-returning Visualize.
 */
using VELVARIA.Core.Models;
using System;
using System.Collections.Generic;

namespace VELVARIA.ViewModels.UtilityViewModels
{
    public interface IDocumentViewModel
    {
        string IPNToDisplay { get; }
        string FirmName { get; }
        string ShopName { get; }
        string ShopAddress { get; }
        string IPN { get; }
        string EDRPOU { get; }
        string CashRegisterName { get; }
        string CashierName { get; }
        string CashRegisterFiscalNumber { get; }
        string ReceiptType { get; }
        bool IsEmptyDoc { get; }
        string CustomText { get; }
        /// <summary>
        /// DiscountSum is a string while Sum is decimal, so the two cannot be added without
        /// parsing.
        /// </summary>
        string DiscountSum { get; }
        string BusinessUnitName { get; }


        // Базовая информация по солершее действию
        Guid ID { get; }
        string Name { get; }
        DateTime OrderDate { get; }
        long LocalNumber { get; }
        string Number { get; }
        string FiscalNumber { get; }
        string TypeName { get; }
        string OperationName { get; }
        string Note { get; }
        string Comment { get; }
        DocumentStatus Status { get; }
        decimal Sum { get; }
        DocumentDisplayMode DisplayMode { get; }
        List<string> FooterStrings { get; }
        List<ImageViewModel> Images { get; }
        bool IsShowAdditionalReportInfo { get; }

        void PrepareForDisplay();
        void Save();

		/// <summary>
		/// Returns the same interface type, so the result can go wherever an IDocumentViewModel is
		/// expected.
		/// </summary>
		IDocumentViewModel GetCompleteViewModel();
        bool Visualize();
    }
}
