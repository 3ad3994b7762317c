/*
 * Exercises the Lib helpers through the static lObj fields they read and fill: a test prepares
 * settings files with Settings where needed, calls one Lib method and checks lObj, files in
 * lObj.mDir or the return value. Because lObj is static, any field a test does not set may still
 * hold a value from another test. The HTTP test runs its own HttpListener that echoes the method
 * and body, answering 404 for /missing and 200 otherwise.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using EInvoice;
using Xunit;

namespace EInvoice.Tests
{
    public class LibTests
    {
        /// <summary>
        /// xUnit builds a new LibTests for every test, so each test gets its own Lib, but the lObj
        /// state it works on is shared.
        /// </summary>
        readonly Lib mLib = new Lib();

        [Fact]
        public void CheckServerName_ServerNeedsTwoLinesAndMissingOptionalFilesKeepEarlierValues()
        {
            Settings.Reset(1433, "B2B", "EINVOICE");
            lObj.gQRPath = "earlier";
            mLib.CheckServerName();
            Assert.Equal("127.0.0.1,1433", lObj.gServerName);
            Assert.Equal("EsData", lObj.gDBaseName);
            Assert.Equal("earlier", lObj.gQRPath);

            // A single-line ServerName.txt is not applied, so gServerName keeps the earlier value,
            // while the single-line Path.txt does replace gQRPath.
            Settings.Write("ServerName.txt", "otherserver");
            Settings.Write("Path.txt", "/qr/");
            mLib.CheckServerName();
            Assert.Equal("127.0.0.1,1433", lObj.gServerName);
            Assert.Equal("/qr/", lObj.gQRPath);
        }

        [Fact]
        public void CheckServerName_ModeFilesAndMachineName()
        {
            // The type is empty and the mode names are in other letter cases than elsewhere; the
            // asserts expect both modes on and gType to default to B2B.
            Settings.Reset(1433, "", "mail", "EInvoice");
            Settings.Write("EinvoiceInfo.txt");
            mLib.CheckServerName();
            Assert.True(lObj.gMail);
            Assert.True(lObj.gEInvoice);
            Assert.Equal("B2B", lObj.gType);
            Assert.Matches("^[0-9A-Za-z]+$", lObj.gMachineName);
            // Hyphens, underscores and dots are stripped, so a host named web-01.lan gives
            // web01lan.
            Assert.Equal(Environment.MachineName.Replace("-", "").Replace("_", "").Replace(".", ""), lObj.gMachineName);
        }

        /// <summary>
        /// 399 and 400 mark the boundary: every status from 400 up counts as an error.
        /// </summary>
        [Theory]
        [InlineData(200, false)]
        [InlineData(399, false)]
        [InlineData(400, true)]
        [InlineData(402, true)]
        [InlineData(500, true)]
        public void CheckStatusErr_IsTrueFrom400(int code, bool expected)
        {
            // CheckStatusErr takes no argument; it reads the static lObj.mStatusCode that
            // PostRequest and GetRequest fill in.
            lObj.mStatusCode = code;
            Assert.Equal(expected, mLib.CheckStatusErr());
        }

        [Fact]
        public void WriteErroLogAppendsWhileCreateErroLogReplaces()
        {
            Settings.Reset(1433, "B2B", "EINVOICE");
            mLib.WriteErroLog("first", "a.txt");
            mLib.WriteErroLog("second", "a.txt");
            // Both helpers put the file named by their second argument in lObj.mDir, where the
            // reads below look.
            mLib.CreateErroLog("first", "b.txt");
            mLib.CreateErroLog("second", "b.txt");
            string a = File.ReadAllText(Path.Combine(lObj.mDir, "a.txt"));
            string b = File.ReadAllText(Path.Combine(lObj.mDir, "b.txt"));
            Assert.Contains("first", a);
            Assert.Contains("second", a);
            Assert.DoesNotContain("first", b);
            Assert.Contains("second", b);
        }

        [Fact]
        public void DeleteOldLogFiles_RemovesFilesFromBeforeToday()
        {
            Settings.Reset(1433, "B2B", "EINVOICE");
            Directory.CreateDirectory(lObj.mDir);
            string old = Path.Combine(lObj.mDir, "old.txt"), today = Path.Combine(lObj.mDir, "today.json");
            File.WriteAllText(old, "x");
            File.WriteAllText(today, "x");
            // Backdated one day, so its last write time falls before today however close to
            // midnight the test runs.
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-1));
            mLib.DeleteOldLogFiles();
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(today));
        }

        [Fact]
        public void ConvertNullToString_TurnsTypedColumnsAndNullsIntoStrings()
        {
            var table = new System.Data.DataTable();
            table.Columns.Add("Qty", typeof(int));
            table.Columns.Add("Dt", typeof(DateTime));
            table.Rows.Add(5, DBNull.Value);
            // ConvertNullToString is an extension on DataTable that returns string-typed columns,
            // with DBNull turned into an empty string.
            var result = table.ConvertNullToString();
            Assert.Equal(typeof(string), result.Columns["Qty"].DataType);
            Assert.Equal("5", result.Rows[0]["Qty"]);
            Assert.Equal("", result.Rows[0]["Dt"]);
        }

        [Fact]
        public void CompressStringRoundTrips()
        {
            // Non-ASCII characters (Ü, ï, ₹) make the round trip cover the text encoding as well
            // as the compression.
            string text = "{\"Irn\":\"abc\",\"Name\":\"Ünïcode ₹\"}";
            Assert.Equal(text, mLib.DecompressString(mLib.CompressString(text)));
        }

        [Fact]
        public void UpdateConfigFile_SetsOnlyTheCatalogOfConnAndAddsAMissingEntry()
        {
            string config = Path.Combine(Settings.Dir, "App.Config");
            lObj.gDBaseName = "NewDb";
            File.WriteAllText(config, "<configuration><connectionStrings><add name=\"conn\" connectionString=\"Data Source=srv;Initial Catalog=Old;User ID=u\" /></connectionStrings></configuration>");
            // Parsing the result with SqlConnectionStringBuilder compares keys, not text: Initial
            // Catalog must become NewDb while Data Source and User ID stay as written.
            mLib.updateConfigFile("");
            var doc = new XmlDocument();
            doc.Load(config);
            var builder = new System.Data.SqlClient.SqlConnectionStringBuilder(doc.SelectSingleNode("//add[@name='conn']").Attributes["connectionString"].Value);
            Assert.Equal("NewDb", builder.InitialCatalog);
            Assert.Equal("srv", builder.DataSource);
            Assert.Equal("u", builder.UserID);

            // With no add element named conn, one is expected to be created whose connection
            // string names the new catalog.
            File.WriteAllText(config, "<configuration><connectionStrings></connectionStrings></configuration>");
            mLib.updateConfigFile("");
            doc.Load(config);
            Assert.Contains("Initial Catalog=NewDb", doc.SelectSingleNode("//add[@name='conn']").Attributes["connectionString"].Value);
            // Deleted so no other test finds an App.Config in Settings.Dir.
            File.Delete(config);
        }

        [Fact]
        public void PostAndGetRequest_KeepStatusAndBodyAndReturnAnErrorBody()
        {
            var listener = new HttpListener();
            // A random port from 20000 to 29999 lowers the chance of a clash; HttpListener.Start
            // throws if the prefix is already taken.
            string url = "http://127.0.0.1:" + new Random().Next(20000, 30000) + "/";
            listener.Prefixes.Add(url);
            listener.Start();
            // Serves until Stop, after which GetContext throws and the catch ends the loop.
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext c;
                    try { c = listener.GetContext(); } catch { return; }
                    string body = new StreamReader(c.Request.InputStream).ReadToEnd();
                    // The reply body is the method, a colon and the request body, so a GET shows
                    // as "GET:" with nothing after it.
                    c.Response.StatusCode = c.Request.Url.AbsolutePath == "/missing" ? 404 : 200;
                    byte[] reply = Encoding.UTF8.GetBytes(c.Request.HttpMethod + ":" + body);
                    c.Response.OutputStream.Write(reply, 0, reply.Length);
                    c.Response.Close();
                }
            });
            try
            {
                Assert.Equal("POST:{\"a\":1}", mLib.PostRequest(url + "ok", "{\"a\":1}"));
                Assert.Equal(200, lObj.mStatusCode);
                Assert.Equal("POST:{\"a\":1}", lObj.mStrResponse);

                // A 404 still returns the response body rather than an error text.
                Assert.Equal("POST:x", mLib.PostRequest(url + "missing", "x"));
                Assert.Equal(404, lObj.mStatusCode);

                Assert.Equal("GET:", mLib.GetRequest(url + "missing"));
                Assert.Equal(404, lObj.mStatusCode);
                Assert.Equal("GET:", mLib.GetRequest(url + "ok"));
                Assert.Equal(200, lObj.mStatusCode);

                // Nothing listens on port 1: no HTTP response, reported as 503 with the message.
                Assert.StartsWith(" Message :", mLib.PostRequest("http://127.0.0.1:1/", "x"));
                Assert.Equal(503, lObj.mStatusCode);
                // Sets mStatusCode back to 200, so the 503 asserted next comes from the failed
                // GetRequest and not from the earlier PostRequest.
                mLib.GetRequest(url + "ok");
                Assert.StartsWith(" Message :", mLib.GetRequest("http://127.0.0.1:1/"));
                Assert.Equal(503, lObj.mStatusCode);
            }
            finally { listener.Stop(); }
        }
    }
}
