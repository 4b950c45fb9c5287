/*
 * DKPP reference entries keyed by a long ID, with the base class carrying the DKPPType table
 * mapping and JSON names; equality uses only ID, while sort order compares Num as strings.
 */
using System;
using Newtonsoft.Json;
using SQLite;

namespace VELVARIA.Core.Models
{
    [Table("DKPPType")]
    public class DKPPTypeBase : ModelWithLong
    {
        [JsonProperty("num")]
        public string Num { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }
    
    public class DKPPType : DKPPTypeBase, IEquatable<DKPPType>, IComparable, ISyncModel
    {
        [JsonProperty("archivedate")]
        public DateTime? ArchiveDate { get; set; }

        public bool Equals(DKPPType other)
        {
            return other != null && this.ID == other.ID;
        }

        public int CompareTo(object obj)
        {
            return string.Compare(this.Num, ((DKPPType)obj).Num);
        }
    }
}
