/*
 * Runs one e-invoice upload per test against a SqlStandIn answering the ERP's queries for invoice
 * SB-0042, and against a Python provider StandIn that Run reaches by pointing the three static
 * provider URLs at its port. Invoice() shapes the answers per provider: the gstcafe rows use other
 * column names, and only the default provider gets ISO dates. It ends with the settings row picked
 * by tpname. The tests then search sql.Log for the einvoice insert carrying the expected IRN, or
 * for an EInvoiceError insert carrying the provider's message or HTTP status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using EInvoice;
using Xunit;
using static EInvoice.Tests.SqlStandIn;

namespace EInvoice.Tests
{
    /// <summary>One invoice in the ERP's tables, as each upload path reads it, and a run of the service against the stand-ins.</summary>
    public class ProviderTests
    {
        /// <summary>
        /// Seller and DocNo feed Irn(); Buyer is a full 15-character GSTIN, which the refusal test
        /// shortens to 7.
        /// </summary>
        const string Seller = "27AAACA1234A1Z5", Buyer = "27AABCB5678B1Z3", DocNo = "SB-0042";

        /// <summary>The answers for one invoice; provider is "default", "supertax" or "gstcafe".</summary>
        static List<object> Invoice(string provider, string typ = "INV", string buyerGstin = Buyer, string token = "tok")
        {
            bool cafe = provider == "gstcafe";
            // The default provider sees the date as yyyy-MM-dd, while supertax and gstcafe get
            // dd/MM/yyyy.
            string date = provider == "default" ? "2026-12-10" : "10/12/2026";
            var answers = new List<object>
            {
                Control(Seller),
                Row("PartyName as CustomerName", "Altercode", "B01", "CustomerName", "Buyer Ltd", "statecode", "27-Maharashtra", "CustomerGSTIN", buyerGstin,
                    "Pin", 400001, "City", "Mumbai", "invoiceNo", DocNo, "invoiceDate", "10/12/2026", "invoiceValue", 1180.0, "Users", "", "Status", "",
                    "Vno", 42, "Vtype", typ == "CRN" ? "SR" : "SB", "invoiceValue1", 1180.0, "Ackno", "", "EwbNo", "", "QrImage", null, "Irn", "", "AckDt", "1900-01-01",
                    "SignedInvoice", "", "SignedQRCode", "", "RefGstVno", "SB-0040", "Vdt", "2026-12-10", "invexport", "Y", "FrBr", "", "code", 501),
                cafe
                    ? Row("from \\[zzTmpUpEINV", "Code", 501, "LegalName", "Buyer Ltd", "DocumentNumber", DocNo, "DocumentDate", date, "DocumentType", typ,
                        "SupplyType", "B2B", "RegRev", "N", "EcmGstin", "null", "IgstOnIntra", "N", "BillToCode", 0, "Trfac", "", "sacno", 501, "contactperson2", "")
                    : Row("from \\[zzTmpUpEINV", "Code", 501, "transaction_id", DocNo, "Version", "1.01", "TaxSch", "GST", "RegRev", "N", "SupTyp", "B2B", "Typ", typ,
                        "LglNm", "Buyer Ltd", "No", DocNo, "Dt", date, "BillToCode", 0, "Trfac", "", "sacno", 501, "contactperson2", "", "RefGstVno", "SB-0040", "RefGstVdt", "2026-12-01"),
                cafe
                    ? Row("from \\[zzTmpUpItEINV", "GSTvno", DocNo, "SerialNumber", "1", "ProductDescription", "DRUGS AND MEDICINES", "IsService", "N", "HSNCode", "3004",
                        "Quantity", 10.0, "Unit", "BOX", "UnitPrice", 100.0, "TotalAmount", 1000.0, "Discount", 0, "CGSTAmount", 90.0, "SGSTAmount", 90.0, "IGSTAmount", 0.0,
                        "AssessableAmount", 1000.0, "GSTRate", 18.0, "CessRate", 0.0, "TotItemVal", 1180.0)
                    : Row("from \\[zzTmpUpItEINV", "GSTvno", DocNo, "SlNo", "1", "PrdDesc", "DRUGS AND MEDICINES", "IsServc", "N", "HsnCd", "3004", "Qty", 10.0, "Unit", "BOX",
                        "UnitPrice", 100.0, "TotAmt", 1000.0, "Discount", 0, "CgstAmt", 90.0, "SgstAmt", 90.0, "IgstAmt", 0.0, "AssAmt", 1000.0, "GstRt", 18.0, "CesRt", 0.0, "TotItemVal", 1180.0),
                cafe
                    ? Row("from \\[zzTmpUpItVatEINV", "GSTvno", DocNo, "AssessableValue", 1000.0, "CGSTValue", 90.0, "SGSTValue", 90.0, "IGSTValue", 0.0, "CessValue", 0.0,
                        "TotalInvoiceValue", 1180.0, "OtherCharge", 0.0)
                    : Row("from \\[zzTmpUpItVatEINV", "GSTvno", DocNo, "AssVal", 1000.0, "CgstVal", 90.0, "SgstVal", 90.0, "IgstVal", 0.0, "CesVal", 0.0, "TotInvVal", 1180.0, "OthChrg", 0.0),
                cafe
                    ? Row("from \\[zzTmpUpBuyer", "Address2", "501", "Gstin", buyerGstin, "LegalName", "Buyer Ltd", "Address1", "1 Road", "Location", "Mumbai", "Pincode", "400001",
                        "PlaceOfSupply", "27", "State", "27")
                    : Row("from \\[zzTmpUpBuyer", "Addr2", "501", "LglNm", "Buyer Ltd", "Pos", "27", "Gstin", buyerGstin, "Addr1", "1 Road", "Loc", "Mumbai", "Pin", "400001",
                        "State", "Maharashtra", "Stcd", "27"),
                cafe
                    ? Row("inner join StateCodes", "Gstin", Seller, "LegalName", "Acme Pharma", "Address1", "2 Road", "Location", "Pune", "Pincode", 411001, "State", "27")
                    : Row("inner join StateCodes", "Gstin", Seller, "LglNm", "Acme Pharma", "Addr1", "2 Road", "Loc", "Pune", "Pin", 411001, "State", "Maharashtra", "Stcd", "27"),
            };
            // Names and values pair up by position, e.g. Token with the token argument, Interval
            // with 1 and Total with 100.
            string[] settings = { "Token", "AuthToken", "UserID", "Pword", "WebSync", "Interval", "Group_Org", "MapBy", "BranchName", "Total", "Used" };
            object[] values = { token, "secret", "user", "pass", "cust", 1, "org", "Y", "B1", 100, 1 };
            // Any provider name other than default and gstcafe is looked up as SUPERTAXEINVOICE.
            string tpname = provider == "default" ? "EINVOICE" : cafe ? "GSTCAFEINVOICE" : "SUPERTAXEINVOICE";
            answers.Add(Rows("tpname='" + tpname + "' and Mapby='Y'", settings, values));
            return answers;
        }

        /// <summary>
        /// Lower-case hex SHA-256 of 27AAACA1234A1Z5, 2026-27, the type and SB-0042 run together,
        /// which gives 64 characters that the tests expect in the einvoice insert.
        /// </summary>
        static string Irn(string typ) =>
            string.Concat(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(Seller + "2026-27" + typ + DocNo)).Select(b => b.ToString("x2")));

        /// <summary>Starts the service and runs one tick, in the given mode, against both stand-ins.</summary>
        static void Run(SqlStandIn sql, int port, string type)
        {
            Settings.Reset(sql.Port, type, "EINVOICE");
            // Path.txt sets lObj.gQRPath (see LibTests), here to the SqlStandIn folder with a
            // trailing slash.
            Settings.Write("Path.txt", sql.Folder + "/");
            string root = "http://127.0.0.1:" + port;
            // The URLs are static, so they keep pointing at this port after the test; every Run
            // sets all three again.
            EInvoiceService.mUrl_EINVOICE = root + "/v2/eInvoice/generate";
            EInvoiceService.mUrl_EINVOICESuperTax = root + "/api/integration/einvoices/v1.01/sales/save";
            EInvoiceService.mUrl_EINVOICEGSTCAFFE = root + "/einvoice/api/v1/generateirn";
            var service = new HostedService();
            service.Start();
            service.Tick();
        }

        /// <summary>
        /// Each using block gets a new provider StandIn on a free port; the duplicate test keeps
        /// one across two runs.
        /// </summary>
        static StandIn Provider() => new StandIn("python3", "provider_server.py", StandIn.FreePort(), "state.json", "provider.log");

        /// <summary>
        /// Single fails when there is no einvoice insert or more than one.
        /// </summary>
        static string Registered(SqlStandIn sql) => sql.Log.Single(s => s.StartsWith("insert into einvoice("));

        [Theory]
        [InlineData("default", "B2B", "INV")]
        [InlineData("default", "CDNR", "CRN")]
        [InlineData("default", "TRANSFER", "INV")]
        [InlineData("supertax", "B2B", "INV")]
        [InlineData("gstcafe", "B2B", "INV")]
        public void Upload_RegistersTheInvoiceAndStoresTheProvidersIrn(string provider, string type, string typ)
        {
            using (var sql = new SqlStandIn(Invoice(provider, typ).ToArray()))
            using (var api = Provider())
            {
                Run(sql, api.Port, type);
                // The IRN appears in quotes, as an SQL string literal in the insert.
                Assert.Contains("'" + Irn(typ) + "'", Registered(sql));
                // The staging insert must take the invoice number as the @gstvno parameter.
                Assert.Contains(sql.Log, s => s.Contains("into [zzTmpUpEINV") && s.Contains("GSTvno in (@gstvno)"));
                // The seller GSTIN must reach the provider, matched in any letter case.
                Assert.Contains("gstin=" + Seller, File.ReadAllText(api.File("provider.log")), StringComparison.OrdinalIgnoreCase);
            }
        }

        [Fact]
        public void Upload_RefusedDocumentEndsInEInvoiceErrorWithTheProvidersMessage()
        {
            // A 7-character buyer GSTIN is refused; the refusal text goes to EInvoiceError and
            // nothing is registered.
            using (var sql = new SqlStandIn(Invoice("default", buyerGstin: "27AABCB").ToArray()))
            using (var api = Provider())
            {
                Run(sql, api.Port, "B2B");
                Assert.Contains(sql.Log, s => s.StartsWith("insert into EInvoiceError") && s.Contains("'Buyer GSTIN must be 15 characters'"));
                Assert.DoesNotContain(sql.Log, s => s.StartsWith("insert into einvoice("));
            }
        }

        [Theory]
        [InlineData("default")]
        [InlineData("supertax")]
        public void Upload_HttpErrorEndsInEInvoiceErrorWithTheStatusCode(string provider)
        {
            // For default and supertax, an empty token gets a 401, which is stored as the error;
            // gstcafe is not covered here.
            using (var sql = new SqlStandIn(Invoice(provider, token: "").ToArray()))
            using (var api = Provider())
            {
                Run(sql, api.Port, "B2B");
                Assert.Contains(sql.Log, s => s.StartsWith("insert into EInvoiceError") && s.Contains("'401'"));
            }
        }

        [Theory]
        [InlineData("default")]
        [InlineData("supertax")]
        [InlineData("gstcafe")]
        public void Upload_NoHttpAnswerEndsInEInvoiceErrorAs503(string provider)
        {
            // Port 0 lets the system pick a free port, read back from LocalEndpoint when Run
            // starts.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                // Reads the request, then closes the connection without an answer.
                try
                {
                    // Stop makes AcceptTcpClient throw SocketException, which ends this loop.
                    while (true)
                        using (var client = listener.AcceptTcpClient())
                        {
                            // Without a timeout, Read would block while the client waits for an
                            // answer; after 500 ms of silence it throws IOException and the
                            // connection closes unanswered.
                            client.ReceiveTimeout = 500;
                            try { while (client.GetStream().Read(new byte[65536], 0, 65536) > 0) { } } catch (IOException) { }
                        }
                }
                catch (SocketException) { }
            });
            try
            {
                using (var sql = new SqlStandIn(Invoice(provider).ToArray()))
                {
                    Run(sql, ((IPEndPoint)listener.LocalEndpoint).Port, "B2B");
                    // No HTTP answer at all is reported as 503, as in the LibTests HTTP test.
                    Assert.Contains(sql.Log, s => s.StartsWith("insert into EInvoiceError") && s.Contains("'503'"));
                }
            }
            finally { listener.Stop(); }
        }

        [Fact]
        public void Upload_SqlErrorIsLoggedInTheErrlogFile()
        {
            var answers = Invoice("default");
            // Makes the einvoice insert fail as a duplicate key; the message must land in the only
            // EINVOICE_Errlog_ file in lObj.mDir.
            answers.Insert(0, new { match = "^insert into einvoice\\(", error = "Cannot insert duplicate key" });
            using (var sql = new SqlStandIn(answers.ToArray()))
            using (var api = Provider())
            {
                Run(sql, api.Port, "B2B");
                string log = Directory.GetFiles(lObj.mDir, "EINVOICE_Errlog_*.txt").Single();
                Assert.Contains("Cannot insert duplicate key", File.ReadAllText(log));
            }
        }

        [Fact]
        public void Upload_DuplicateIrn()
        {
            using (var api = Provider())
            using (var sql = new SqlStandIn(Invoice("default").ToArray()))
            {
                // The second run sends the same invoice to the same provider StandIn, and
                // 'Duplicate IRN' is expected in EInvoiceError.
                Run(sql, api.Port, "B2B");
                Run(sql, api.Port, "B2B");
                Assert.Contains(sql.Log, s => s.StartsWith("insert into EInvoiceError") && s.Contains("'Duplicate IRN'"));
            }
            using (var api = Provider())
            using (var sql = new SqlStandIn(Invoice("gstcafe").ToArray()))
            {
                // For gstcafe, a repeated upload is registered again: the second row is marked
                // 'MANNUAL' and still carries the IRN from Irn("INV").
                Run(sql, api.Port, "B2B");
                Run(sql, api.Port, "B2B");
                var rows = sql.Log.Where(s => s.StartsWith("insert into einvoice(")).ToList();
                Assert.Equal(2, rows.Count);
                Assert.DoesNotContain("'MANNUAL'", rows[0]);
                Assert.Contains("'MANNUAL'", rows[1]);
                Assert.Contains("'" + Irn("INV") + "'", rows[1]);
            }
        }
    }
}
