/*
 * Checks the invoice service's bank import from mail. It writes three raw messages into a mailbox
 * folder under the test's temporary current directory, runs CheckBankFromMail, and reads the
 * number of imported statements from the captured log.
 */
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using ProjectsNS.Services;
using Xunit;

namespace ProjectsLib.Tests
{
    public class BankMailTests : HostTest
    {
        /// <summary>
        /// Writes one minimal message: headers, a blank line, then the body. The type argument
        /// fills text/&lt;type&gt;, so "plain" and "html" choose the content type. The mailbox path
        /// is relative, so it lands inside the folder that HostTest made current and deletes
        /// afterwards.
        /// </summary>
        private static void mail(string name, string from, string type, string body)
        {
            const string box = "mail/m1.aspify.com/bank@mail.example";
            Directory.CreateDirectory(box);
            File.WriteAllText(Path.Combine(box, name), $"From: <{from}>\nTo: bank@mail.example\nSubject: Payment\nMIME-Version: 1.0\n" +
                $"Content-Type: text/{type}; charset=utf-8\nContent-Transfer-Encoding: 8bit\n\n{body}\n");
        }

        [Fact]
        public void CheckBankCountsTheBanksPaymentNotices()
        {
            const string notice = "Přijali jsme platbu 1 500,00 CZK\nSplatnost: 01.12.2026\nZ účtu 123456789/0100\nNa účet 987654321/0300\nZpráva pro příjemce: faktura\nVariabilní symbol 2026001";
            mail("01.eml", "statements@mail.example", "plain", notice);
            mail("02.eml", "info@kbinfo.cz", "html", "<p>Amount and currency: 2 000,00 CZK</p><p>Your account number: 987654321/0300</p>" +
                "<p>Counteraccount number: 111222333/0800</p><p>Due date: 02.12.2026</p><p>Variable symbol: 2026002</p>");
            // This repeats the first message's body from a different sender. With three messages
            // written, the import still has to report two.
            mail("03.eml", "someone@other.example", "plain", notice);

            this.Provider.GetRequiredService<InvoiceService>().CheckBankFromMail();

            // The expected count is 2 out of 3 messages. The test shows only that one of them is
            // not imported, not which one or why.
            Assert.Contains("Importováno 2 nových výpisů.", this.Logged);
        }
    }
}
