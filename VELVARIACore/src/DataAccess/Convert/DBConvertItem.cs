/*
 * One database conversion step identified by its version number, carrying lists of scripts and
 * data entries.
 */
using SQLite;
using System;
using System.Collections.Generic;

namespace VELVARIA.Core.DataAccess.Convert
{
    internal class DBConvertItem : IComparable<DBConvertItem>
    {
        public DBConvertItem()
        {
            Scripts = new List<string>();
            Datas = new List<string>();
        }

        public DBConvertItem(int ver) : this()
        {
            Ver = ver;
        }

        public int Ver { get; set; }

        public List<string> Scripts { get; set; }

        public List<string> Datas { get; }

        /// <summary>
        /// Orders by Ver ascending; a null other yields -1, placing this item before it in direct
        /// comparisons.
        /// </summary>
        public int CompareTo(DBConvertItem other)
        {
            if (other == null)
            {
                return -1;
            }

            return this.Ver.CompareTo(other.Ver);
        }

        /// <summary>
        /// Equality and hash use Ver alone, so two items with the same version but different
        /// scripts count as one in sets and dictionaries.
        /// </summary>
        public override bool Equals(object obj)
        {
            var i = obj as DBConvertItem;
            if (i == null)
            {
                return false;
            }
            return i.Ver.Equals(this.Ver);
        }

        public override int GetHashCode()
        {
            return this.Ver.GetHashCode();
        }

        public override string ToString()
        {
            return this.Ver.ToString();
        }
    }
}
