/*
 * Stores one cashier shift on a register; the lowercase names are used for JSON, and the class is
 * also a local SQLite table. A shift counts as open while DateEnd is empty, and IsOpened is
 * computed from that field and is not stored. Equality and hashing compare field values, both over
 * the same set of fields.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SQLite;

namespace VELVARIA.Core.Models
{
    public class Shift : ModelWithGUID, IEquatable<Shift>
    {
        [JsonProperty("userid")]
        public string UserID { get; set; }

        [JsonProperty("rroid")]
        public long RROID { get; set; }
        
        [JsonProperty("dfsnumber")]
        public string LANLARELNumber { get; set; }

        [JsonProperty("datebeg")]
        public DateTime? DateBeg { get; set; }

        [JsonProperty("dateend")]
        public DateTime? DateEnd { get; set; }

        [JsonProperty("firmname")]
        public string FirmName { get; set; }

        [JsonProperty("businessunitname")]
        public string BusinessUnitName { get; set; }

        [JsonProperty("businessunitaddress")]
        public string BusinessUnitAddress { get; set; }

        [JsonProperty("cashiername")]
        public string CashierName { get; set; }

        [JsonProperty("testmode")]
        public bool TestMode { get; set; }

        [JsonProperty("opensubjectkeyid")]
        public string OpenSubjectKeyID { get; set; }

        [JsonProperty("closesubjectkeyid")]
        public string CloseSubjectKeyID { get; set; }

        /// <summary>
        /// Both the JSON serializer and SQLite skip this property, because its value comes entirely
        /// from DateEnd.
        /// </summary>
        [JsonIgnore]
        [Ignore]
        public bool IsOpened
        {
            get => !DateEnd.HasValue;
            set
            {
                if (value)
                    DateEnd = null;
                else
                {
                    // Closing stamps local machine time, not UTC. Setting true reopens the shift
                    // by clearing DateEnd.
                    DateEnd = DateTime.Now;
                }
            }
        }

        [JsonIgnore]
        [Ignore]
        public DateTime? ArchiveDate
        {
            // Always null; a shift has no archive date.
            get => null;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Shift);
        }

        /// <summary>
        /// Compares the listed fields but not OpenSubjectKeyID or CloseSubjectKeyID, so two shifts
        /// that differ only in those keys count as equal.
        /// </summary>
        public bool Equals(Shift other)
        {
            return other != null &&
                   UserID == other.UserID &&
                   RROID == other.RROID &&
                   LANLARELNumber == other.LANLARELNumber &&
                   EqualityComparer<DateTime?>.Default.Equals(DateBeg, other.DateBeg) &&
                   EqualityComparer<DateTime?>.Default.Equals(DateEnd, other.DateEnd) &&
                   FirmName == other.FirmName &&
                   BusinessUnitName == other.BusinessUnitName &&
                   BusinessUnitAddress == other.BusinessUnitAddress &&
                   CashierName == other.CashierName &&
                   TestMode == other.TestMode;
        }

        public override int GetHashCode()
        {
            // Combines the same fields that Equals compares, so equal shifts get equal hash codes.
            // Null strings and dates go through the default comparers without throwing.
            int hashCode = -1778800531;
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(UserID);
            hashCode = hashCode * -1521134295 + RROID.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(LANLARELNumber);
            hashCode = hashCode * -1521134295 + EqualityComparer<DateTime?>.Default.GetHashCode(DateBeg);
            hashCode = hashCode * -1521134295 + EqualityComparer<DateTime?>.Default.GetHashCode(DateEnd);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(FirmName);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(BusinessUnitName);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(BusinessUnitAddress);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(CashierName);
            hashCode = hashCode * -1521134295 + TestMode.GetHashCode();
            return hashCode;
        }
    }
}
