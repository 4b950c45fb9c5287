/*
 * Holds the header of one stored fiscal document as a flat record and turns its class, type and
 * subtype into a Ukrainian display name.
 */
using System;
using VELVARIA.LANLAREL;

namespace VELVARIA.Core.DataAccess
{
    public class DBCheckHead
    {
        public Guid Uid { get; set; }
        public LANLARELDocumentClass HeadClass { get; set; }
        public LANLARELCheckDocumentType HeadType { get; set; }
        public LANLARELCheckDocumentSubType HeadSubType { get; set; }
        /// <summary>
        /// Picks the label by nesting switches: class first, then check type, then subtype for sale
        /// documents; for example Check with SaleGoods and ServiceIssue gives the service issue
        /// label.
        /// </summary>
        public string HeadTypeName {
            get {
                switch (HeadClass) {
                    case LANLARELDocumentClass.Check:
                        switch (HeadType) {
                            case LANLARELCheckDocumentType.SaleGoods:
                                switch (HeadSubType) {
                                    case LANLARELCheckDocumentSubType.CheckReturn: return "Видатковий чек";
                                    case LANLARELCheckDocumentSubType.ServiceDeposit: return "Службове внесення";
                                    case LANLARELCheckDocumentSubType.ServiceIssue: return "Службова видача";
                                    case LANLARELCheckDocumentSubType.CheckStorno: return "Cторнування"; 
                                    case LANLARELCheckDocumentSubType.CheckGoods:
                                    case LANLARELCheckDocumentSubType.AdditionalDeposit:
                                    // CheckGoods, AdditionalDeposit and any subtype not named
                                    // above all share the fiscal receipt label.
                                    default: return "Фіскальний чек";
                                } 
                            case LANLARELCheckDocumentType.OpenShift: return "Відкриття зміни";
                            case LANLARELCheckDocumentType.CloseShift: return "Закриття зміни";
                            case LANLARELCheckDocumentType.OfflineBegin: return "Початок офлайн сесії";
                            case LANLARELCheckDocumentType.OfflineEnd: return "Завершення офлайн сесії";
                        } 
                        // A Check whose type is not one of the five listed cases leaves the switch
                        // here and gets an empty name, as does any class other than Check and
                        // ZRep.
                        break;
                    case LANLARELDocumentClass.ZRep: return "Z-звіт";
                }
                return string.Empty; 
            }
        }
        public long OrderNum { get; set; }
        public string OrderTaxNum { get; set; }
        public DateTime OrderDate { get; set; }
        public decimal TotalSum { get; set; }
        public string Cashier { get; set; }
    }
}
