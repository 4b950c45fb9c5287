/*
 * Sends mail over SMTP with MailKit and MimeKit, using the server, account and password from
 * MailSettings. SendImageMailMessage builds either a plain-text message or an HTML body with an
 * inline picture and a PDF attachment. It then connects, authenticates and sends, and reports the
 * outcome as a bool. TestConnection runs only the connect and authenticate steps and lets any
 * failure propagate.
 */
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using MimeKit.Utils;
using VELVARIA.Core.Models;
using System;
using System.Threading.Tasks;

namespace VELVARIA.Core.Utils
{
    public static class MailHelper
    {
        public static async Task<bool> SendImageMailMessage(MailSettings mailSettings, string to, string subject, string messageText, byte[] image, byte[] pdf, string link)
        {
            var message = new MimeMessage();

            // Address parsing happens outside the try below, so a malformed From or To address
            // throws to the caller instead of returning false.
            message.From.Add(MailboxAddress.Parse(mailSettings.EmailAddress));
            message.To.Add(MailboxAddress.Parse(to));
            message.Subject = subject;

            // A non-empty messageText takes priority: the message is plain text only, and image,
            // pdf and link are not used.
            if (!string.IsNullOrEmpty(messageText))
            {
                message.Body = new TextPart(MimeKit.Text.TextFormat.Plain) { Text = messageText };
            }
            else
            {
                MimeEntity file = null;
                MimeEntity picture = null;
                var builder = new BodyBuilder();
                if (image != null && image.Length > 0)
                {
                    picture = builder.LinkedResources.Add(subject + ".jpeg", image);
                }
                // pdf is read without a null check, so callers must pass an array, which may be
                // empty.
                if (pdf.Length > 0)
                {
                    file = builder.Attachments.Add(subject + ".pdf", pdf);
                }

                if(picture != null)
                    picture.ContentId = MimeUtils.GenerateMessageId();

                if (picture != null && pdf.Length > 0)
                {
                    builder.HtmlBody = $@"<div><img src='cid:{picture.ContentId}'/></div> 
                                     <div><div> {file.ContentId}</div><h5>{link}</h5></div>";
                }
                else if (pdf.Length > 0)
                {
                    builder.HtmlBody = $@"<div><div>{file.ContentId}</div><h5>{link}</h5></div>";
                }
                else 
                {
                    // Reached when pdf is empty; it expects picture to have been set from a
                    // non-empty image.
                    builder.HtmlBody = $@"<div><img src='cid:{picture.ContentId}'/><h5>{link}</h5></div>";
                }

                message.Body = builder.ToMessageBody();
            }

            using (var smtp = new SmtpClient()) {
                // Timeout is in milliseconds, so each SMTP operation gets five seconds.
                smtp.Timeout = 5000;

                try
                {
                    await smtp.ConnectAsync(mailSettings.ServerAddress, mailSettings.ServerPort, mailSettings.SSLEnabled);
                    // The password reaches AuthenticateAsync only inside the callback given to
                    // UseDecryptedSecureString.
                    await mailSettings.EmailPassword.UseDecryptedSecureString(async s =>
                    {
                        await smtp.AuthenticateAsync(mailSettings.UserName, s);
                    });
                    await smtp.SendAsync(message);
                }
                catch (Exception ex)
                {
                    // A failure while connecting, authenticating or sending is logged and reported
                    // as false.
                    Logger.LogException(ex);
                    return false;
                }
            }
            return true;
        }

        public static async Task TestConnection(MailSettings settings)
        {
            using (var smtp = new SmtpClient())
            {
                smtp.Timeout = 5000;
                await smtp.ConnectAsync(settings.ServerAddress, settings.ServerPort, settings.SSLEnabled);
                // There is no catch here. Success means the method completes; a failure surfaces
                // as the exception from ConnectAsync or AuthenticateAsync.
                await settings.EmailPassword.UseDecryptedSecureString(async s =>
                {
                    await smtp.AuthenticateAsync(settings.UserName, s);
                });
            }
        }
    }
}
