/*
 * Sends one email over SMTP with SSL, logging in as the sender address. The sender string may
 * carry a display name in trailing parentheses, which is split off before the bare address is used
 * both as the SMTP login and as the From address. Recipients arrive as one string separated by
 * semicolons or commas, and attachments as one path per line. Each call builds and disposes its
 * own SmtpClient and MailMessage, so calls share no state.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace EmailSenderApp
{
    class SendMail
    {
        public static void WyslijEmail(
            string host, int port,
            string emailNadawcy, string hasloNadawcy,
            string emailOdbiorcy, string temat, string trescHTML,
            string emailDoOdpowiedzi = null,
            string inputSciezki = null,
            string isHTML = "0")
        {
            string emailClean = (emailNadawcy ?? "").Trim();
            string displayNameStr = null;
            int openParen = emailClean.IndexOf(" (");
            if (openParen > 0 && emailClean.EndsWith(")"))
            {
                displayNameStr = emailClean.Substring(openParen + 2, emailClean.Length - openParen - 3).Trim();
                emailClean = emailClean.Substring(0, openParen).Trim();
            }

            using (SmtpClient klient = new SmtpClient(host, port))
            {
                // The login is the address without the display name, so the parenthesised name
                // never reaches the server as part of the user name.
                klient.Credentials = new NetworkCredential(emailClean, hasloNadawcy);
                klient.EnableSsl = true;
                klient.DeliveryMethod = SmtpDeliveryMethod.Network;

                using (MailMessage e = new MailMessage())
                {
                    if (!string.IsNullOrEmpty(displayNameStr))
                    {
                        e.From = new MailAddress(emailClean, displayNameStr, Encoding.UTF8);
                    }
                    else
                    {
                        e.From = new MailAddress(emailClean);
                    }

                    // Obsługa wielu odbiorców oddzielonych średnikiem lub przecinkiem
                    if (!string.IsNullOrWhiteSpace(emailOdbiorcy))
                    {
                        // Each piece becomes a MailAddress, which throws on a malformed address.
                        // One bad recipient therefore stops the whole call before Send is reached.
                        string[] toList = emailOdbiorcy.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string to in toList)
                        {
                            string cleanTo = to.Trim();
                            if (!string.IsNullOrEmpty(cleanTo))
                            {
                                e.To.Add(new MailAddress(cleanTo));
                            }
                        }
                    }

                    e.Subject = temat;
                    e.Body = trescHTML;
                    e.SubjectEncoding = Encoding.UTF8;
                    e.BodyEncoding = Encoding.UTF8;
                    e.HeadersEncoding = Encoding.UTF8;
                    // Only the exact string "1" turns on HTML. Any other value, including null,
                    // sends the body as plain text.
                    e.IsBodyHtml = (isHTML == "1");

                    if (!string.IsNullOrWhiteSpace(emailDoOdpowiedzi))
                    {
                        e.ReplyToList.Add(new MailAddress(emailDoOdpowiedzi.Trim()));
                    }

                    // Obsługa załączników (przekazywane enterem jako parametr metody)
                    if (!string.IsNullOrWhiteSpace(inputSciezki))
                    {
                        string[] sciezki = inputSciezki.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string sciezka in sciezki)
                        {
                            string cleanSciezka = sciezka.Trim();
                            // A missing file or blank line is only written to the console and
                            // skipped, so the mail still goes out without it. Attachments opened
                            // here are released when the using block disposes the message.
                            if (!string.IsNullOrEmpty(cleanSciezka) && File.Exists(cleanSciezka))
                            {
                                e.Attachments.Add(new Attachment(cleanSciezka));
                            }
                            else
                            {
                                Console.WriteLine($"Nie znaleziono pliku lub pusta ścieżka: {cleanSciezka}");
                            }
                        }
                    }

                    klient.Send(e);
                }
            }
        }
    }
}
