/*
 * Sends one mail built from the given recipients, subject, body and existing attachment files,
 * with the sender address and SMTP host and port read from ConfigGameView. Any exception raised
 * while building or sending is shown in a stack trace dialog instead of being thrown. The message
 * and the config view are disposed either way.
 */
using System;
using System.IO;
using System.Net.Mail;
using RSG.Base.ConfigParser;
using RSG.Base.Windows;

namespace UniversalLogAssembly.Util
{

	public static class Email
	{
        public static void SendEmail(string[] recipients, string subject, string body, string[] attachments)
        {
            using (ConfigGameView gv = new ConfigGameView())
            using (MailMessage message = new MailMessage())
            {
                try
                {
                    // to:
                    foreach (string address in recipients)
                    {
                        // A malformed address throws here, which skips the remaining steps and
                        // sends nothing.
                        message.To.Add(new MailAddress(address));
                    }
                    // attachment(s):
                    foreach (string attachment in attachments)
                    {
                        // Paths that do not exist are left out without notice.
                        if (File.Exists(attachment))
                        {
                            message.Attachments.Add(new Attachment(attachment));
                        }
                    }
                    message.Body = body;
                    message.Subject = subject;
                    message.From = new MailAddress(gv.UserEmailAddress);

                    string serverName = gv.LogMailServerHost;
                    int port = gv.LogMailServerPort;
                    using (SmtpClient client = new SmtpClient(serverName, port))
                    {
                        // The send is synchronous and blocks the caller until it succeeds or
                        // fails.
                        client.Send(message);
                    }
                }
                catch (Exception e)
                {
                    // allow the fatal error to be looked at as a last ditch effort
                    ExceptionStackTraceDlg dlg = new ExceptionStackTraceDlg(e, "Example Studio Tools", "*tools@studio.example");
                    dlg.ShowDialog();
                }
            }
        }

    } // Email
}
