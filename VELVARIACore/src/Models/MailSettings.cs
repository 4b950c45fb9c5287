using System.Security;
using SQLite;

namespace VELVARIA.Core.Models
{
    /// <summary>
    /// Настройки почтового сервера фирмы для отправки чеков
    /// </summary>
    public class MailSettings : ModelWithGUID
    {
        public long FirmID { get; set; }

        public string ServerAddress { get; set; }

        public int ServerPort { get; set; }

        public bool SSLEnabled { get; set; }

        public string UserName { get; set; }

        public string EmailAddress { get; set; }

        /// <summary>
        /// Not a column itself: FirmEngine stores it encrypted in EmailPasswordCrypted.
        /// </summary>
        [Ignore]
        public SecureString EmailPassword { get; set; } = new SecureString();

        public byte[] EmailPasswordCrypted { get; set; }

        /// <summary>
        /// Whether the settings are filled enough to connect: a server, a port and an address.
        /// </summary>
        public bool WeCanUseThisSettings()
        {
            return !string.IsNullOrWhiteSpace(ServerAddress) && ServerPort > 0 && !string.IsNullOrWhiteSpace(EmailAddress);
        }

        public MailSettings ShallowCopy()
        {
            return (MailSettings)MemberwiseClone();
        }
    }
}
