using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using EInvoice;
using Newtonsoft.Json;
using Xunit;

// lObj is process-wide state and the settings files share one folder: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EInvoice.Tests
{
    /// <summary>Settings files beside the executable, as Lib.CheckServerName reads them.</summary>
    static class Settings
    {
        public static string Dir = AppDomain.CurrentDomain.BaseDirectory;

        public static void Write(string name, params string[] lines)
        {
            File.WriteAllLines(Path.Combine(Dir, name), lines);
        }

        public static void Remove(params string[] names)
        {
            foreach (string name in names) File.Delete(Path.Combine(Dir, name));
        }

        /// <summary>The shipped start settings pointed at a stand-in, the given mode, and fresh flags.</summary>
        public static void Reset(int port, string type, params string[] transType)
        {
            Remove("Path.txt", "Email_Ids.txt", "ReportsFormat.txt");
            Write("ServerName.txt", "127.0.0.1," + port, "EsData");
            Write("ServerDetail.txt", "sa", "stub");
            Write("EinvoiceInfo.txt", type);
            Write("TransType.txt", transType);
            lObj.con = new System.Data.SqlClient.SqlConnection();
            lObj.gEInvoice = lObj.gMail = lObj.gSuperTaxEInvoice = lObj.gGSTCAFEEInvoice = false;
            if (Directory.Exists(lObj.mDir)) Directory.Delete(lObj.mDir, true);
        }
    }

    /// <summary>Runs a script of stubs/ on a loopback port, with its files in a folder of its own, until disposed.</summary>
    class StandIn : IDisposable
    {
        public static string Stubs = Path.GetFullPath(Path.Combine(Settings.Dir, "../../../../../stubs"));
        public readonly int Port;
        public readonly string Folder;
        Process mProcess;

        /// <summary>Arguments after the port: names of files in the stand-in's folder, or literal text after '='.</summary>
        public StandIn(string python, string script, int port, params string[] args)
        {
            Port = port;
            Folder = Path.Combine(Path.GetTempPath(), "einv-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            var info = new ProcessStartInfo(python, "\"" + Path.Combine(Stubs, script) + "\" " + Port + " " +
                string.Join(" ", args.Select(a => "\"" + (a.StartsWith("=") ? a.Substring(1) : File(a)) + "\"")));
            info.UseShellExecute = false;
            mProcess = Process.Start(info);
            for (int i = 0; i < 100; i++)
            {
                try { new TcpClient("127.0.0.1", Port).Close(); return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new Exception(script + " did not start");
        }

        public string File(string name) => Path.Combine(Folder, name);

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            try { mProcess.Kill(); } catch { }
            mProcess.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>The SQL Server stand-in with its answers file and log.</summary>
    class SqlStandIn : StandIn
    {
        public SqlStandIn(params object[] answers) : base("python3", "tds_server.py", FreePort(), "answers.json", "sql.log")
        {
            Answer(answers);
        }

        public void Answer(params object[] answers)
        {
            System.IO.File.WriteAllText(File("answers.json"), JsonConvert.SerializeObject(answers));
        }

        /// <summary>The company row timer1Tick reads from control.</summary>
        public static object Control(string gstNo = "27AAACA1234A1Z5")
        {
            string[] columns = "CompName1,Address,Address1,Tel,LSTno,Dlno,FyearFrom,FyearTo,Email,CstNo,GdnAddress,DlNo1,StateCode,GSTNo,Branch,BankName,BankAccount,BankBranch,IFSCCode,City,Pin,COMPPAN,CinNo,FoodLicNo,SyncNameHO".Split(',');
            object[] row = columns.Select(c => (object)c).ToArray();
            row[0] = "Acme Pharma";
            row[13] = gstNo;
            row[22] = "U24230MH2001PLC000001";
            return Rows("from control with\\(nolock\\)$", columns, row);
        }

        /// <summary>A one-row answer from name, value pairs.</summary>
        public static object Row(string match, params object[] pairs) =>
            Rows(match, Enumerable.Range(0, pairs.Length / 2).Select(i => (string)pairs[2 * i]).ToArray(),
                Enumerable.Range(0, pairs.Length / 2).Select(i => pairs[2 * i + 1]).ToArray());

        public static object Rows(string match, string[] columns, params object[][] rows) => new { match, columns, rows };

        public List<string> Log => System.IO.File.Exists(File("sql.log"))
            ? System.IO.File.ReadAllText(File("sql.log")).Split(new[] { "---- request\n" }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.TrimEnd('\n')).ToList()
            : new List<string>();
    }

    /// <summary>Drives the service as its host does: OnStart, then the public timer tick.</summary>
    class HostedService : EInvoiceService
    {
        System.Timers.Timer Timer => (System.Timers.Timer)typeof(EInvoiceService).GetField("timeDelay", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(this);

        /// <summary>OnStart, then stops the timer so no tick runs behind the test; true when OnStart enabled it.</summary>
        public bool Start()
        {
            OnStart(new string[0]);
            bool enabled = Timer.Enabled;
            Timer.Enabled = false;
            return enabled;
        }

        public void Tick()
        {
            timer1Tick(this, null);
            Timer.Enabled = false;
        }
    }
}
