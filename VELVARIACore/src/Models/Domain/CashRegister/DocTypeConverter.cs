/*
 * Translates between the cash register's two document kinds and the fiscal type and subtype pair,
 * in both directions; both kinds share SaleGoods and differ only in subtype.
 */
using VELVARIA.LANLAREL;
using System;

namespace VELVARIA.Core.Models.Domain.CashRegister
{
    public static class DocTypeConverter
    {
        public static CashRegisterDocType Convert(this LANLARELCheckDocumentType type, LANLARELCheckDocumentSubType subType)
        {
            // Only sales and returns of goods are mapped; every other type or subtype combination
            // throws.
            if(type == LANLARELCheckDocumentType.SaleGoods)
            {
                switch (subType)
                {
                    case LANLARELCheckDocumentSubType.CheckGoods:
                        return CashRegisterDocType.Sales;
                    case LANLARELCheckDocumentSubType.CheckReturn:
                        return CashRegisterDocType.Return;
                }
            }
            // Also reached when the type is SaleGoods but the subtype matches neither case, since
            // the switch has no default.
            throw new ArgumentException("Недопустиме значення параметра");
        }

        /// <summary>
        /// Inverse of the extension method above: Return gives (SaleGoods, CheckReturn), which
        /// converts back to Return.
        /// </summary>
        public static (LANLARELCheckDocumentType Type, LANLARELCheckDocumentSubType SubType) Convert(CashRegisterDocType type)
        {
            switch (type)
            {
                case CashRegisterDocType.Sales:
                    return (LANLARELCheckDocumentType.SaleGoods, LANLARELCheckDocumentSubType.CheckGoods);
                case CashRegisterDocType.Return:
                    return (LANLARELCheckDocumentType.SaleGoods, LANLARELCheckDocumentSubType.CheckReturn);
                default:
                    throw new ArgumentException("Недопустиме значення параметра");
            }
        }
    }
}
