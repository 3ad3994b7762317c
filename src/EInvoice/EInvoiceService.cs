/*
 * Runs as a Windows service that, on a timer, loads company settings from the control table, fills
 * a shared work table with recent sales vouchers and passes them to an e-invoice upload, to a
 * mailer, or to both. OnStart connects to the database and enables the timer. Each Elapsed tick
 * disables the timer, refreshes the lObj settings, calls UploadEInvoice, and turns the timer back
 * on in finally, which holds off further ticks while a run is in progress. UploadEInvoice
 * recreates zzTmpUploadEINVOICEService, picks a Fill method by lObj.gType, reads one grouped row
 * per voucher into drFinalRecord, and then dispatches by provider flags. Rows in the work table
 * belong to a machine through the Sysip column, which holds lObj.gMachineName.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Timers;
using CrystalDecisions.CrystalReports.Engine;
using EInvoiceService.Model;
using Newtonsoft.Json;
using CrystalDecisions.Shared;

namespace EInvoice
{
    public partial class EInvoiceService : ServiceBase
    {
        /// <summary>
        /// Drives the work loop: it first fires 15 seconds after construction, then every
        /// lObj.gInterval minutes once a tick has reset Interval.
        /// </summary>
        private System.Timers.Timer timeDelay;
        private ILib lib;
        private ISqlf sqf;
        /// <summary>
        /// Shared scratch strings reused across calls; Strsql, lSynctag and lState keep their last
        /// values between ticks, so a method that does not assign one sees the previous run's text.
        /// </summary>
        private string mStage = "", Strsql = "", lEinvoiceJoin = "", lSynctag = "", lState = "", mTableName = "", mCentralSaleUnit = "", mFilename = "", mVnoStr = "";
        /// <summary>
        /// dr is reused for many short reads; each use closes it before the next ExecuteDataReader
        /// assigns the field again.
        /// </summary>
        private SqlDataReader dr;
        private SqlDataReader dr1;
        private SqlDataReader dr2;
        /// <summary>
        /// Holds the grouped one-row-per-voucher result that the upload and mail steps read.
        /// </summary>
        private SqlDataReader drFinalRecord;
        List<SyncFile> FileForSyncing = new List<SyncFile>();
        private DataTable mdt = new DataTable();
        /// <summary>
        /// Suffix of an underscore followed by day, month, two-digit year, hour, minute, second and
        /// hundredths; it is recomputed at each tick, so one run uses one suffix.
        /// </summary>
        private string mFileSuffix = System.DateTime.Now.ToString("_ddMMyyHHmmssff");
        /// <summary>
        /// Set when BillTrackMst has a 'DO' row; FillINVOICE then builds its synctag filter from
        /// that table.
        /// </summary>
        private bool mInvTrack = false;
        private System.ComponentModel.IContainer components = null;

        public EInvoiceService()
        {
            InitializeComponent();
            timeDelay = new System.Timers.Timer();
            // 15000 ms gives a first run 15 seconds after start; timer1Tick replaces it with the
            // configured interval in minutes.
            timeDelay.Interval = 15000;
            timeDelay.Elapsed += new System.Timers.ElapsedEventHandler(timer1Tick);
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // lib and sqf are created first because both the catch block below and every tick
                // depend on them.
                lib = new Lib();
                sqf = new Sqlf();
                lib.CheckServerName();
                // On a failed connection OnStop ends the process, so nothing after this call runs
                // in that case.
                if (sqf.Connect() == false)
                {
                    lib.WriteErroLog("Database Connection not found !", "");
                    OnStop();
                }
                else
                {
                    // The connection is only probed here and then closed again; the tick's queries
                    // go through sqf afterwards.
                    lObj.con.Close();
                }

                // A missing internet connection is only logged; the service still starts and the
                // timer still runs.
                if (lib.CheckForInternetConnection() == false)
                {
                    lib.WriteErroLog("No Internet Connection !", "");
                }

                // mServiceName labels each event log entry written by this class.
                mServiceName = GetServiceName();
                lib.CreateEventLog(mServiceName, "Service is Started Successfully." + DateTime.Now.ToString(), EventLogEntryType.Information);

                // Enabling the timer is the last step, so a tick does not run before lib, sqf and
                // mServiceName are set.
                timeDelay.Enabled = true;
            }
            catch (Exception e)
            {
                lib.WriteErroLog(e);
                OnStop();
            }
        }

        /// <summary>
        /// Finds this service's registered name by asking WMI for the Win32_Service whose ProcessId
        /// equals the current process id. When no row matches, First throws and the catch returns
        /// "NotFound". If several services share the process, the first name returned is used.
        /// </summary>
        private string GetServiceName()
        {
            try
            {
                int pid;
                pid = System.Diagnostics.Process.GetCurrentProcess().Id;
                ManagementObjectSearcher mngntSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_Service where ProcessId = " + pid);
                ManagementObjectCollection mngntCollection = mngntSearcher.Get();
                string serviceName = (string)mngntCollection.Cast<ManagementBaseObject>().First()["Name"];
                return serviceName.ToString();
            }
            catch (Exception ex)
            {
                lib.WriteErroLog(ex);
                return "NotFound";
            }
        }

        /// <summary>
        /// Disables and stops the timer, then Environment.Exit(1) ends the whole process with exit
        /// code 1, so code after any call to OnStop does not run.
        /// </summary>
        protected override void OnStop()
        {
            timeDelay.Enabled = false;

            timeDelay.Stop();
            Environment.Exit(1);
        }

        /// <summary>
        /// Doubles each single quote so text can sit inside a quoted SQL literal; for example A'B
        /// becomes A''B. Null becomes an empty string.
        /// </summary>
        private static string QuoteSqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Each tick prunes logs, sets the next interval, pauses the timer, reloads company
        /// settings from control, calls GetUserIdPass, and runs one upload cycle.
        /// </summary>
        public void timer1Tick(object sender, ElapsedEventArgs e)
        {
            try
            {
                #region // Service Start Code....
                lib.DeleteOldLogFiles();
                
                // Example: a gInterval of 5 gives 300000 ms, so the next tick comes five minutes
                // after the timer is re-enabled.
                timeDelay.Interval = lObj.gInterval * 60000;
                // Disabling the timer holds off further ticks while this run works; finally turns
                // it back on, which restarts the full interval from the end of the run.
                timeDelay.Enabled = false;
                mFileSuffix = System.DateTime.Now.ToString("_ddMMyyHHmmssff");
                
                lib.CreateEventLog(mServiceName, "Service Interval is Running." + DateTime.Now.ToString(), System.Diagnostics.EventLogEntryType.Information);

                // Only the first control row is read; if the table is empty, the lObj values from
                // the previous tick stay in place.
                dr = sqf.ExecuteDataReader("select CompName1,Address,Address1,Tel,LSTno,Dlno,FyearFrom,FyearTo,Email,CstNo,GdnAddress,DlNo1,StateCode,GSTNo, Branch,BankName,BankAccount,BankBranch,IFSCCode,City,Pin,COMPPAN,CinNo,FoodLicNo,SyncNameHO from control with(nolock)");
                if (dr.HasRows == true)
                {
                    dr.Read();
                    lObj.gCompName = dr["CompName1"].ToString();
                    lObj.gCompAddress = dr["Address"].ToString();
                    lObj.gCompAddress1 = dr["Address1"].ToString();
                    lObj.gTelNo = dr["Tel"].ToString();
                    lObj.gLstNo = dr["LSTno"].ToString();
                    lObj.gDLNo = dr["Dlno"].ToString();
                    lObj.gFyearFrom = dr["FyearFrom"].ToString();
                    lObj.gFyearTo = dr["FyearTo"].ToString();
                    lObj.gEmail = dr["Email"].ToString();
                    lObj.gCstNo = dr["CstNo"].ToString();
                    lObj.gCinNo = dr["CinNo"].ToString();
                    lObj.gGdnAddress = dr["GdnAddress"].ToString();
                    lObj.gDlNo1 = dr["DlNo1"].ToString();
                    lObj.gStateCode = dr["StateCode"].ToString();
                    lObj.gGSTNo = dr["GSTNo"].ToString();
                    // mGSTNo keeps a copy of the company GSTIN alongside lObj.gGSTNo.
                    mGSTNo = lObj.gGSTNo;
                    lObj.gBranch = dr["Branch"].ToString();
                    lObj.gBankName = dr["BankName"].ToString();
                    lObj.gBankAccount = dr["BankAccount"].ToString();
                    lObj.gBankBranch = dr["BankBranch"].ToString();
                    lObj.gIFSCCode = dr["IFSCCode"].ToString();
                    lObj.gCity = dr["City"].ToString();
                    lObj.gPin = dr["Pin"].ToString();
                    lObj.gCOMPPAN = dr["COMPPAN"].ToString();
                    lObj.gFoodLicNo = dr["FoodLicNo"].ToString();
                }
                dr.Close();
                // Settings are loaded before UploadEInvoice, which reads the lObj flags, branch
                // and machine name.
                GetUserIdPass();
                #endregion
                
                // Any exception from the run is logged by the catch, and finally still re-enables
                // the timer, so the next interval runs.
                UploadEInvoice();


            }
            catch (Exception ex)
            {
                lib.WriteErroLog(ex);
            }
            finally
            {
                timeDelay.Enabled = true;
            }
        }

        /// <summary>
        /// Runs one cycle: it reads the trade name and the tracking mode, rebuilds the shared work
        /// table, fills it for the configured gType, opens the grouped voucher query, then uploads
        /// through the selected provider and/or sends mail. Errors anywhere are logged, and
        /// drFinalRecord is closed in finally.
        /// </summary>
        public void UploadEInvoice()
        {
            long mRecCount = 0;
            string mDate = "", mVoucherType1 = "";
            long mVoucherNo = 0, mCode = 0;

            try
            {
                // lObj.gTradename is left unchanged when no Tradename row exists.
                dr = sqf.ExecuteDataReader("select mvalue from Modulename with(nolock) where mcaption='Tradename'");
                if (dr.HasRows)
                {
                    dr.Read();
                    lObj.gTradename = dr["mvalue"].ToString();
                }
                dr.Close();

                // Any row with Altercode 'DO' switches on synctag tracking for FillINVOICE;
                // nothing in this method sets it back to false.
                dr = sqf.ExecuteDataReader("select *  from BillTrackMst with(nolock) where Altercode= 'DO'");
                if (dr.HasRows)
                {
                    mInvTrack = true;
                }
                dr.Close();

                try
                {
                    // The drop fails when the table is absent; the empty catch lets the create
                    // below run either way.
                    sqf.ExecuteQuery("SET NOCOUNT ON Drop Table zzTmpUploadEINVOICEService");
                }
                catch { }

                try
                {
                    // The table is recreated at each run so its columns match the insert lists of
                    // the Fill methods; if the create fails because the table still exists, the
                    // error is swallowed and the existing table is used.
                    sqf.ExecuteScalar("CREATE TABLE [dbo].[zzTmpUploadEINVOICEService](" +
                        "	[vdt] [smalldatetime] NOT NULL,	[vtyp] [nvarchar](3) NOT NULL," +
                        "[vno] [int] NOT NULL,  [Altercode] [nvarchar](10) NOT NULL," +
                        "[Code] [int] NOT NULL,[PartyName] [nvarchar](100) NULL," +
                        "[statecode] [nvarchar](50) NOT NULL,  [Address] [nvarchar](50) NOT NULL," +
                        "[state] [nvarchar](50) NULL,[GSTNo] [nvarchar](20) NULL," +
                        "[GstVno] [nvarchar](20) NOT NULL,[amt] [decimal](18, 2) NULL,  [amt01] [decimal](18, 2) NULL," +
                        "[taxamt] [decimal](18, 2) NULL,[IdResult] [nvarchar](1) NULL," +
                        "[processgstin] [varchar](1)  NULL,[branchcode] [varchar](10) NULL,[Rem2] [nvarchar](255)  NULL," +
                        "  [Rem1] [nvarchar](255) NULL,[Rem1dt] [smalldatetime] NULL,[HsnCode] [nvarchar](10) NULL," +
                        "[cgstper] [decimal](18, 2) NOT NULL,[sgstper] [decimal](18, 2) NOT NULL,	[igstper] [decimal](18, 2) NOT NULL,  [gston] [decimal](18, 2) NOT NULL,[cgstamt] [decimal](18, 2) NOT NULL,[sgstamt] [decimal](18, 2) NOT NULL,[igstamt] [decimal](18, 2) NOT NULL,[gstcessper] [decimal](18, 2) NOT NULL,[gstcessamt] [decimal](18, 2) NOT NULL,  [TotQty] [decimal](18, 3) NOT NULL,[Vno1] [int] NOT NULL,[appdt] [smalldatetime] NULL,[mRefVdt] [smalldatetime] NULL,[mRefvtype] [nvarchar](2) NULL,[mRefvno] [int] NULL, [GSTVnoParty] [nvarchar](50) NULL,  [GSTVnoPartyDT] [smalldatetime] NULL,[TransId] [int]  NULL,[UploadMsg] [nvarchar](max) NULL,[Localcent] [nvarchar](1) NULL,[GSTSale] [decimal](18, 3) NOT NULL,  [cgsttax] [decimal](18, 3) NOT NULL,[SGSTTax] [decimal](18, 3) NOT NULL,[igsttax] [decimal](18, 3) NOT NULL,[Pin] [int] NOT NULL,[City] [nvarchar](50)   NULL,  [BillToCode] [int] NOT NULL,[ShipToState] [nvarchar](50)   NULL,[Ackno] [nvarchar](30)   NULL,[PrdDesc] [nvarchar](250) NULL,[Trfac] [nvarchar](10)   NULL,  [contactperson2] [nvarchar](30)   NULL,[sacno] [int] NULL,[EwbNo] [nvarchar](20)   NULL,[QrImage] [varbinary](max) NULL,[Sysip] [varchar](255)   NULL,  [Irn] [nvarchar](255)   NULL, [AckDt] [smalldatetime]   NULL,[SignedInvoice] [nvarchar](max)   NULL,[SignedQRCode] [nvarchar](max) NULL,RefGstVno nvarchar(20),RefGstVdt smalldatetime,Users nvarchar(255),invexport nvarchar(1),FrBr nvarchar(1))");
                }
                catch { }

                // The e-invoice mode decides which Fill method loads the work table and which
                // provider uploads it. The email-only fill is used only when e-invoicing is off;
                // with both on, the uploads prepare each mail and SendMail follows them.
                if(lObj.gEInvoice)
                {
                    // B2B and B2C share one fill method; a gType outside the four checked values
                    // fills nothing here.
                    if (lObj.gType == "B2B" || lObj.gType== "B2C")
                    {
                        FillEINVOICE();
                    }
                    else if (lObj.gType == "CDNR")
                    {
                        FillECDNR();
                    }
                    else if (lObj.gType == "TRANSFER")
                    {
                        FillETRANSFER();
                    }
                    else if (lObj.gType == "VOUCHER")
                    {
                        FillEVOUCHER();
                    }

                    if (lObj.gType == "B2B")
                    {
                        // The work table holds one row per GST line of a voucher. Grouping by
                        // header columns alone collapses those lines into one row per invoice,
                        // ordered by party code and then voucher number. Only the B2B query also
                        // requires vno1=1.
                        Strsql = " select Altercode,PartyName as CustomerName,statecode,GSTNo  as CustomerGSTIN,Pin,City,GSTvno as invoiceNo,  convert(varchar(10),vdt,103)  as invoiceDate,Amt as invoiceValue,Users,UploadMsg as Status,Vno,Vtyp as Vtype,Amt as invoiceValue1,Ackno,EwbNo,QrImage,Irn,AckDt,SignedInvoice,SignedQRCode,format(vdt,'yyyy-MM-dd') as Vdt,invexport,FrBr,code  from zzTmpUploadEINVOICEService with(nolock) where vno1=1 and Sysip='" + QuoteSqlText(lObj.gMachineName) + "' group by altercode,PartyName,invexport,statecode,GSTNo,GSTvno,vdt,Amt,IdResult,Vno,Vtyp,UploadMsg,Ackno,City,Pin,EwbNo,QrImage,Irn,AckDt,SignedInvoice,SignedQRCode,Users,FrBr,code Order by code,Vno";
                    }
                    else if (lObj.gType == "CDNR")
                    {
                        // Adds RefGstVno, the referenced invoice number, to the selection and
                        // grouping for credit and debit notes.
                        Strsql = " select Altercode,PartyName as CustomerName,statecode,GSTNo  as CustomerGSTIN,Pin,City,GSTvno as invoiceNo,  convert(varchar(10),vdt,103)  as invoiceDate,Amt as invoiceValue,Users,UploadMsg as Status,Vno,Vtyp as Vtype,Amt as invoiceValue1,Ackno,EwbNo,QrImage,Irn,AckDt,SignedInvoice,SignedQRCode,RefGstVno,format(vdt,'yyyy-MM-dd') as Vdt,invexport,FrBr,code from zzTmpUploadEINVOICEService with(nolock) where Sysip='" + QuoteSqlText(lObj.gMachineName) + "' group by altercode,PartyName,invexport,statecode,GSTNo,GSTvno,vdt,Amt,IdResult,Vno,Vtyp,UploadMsg,Ackno,City,Pin,EwbNo,QrImage,Irn,AckDt,SignedInvoice,SignedQRCode,RefGstVno,Users,FrBr,code Order by code,Vno";
                    }
                    else if (lObj.gType == "TRANSFER")
                    {
                        Strsql = " select Altercode,PartyName as CustomerName,statecode,GSTNo  as CustomerGSTIN,Pin,City,GSTvno as invoiceNo,  convert(varchar(10),vdt,103)  as invoiceDate,Amt as invoiceValue,Users,UploadMsg as Status,Vno,Vtyp as Vtype,Amt as invoiceValue1,Ackno,EwbNo,QrImage,Irn,AckDt,SignedInvoice,SignedQRCode,format(vdt,'yyyy-MM-dd') as Vdt,invexport,FrBr,code  from zzTmpUploadEINVOICEService with(nolock) where  Sysip='" + QuoteSqlText(lObj.gMachineName) + "' group by altercode,PartyName,invexport,statecode,GSTNo,GSTvno,vdt,Amt,IdResult,Vno,Vtyp,UploadMsg,Ackno,City,Pin,EwbNo,QrImage,Irn,AckDt,SignedInvoice,SignedQRCode,Users,FrBr,code Order by code,Vno";
                    }
                    else
                    {
                        Strsql = " select Altercode,PartyName as CustomerName,statecode,GSTNo  as CustomerGSTIN,Pin,City,GSTvno as invoiceNo,  convert(varchar(10),vdt,103)  as invoiceDate,Amt as invoiceValue,Users,UploadMsg as Status,Vno,Vtyp as Vtype,Amt as invoiceValue1,Ackno,EwbNo,QrImage,Irn,AckDt,SignedInvoice,SignedQRCode,format(vdt,'yyyy-MM-dd') as Vdt,invexport,FrBr,code  from zzTmpUploadEINVOICEService with(nolock) where Sysip='" + QuoteSqlText(lObj.gMachineName) + "' group by altercode,PartyName,invexport,statecode,GSTNo,GSTvno,vdt,Amt,IdResult,Vno,Vtyp,UploadMsg,Ackno,City,Pin,EwbNo,QrImage,Irn,AckDt,SignedInvoice,SignedQRCode,Users,FrBr,code Order by code,Vno";
                    }
                }
                else if (lObj.gMail && lObj.gEInvoice == false)
                {
                    FillINVOICE();
                    // Same grouped shape as the e-invoice queries, read over the rows that
                    // FillINVOICE just wrote.
                    Strsql = " select Altercode,PartyName as CustomerName,statecode,GSTNo  as CustomerGSTIN,Pin,City,GSTvno as invoiceNo,  convert(varchar(10),vdt,103)  as invoiceDate,Amt as invoiceValue,Users,UploadMsg as Status,Vno,Vtyp as Vtype,Amt as invoiceValue1,Ackno,EwbNo,QrImage,Irn,AckDt,SignedInvoice,SignedQRCode,format(vdt,'yyyy-MM-dd') as Vdt,invexport,FrBr,code  from zzTmpUploadEINVOICEService with(nolock) where Sysip='" + QuoteSqlText(lObj.gMachineName) + "' group by altercode,PartyName,invexport,statecode,GSTNo,GSTvno,vdt,Amt,IdResult,Vno,Vtyp,UploadMsg,Ackno,City,Pin,EwbNo,QrImage,Irn,AckDt,SignedInvoice,SignedQRCode,Users,FrBr,code Order by code,Vno";
                }

                drFinalRecord = sqf.ExecuteDataReader(Strsql);

                // Per-machine table names for the upload steps; the brackets let a name such as
                // PC-01 form a valid identifier, giving [zzTmpUpEINVPC-01].
                mTmpUploadEInv = "[zzTmpUpEINV" + lObj.gMachineName + "]";
                mTmpUploadBuyer = "[zzTmpUpBuyer" + lObj.gMachineName + "]";
                mTmpUploadItemsEINVOICE = "[zzTmpUpItEINV" + lObj.gMachineName + "]";
                mTmpUploadItemsVatEINVOICE = "[zzTmpUpItVatEINV" + lObj.gMachineName + "]";

                {


                    // Each provider call is wrapped in its own catch, so a failed upload is
                    // logged and the run carries on and closes drFinalRecord.
                    if (lObj.gEInvoice)
                    {
                        // Provider flags are checked in order: SuperTax first, then GSTCAFE, then
                        // the default uploads; only the first flag that is set is used.
                        if (lObj.gSuperTaxEInvoice)
                        {
                            // SuperTax calls one method for B2B, VOUCHER and CDNR alike; TRANSFER
                            // and B2C have no upload under this provider or under GSTCAFE.
                            if (lObj.gType == "B2B" || lObj.gType== "VOUCHER")
                            {
                                try
                                {
                                    UploadDataSuperTax();
                                }
                                catch (Exception ex) { lib.WriteErroLog(ex); }
                            }
                            else if(lObj.gType == "CDNR")
                            {
                                try
                                {
                                    UploadDataSuperTax();
                                }
                                catch (Exception ex) { lib.WriteErroLog(ex); }
                            }
                        }
                        else if (lObj.gGSTCAFEEInvoice)
                        {
                            if (lObj.gType == "B2B" || lObj.gType == "VOUCHER")
                            {
                                try
                                {
                                    UploadDataGSTCAFFE();
                                }
                                catch (Exception ex) { lib.WriteErroLog(ex); }
                            }
                            else if (lObj.gType == "CDNR")
                            {
                                try
                                {
                                    UploadDataGSTCAFFE();
                                }
                                catch (Exception ex) { lib.WriteErroLog(ex); }
                            }
                            else if (lObj.gType == "TRANSFER")
                            {

                            }

                        }
                        else
                        {
                            // The default provider has separate methods for invoices, credit/debit
                            // notes and transfers; B2C matches none of these branches.
                            if (lObj.gType == "B2B" || lObj.gType == "VOUCHER")
                            {
                                try
                                {
                                    UploadData();
                                }
                                catch (Exception ex) { lib.WriteErroLog(ex); }
                            }
                            else if (lObj.gType == "CDNR")
                            {
                                try
                                {
                                    UploadDataCDN();
                                }
                                catch (Exception ex) { lib.WriteErroLog(ex); }
                            }
                            else if (lObj.gType == "TRANSFER")
                            {
                                try
                                {
                                    UploadDataTransfer();
                                }
                                catch (Exception ex) { lib.WriteErroLog(ex); }
                            }
                        }
                        // Mail follows the upload attempt and runs even when the upload threw,
                        // because those errors were caught above.
                        if (lObj.gMail)
                        {
                            SendMail();
                        }
                    }
                }
                
                // Email Only..................
                if (lObj.gMail && lObj.gEInvoice == false)
                {
                    // Mail-only path: each voucher row is rendered by FillTempInvPrint except
                    // those whose party has invexport 'N'. SendMail then runs once for the batch,
                    // and not at all when the query returned no rows.
                    if (drFinalRecord.HasRows)
                    {
                        while (drFinalRecord.Read())
                        {
                            if (drFinalRecord["invexport"].ToString() != "N")
                            {
                                mDate = drFinalRecord["Vdt"].ToString();
                                mVoucherType1 = drFinalRecord["Vtype"].ToString();
                                // Vno and code are int columns in the work table, so
                                // Convert.ToInt32 fits them into the long locals.
                                mVoucherNo = System.Convert.ToInt32(drFinalRecord["Vno"]);
                                mCode = System.Convert.ToInt32(drFinalRecord["code"]);
                                // mRecCount stays 0 in this loop, so every call receives the same
                                // count.
                                FillTempInvPrint(mVoucherType1, mDate, mVoucherNo, mCode, mRecCount);
                            }
                        }
                        SendMail();
                    }
                }

                // finally closes the reader again on the exception path; the null-conditional
                // covers a field that was never assigned.
                drFinalRecord.Close();
            }
            catch (Exception ex)
            {
                lib.WriteErroLog(ex);
            }
            finally
            {
                drFinalRecord?.Close();
            }
        }

        /// <summary>
        /// Fills the work table for mail-only runs with sales vouchers from the last 18 days, one
        /// row per GST line. It then adds summary amounts, product descriptions and stored
        /// e-invoice errors to those rows. Each statement is scoped to this machine's Sysip. Errors
        /// are logged and leave in place whatever rows were already written.
        /// </summary>
        private void FillINVOICE()
        {
            string mSqlQuery = "";
            // Defaults to 0 when no INVTK row exists.
            int mMailStage = 0;
            // Clears only this machine's earlier rows, so other machines sharing the table keep
            // theirs.
            try { sqf.ExecuteQuery("delete from  zzTmpUploadEINVOICEService where Sysip='" + QuoteSqlText(lObj.gMachineName) + "'"); }
            catch
            { }
            try
            {
                // Filter precedence: the BillTrackMst serial applies first, then an INVTK row
                // replaces it; with neither, lSynctag keeps its value from the previous run.
                if (mInvTrack == true)
                {
                    dr = sqf.ExecuteDataReader("select srl from BillTrackMst where name= 'DO'");
                    if (dr.HasRows)
                    {
                        dr.Read();
                        mStage = dr["srl"].ToString();
                        lSynctag = "and S.synctag >= '" + QuoteSqlText(mStage) + "'";
                    }
                    else
                    {
                        lSynctag = "";
                    }
                    dr.Close();
                }
                mSqlQuery = "select isnull(Int5,0) as MailStage from modulename where mCaption = 'INVTK'";
                dr1 = sqf.ExecuteDataReader(mSqlQuery);
                if (dr1.HasRows)
                {
                    dr1.Read();
                    // Example: an Int5 of 12 gives "and S.synctag >= '12'", and a null Int5
                    // becomes 0 through isnull.
                    mMailStage = Convert.ToInt32(dr1["MailStage"].ToString());
                    lSynctag = "and S.synctag >= '" + mMailStage.ToString() + "'";
                }
                dr1.Close();

                // A left join keeps vouchers that have no einvoice row yet; their Ackno, Irn and
                // EwbNo come through as empty strings.
                lEinvoiceJoin = "left join";

                if (lObj.gGSTCAFEEInvoice)
                {
                    lState = "a.statecode";
                }
                else
                {
                    // Drops the first three characters of the state code, so 27-MAHARASHTRA gives
                    // MAHARASHTRA; under GSTCAFE the full code is kept.
                    lState = "substring(a.statecode,4,20)";
                }

                // Name and GSTIN come from the bill-to record when it is non-empty, else from the
                // transfer account, else from the voucher's own account. Joining Sp1Gst gives one
                // row per rate line. Voucher types kept are S followed by a digit or B, Z1 to Z9,
                // and BT only when Localcent is C. Rows with Status C, vno of 0 or below, or FrBr
                // Y are excluded. A Trfac starting with # becomes empty. The date bound is today
                // minus 18 days as dd-MMM-yy invariant text.
                Strsql = " insert into zzTmpUploadEINVOICEService(vdt,vtyp,vno,Altercode,Code,PartyName,statecode,Address,  state,GSTNo,GstVno,amt,amt01,taxamt,branchcode,HsnCode,cgstper,sgstper,  igstper,gston,cgstamt,sgstamt,igstamt,gstcessper,gstcessamt,TotQty,Vno1,appdt,mRefVdt,mRefvtype,mRefvno,GSTVnoParty,GSTVnoPartyDT,UploadMsg,Localcent,GSTSale,  cgsttax,SGSTTax,igsttax,Pin,City,BillToCode,ShipToState,Ackno,PrdDesc,Trfac,contactperson2,sacno,EwbNo,QrImage,Sysip,Irn,AckDt,SignedInvoice,SignedQRCode,Users,invexport,FrBr) " +
                    " Select s.vdt,s.vtyp,s.vno,isnull(a.altercode,'') as Altercode,a.Code,  case when ab.name is not null and ab.name <> ''  then  ab.name " +
                    "when  a1.name is not null and a1.name <> '' then a1.name else a.name end PartyName,  a.statecode,isnull(a.Address,'') as Address," + lState + " as state, case when ab.gstno is not null and ab.gstno <> ''  then  ab.gstno " +
                    "when  a1.gstno is not null and a1.gstno <> '' then a1.gstno else a.gstno end  as GSTNo, " +
                    "  isnull(s.GSTvno,'') as GstVno,S.amt,s.amt01,S.taxamt, '" + QuoteSqlText(lObj.gBranch) + "' as branchcode,   sg.hsncode,isnull(sg.cgstper,0),isnull(sg.sgstper,0),isnull(sg.igstper,0),isnull(sg.gston,0),isnull(sg.cgstamt,0),isnull(sg.sgstamt,0),isnull(sg.igstamt,0),isnull(sg.gstcessper,0),isnull(sg.gstcessamt,0),isnull(sg.TotQty,0),0 as Vno1,ae.appdt,s.mRefVdt,s.mRefvtype,s.mRefvno,s.GSTVnoParty,  s.GSTVnoPartyDT,E.UploadMsg,s.Localcent,0,0,0,0,isnull(ae.Pin,'') as Pin,isnull(ae.City,'') as City,  isnull(a.BillToCode,0) as BillToCode,isnull(a.ShipToState,'') as ShipToState,isnull(E.Ackno,'') as Ackno,'',  case when a.trfac is null then '' when left(a.trfac ,1) = '#' then '' else a.trfac end as Trfac,isnull(a.contactperson2,'') as contactperson2,s.acno as sacno,isnull(E.EwbNo,'') as EwbNo,convert(varbinary(max),E.QrImage) as QrImage,'" + QuoteSqlText(lObj.gMachineName) + "' as Sysip,  isnull(E.Irn,'') as Irn,isnull(E.AckDt,'1900-01-01') as AckDt,isnull(E.SignedInvoice,'') as SignedInvoice,isnull(E.SignedQRCode,'') as SignedQRCode,isnull(s.ouid,'') as Users,a.invexport,s.FrBr  " +
                    " from Salepurchase1 s with(nolock) left join Sp1Gst sg with(nolock) on S.vdt=sg.vdt  and S.vtyp=sg.vtype and S.vno=sg.vno " +
                    " inner join acm a with(nolock) on s.acno=a.code left join acm a1 with(nolock)  on s.TrfAc =convert(varchar,a1.code)  left join acmbillto ab with(nolock)  on a1.BillToCode = ab.code left join acmextra ae with(nolock) on a.code=ae.code and a.slcd=ae.slcd  " + lEinvoiceJoin + " einvoice E With(nolock) on (S.Vdt = E.Vdt and S.vtyp = E.Vtype and S.Vno = E.Vno)  where s.vdt >='" + DateTime.Now.AddDays(-18).ToString("dd-MMM-yy", System.Globalization.CultureInfo.InvariantCulture) + "'  " + lSynctag + " and  (s.Vtyp like 'S[0-9B]' or s.vtyp like 'Z[1-9]' or (s.vtyp like 'BT' and s.Localcent = 'C'))  and (s.Status <> 'C' or s.Status is null) and  s.vno > 0  and isnull(s.FrBr,'')<>'Y' ";

                sqf.ExecuteQuery(Strsql);

                //GST Sale and Tax Amount calculation by SP1GST
                sqf.ExecuteQuery("update Z set z.UploadMsg = (case when isnull(Z.UploadMsg,'') = '' then isnull(sp1.UploadMsg,'') else isnull(Z.UploadMsg,'') end),  Z.GSTSale=isnull(sp1.GSTSale,0),Z.cgsttax=isnull(sp1.cgsttax,0),Z.SGSTTax=isnull(sp1.SGSTTax,0),Z.igsttax=isnull(Sp1.igsttax,0)  from zzTmpUploadEINVOICEService Z left join Sp1GstSumm Sp1 with(nolock) on Z.vdt=sp1.vdt  and Z.vtyp=sp1.vtype and Z.vno=sp1.vno  where Z.Sysip='" + QuoteSqlText(lObj.gMachineName) + "'");

                // The product description comes from the Master row matching the HSN code and all
                // three tax rates; without a match or a name, it falls back to 'DRUGS AND
                // MEDICINES'.
                sqf.ExecuteQuery("update Z set Z.PrdDesc=case when (m1.name is null or m1.name ='') then 'DRUGS AND MEDICINES' else m1.name end  from zzTmpUploadEINVOICEService Z left join Master M1 with(nolock) on Z.HSNCode =m1.altercode and Z.CGSTPer =m1.CGST and Z.SGSTPer =m1.SGST and Z.IGSTPer =m1.IGST  where Z.Sysip='" + QuoteSqlText(lObj.gMachineName) + "'");
                // Marks each row of this machine with vno1=1, the flag that the B2B selection
                // filters on.
                sqf.ExecuteQuery("Update zzTmpUploadEINVOICEService set vno1=1 where Sysip='" + QuoteSqlText(lObj.gMachineName) + "'");
                //update einvoice message....
                sqf.ExecuteQuery("update Z set z.UploadMsg =E.Error1  from zzTmpUploadEINVOICEService Z inner join EinvoiceError E with(nolock) on Z.vdt=E.Vdt and Z.Vtyp =E.Vtype and Z.vno=E.Vno and Z.gstvno =E.gstvno  where Sysip='" + QuoteSqlText(lObj.gMachineName) + "'");

            }
            catch (Exception ex)
            {
                // Only logged; UploadEInvoice then reads whatever rows this machine has in the
                // table.
                lib.WriteErroLog(ex);
            }
        }
    }
}
