using SQLite;

namespace VELVARIA.Core.Models
{
	/// <summary>
	/// Класс для параметров пользователя
	/// </summary>
    public class UserParam
    {
        /// <summary>
        /// Auto-incremented local key; the logical identity is the user, parameter name and
        /// location.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }

        public string UserID { get; set; } // Ссылка на назначенного пользователя
        public string ParamName { get; set; } // Название параметра
        /// <summary>
        /// Stored as text; callers convert it to and from the parameter's real type.
        /// </summary>
        public string Val { get; set; } // Значение параметра - тут только строковое представление в зависимости от типа

        public string Location { get; set; } // локация компьютера, при синхронизации разных парамов одного и того-же пользователя с разными ПК

        public long FirmID { get; set; }
        public int BusinessUnitId { get; set; }
    }
}
