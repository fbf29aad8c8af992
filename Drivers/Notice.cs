/*
 * Sends an email notice to a list of recipients whenever setValue receives non-empty text; the
 * other driver methods do nothing. The constructor reads the recipients from the "to" parameter,
 * separated by semicolons, and builds one SMTP client that every message uses. Server, port and
 * SSL come from configuration, with fixed fallbacks for server and port. A failed send is written
 * to the console and not thrown.
 */
using Infos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Net;

namespace Drivers
{
    internal class Notice : Driver
    {
        private SmtpClient smtpClient;
        private string fromAddress = "labnotifier@mail.example";
        private string[] To;
        private string password = "<SMTP_PASSWORD>"; 
        private string smtpServer = "smtp.gmail.com";
        private int smtpPort = 587;
        override public event SendDataHandle SendData;

        public Notice(Dictionary<string, string> param) : base(param)
        {
            // The "to" parameter is required; e.g. "a@x; b@y" gives two entries, trimmed when the
            // message is built.
            To = param["to"].Split(';');
            // The settings SmtpServer, SmtpPort and SmtpSsl ("false" for a server without TLS) override the fixed values.
            string server = BasicTool.ConfigInfo.GetConfigValue("SmtpServer");
            // An empty SmtpServer setting falls back to the fixed server, and an unparsable
            // SmtpPort falls back to port 587.
            smtpClient = new SmtpClient(server != "" ? server : smtpServer, int.TryParse(BasicTool.ConfigInfo.GetConfigValue("SmtpPort"), out int port) ? port : smtpPort);
            // SSL stays on for any SmtpSsl value except "false", compared without case or
            // surrounding spaces.
            smtpClient.EnableSsl = BasicTool.ConfigInfo.GetConfigValue("SmtpSsl").Trim().ToLower() != "false";
            smtpClient.UseDefaultCredentials = false;  
            smtpClient.Credentials = new NetworkCredential(fromAddress, password);
        }
        public override void end()
        {
            
        }

        public override void getValue(string control)
        {
            
        }

        public override void initialize()
        {
            
        }

        public override void setValue(string control, object sv)
        {
            string notice = sv.ToString();
            if (notice != "")
            {
                
                // The subject carries at most the first 20 characters of the notice.
                string subject = "Notice--" + (notice.Length >= 20 ? notice.Substring(0, 20) : notice);

                // The body names the workspace taken from Info.InfoList["workspace"].
                string body = "Hi,\r\n\r\nA notice is triggered from " + Info.InfoList["workspace"] + ":\r\n\r\n\t" + notice + "\r\n\r\nBest,\r\nLabElf\r\n";

                using (MailMessage mailMessage = new MailMessage())
                {
                    mailMessage.From = new MailAddress(fromAddress);

                    foreach (var item in To)
                    {
                        mailMessage.To.Add(item.Trim());
                    }


                    mailMessage.Subject = subject;
                    mailMessage.Body = body;

                    // Send errors are caught and printed, so the caller gets no sign of a failed
                    // notice.
                    try
                    {
                        smtpClient.Send(mailMessage);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Failed to send email. Error: " + ex.Message);
                    }
                }
            }
        }

        public override void receiver(object rawdata)
        {
            
        }
    }
}
