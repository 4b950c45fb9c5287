/*
 * Keeps a user's personal details and sets every text field to a non-null value in the
 * constructor.
 */
using Newtonsoft.Json;
using SQLite;

namespace VELVARIA.Core.Models
{
	/// <summary>
	/// Класс для пользователя
	/// </summary>
    public class User : ModelWithString
    {
        private string fio;

        public string DRFO { get; set; }
        public string FIO
        {
            get => fio;
            // Null, empty or whitespace names are replaced with a placeholder, so the
            // constructor's empty FIO leaves that placeholder, not an empty string.
            set
            {
                fio = value;
                if (string.IsNullOrWhiteSpace(fio))
                    fio = "Невідомий";
            }
        }
        public string Passport { get; set; }
        public string PhoneNumber { get; set; }
        public string Email { get; set; }
        public string Login { get; set; } // Для мобильного бухгалтерского входа
        public string Comment { get; set; }

        public User() : base()
        {
            DRFO = string.Empty;
            FIO = string.Empty;
            Passport = string.Empty;
            PhoneNumber = string.Empty;
            Email = string.Empty;
            Login = string.Empty;
            Comment = string.Empty;
        }
    }
}
