/*
 * Holds a goods classification code with its name and archive date, and orders codes by numeric
 * value instead of text. The numeric form is parsed on first use and cached. Two prefix lists mark
 * the codes that belong to the 14% VAT rate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using SQLite;

namespace VELVARIA.Core.Models
{
	/// <summary>
	/// Класс для коду УКТ ЗЕД
	/// </summary>
    public class UKTZED : ModelWithLong, IComparer<UKTZED>, IComparable, ISyncModel
    {
        /// <summary>
        /// Filled on the first IntCode read and reused after that, even if Code is later
        /// reassigned.
        /// </summary>
        private long? _intCode = null;

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
        
        [JsonProperty("archivedate")]
        public DateTime? ArchiveDate { get; set; }
        
        [JsonIgnore]
        [Ignore]
        private long IntCode
        {
            get
            {
                if (!_intCode.HasValue)
                {
                    // A code that is not a plain integer parses as 0, so it sorts together with
                    // other such codes.
                    if (long.TryParse(Code, out var code))
                        _intCode = code;
                    else
                        _intCode = 0;
                }
                return _intCode.Value;
            }
        }

        /// <summary>
        /// Код применяется к 14% ставке НДС
        /// </summary>
        public bool IsForVAT14 => new[] {"1001", "1003", "1005", "1201", "1205", "120600"}.Any(code => Code.StartsWith(code));

        /// <summary>
        /// Код применяется к 14% ставке НДС только до 01.01.2020
        /// </summary>
        public bool IsDeprecatedVAT14 => new[] { "0102", "0103", "010410", "0401", "1002", "1004", "120400", "1207", "121291" }.Any(code => Code.StartsWith(code));

        /// <summary>
        /// Компаратор для корректной сортировки по номинальному значению кода
        /// </summary>
        public int Compare(UKTZED x, UKTZED y)
        {
            if (x == null && y == null)
                return 0;
            if (x == null || y == null)
                return 0;
            if (x.Code == null)
                return y.Code == null ? 0 : -1;
            if (y.Code == null)
                return 1;
            // The numeric comparison puts "9" before "10", which plain string ordering would
            // reverse, and treats "0102" and "102" as equal.
            if (x.IntCode == y.IntCode)
                return 0;
            if (x.IntCode < y.IntCode)
                return -1;
            return 1;
        }
        public int CompareTo(object obj)
        {
            return Compare(this, (UKTZED)obj);
        }
    }
}
