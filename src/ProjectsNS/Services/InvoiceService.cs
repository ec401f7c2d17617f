/*
 * Checks a POP3 mailbox for bank notification e-mails and counts those whose text matches one of
 * two statement formats, logging the progress. CheckBankFromMail connects with retries, reads
 * every message, keeps only those from the expected senders, and tests the first plain-text body,
 * or else the HTML body stripped of tags, against each pattern.
 */
using Elvavex.Contents;
using Elvavex.Helpers;
using Microsoft.Extensions.Logging;
using OpenPop.Mime;
using OpenPop.Pop3;
using ProjectsNS.Models;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace ProjectsNS.Services {
    public class InvoiceService {
        ILogger<InvoiceService> logger;

        public InvoiceService(ILogger<InvoiceService> logger) {
            this.logger = logger;
        }
        /// <summary>
        /// Shared across instances; set to the failure time when the previous value is more than
        /// 240 minutes old.
        /// </summary>
        static DateTime LastPop3Error = DateTime.MinValue;
        public void CheckBankFromMail(DateTime? dateOnly = null) {
            logger.LogInformation("Zpracovávám bankovní výpisy.");

            // Runs without Singleline, so it relies on line breaks having been turned into '#',
            // which its separators allow.
            Regex regBanka1 = new Regex(".*Přijali jsme platbu[#\\s]*(?<amount>[\\d ,\u00A0]*).*Splatnost: [#\\s]*(?<date>[\\d\\.]*)[#\\s]*Z účtu[#\\s]*(?<from>.*)[#\\s]*Na účet(?<to>.*)Zpráva.*Variabilní symbol[#\\s]*(?<vs>\\d*).*");
            Regex regBanka2 = new Regex("Amount and currency:\\s*(?<amount>[\\d ,]*).*Your account number:\\s*(?<to>[\\d -\\/]*).*Counteraccount number:\\s*(?<from>[\\d -\\/]*).*Due date:\\s*(?<date>[\\d\\.]*).*Variable symbol:\\s*(?<vs>\\d*)", RegexOptions.Singleline);

            Pop3Client client = null;
            bool connected = false;
            int attempts = 0;
            Exception error = null;
            while (!connected) {
                try {
                    client = new Pop3Client();
                    client.Connect("m1.aspify.com", 995, true);
                    connected = true;
                } catch (Exception ex) {
                    if (error == null)
                        error = ex;
                    // The check runs before attempts is incremented, so the seventh failed
                    // connection gives up after six 5-second waits and logs the first error.
                    if (attempts > 5) {
                        logger.LogError(error, "Chyba komunikace POP3 elrotec: " + error.Message);
                        if (DateTime.Now.Subtract(LastPop3Error).TotalMinutes > 240) {
                            LastPop3Error = DateTime.Now;
                        }
                        return;
                    }
                    attempts++;
                    Thread.Sleep(5000);
                }
            }
            client.Authenticate("bank@mail.example", "POP3_PASSWORD");

            logger.LogInformation($"Ve schránce je {client.GetMessageCount()} e-mailů.");

            int countNew = 0;
            // POP3 message numbers start at 1, hence the 1-based loop.
            for (int i = 1; i <= client.GetMessageCount(); i++) {
                string messageId = client.GetMessageUid(i);
                try {
                    Message message = client.GetMessage(i);
                    if (message.Headers.From.Address.ToLower() == "statements@mail.example" || message.Headers.From.Address.ToLower().Contains("kbinfo.cz")) {
                        var part = message.FindFirstPlainTextVersion();
                        string body;
                        if (part == null) {
                            part = message.FindFirstHtmlVersion();
                            body = part.GetBodyAsText().RemoveHtml();
                        } else {
                            body = part.GetBodyAsText();
                        }
                        // Folds the body into one line so both patterns can span what were
                        // separate lines.
                        body = body.Replace("\n", "#").Replace("\r", "#");

                        var match = regBanka1.Match(body);
                        if (!match.Success)
                            match = regBanka2.Match(body);
                        if (match.Success) {
                            countNew++;
                        }
                    }
                } catch (Exception ex) {
                    // A failing message is logged with its UID and skipped, so one bad e-mail does
                    // not stop the rest.
                    logger.LogError(ex, "Error process pop3 message uuid: " + messageId + " index: " + i.ToString() + " :" + ex.Message);
                    continue;
                }
            }
            client.Disconnect();
            logger.LogInformation($"Importováno {countNew} nových výpisů.");

            // True only during hour 10, e.g. at 10:45 but not at 9:59 or 11:00.
            if (DateTime.Now.Hour > 9 && DateTime.Now.Hour < 11) {
                logger.LogInformation("Kontrola dokladů po splatnosti.");
            }

        }
    }
}
