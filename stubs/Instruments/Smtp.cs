// An SMTP stand-in (RFC 5321, enough for System.Net.Mail.SmtpClient) that keeps the mail it is sent.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Instruments
{
    /// <summary>One mail as it was sent: the AUTH LOGIN user, the envelope and the message text (headers and body).</summary>
    public class Mail
    {
        public string User = "";
        public string From = "";
        public readonly List<string> To = new List<string>();
        public string Data = "";
    }

    /// <summary>
    /// A mail server on 127.0.0.1 without TLS: EHLO/HELO (offering AUTH LOGIN and PLAIN), AUTH, MAIL FROM,
    /// RCPT TO, DATA, RSET, NOOP, QUIT. Every message accepted goes to Mails.
    /// </summary>
    public class SmtpServer
    {
        public readonly ConcurrentQueue<Mail> Mails = new ConcurrentQueue<Mail>();

        public SmtpServer(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Start(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Start(() => Serve(client));
                }
            });
        }

        private static void Start(Action run)
        {
            new Thread(() => { try { run(); } catch (Exception) { } }) { IsBackground = true }.Start();
        }

        private static string Base64(string s)
        {
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(s.Trim())); }
            catch (FormatException) { return ""; }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
                writer.WriteLine("220 127.0.0.1 ESMTP stand-in");
                var mail = new Mail();
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string verb = line.Split(' ')[0].ToUpperInvariant();
                    string arg = line.Length > verb.Length ? line.Substring(verb.Length + 1).Trim() : "";
                    switch (verb)
                    {
                        case "EHLO":
                            writer.WriteLine("250-127.0.0.1\r\n250-AUTH LOGIN PLAIN\r\n250 8BITMIME");
                            break;
                        case "HELO":
                        case "NOOP":
                            writer.WriteLine("250 OK");
                            break;
                        case "AUTH":
                            string[] a = arg.Split(' ');
                            if (a[0].ToUpperInvariant() == "PLAIN")
                            {
                                if (a.Length < 2)
                                {
                                    writer.WriteLine("334 ");
                                    a = new[] { "PLAIN", reader.ReadLine() };
                                }
                                string[] parts = Base64(a[1]).Split('\0');
                                mail.User = parts.Length > 1 ? parts[1] : "";
                            }
                            else
                            {
                                if (a.Length < 2)
                                {
                                    writer.WriteLine("334 VXNlcm5hbWU6"); // Username:
                                    mail.User = Base64(reader.ReadLine());
                                }
                                else
                                {
                                    mail.User = Base64(a[1]);
                                }
                                writer.WriteLine("334 UGFzc3dvcmQ6"); // Password:
                                reader.ReadLine();
                            }
                            // AUTH answers 235 whatever the credentials are, and the password line
                            // is read and thrown away. A real SMTP server checks the credentials
                            // and can refuse them.
                            writer.WriteLine("235 Authentication succeeded");
                            break;
                        // MAIL and RCPT keep whatever follows the first colon and always answer
                        // 250. DATA is taken even with no MAIL or RCPT before it, whereas RFC 5321
                        // requires that order and checks the address syntax.
                        case "MAIL":
                            mail.From = arg.Substring(arg.IndexOf(':') + 1).Trim().Trim('<', '>');
                            writer.WriteLine("250 OK");
                            break;
                        case "RCPT":
                            mail.To.Add(arg.Substring(arg.IndexOf(':') + 1).Trim().Trim('<', '>'));
                            writer.WriteLine("250 OK");
                            break;
                        case "DATA":
                            writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                            var data = new StringBuilder();
                            while ((line = reader.ReadLine()) != null && line != ".")
                                data.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                            mail.Data = data.ToString();
                            Mails.Enqueue(mail);
                            mail = new Mail { User = mail.User };
                            writer.WriteLine("250 OK: queued");
                            break;
                        case "RSET":
                            mail = new Mail { User = mail.User };
                            writer.WriteLine("250 OK");
                            break;
                        case "QUIT":
                            writer.WriteLine("221 Bye");
                            return;
                        default:
                            writer.WriteLine("502 Command not implemented");
                            break;
                    }
                }
            }
        }
    }
}
