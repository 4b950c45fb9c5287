/*
 * A count of documents for one register, split by document class, type and sub-type.
 */
using System;
using System.Collections.Generic;
using VELVARIA.LANLAREL;

namespace VELVARIA.Core.Models
{
    public class DocumentTotals : IEquatable<DocumentTotals>
    {
        public LANLARELDocumentClass DocClass { get; set; }

        public LANLARELCheckDocumentType? DocType { get; set; }

        public LANLARELCheckDocumentSubType? DocSubType { get; set; }

        public long CashRegisterID { get; set; }

        public int Count { get; set; }

        /// <summary>
        /// Routes to the typed overload, so null or any object that is not a DocumentTotals
        /// compares unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return this.Equals(obj as DocumentTotals);
        }

        public bool Equals(DocumentTotals other)
        {
            // All five fields must match, Count included; the nullable type and sub-type count as
            // equal when both are null.
            return other != null &&
                   this.DocClass == other.DocClass &&
                   this.CashRegisterID == other.CashRegisterID &&
                   EqualityComparer<LANLARELCheckDocumentType?>.Default.Equals(this.DocType, other.DocType) &&
                   EqualityComparer<LANLARELCheckDocumentSubType?>.Default.Equals(this.DocSubType, other.DocSubType) &&
                   this.Count == other.Count;
        }
    }
}
