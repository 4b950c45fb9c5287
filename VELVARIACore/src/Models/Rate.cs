/*
 * Holds a tax or levy rate with its type, code, amount, letter, owning firm and parent, mapped for
 * JSON and SQLite. Display properties build their text from TypeID and Amount. Equality and
 * hashing use only the letter, amount and type. RateLT carries those same three fields on their
 * own, RateEx adds a goods ID, and RateInfo is a separate ID-and-name record.
 */
using SQLite;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace VELVARIA.Core.Models {
    /// <summary>
    /// Представляет ставку налога или сбора в договоре
    /// </summary>
    public class Rate : ModelWithLong, ICloneable, IEquatable<Rate> {
        [JsonProperty("typeid")]
        public RateType TypeID { get; set; }

        [JsonProperty("code")]
        public String Code { get; set; }

        [JsonProperty("amount")]
        public Decimal? Amount { get; set; }

        [JsonProperty("letter")]
        public String Letter { get; set; }

        [JsonProperty("archivedate")]
        public DateTime? ArchiveDate { get; set; }

        [JsonProperty("firmid")]
        public Int64 FirmID { get; set; }

        [JsonProperty("parentid")]
        public Int64 ParentID { get; set; }


        [JsonIgnore, Ignore]
        public String TypeName {
            get {
                // Only VAT and ExciseTax have names here; any other type falls through to an empty
                // string.
                switch ( this.TypeID ) {
                    case RateType.VAT:
                        return "ПДВ";

                    case RateType.ExciseTax:
                        return "Акциз";                
                }

                return String.Empty;
            }
        }


        [JsonIgnore, Ignore]
        public String RateTypeName {
            get {
                switch (this.TypeID) {
                    case RateType.VAT:
                        return "ПДВ";

                    case RateType.ExciseTax:
                        // Same mapping as TypeName, but the excise entry uses the longer wording.
                        return "Акцизний податок";
                }

                return String.Empty;
            }
        }

        [JsonIgnore, Ignore]
        public String AmountText {
            get {
                String result = String.Empty;
                // An ID of -1 marks the "no rate" entry. Any other ID reads Amount.Value, so
                // Amount must be non-null there or InvalidOperationException is thrown.
                if ( this.ID == -1) {
                    result = "Без ставки";
                }
                else {
                    result = this.Amount.Value.ToString() + "%";
                }

                return result;
            }
        }

        /// <summary>
        /// A FirmID of 0 means the rate does not belong to any firm.
        /// </summary>
        [JsonIgnore, Ignore]
        public Boolean IsSystemRate => this.FirmID == 0;

        [JsonIgnore, Ignore]
        public Boolean Is14Tax {
            get {
                var tax = 14;
                // True only for VAT with an amount of exactly 14, so an excise rate of 14 returns
                // false.
                if ( this.TypeID == RateType.VAT  ) {
                    return this.Amount == tax;
                }

                return false;
            }
        }

        /// <summary>
        /// Makes a shallow copy, and a RateEx clone stays a RateEx.
        /// </summary>
        public object Clone() => this.MemberwiseClone();

        public bool Equals(Rate other) {
            if ( other == null) {
                return false;
            }

            // ID, Code, FirmID and ParentID are ignored, so equal rates from different firms
            // compare as equal.
            return this.Letter == other.Letter &&
                           this.Amount == other.Amount &&
                           this.TypeID == other.TypeID;
        }

        public override int GetHashCode() {
            // Hashes the same three fields Equals compares, so equal rates get equal hash codes.
            var hashCode = -17248506;
            hashCode = hashCode * -1521134295 + this.TypeID.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<decimal?>.Default.GetHashCode(this.Amount);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.Letter);
            return hashCode;
        }

        public Boolean IsValid(UKTZED UKTZED, out String errormessage) {
            errormessage = String.Empty;

            // The result and errormessage come straight from ValidateVAT14.
            if ( !this.ValidateVAT14(UKTZED, out errormessage) ) {
                return false;
            }
            return true;
        }

        private Boolean ValidateVAT14(UKTZED UKTZED, out String errormessage) {
            errormessage = String.Empty;
            return true;
        }

        public override string ToString() {
            // For example, Amount 20 and Letter "A" give "20% (літера A)".
            return $"{ this.AmountText } (літера { this.Letter })";
        }
    }

    public class RateLT  {
        public RateType TypeID { get; set; }
        public Decimal? Amount { get; set; }
        public String Letter { get; set; }
    }

    

    /// <summary>
    /// Adds the goods ID the rate applies to.
    /// </summary>
    public class RateEx : Rate {
        public Guid GoodsID { get; set; }
    }

    public class RateInfo {
        [PrimaryKey, NotNull]
        public Int32 ID { get; set; }
        public String Name { get; set; }                
    }
}
