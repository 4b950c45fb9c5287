/*
 * Saves a secure-string mail password for firm 7 through the firm engine and checks that fetching
 * the settings again and converting the password back to text returns the same value.
 */
using VELVARIA.Core.DataAccess.Interfaces;
using VELVARIA.Core.Infrastructure;
using VELVARIA.Core.Utils;
using Xunit;

namespace VELVARIA.Tests
{
    [Collection("db")]
    public class MailSettingsTests
    {
        [Fact]
        public void SavedPasswordComesBackWithTheFirmsSettings()
        {
            TestDb.Create();
            ServiceLocator.Initialize();
            var firms = ServiceLocator.Get<IFirmEngine>();
            var settings = firms.GetMailSettings(7);
            settings.FirmID = 7;
            settings.EmailPassword = TextUtil.ConvertToSecureString("пароль-123");
            firms.SaveMailSettings(settings);

            Assert.Equal("пароль-123", TextUtil.ConvertSecureStringToString(firms.GetMailSettings(7).EmailPassword));
        }
    }
}
