/*
 * Sends one HTML mail through the SMTP server in the application settings. It reports the outcome
 * as a ReturnCode rather than an exception: Code 100 on success, -1 with the exception text
 * otherwise.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.Mail;
using BelleRia.Base;

namespace BelleRia.Tools
{
    /// <summary>
    /// Sends mail through the SMTP server of the settings SmtpServer, SmtpPort, MailFrom, MailUser, MailPassword (encrypted).
    /// </summary>
    public partial class Mail
    {
        public ReturnCode SendMail(string to, string subject, string body)
        {
            ReturnCode rc = new ReturnCode();
            try
            {
                var s = ConfigurationManager.AppSettings;
                // Port example: SmtpPort "587" gives 587, and a setting that converts to 0 or less
                // gives 25.
                using (SmtpClient client = new SmtpClient(s["SmtpServer"], PublicFuction.CNullToInt(s["SmtpPort"]) > 0 ? PublicFuction.CNullToInt(s["SmtpPort"]) : 25))
                using (MailMessage msg = new MailMessage(s["MailFrom"], to, subject, body))
                {
                    // Credentials are attached only when MailUser is set, and the stored
                    // MailPassword is decrypted first.
                    if (!string.IsNullOrEmpty(s["MailUser"]))
                    {
                        client.Credentials = new NetworkCredential(s["MailUser"], PublicFuction.Decrypt(s["MailPassword"]));
                    }
                    msg.IsBodyHtml = true;
                    client.Send(msg);
                }
                rc.Code = 100;
                rc.Summary = "邮件已发送";
            }
            catch (Exception ex)
            {
                rc.Code = -1;
                rc.Summary = rc.Message = ex.Message;
            }
            return rc;
        }
    }
}
