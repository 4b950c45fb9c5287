using System;

namespace VELVARIA.Core.Models
{
	/// <summary>
	/// Класс для дополнительной информации абстрактного ключа (marks)
	/// </summary>
    public class TableMarks
    {
        /// <summary>
        /// Says which table the key refers to; only the ID field matching that table's key type is
        /// expected to be filled.
        /// </summary>
        public Tables TableID { get; set; }

        public long ID_Long { get; set; }
        public Guid ID_Guid { get; set; }
        public string ID_String { get; set; }
    }
}
