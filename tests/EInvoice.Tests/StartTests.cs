/*
 * Tests the EInvoice service against a SqlStandIn server on a loopback port that returns scripted
 * answers and logs every request. Settings.Reset writes the settings files pointing at that port
 * and clears the shared lObj flags. It has to run before Start or CheckServerName, because those
 * read the files. HostedService then runs OnStart and timer ticks by hand, and each test checks
 * the global lObj fields and the logged SQL.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using EInvoice;
using Xunit;
using static EInvoice.Tests.SqlStandIn;

namespace EInvoice.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_ReadsTheSettingsConnectsAndEnablesTheTimer()
        {
            using (var sql = new SqlStandIn())
            {
                // Start reads these files, so they must be written first, with mode B2B and trans
                // type EINVOICE.
                Settings.Reset(sql.Port, "B2B", "EINVOICE");
                var service = new HostedService();
                // True only if OnStart enabled the timer; Start disables it again so that no tick
                // runs behind the test.
                Assert.True(service.Start());
                Assert.Equal("EsData", lObj.gDBaseName);
                Assert.True(lObj.gEInvoice);
                // Each log entry is one request, split on the request markers.
                Assert.Contains("LOGIN user=sa database=EsData", sql.Log);
            }
        }

        [Fact]
        public void Tick_LoadsCompanyAndProviderThenFillsTheWorkTableForTheMode()
        {
            // Two answers: the company row from control, and a provider row matched on the
            // SUPERTAXEINVOICE filter.
            using (var sql = new SqlStandIn(
                Control(),
                Rows("tpname='SUPERTAXEINVOICE' and Mapby='Y'", new[] { "UserID", "Pword", "Interval", "Token", "Group_Org", "MapBy", "BranchName", "Total", "Used" },
                    new object[] { "st-user", "st-pass", 5, "st-token", "org", "Y", "B1", 100, 40 })))
            {
                Settings.Reset(sql.Port, "CDNR", "EINVOICE");
                var service = new HostedService();
                service.Start();
                service.Tick();

                Assert.Equal("Acme Pharma", lObj.gCompName);
                Assert.Equal("27AAACA1234A1Z5", lObj.gGSTNo);
                Assert.True(lObj.gSuperTaxEInvoice);
                Assert.Equal("st-token", lObj.gESuperTaxToken);
                // The expected 60 is the provider row's Total of 100 less its Used of 40.
                Assert.Equal(60, lObj.gAvailAPI);
                var log = sql.Log;
                int drop = log.FindIndex(s => s.Contains("Drop Table zzTmpUploadEINVOICEService"));
                int create = log.FindIndex(s => s.StartsWith("CREATE TABLE [dbo].[zzTmpUploadEINVOICEService]"));
                // The CDNR mode fill selects trntype SR, DN and CN.
                int fill = log.FindIndex(s => s.Contains("insert into zzTmpUploadEINVOICEService") && s.Contains("s.trntype in ('SR','DN','CN')"));
                // The work table is dropped, recreated and then filled, in that order; the whole
                // log becomes the failure message.
                Assert.True(drop >= 0 && drop < create && create < fill, string.Join("\n", log));
                Assert.Contains("'" + lObj.gMachineName + "' as Sysip", log[fill]);
            }
        }

        [Fact]
        public void Tick_VoucherFillKeepsTheStateCodeForPlaceOfSupply()
        {
            using (var sql = new SqlStandIn(Control()))
            {
                Settings.Reset(sql.Port, "VOUCHER", "EINVOICE");
                var service = new HostedService();
                service.Start();
                service.Tick();
                // The VOUCHER fill must carry s.statecode beside the supplier name and GST number.
                Assert.Contains(sql.Log, s => s.Contains("from SP1GstSumm sp1") && s.Contains("S.suppName,s.statecode,s.GSTNo"));
            }
        }

        [Fact]
        public void Connect_IsFalseWhenNothingListens()
        {
            // Disposing right after Reset leaves the settings naming a port with nothing
            // listening.
            using (var sql = new SqlStandIn()) Settings.Reset(sql.Port, "B2B", "EINVOICE");
            new Lib().CheckServerName();
            Assert.False(new Sqlf().Connect());
        }

        [Fact]
        public void Sqlf_PassesARefusedStatementOnAsSqlException()
        {
            // An answer with an error makes the server refuse any statement matching the pattern.
            using (var sql = new SqlStandIn(new { match = "drop table zzMissing", error = "Cannot drop the table 'zzMissing'" }))
            {
                Settings.Reset(sql.Port, "B2B", "EINVOICE");
                new Lib().CheckServerName();
                var sqf = new Sqlf();
                Assert.True(sqf.Connect());
                var ex = Assert.Throws<SqlException>(() => sqf.ExecuteQuery("drop table zzMissing"));
                Assert.Contains("Cannot drop the table", ex.Message);
                // ExecuteDataReader must raise the same SqlException as ExecuteQuery.
                Assert.Throws<SqlException>(() => sqf.ExecuteDataReader("drop table zzMissing"));
            }
        }

        [Fact]
        public void Lib_TableChecksAndGuardedStatements()
        {
            // Only the type 'U' lookup is answered, so the type 'P' check finds no row and returns
            // false.
            using (var sql = new SqlStandIn(Rows("type = 'U' and name ='zzTmpUp'", new[] { "name" }, new object[] { "zzTmpUp" })))
            {
                Settings.Reset(sql.Port, "B2B", "EINVOICE");
                var lib = new Lib();
                lib.CheckServerName();
                lib.Connect();

                Assert.True(lib.CheckTableExist("zzTmpUp"));
                Assert.False(lib.CheckTableExist("zzTmpUp", "P"));
                Assert.Contains(sql.Log, s => s.Contains("type = 'P' and name ='zzTmpUp'"));

                // A name or type carrying text after a semicolon must never reach the server,
                // while the bracketed name does.
                lib.DropTable("zzTmp; delete from acm");
                lib.DropTable("[zzTmpOk]");
                lib.AlterDataType("zzTmpUp", "decimal", "int; delete from acm");
                lib.AlterDataType("zzTmpUp", "decimal", "decimal(18,3)");
                var log = sql.Log;
                Assert.DoesNotContain(log, s => s.Contains("delete from acm"));
                Assert.Contains(log, s => s.Contains("drop table [zzTmpOk]"));
                // The ALTER COLUMN statement is assembled inside the SQL text, so the requested
                // type appears there literally.
                Assert.Contains(log, s => s.Contains("ALTER COLUMN ' + c.name + ' decimal(18,3)"));
            }
        }
    }
}
