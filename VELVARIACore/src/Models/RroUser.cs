using SQLite;

namespace VELVARIA.Core.Models
{
	/// <summary>
	/// Класс для связи пользователя с РРО в локальной базе
	/// </summary>
    public class RroUser : ModelWithGUID
    {
        /// <summary>
        /// Identifier of the user this register link belongs to; the pairing with RroID forms the
        /// link.
        /// </summary>
        public string UserID { get; set; }

        public long RroID { get; set; }
    }
}
