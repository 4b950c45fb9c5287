using System;
using Newtonsoft.Json;
using SQLite;

namespace VELVARIA.Core.Models
{
    /// <summary>
    /// Both classes map to the table named UnitType; UnitTypeBase reads only the base columns of
    /// that table.
    /// </summary>
    [Table(nameof(UnitType))] // for fix conflict tables
    public class UnitTypeBase : ModelWithLong
    {
        [JsonProperty("num")]
        public string Num { get; set; }

        [JsonProperty("shortname")]
        public string ShortName { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("hasweight")]
        public bool HasWeight { get; set; }
    }

	/// <summary>
	/// Класс для типов единиц измерения товара
	/// </summary>
    public class UnitType : UnitTypeBase, IEquatable<UnitType>, IComparable, ISyncModel
    {
        [JsonProperty("archivedate")]
        public DateTime? ArchiveDate { get; set; }
        
        [JsonProperty("numberofdecimals")]
        public int NumberOfDecimals { get; set; }

        public bool Equals(UnitType other)
        {
            // Equality is by ID alone, unlike CompareTo, which orders by ShortName.
            if (other == null)
                return false;
            return ID == other.ID;
        }

        public int CompareTo(object obj)
        {
            // Throws InvalidCastException if obj is not a UnitType; null ShortName sorts first.
            return string.Compare(ShortName, ((UnitType)obj).ShortName);
        }

		public override string ToString()
		{
			return $"{Num} - {Name}";
		}
	}
}
