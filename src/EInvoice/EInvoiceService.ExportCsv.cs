/*
 * Exports one sale voucher to a CSV file in one of several layouts. ExportInvoice reads settings
 * rows, picks a voucher query from them, and for each returned invoice copies its Salepurchase2
 * lines into a per-machine staging table whose name is held in the shared field mTableName. A
 * writer chosen by lObj.gFormat then reads that table joined to Item and Company and writes the
 * file at mFilename. The staging table must be filled before a writer runs, and ExportInvoice
 * drops it and clears mTableName when it ends. SqlLiteral and CsvField escape text for SQL
 * literals and CSV columns, and errors are logged to a time-stamped file rather than thrown.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Net.Mail;
using System.Management;
using System.Data.SqlTypes;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using System.Configuration.Install;
using System.Security.AccessControl;
using System.Security.Principal;

namespace EInvoice
{
    public partial class EInvoiceService : ServiceBase
    {
        /// <summary>
        /// Makes text fit between single quotes in SQL by doubling each quote, and turns null into
        /// empty text. For example, a'b becomes a''b, which SQL Server reads back as a'b.
        /// </summary>
        private static string SqlLiteral(string value)
        {
            return (value ?? "").Replace("'", "''");
        }

        private static string CsvField(object value)
        {
            // Quotes a value that holds a comma or a quote, so that it stays one CSV column. For
            // example, Cipla, Ltd becomes "Cipla, Ltd".
            string lText = Convert.ToString(value);
            // A quote inside the value is doubled before wrapping, so 5"x becomes "5""x". Text
            // with neither character passes through unchanged, and null or DBNull gives an empty
            // column.
            return lText.IndexOfAny(new[] { ',', '"' }) < 0 ? lText : "\"" + lText.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Exports the sale voucher identified by RVtype, RVdt and RVno to mFile1 in the layout set
        /// by lObj.gFormat. Nothing is written when the voucher fails the query filters, for
        /// instance when the customer has no email or the status is C. Failures are logged, not
        /// thrown, and the staging table is dropped in finally.
        /// </summary>
        private void ExportInvoice(string RVtype, string RVdt, long RVno, string mFile1)
        {
            // These locals carry one invoice row's values from the voucher query to the chosen
            // writer, and each is overwritten for every row.
            string mSuppCode = ""; string mBillno = "";
            string mSql = ""; string mPicPacked = ""; string mSmark = ""; string mcustname = "";
            string mCustAlterCode = ""; string mGSTVno = ""; string mEmail = "";
            string mSbtype = ""; string mState = ""; string mdate = "";
            string mTransType = ""; bool mIsOpener = false; int mOpnrSrl = 0;
            string mOpFlag = "";
            string mCode = "";
            int mMailStage = 0;
            string mVdt = "";
            string mAmt = "0";
            decimal mTCSAmt;
            decimal mTCSPer;

            // The writers read this field, so it must be set before any of them runs. Because the
            // machine name is part of it, each machine gets its own staging table, and dots are
            // removed: machine A.B gives zzAutoMailInvAB.
            mTableName = ("zzAutoMailInv" + lObj.gMachineName).Replace(".", "");
            try
            {
                // Limits every voucher query below to this one voucher. RVno is a number and goes
                // in unquoted, while the type and date are escaped.
                string mCondition = " AND sp1.Vtyp='" + SqlLiteral(RVtype) + "' and Sp1.Vdt='" + SqlLiteral(RVdt) + "' and sp1.Vno=" + RVno + " ";
                // When a row with this caption exists, the writers output i.pic instead of i.pack
                // as the pack column. The chosen expression is pasted into their SELECT lists.
                mSql = "select * from modulename where mCaption = 'APOLLOTRADE'";
                dr1 = sqf.ExecuteDataReader(mSql);
                if (dr1.HasRows) { mPicPacked = "i.pic"; }
                else { mPicPacked = "i.pack"; }
                dr1.Close();
                // The supplier code passed to some writers comes from Int1 of this caption's row.
                // Without the row it stays empty.
                mSql = "select * from modulename where mCaption = 'SUPPCODEFORCSV'";
                dr1 = sqf.ExecuteDataReader(mSql);
                if (dr1.HasRows)
                {
                    dr1.Read();
                    mSuppCode = dr1["Int1"].ToString();
                }
                dr1.Close();
                // A non-zero Int5 becomes the Synctag threshold and takes precedence over every
                // other query choice below. A null value or a missing row gives 0.
                mSql = "select isnull(Int5,0) as MailStage from modulename where mCaption = 'INVTK'";
                dr1 = sqf.ExecuteDataReader(mSql);
                if (dr1.HasRows)
                {
                    dr1.Read();
                    mMailStage = Convert.ToInt32(dr1["MailStage"].ToString());
                }
                dr1.Close();
                // mCentralSaleUnit is a field, not a local, so when this row is missing it keeps
                // the value it held before the call.
                dr1 = sqf.ExecuteDataReader("select * from modulename where mCaption ='CENTRALSALEUNIT'");
                if (dr1.HasRows) { dr1.Read(); mCentralSaleUnit = dr1["Str1"].ToString().ToUpper(); }
                dr1.Close();

                // The format decides whether the billtrackmst row marked OP or the one marked DO
                // counts as the opener. When that row is found, its Srl becomes the lowest Synctag
                // a voucher needs in the opener queries.
                if (lObj.gFormat.ToUpper() == "FORMAT3" || lObj.gFormat.ToUpper() == "MEDICA" || lObj.gFormat.ToUpper() == "AE")
                {
                    mSql = "select * from billtrackmst where AlterCode = 'OP'";
                    dr1 = sqf.ExecuteDataReader(mSql);
                    if (dr1.HasRows)
                    {
                        dr1.Read();
                        mIsOpener = true;
                        mOpnrSrl = Convert.ToInt32(dr1["Srl"]);
                    }
                    dr1.Close();
                }
                else
                {
                    mSql = "select * from billtrackmst where AlterCode = 'DO'";
                    dr1 = sqf.ExecuteDataReader(mSql);
                    if (dr1.HasRows)
                    {
                        dr1.Read();
                        mIsOpener = true;
                        mOpnrSrl = Convert.ToInt32(dr1["Srl"]);
                    }
                    dr1.Close();
                }

                // mOpFlag is a raw SQL condition. It is used only by the last query branch,
                // reached when there is no mail stage, no opener and no central sale unit.
                if (lObj.gFormat.ToUpper() == "PARAG")
                {
                    mOpFlag = "sp1.Nom >= 0";
                }
                else if (lObj.gFormat.ToUpper() == "MALU")
                {
                    mOpFlag = "sp1.WsDrCode > 0";
                }
                else
                {
                    mOpFlag = "sp1.NOP > 0";
                }


                // The first match wins: mail stage, opener, the trade-name branch, central sale
                // unit, and otherwise the mOpFlag branch. Every branch shares these filters: FrBr
                // not Y, account slcd CL, trntype SB, status not C, an email present and invexport
                // E, C or Y. GSTvno falls back to the voucher number as text, TCS values missing
                // from salepur1adnl read as 0, and nolock reads can see uncommitted rows.
                if (mMailStage != 0)
                {
                    mSql = "Select   format(sp1.vdt,'yyyy-MM-dd') as vdt,sp1.vtyp as vtype,sp1.vno as vno,case when sp1.GSTvno is null or sp1.GSTvno='' then convert(nvarchar(10),sp1.vno) else sp1.GSTvno end as GSTvno,a.name as custname,a.altercode as custaltercode,sp1.Amt as Amount,a.code as Code,a.serieslock as SeriesLock,a.Email as emailId,a.invexport,a.sbtype as type,ae.city as State,isnull(spd.TCSAmt,0) as TCSAmt,isnull(spd.TCSPer,0) as TCSPer from salepurchase1 sp1  with (nolock) inner join Acm a with (nolock) on (sp1.Acno=a.code) left join acmextra ae with(nolock) on (a.code=ae.code and a.slcd=ae.slcd) left join salepur1adnl spd with(nolock) on sp1.vno= spd.vno and sp1.vdt=spd.vdt and sp1.vtyp=spd.vtype   where  isnull(sp1.FrBr,'') <> 'Y' and a.slcd='CL' and sp1.trntype='SB' and isnull(sp1.status,'') <> 'C' and isnull(a.Email,'') <> '' and sp1.Synctag >=" + mMailStage + " and a.invexport in ('E','C','Y') " + mCondition + "";
                }
                else if (mIsOpener == true)
                {
                    if (mCentralSaleUnit != "")
                    {
                        // With a central sale unit set, the opener query also requires TrfAc to be
                        // empty.
                        mSql = "Select   format(sp1.vdt,'yyyy-MM-dd') as vdt,sp1.vtyp as vtype,sp1.vno as vno,case when sp1.GSTvno is null or sp1.GSTvno='' then convert(nvarchar(10),sp1.vno) else sp1.GSTvno end as GSTvno,a.name as custname,a.altercode as custaltercode,sp1.Amt as Amount,a.code as Code,a.serieslock as SeriesLock,a.Email as emailId,a.invexport,a.sbtype as type,ae.city as State,isnull(spd.TCSAmt,0) as TCSAmt,isnull(spd.TCSPer,0) as TCSPer from salepurchase1 sp1  with (nolock) inner join Acm a with (nolock) on (sp1.Acno=a.code) left join acmextra ae with(nolock) on (a.code=ae.code and a.slcd=ae.slcd) left join salepur1adnl spd with(nolock) on sp1.vno= spd.vno and sp1.vdt=spd.vdt and sp1.vtyp=spd.vtype where sp1.Synctag >= " + mOpnrSrl + " and isnull(sp1.FrBr,'') <> 'Y' and a.slcd='CL' and sp1.trntype='SB' and isnull(sp1.status,'') <> 'C' and isnull(a.Email,'') <>'' and a.invexport in ('E','C','Y') and isnull(sp1.TrfAc,'') = '' " + mCondition + "";
                    }
                    else
                    {
                        mSql = "Select   format(sp1.vdt,'yyyy-MM-dd') as vdt,sp1.vtyp as vtype,sp1.vno as vno,case when sp1.GSTvno is null or sp1.GSTvno='' then convert(nvarchar(10),sp1.vno) else sp1.GSTvno end as GSTvno,a.name as custname,a.altercode as custaltercode,sp1.Amt as Amount,a.code as Code,a.serieslock as SeriesLock,a.Email as emailId,a.invexport,a.sbtype as type,ae.city as State,isnull(spd.TCSAmt,0) as TCSAmt,isnull(spd.TCSPer,0) as TCSPer from salepurchase1 sp1  with (nolock) inner join Acm a with (nolock) on (sp1.Acno=a.code) left join acmextra ae with(nolock) on (a.code=ae.code and a.slcd=ae.slcd) left join salepur1adnl spd with(nolock) on sp1.vno= spd.vno and sp1.vdt=spd.vdt and sp1.vtyp=spd.vtype where sp1.Synctag >= " + mOpnrSrl + " and isnull(sp1.FrBr,'') <> 'Y' and a.slcd='CL' and sp1.trntype='SB' and isnull(sp1.status,'') <> 'C' and isnull(a.Email,'') <>'' and a.invexport in ('E','C','Y') " + mCondition + "";
                    }


                }
                else if (lObj.gTradename == "DRDPL")
                {
                    // The inner join to Salepurchase1Extra drops vouchers that have no extra row,
                    // and DeliverBy must be non-empty.
                    mSql = "Select   format(sp1.vdt,'yyyy-MM-dd')   as vdt,sp1.vtyp as vtype,sp1.vno as vno,case when sp1.GSTvno is null or sp1.GSTvno='' then convert(nvarchar(10),sp1.vno) else sp1.GSTvno end as GSTvno,a.name as custname,a.altercode as custaltercode,sp1.Amt as Amount,a.code as Code,a.serieslock as SeriesLock,a.Email as emailId,a.invexport,a.sbtype as type,ae.city as State,isnull(spd.TCSAmt,0) as TCSAmt,isnull(spd.TCSPer,0) as TCSPer from salepurchase1 sp1  with (nolock) inner join Acm a with (nolock) on (sp1.Acno=a.code) inner join Salepurchase1Extra Se with (nolock) on (Se.Vdt=sp1.Vdt and Se.Vtype=sp1.vtyp and Se.Vno=sp1.vno) left join acmextra ae with(nolock) on (a.code=ae.code and a.slcd=ae.slcd) left join salepur1adnl spd with(nolock) on sp1.vno= spd.vno and sp1.vdt=spd.vdt and sp1.vtyp=spd.vtype  where isnull(sp1.FrBr,'') <> 'Y' and a.slcd='CL' and sp1.trntype='SB'and isnull(sp1.status,'') <> 'C' and isnull(a.Email,'') <>'' and Se.DeliverBy <> '' and a.invexport in ('E','C','Y') " + mCondition + "";

                }
                else
                {
                    if (mCentralSaleUnit != "")
                    {
                        // With a central sale unit set and no opener, neither a Synctag condition
                        // nor mOpFlag applies.
                        mSql = "Select   format(sp1.vdt,'yyyy-MM-dd') as vdt,sp1.vtyp as vtype,sp1.vno as vno,case when sp1.GSTvno is null or sp1.GSTvno='' then convert(nvarchar(10),sp1.vno) else sp1.GSTvno end as GSTvno,a.name as custname,a.altercode as custaltercode,sp1.Amt as Amount,a.code as Code,a.serieslock as SeriesLock,a.Email as emailId,a.invexport,a.sbtype as type,ae.city as State,isnull(spd.TCSAmt,0) as TCSAmt,isnull(spd.TCSPer,0) as TCSPer from salepurchase1 sp1  with (nolock) inner join Acm a with (nolock) on (sp1.Acno=a.code) left join acmextra ae with(nolock) on (a.code=ae.code and a.slcd=ae.slcd) left join salepur1adnl spd with(nolock) on sp1.vno= spd.vno and sp1.vdt=spd.vdt and sp1.vtyp=spd.vtype where     isnull(sp1.FrBr,'') <> 'Y' and a.slcd='CL' and sp1.trntype='SB' and isnull(sp1.status,'') <> 'C' and isnull(a.Email,'') <>'' and a.invexport in ('E','C','Y') " + mCondition + "";
                    }
                    else
                    {
                        // mOpFlag is pasted in as the first WHERE condition.
                        mSql = "Select  format(sp1.vdt,'yyyy-MM-dd') as vdt,sp1.vtyp as vtype,sp1.vno as vno,case when sp1.GSTvno is null or sp1.GSTvno='' then convert(nvarchar(10),sp1.vno) else sp1.GSTvno end as GSTvno,a.name as custname,a.altercode as custaltercode,sp1.Amt as Amount,a.code as Code,a.serieslock as SeriesLock,a.Email as emailId,a.invexport,a.sbtype as type,ae.city as State,isnull(spd.TCSAmt,0) as TCSAmt,isnull(spd.TCSPer,0) as TCSPer from salepurchase1 sp1   with (nolock) inner join Acm a with (nolock) on (sp1.Acno=a.code) left join acmextra ae with(nolock) on (a.code=ae.code and a.slcd=ae.slcd) left join salepur1adnl spd with(nolock) on sp1.vno= spd.vno and sp1.vdt=spd.vdt and sp1.vtyp=spd.vtype where  " + mOpFlag + "  and isnull(sp1.FrBr,'') <> 'Y' and a.slcd='CL' and sp1.trntype='SB' and isnull(sp1.status,'') <> 'C' and isnull(a.Email,'') <>'' and a.invexport in ('E','C','Y') " + mCondition + "";
                    }
                }
                // Each returned row runs the staging and writing steps below once.
                SqlDataReader drinv = sqf.ExecuteDataReader(mSql);
                if (drinv.HasRows)
                {
                    while (drinv.Read())
                    {
                        // The marker is the Ldgr Smark for the voucher type with / and - removed
                        // and the voucher number appended. For example, S/B-1 with vno 42 gives
                        // SB1, then SB142.
                        mSql = "Select isnull(Smark,'') as Smark from Ldgr where Vtype = '" + SqlLiteral(drinv["vtype"].ToString()) + "'";
                        dr1 = sqf.ExecuteDataReader(mSql);
                        if (dr1.HasRows)
                        {
                            dr1.Read();
                            mSmark = dr1["Smark"].ToString();
                            mSmark = System.Text.RegularExpressions.Regex.Replace(mSmark, "/", "");
                            mSmark = System.Text.RegularExpressions.Regex.Replace(mSmark, "-", "");
                        }
                        dr1.Close();
                        mSmark = mSmark + drinv["vno"].ToString();
                        try
                        {
                            // SELECT INTO fails if the table already exists, so any leftover table
                            // is dropped first. The error raised when there is nothing to drop is
                            // ignored.
                            sqf.ExecuteQuery("SET NOCOUNT ON drop table " + mTableName);
                        }

                        catch (Exception)
                        { }

                        // Copies this voucher's Salepurchase2 lines into the staging table, adding
                        // the GST voucher number as a constant GSTVno column and an empty
                        // nvarchar(50) pono column. The writers read E.GSTVno from here as the
                        // bill number.
                        mSql = "Select *,'" + SqlLiteral(Convert.ToString(drinv["GSTVno"])) + "' as GSTVno,convert(nvarchar(50),'') as pono into " + mTableName + " from Salepurchase2 with(nolock) where Vtype = '" + SqlLiteral(drinv["vtype"].ToString()) + "' and vdt = '" + SqlLiteral(Convert.ToString(drinv["vdt"])) + "' and Vno = " + drinv["vno"] + "";
                        sqf.ExecuteQuery(mSql);

                        mcustname = drinv["custname"].ToString();
                        // Replaces spaces in the shared company name with hyphens. Repeating this
                        // for each row changes nothing further.
                        lObj.gCompName = lObj.gCompName.Replace(" ", "-");
                        mEmail = drinv["emailId"].ToString();
                        mCustAlterCode = drinv["custaltercode"].ToString();
                        mSbtype = drinv["type"].ToString();
                        mState = drinv["State"].ToString();
                        mdate = drinv["vdt"].ToString();
                        mCode = drinv["Code"].ToString();
                        mGSTVno = drinv["GSTVno"].ToString().Replace("-", "_") + "_" + mCustAlterCode;
                        mTransType = drinv["vtype"].ToString();
                        mBillno = drinv["vno"].ToString();
                        mVdt = drinv["vdt"].ToString();
                        // Convert.ToDecimal cannot meet DBNull here because the query wraps both
                        // TCS columns in isnull(...,0).
                        mTCSAmt = Convert.ToDecimal(drinv["TCSAmt"]);
                        mTCSPer = Convert.ToDecimal(drinv["TCSPer"]);
                        mAmt = drinv["Amount"].ToString();
                        // mFilename is the field passed to the writers, so every branch writes to
                        // the caller's path.
                        mFilename = mFile1;
                        // The format is compared upper-cased, so letter case in the setting does
                        // not matter, and an unlisted format falls to CreateCSV. Each writer reads
                        // the staging table through mTableName, so this dispatch must come after
                        // the SELECT INTO above.
                        if (lObj.gFormat.ToUpper() == "FORMAT2" || lObj.gFormat.ToUpper() == "SAMARTH" || lObj.gFormat.ToUpper() == "GALAXY")
                        {
                            CreateCSV_SamarthGST(mFilename, mSmark, mPicPacked, mAmt);
                        }
                        else if (lObj.gFormat.ToUpper() == "FORMAT3" || lObj.gFormat.ToUpper() == "MEDICA")
                        {
                            CreateCSV_Medica(mFilename, mPicPacked, mAmt);
                        }
                        else if (lObj.gFormat.ToUpper() == "MUTHU" || lObj.gFormat.ToUpper() == "PARAG" || lObj.gFormat.ToUpper() == "MALU")
                        {
                            CreateCSV_AlnodorAICOD(mFilename, mSmark, mSuppCode, mcustname, mCustAlterCode, mPicPacked, mSbtype, mState, mdate);
                        }
                        else if (lObj.gFormat.ToUpper() == "PROMPT")
                        {
                            CreateCSVPrompt(mFilename, mSmark, mSuppCode, mcustname, mCustAlterCode, mCode, mPicPacked);
                        }
                        else if (lObj.gFormat.ToUpper() == "MEDILINK")
                        {
                            CreateCSVMEDILINK(mFilename, mSmark, mSuppCode, mcustname, mCustAlterCode, mCode, mPicPacked, mSbtype);
                        }
                        else if (lObj.gFormat.ToUpper() == "GENRICO")
                        {
                            CreateCSV_GENRICO(mFilename, mSmark, mPicPacked, mAmt);
                        }
                        else if (lObj.gFormat.ToUpper() == "RELIABLE")
                        {
                            CreateCSV_RELIABLE(mFilename, mSmark, mSuppCode, mcustname, mCustAlterCode, mPicPacked, mSbtype, mTCSAmt, mTCSPer, mAmt);
                        }
                        else if (lObj.gFormat.ToUpper() == "PRIDARA")
                        {
                            CreateCSV_PRIDARA(mFilename, mSmark, mPicPacked, mAmt, mSbtype);
                        }
                        else if (lObj.gFormat.ToUpper() == "AE")
                        {
                            // This writer also receives the voucher's date, number and type
                            // directly.
                            CreateCSV_AE(mFilename, mSmark, mState, mdate, mPicPacked, mVdt, mBillno, mTransType);
                        }
                        else
                        {
                            CreateCSV(mFilename, mSmark, mSuppCode, mcustname, mCustAlterCode, mPicPacked, mSbtype, mTCSAmt, mTCSPer, mAmt);
                        }
                    }
                }
                drinv.Close();
            }
            catch (Exception ex)
            {
                // Frame 0 is where the exception was thrown, and its line number is 0 when no
                // debug symbols are present. The log holds the message, that line and the last SQL
                // text.
                StackTrace st = new StackTrace(ex, true);
                StackFrame frame = st.GetFrame(0);
                int line = frame.GetFileLineNumber();
                // The log file name uses the current time with : and / swapped for . and -, which
                // Windows file names cannot contain.
                lib.CreateErroLog(ex.Message + " ErrorLine " + line + mSql, "EINVOICE_Errlog_" + Convert.ToString(DateTime.Now).Replace(":", ".").Replace("/", "-") + ".txt");
            }
            finally
            {
                try
                {
                    // Drops the staging table whether the export worked or failed. Any error, such
                    // as the table never having been created, is swallowed.
                    sqf.ExecuteQuery("SET NOCOUNT ON  drop table " + mTableName + " SET NOCOUNT OFF");
                }

                catch (Exception)
                { }
                // Cleared so this run's table name is not left in the shared field for later
                // readers of mTableName.
                mTableName = "";
                // Collect, wait for finalizers, then collect again, so objects whose finalizers
                // ran after the first pass are reclaimed in the second.
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// Writes the invoice lines in mTableName as a header plus one 36-column row for each line
        /// whose quantity plus free quantity is above zero, in Srlno order. The file at lfilename
        /// is created or overwritten only when at least one such line exists. Errors are logged,
        /// not thrown.
        /// </summary>
        private void CreateCSV_SamarthGST(string lfilename, string lSmark, string lPicPack, string lAmt)
        {
            string itsql = "";
            try
            {
                // lPicPack and lAmt go into the SQL text as they stand, so lAmt must be a numeric
                // literal, and InvNetAmt repeats the invoice total on every line. Expiry is read
                // as two leading month digits and two trailing year digits, so 0326 becomes
                // 01-03-2026. Style 103 gives dd/mm/yyyy, and the due date equals the bill date.
                // Quantities are divided by i.unit: Qty 20, unit 10 and Trate 45.50 give qnty 2.00
                // and itemvalue 91.00. Scheme adds hsamt and ScmPerAmt, with nulls as 0.
                mStrsql = "select E.GSTVno as billno,Convert(nvarchar,(E.vdt),103) as billdate,E.srlno as [srno],i.BarCode,i.Name as ItName," + lPicPack + " as pack,c.Shortname as manf ,c.name as companyname,E.Batch as batchno,case when E.Expiry <>'' and E.expiry is not null then '01-'+LEFT(E.expiry,2) + '-20'+RIGHT(E.Expiry,2) else '' End as Expdt ,E.Trate as Rate,E.Ntrate as Ntrate,E.MRP,convert(decimal(18,2),((E.Qty / i.unit) * E.Trate)) as itemvalue,convert(decimal(18,2),(E.Qty / i.unit)) as qnty,convert(decimal(18,2),(E.Fqty/ i.unit)) as fqty,(isnull(E.hsamt,0.00) + isnull(E.ScmPerAmt,0.00)) as [ScmPerAmt],E.Dis as cd,E.Disamt as disc ,0 as cnno,0 as cnamount,0 as [add]," + lAmt + " as InvNetAmt,'' as [upc] ,Convert(nvarchar,(E.vdt),103) as duedate,E.Trate as ptr,convert(decimal(18,2),isnull(E.SGST,0.00)) as [SGST],convert(decimal(18,2),isnull(E.SGSTAmt,0.00)) as [SGSTAmt] ,convert(decimal(18,2),isnull(E.CGST,0.00)) as [CGST],convert(decimal(18,2),isnull(E.CGSTAmt,0.00)) as [CGSTAmt],convert(decimal(18,2),isnull(E.IGST,0.00)) as [IGST] ,convert(decimal(18,2),isnull(E.IGSTAmt,0.00)) as [IGSTAmt],convert(decimal(18,2),isnull(E.GSTCess,0.00)) as CESSPer,convert(decimal(18,2),isnull(E.GSTCessAmt,0.00)) as CESSAmt ,isnull(E.HSNCode,'') as [HSNCode] ,'" + lObj.gGSTNo + "' as gstin,'' as ewbno  from (" + mTableName + " E inner join Item i on E.Itemc = i.Code) inner join Company c on i.CompCode = c.Code where E.qty+E.fqty > 0 Order By E.Srlno ";
                SqlDataReader dr = sqf.ExecuteDataReader(mStrsql);
                if (dr.HasRows)
                {
                    // The file is opened only after rows are known to exist, so a voucher with no
                    // qualifying lines leaves any earlier file at that path untouched.
                    using (System.IO.StreamWriter Str_FilePath = new System.IO.StreamWriter(lfilename))
                    {
                        itsql = "billno,billdate,srno,itemcode,itemdescription,packing,manf,companyname,batchno,expdt,rate,mrp,itemvalue,qnty,free,scheme,cd,disc,cnno,cnamount,add,netamt,upc,duedate,ptr,sgstper,sgstamt,cgstper,cgstamt,igstper,igstamt,cessper,cessamt,hsncode,gstin,ewbno";
                        Str_FilePath.WriteLine(itsql);
                        while (dr.Read())
                        {
                            // Text columns that may hold commas go through CsvField. The other
                            // columns are written as they stand.
                            itsql = dr["billno"].ToString();
                            itsql = itsql + "," + dr["billdate"];
                            itsql = itsql + "," + dr["srno"];
                            itsql = itsql + "," + dr["BarCode"];
                            itsql = itsql + "," + CsvField(dr["ItName"]);
                            itsql = itsql + "," + dr["pack"];
                            itsql = itsql + "," + CsvField(dr["manf"]);
                            itsql = itsql + "," + CsvField(dr["companyname"]);
                            itsql = itsql + "," + dr["batchno"];
                            itsql = itsql + "," + dr["Expdt"];
                            // For the format checked here, the rate column takes the net rate
                            // instead of the trade rate.
                            if (lObj.gFormat.ToUpper() == "GALAXY") { itsql = itsql + "," + dr["Ntrate"]; }
                            else { itsql = itsql + "," + dr["Rate"]; }
                            itsql = itsql + "," + dr["MRP"];
                            itsql = itsql + "," + dr["itemvalue"];
                            itsql = itsql + "," + dr["qnty"];
                            itsql = itsql + "," + dr["fqty"];
                            itsql = itsql + "," + dr["ScmPerAmt"];
                            itsql = itsql + "," + dr["cd"];
                            itsql = itsql + "," + dr["disc"];
                            // cnno, cnamount and add are fixed at 0 by the query, and upc and
                            // ewbno are empty.
                            itsql = itsql + "," + dr["cnno"];
                            itsql = itsql + "," + dr["cnamount"];
                            itsql = itsql + "," + dr["add"];
                            itsql = itsql + "," + dr["InvNetAmt"];
                            itsql = itsql + "," + dr["upc"];
                            itsql = itsql + "," + dr["duedate"];
                            itsql = itsql + "," + dr["ptr"];
                            itsql = itsql + "," + dr["SGST"];
                            itsql = itsql + "," + dr["SGSTAmt"];
                            itsql = itsql + "," + dr["CGST"];
                            itsql = itsql + "," + dr["CGSTAmt"];
                            itsql = itsql + "," + dr["IGST"];
                            itsql = itsql + "," + dr["IGSTAmt"];
                            itsql = itsql + "," + dr["CESSPer"];
                            itsql = itsql + "," + dr["CESSAmt"];
                            itsql = itsql + "," + dr["HSNCode"];
                            itsql = itsql + "," + dr["gstin"];
                            itsql = itsql + "," + dr["ewbno"];
                            // Single quotes in the finished row become backticks, including those
                            // inside quoted fields.
                            itsql = itsql.Replace("'", "`");
                            Str_FilePath.WriteLine(itsql);
                        }
                        Str_FilePath.Close();
                    }
                }
                dr.Close();
            }
            catch (Exception ex)
            {
                StackTrace st = new StackTrace(ex, true);
                StackFrame frame = st.GetFrame(0);
                int line = frame.GetFileLineNumber();
                lib.CreateErroLog(ex.Message + " ErrorLine " + line, "EINVOICE_Errlog_" + Convert.ToString(DateTime.Now).Replace(":", ".").Replace("/", "-") + ".txt");
            }
            finally
            {
            }
        }


        /// <summary>
        /// Uses the same layout and query as CreateCSV_SamarthGST, with FTRate also selected.
        /// lSbType decides which of FTRate and the trade rate fills the rate column and which fills
        /// the ptr column.
        /// </summary>
        private void CreateCSV_PRIDARA(string lfilename, string lSmark, string lPicPack, string lAmt, string lSbType)
        {
            string itsql = "";
            try
            {
                mStrsql = "select E.GSTVno as billno,Convert(nvarchar,(E.vdt),103) as billdate,E.srlno as [srno],i.BarCode,i.Name as ItName," + lPicPack + " as pack,c.Shortname as manf ,c.name as companyname,E.Batch as batchno,case when E.Expiry <>'' and E.expiry is not null then '01-'+LEFT(E.expiry,2) + '-20'+RIGHT(E.Expiry,2) else '' End as Expdt ,E.Trate as Rate,E.FTRate,E.Ntrate as Ntrate,E.MRP,convert(decimal(18,2),((E.Qty / i.unit) * E.Trate)) as itemvalue,convert(decimal(18,2),(E.Qty / i.unit)) as qnty,convert(decimal(18,2),(E.Fqty/ i.unit)) as fqty,(isnull(E.hsamt,0.00) + isnull(E.ScmPerAmt,0.00)) as [ScmPerAmt],E.Dis as cd,E.Disamt as disc ,0 as cnno,0 as cnamount,0 as [add]," + lAmt + " as InvNetAmt,'' as [upc] ,Convert(nvarchar,(E.vdt),103) as duedate,E.Trate as ptr,convert(decimal(18,2),isnull(E.SGST,0.00)) as [SGST],convert(decimal(18,2),isnull(E.SGSTAmt,0.00)) as [SGSTAmt] ,convert(decimal(18,2),isnull(E.CGST,0.00)) as [CGST],convert(decimal(18,2),isnull(E.CGSTAmt,0.00)) as [CGSTAmt],convert(decimal(18,2),isnull(E.IGST,0.00)) as [IGST] ,convert(decimal(18,2),isnull(E.IGSTAmt,0.00)) as [IGSTAmt],convert(decimal(18,2),isnull(E.GSTCess,0.00)) as CESSPer,convert(decimal(18,2),isnull(E.GSTCessAmt,0.00)) as CESSAmt ,isnull(E.HSNCode,'') as [HSNCode] ,'" + lObj.gGSTNo + "' as gstin,'' as ewbno  from (" + mTableName + " E inner join Item i on E.Itemc = i.Code) inner join Company c on i.CompCode = c.Code where E.qty+E.fqty > 0 Order By E.Srlno ";
                SqlDataReader dr = sqf.ExecuteDataReader(mStrsql);
                if (dr.HasRows)
                {
                    using (System.IO.StreamWriter Str_FilePath = new System.IO.StreamWriter(lfilename))
                    {
                        itsql = "billno,billdate,srno,itemcode,itemdescription,packing,manf,companyname,batchno,expdt,rate,mrp,itemvalue,qnty,free,scheme,cd,disc,cnno,cnamount,add,netamt,upc,duedate,ptr,sgstper,sgstamt,cgstper,cgstamt,igstper,igstamt,cessper,cessamt,hsncode,gstin,ewbno";
                        Str_FilePath.WriteLine(itsql);
                        while (dr.Read())
                        {
                            itsql = dr["billno"].ToString();
                            itsql = itsql + "," + dr["billdate"];
                            itsql = itsql + "," + dr["srno"];
                            itsql = itsql + "," + dr["BarCode"];
                            itsql = itsql + "," + CsvField(dr["ItName"]);
                            itsql = itsql + "," + dr["pack"];
                            itsql = itsql + "," + CsvField(dr["manf"]);
                            itsql = itsql + "," + CsvField(dr["companyname"]);
                            itsql = itsql + "," + dr["batchno"];
                            itsql = itsql + "," + dr["Expdt"];
                            // When sbtype is anything but 1, rate gets FTRate and ptr gets the
                            // trade rate; when it is 1, the two swap. So Trate 40 and FTRate 38
                            // give rate 38 and ptr 40 when sbtype is 2.
                            if (lSbType != "1") { itsql = itsql + "," + dr["FTRate"]; }
                            else { itsql = itsql + "," + dr["Rate"]; }
                            itsql = itsql + "," + dr["MRP"];
                            itsql = itsql + "," + dr["itemvalue"];
                            itsql = itsql + "," + dr["qnty"];
                            itsql = itsql + "," + dr["fqty"];
                            itsql = itsql + "," + dr["ScmPerAmt"];
                            itsql = itsql + "," + dr["cd"];
                            itsql = itsql + "," + dr["disc"];
                            itsql = itsql + "," + dr["cnno"];
                            itsql = itsql + "," + dr["cnamount"];
                            itsql = itsql + "," + dr["add"];
                            itsql = itsql + "," + dr["InvNetAmt"];
                            itsql = itsql + "," + dr["upc"];
                            itsql = itsql + "," + dr["duedate"];
                            // This mirrors the rate choice above, so the two columns hold both
                            // rates in opposite order.
                            if (lSbType != "1") { itsql = itsql + "," + dr["Rate"]; }
                            else { itsql = itsql + "," + dr["FTRate"]; }
                            itsql = itsql + "," + dr["SGST"];
                            itsql = itsql + "," + dr["SGSTAmt"];
                            itsql = itsql + "," + dr["CGST"];
                            itsql = itsql + "," + dr["CGSTAmt"];
                            itsql = itsql + "," + dr["IGST"];
                            itsql = itsql + "," + dr["IGSTAmt"];
                            itsql = itsql + "," + dr["CESSPer"];
                            itsql = itsql + "," + dr["CESSAmt"];
                            itsql = itsql + "," + dr["HSNCode"];
                            itsql = itsql + "," + dr["gstin"];
                            itsql = itsql + "," + dr["ewbno"];
                            // As in the other writer, single quotes become backticks after the row
                            // is built.
                            itsql = itsql.Replace("'", "`");
                            Str_FilePath.WriteLine(itsql);
                        }
                        Str_FilePath.Close();
                    }
                }
                dr.Close();
            }
            catch (Exception ex)
            {
                StackTrace st = new StackTrace(ex, true);
                StackFrame frame = st.GetFrame(0);
                int line = frame.GetFileLineNumber();
                lib.CreateErroLog(ex.Message + " ErrorLine " + line, "EINVOICE_Errlog_" + Convert.ToString(DateTime.Now).Replace(":", ".").Replace("/", "-") + ".txt");
            }
            finally
            {
            }
        }
    }
}
