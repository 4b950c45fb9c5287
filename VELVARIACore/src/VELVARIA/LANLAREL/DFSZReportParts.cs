using System;
using System.Collections.Generic;

namespace VELVARIA.LANLAREL
{
    /// <summary>
    /// Pairs each nullable total with a list of per-form entries, one pair for the Real side and
    /// one for the Ret side; either may be null when unset.
    /// </summary>
    public class DFSZReportPay
    {
        public decimal? SumReal { get; set; }
        public List<DFSZRealiz> ZFormRealiz { get; set; }
        public decimal? SumRet { get; set; }
        public List<DFSZRet> ZFormReturn { get; set; }
    }
    public class DFSZRealiz : IEquatable<DFSZRealiz>
    {
        public string CodePayReal { get; set; }
        public string FormPayReal { get; set; }
        public decimal? SumPayReal { get; set; }

        /// <summary>
        /// Two entries count as equal when FormPayReal matches ignoring case, e.g. "Cash" and
        /// "CASH"; CodePayReal and SumPayReal are not compared, and two null forms compare equal.
        /// List.Contains and IndexOf use this, so they find an entry by form alone.
        /// </summary>
        public bool Equals(DFSZRealiz other)
        {
            if (other == null)
            {
                return false;
            }

            return string.Equals(this.FormPayReal, other.FormPayReal, StringComparison.OrdinalIgnoreCase);
        }
    }


    public class DFSZRet : IEquatable<DFSZRet>
    {
        public string CodePayRet { get; set; }
        public string FormPayRet { get; set; }
        public decimal? SumPayRet { get; set; }

        /// <summary>
        /// Same rule as DFSZRealiz: only FormPayRet is compared, case-insensitively, so code and
        /// sum never affect equality.
        /// </summary>
        public bool Equals(DFSZRet other)
        {
            if (other == null)
            {
                return false;
            }

            return string.Equals(this.FormPayRet, other.FormPayRet, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class DFSZSumreal
    {
        public List<DFSZTurnover> ZFormTurnOver { get; set; }
        public List<DFSZTax> ZFormTax { get; set; }
        /// <summary>
        /// The three totals are non-nullable decimals that start at 0, unlike the nullable amounts
        /// inside the list entries.
        /// </summary>
        public decimal TotalSumReal { get; set; }
        public decimal TaxSumReal { get; set; }
        public decimal FeeSumReal { get; set; }

    }
    public class DFSZTurnover : IEquatable<DFSZTurnover>
    {
       
        public string TurnOverName { get; set; }
        public decimal? TurnOverTotal { get; set; }


        /// <summary>
        /// Matches by TurnOverName alone, ignoring case; TurnOverTotal is not compared.
        /// </summary>
        public bool Equals(DFSZTurnover other)
        {
            if (other == null)
            {
                return false;
            }

            return string.Equals(this.TurnOverName, other.TurnOverName, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class DFSZTax : IEquatable<DFSZTax>
    {
        public int TaxCode { get; set; }
        public string TaxName { get; set; }
        public decimal? TaxTotal { get; set; }
        public decimal? TaxPrc { get; set; }
        public string Letter { get; set; }
        public decimal? TurnOver { get; set; }
        public decimal? SourceSum { get; set; }


        /// <summary>
        /// Matches by TaxName alone, ignoring case, so entries with the same name but different
        /// TaxCode, Letter or amounts count as equal.
        /// </summary>
        public bool Equals(DFSZTax other)
        {
            if (other == null)
            {
                return false;
            }

            return string.Equals(this.TaxName, other.TaxName, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class DFSZSumreturn
    {
        public List<DFSZTurnoverret> ZFormTurnOverRet { get; set; }
        public List<DFSZTaxret> ZFormTaxRet { get; set; }
        public decimal TotalSumRet { get; set; }
        public decimal TaxSumRet { get; set; }
        public decimal FeeSumRet { get; set; }

    }
    /// <summary>
    /// Unlike DFSZTurnover, this return-side type has no Equals of its own, so List.Contains
    /// compares references.
    /// </summary>
    public class DFSZTurnoverret
    {
        
        public string TurnOverNameRet { get; set; }
        public decimal? TurnOverTotalRet { get; set; }
    }

    /// <summary>
    /// Likewise has no Equals, so instances compare by reference rather than by TaxNameRet.
    /// </summary>
    public class DFSZTaxret
    {
        public int TaxCodeRet { get; set; }
        public string TaxNameRet { get; set; }
        public string TaxLetterRet { get; set; }
        public decimal? TaxTotalRet { get; set; }
        public decimal? TaxTurnOverRet { get; set; }
        public decimal? TaxSourceSum { get; set; }
        public decimal? TaxPrcRet { get; set; }

    }
}
