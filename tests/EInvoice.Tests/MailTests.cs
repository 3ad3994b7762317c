/*
 * Drives the mail job end to end. A SqlStandIn answers the job's statements from canned rows keyed
 * by regex patterns and logs every statement. An SMTP StandIn saves each mail it receives in its
 * mail folder. Invoice() holds the answers for one sale, and Run() puts the service in mail mode
 * with Email_Ids.txt and runs one Tick; the tests then read the saved mail and sql.Log. The export
 * tests call the private ExportInvoice by reflection to see which CSV writer a format name picks
 * and the exact lines it writes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using EInvoice;
using Xunit;
using static EInvoice.Tests.SqlStandIn;

namespace EInvoice.Tests
{
    /// <summary>The mail job: invoice 42 of customer 501 printed to PDF, written as CSV and mailed.</summary>
    public class MailTests
    {
        /// <summary>
        /// The same address appears in the order rows and in the acm Email answer; the email
        /// argument of Invoice replaces only the latter.
        /// </summary>
        const string Customer = "buyer@shop.test";

        /// <summary>
        /// The anonymous match/error entry makes any statement ending in "refvno = " fail with an
        /// SQL syntax error, yet the mail test still expects the mail to go out.
        /// </summary>
        static object[] Invoice(string email = Customer) => new[]
        {
            Control(),
            Row("PartyName as CustomerName", "invoiceNo", "SB-0042", "invoiceValue", 1180.0, "Vno", 42, "Vtype", "SB", "Vdt", "2026-12-10", "invexport", "Y", "FrBr", "", "code", 501),
            Row("select BatchMergeLock,DLPrintInv from info", "BatchMergeLock", "C", "DLPrintInv", "Y"),
            Row("select vtype,vno,osamt from billost", "vtype", "SB", "vno", 40, "osamt", 500.0),
            Row("select ae.appdt,ae.leavedt", "Acno", 501, "slcd", "CL", "acno1", 0, "Slcd1", "", "totax", 0, "totaxamt", 0.0, "PNLCAT", 0, "pan", "", "sp1trfac", "",
                "add_sc", "N", "TDSApplicable", "", "Type", "", "PbillNo", "", "Gacno", 0, "Custname", "Buyer Ltd", "telephone1", "", "mobile", "", "Gstno", "27AABCB5678B1Z3",
                "Area", 1, "GSTVno", "SB-0042", "Amt", 1180.0, "mAddress", "1 Road", "mAddress1", "Mumbai", "maddress2", "", "centlessamt", 0, "wrtype", "", "amtrecd", 0.0,
                "custCode", "B01", "drname", "", "disP", 0, "Disamt", 0.0, "uid", "u1", "mtime", "10:00", "FrBr", "", "email", Customer, "localcent", "L", "DLno1", "",
                "DLNO", "", "lstno", "", "cstno", "", "PNL1", "", "PNL2", "", "taxamt", 180.0, "personalmsg", "", "ordno", "", "orddate", "1990-01-01", "ref", "",
                "amt01", 1000.0, "amt02", 0.0, "amt03", 0.0, "Dis1", 0.0, "Dis1Amt", 0.0, "InvLessAmt", 0.0, "TaxretInv", "", "altercode", "B01", "SaleMisNo", "",
                "DrCode", 0, "RndAmt", 0.0, "duedate", "2026-12-20", "AdnlScPer", 0.0, "AdnlScAmt", 0.0, "less1", 0.0),
            Row("select itemc,batch,ftrate,itdis,expiry,refvno", "itemc", 7, "batch", "B1", "ftrate", 100.0, "itdis", 0.0, "expiry", "0327", "refvno", null,
                "NtRate", 100.0, "Trate", 100.0, "MRP", 120.0, "psrlno", 0),
            new { match = "refvno = $", error = "Incorrect syntax near '='." },
            Row("upper\\(taxt\\) = 'MULTIRATE'", "FormName", "FRMSALES"),
            Row("select distinct TRate from fifo", "TRate", 100.0),
            Row("select srlno,psrlno,Refvno from salepurchase2", "srlno", 1, "psrlno", 0, "Refvno", 0),
            Row("inclusive as Inc", "wsrate", 100.0, "MfgDt", "", "BatchRef", "", "Inc", "N", "batch", ""),
            Row("select acno from TempInvPrintMail", "acno", 501),
            Row("as Email from acm with\\(nolock\\) where code=501", "Email", email),
            Row("TempInvPrintMail.Pname", "vno", 42, "Pname", "Buyer Ltd", "Itname", "PARACETAMOL 500", "qty", 10.0, "billamt", 1180.0),
            Row("SELECT TempInvPrintMail\\.\\* FROM", "vno", 42, "Pname", "Buyer Ltd", "Itname", "PARACETAMOL 500", "qty", 10.0, "billamt", 1180.0),
            Row("as custaltercode", "vdt", "2026-12-10", "vtype", "SB", "vno", 42, "GSTvno", "SB-0042", "custname", "Buyer Ltd", "custaltercode", "B01", "Amount", 1180.0,
                "Code", 501, "SeriesLock", "", "emailId", Customer, "invexport", "Y", "type", "1", "State", "Mumbai", "TCSAmt", 0.0, "TCSPer", 0.0),
            Row("as PSRLNO", "vno", "42", "vdt", "10/12/2026", "CompName", "Cipla", "Itemc", 7, "BarCode", "890", "ItName", "PARACETAMOL 500", "pack", "10S", "Batch1", "B1",
                "Expiry", "0327", "qty", 10.0, "fqty", 0.0, "HalfP", 0.0, "FTRate", 100.0, "Trate", 95.0, "MRP", 120.0, "Dis", 0.0, "Excise", 0.0, "Tax", 0.0, "AdnlVat", 0.0,
                "NetAmt", 1000.0, "LocalCent", "L", "Scm1", 0.0, "Scm2", 0.0, "Scmper", 0.0, "Invday", "10", "InvMonth", "12", "Invyear", "2026", "Expday", "1",
                "ExpMonth", "03", "Expyear", "27", "TotInvAmt", 1180.0, "hsncode", "3004", "cgst", 9.0, "sgst", 9.0, "igst", 0.0, "GSTvno", "SB-0042", "PSRLNO", 0,
                "TCSAmt", 0.0, "TCSPer", 0.0),
        };

        static HostedService Run(SqlStandIn sql, string format = "CSV")
        {
            Settings.Reset(sql.Port, "B2B", "MAIL");
            // The values acme and secret match the credentials the SMTP StandIn is started with.
            Settings.Write("Email_Ids.txt", "billing@acme.test", "pw", "localhost", "acme", "secret", format, "Acme");
            var service = new HostedService();
            service.Start();
            service.Tick();
            return service;
        }

        /// <summary>The SMTP stand-in on port 587 (the port SendMail uses), with the certificate stubs/smtp_cert.sh made trusted.</summary>
        static StandIn Smtp() => new StandIn("/usr/bin/python3", "smtp_server.py", 587, "=/tmp/einvoice-smtp/cert.pem", "=/tmp/einvoice-smtp/key.pem", "mail", "=acme", "=secret");

        [Fact]
        public void Mail_SendsTheInvoicePdfAndCsvAndMarksTheInvoiceSent()
        {
            using (var smtp = Smtp())
            using (var sql = new SqlStandIn(Invoice()))
            {
                Run(sql);
                // Single also asserts that exactly one mail was saved.
                string mail = File.ReadAllText(Directory.GetFiles(smtp.File("mail")).Single());
                Assert.Contains("To: " + Customer, mail);
                Assert.Contains("E_Invoice42.pdf", mail);
                // "%PDF-1.4\n" is 9 bytes, a multiple of 3, so its 12-character unpadded base64
                // appears unchanged at the start of the attachment's encoding.
                Assert.Contains(Convert.ToBase64String(Encoding.ASCII.GetBytes("%PDF-1.4\n")), mail);
                // Takes the base64 block after the blank line that follows the PDF's name in the
                // mail and decodes it to the text the Crystal stub wrote.
                string pdf = Encoding.ASCII.GetString(Convert.FromBase64String(Regex.Match(mail, "E_Invoice42.pdf[\\s\\S]*?\r?\n\r?\n([A-Za-z0-9+/=\r\n]+)").Groups[1].Value));
                // The stub writes one line per row of every table it was given, so a single hit
                // means the item row reached the report once.
                Assert.Single(Regex.Matches(pdf, "PARACETAMOL 500"));
                // The December 2026 invoice date (Vdt 2026-12-10) is expected to give financial
                // year '26-27'.
                Assert.Contains(sql.Log, s => s.Contains("Finyear = '26-27'"));
                // Built from the billost answer: bill type SB, number 40 and 500 outstanding give
                // 'SB/40 (Bal.Rs.500)', written because the info answer has DLPrintInv 'Y'.
                Assert.Contains(sql.Log, s => s.Contains("set DLPrintInv= 'SB/40 (Bal.Rs.500)'"));
                // The 100 matches the wsrate answered for the "inclusive as Inc" query.
                Assert.Contains(sql.Log, s => s.StartsWith("update zzTmpTempinvPrintMail") && s.Contains("wsrate= 100") && s.Contains("MultiRate='N'"));
                Assert.Contains("CSV42.csv", mail);
                // "SUPPLIER, BILL NO., DATE" is 24 bytes, so when it opens the CSV its base64 is
                // an unpadded prefix of the attachment's encoding.
                Assert.Contains(Convert.ToBase64String(Encoding.ASCII.GetBytes("SUPPLIER, BILL NO., DATE")), mail);
                // Matched exactly, including vdt in yyyy-MM-dd form and the column name vtyp.
                Assert.Contains(sql.Log, s => s == "update salepurchase1 set FrBr='Y' where vno=42 and vdt='2026-12-10' and vtyp='SB'");
            }
        }

        [Fact]
        public void Mail_CustomerWithoutAnAddressGetsNoMailAndItIsLogged()
        {
            using (var smtp = Smtp())
            using (var sql = new SqlStandIn(Invoice(email: "")))
            {
                Run(sql);
                // The mail folder may be absent when nothing arrived, so a missing folder counts
                // as no mail.
                Assert.Empty(Directory.Exists(smtp.File("mail")) ? Directory.GetFiles(smtp.File("mail")) : new string[0]);
                Assert.Contains("Customer Email Id not found For Invoice No. 42", File.ReadAllText(Path.Combine(lObj.mDir, "ErrLogFile.txt")));
                // Without this update the invoice is not marked as sent.
                Assert.DoesNotContain(sql.Log, s => s.Contains("set FrBr='Y'"));
            }
        }

        static string Export(SqlStandIn sql, HostedService service, string format)
        {
            // The format is set on lObj directly; ExportInvoice then gets the canned invoice's
            // type, date and number (as a long), and the CSV goes into the SqlStandIn folder under
            // the format's name.
            lObj.gFormat = format;
            string file = Path.Combine(sql.Folder, format + ".csv");
            typeof(EInvoiceService).GetMethod("ExportInvoice", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { "SB", "2026-12-10", 42L, file });
            return file;
        }

        /// <summary>
        /// An unknown format name falls back to the writer whose query has "as PSRLNO", the same
        /// query Invoice() answers for the mail test.
        /// </summary>
        [Theory]
        [InlineData("Galaxy", "as InvNetAmt")]
        [InlineData("muthu", "as BranchCode")]
        [InlineData("NoSuchFormat", "as PSRLNO")]
        public void ExportInvoice_PicksTheWriterByFormatName(string format, string writerSql)
        {
            using (var sql = new SqlStandIn(Invoice()))
            {
                var service = Run(sql, format);
                Export(sql, service, format);
                Assert.Contains(sql.Log, s => s.Contains(writerSql) && s.Contains("from (zzAutoMailInv"));
            }
        }

        [Fact]
        public void CsvWriter_AlnodorPutsEachTaxValueAtItsPosition()
        {
            using (var sql = new SqlStandIn(Invoice()))
            {
                var service = Run(sql);
                // Hands over the full invoice answers again plus the row this writer reads, so
                // only the export, not Run's tick, sees that row.
                sql.Answer(Invoice().Concat(new[] { Row("as BranchCode", "BranchCode", "010", "BranchName", "Acme", "CompUPC", "U1", "Itemc", 7, "ItName", "PARA", "pack", "10S",
                    "CompName", "Cipla", "Batch1", "B1", "Expiry", "10327", "FTRate", 100.0, "Trate", 95.0, "MRP", 120.0, "qty", 10.0, "fqty", 0.0, "Dis", 0.0, "Disamt", 0.0,
                    "Scmper", 0.0, "Scmperamt", 0.0, "NetAmt", 1000.0, "cgst", 6.0, "CgstAmt", 60.5, "sgst", 7.0, "SgstAmt", 70.5, "igst", 8.0, "IgstAmt", 80.5, "hsncode", "3004") }).ToArray());
                var lines = File.ReadAllLines(Export(sql, service, "MALU"));
                // State keeps its trailing space ("Mumbai ").
                Assert.Equal("H,1.0,42,2026-12-10,,,,,,,,,,Mumbai ,,", lines[0]);
                // cgst 6, CgstAmt 60.5, sgst 7, SgstAmt 70.5, igst 8 and IgstAmt 80.5 fill fields
                // 23 to 28 in that order; the distinct values expose any swap, and 100.0 prints as
                // 100.
                Assert.Equal("T,010,Acme,U1,7,PARA,10S,Cipla,B1,10327,100,95,120,,,10,0,0,0,0,0,1000,6,60.5,7,70.5,8,80.5,,,3004", lines[1]);
            }
        }

        [Fact]
        public void CsvWriter_ReliableNamesEveryColumnAndQuotesNamesWithCommas()
        {
            using (var sql = new SqlStandIn(Invoice()))
            {
                var service = Run(sql);
                sql.Answer(Invoice().Concat(new[] { Row("as fDisp", "vno", 42, "vdt", "10-12-2026", "CompName", "Cipla, Ltd", "BarCode", "890", "ItName", "PARA 500",
                    "pack", "10S", "Batch1", "B1", "Expiry", "03/27", "PDis", 0, "fDisp", 0, "BDis", 2.0, "Cst", 0, "dnid", 0, "VATonMRP", "False", "VATonFREE", "False",
                    "qty", 10.0, "fqty", 0.0, "Trate", 95.0, "MRP", 120.0, "igst", 0.0, "Batchid", "B1") }).ToArray());
                var lines = File.ReadAllLines(Export(sql, service, "RELIABLE"));
                // The header is split naively, so its 21 names must hold no comma; the data row
                // also has 21 fields once "Cipla, Ltd" is read as one quoted field.
                Assert.Equal(21, lines[0].Split(',').Length);
                // BDis, the only non-zero discount (2.0), lands in field 17 as 2.
                Assert.Equal("890,PARA 500,\"Cipla, Ltd\",42,10-12-2026,95,B1,03/27,120,0,0,10,0,10S,0,0,2,0,False,False,B1", lines[1]);
            }
        }
    }
}
