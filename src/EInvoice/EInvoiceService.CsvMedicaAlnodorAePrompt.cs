/*
 * Exports the lines of the invoice held in the table named by mTableName to a comma-separated
 * file, in one of four layouts (Medica, AlnodorAICOD, AE, Prompt). Each writer builds its query
 * into the shared field mStrsql, runs it through sqf.ExecuteDataReader, and writes the file only
 * when the reader has rows. Each output row is built column by column in a fixed order, then every
 * apostrophe in the row is turned into a backtick. Quoted text values pass through
 * EscapeSqlLiteral, while lPicPack, lAmt and mTableName are spliced in as raw SQL. Any exception
 * is written to a time-stamped error log rather than rethrown, so callers get no failure signal.
 */
using System;
using System.Configuration.Install;
using System.Data.SqlClient;
using System.Management;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Diagnostics;
using System.IO;
using System.Net.Mail;
using Microsoft.CSharp;
using EInvoice;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;



namespace EInvoice
{
    public partial class EInvoiceService : ServiceBase
    {
        /// <summary>
        /// Writes the Medica layout: one header row of column names, then one row per invoice line.
        /// lAmt is spliced unquoted as the TotInvAmt expression and lPicPack as the pack
        /// expression, so both must already be valid SQL fragments. The same total is repeated on
        /// every line.
        /// </summary>
        void CreateCSV_Medica(string lfilename, string lPicPack, string lAmt)
        {
            string lrow = "";

            try
            {
                // Vendor and customer fields come from lObj and the acm, Master and AcmExtra
                // tables. Expiry stored as MMYY becomes 01-MM-20YY, or an empty string when it is
                // blank or null. Qty and free quantity are divided by the item unit, and
                // convert(int) drops any fraction, so 25 with a unit of 10 writes 2.
                mStrsql = "select '" + EscapeSqlLiteral(lObj.gNickName) + "' as CNick,'" + EscapeSqlLiteral(lObj.gCompName) + "' as Vendor,a.Altercode as CUCode,a.Name as Customer,ar.Name as AreaName,ae.city,ae.pin," +
                    "E.GSTvno,Convert(nvarchar,(E.vdt),103) as vdt ,'' as [Ordno],'' as [Orddt],'' as Transport,0 as Freight,'FALSE' as Paid,'' as LRNO,'' as LRDate,convert(int,a.CrLimitLock) as CreditDays,0 as AD,0 as LS,0 as TX," +
                    lAmt + " as TotInvAmt,0 as CNote,c.Shortname as MfgrNick,c.name as Manufacturer,i.Barcode as PrCode ,i.name as Prname," + lPicPack +
                    " as pack,'SALE' as MyType,'' as MyMode,E.Batch1 as BatchNo,case when E.Expiry<>'' and E.expiry is not null then '01-'+LEFT(E.expiry,2) + '-20'+RIGHT(E.Expiry,2) else '' End as Expdt " +
                    ",convert(int,E.Qty / i.unit) as qty,convert(int,E.Fqty/ i.unit) as fqty,convert(decimal(18,2),(E.ScmPerAmt+E.hsamt)) as SchQtyAdjInAmt,E.Trate as Rate ,E.NetAmt as GrsAmt,E.Trate as PTR,E.MRP,0 as WPPer,0 as OctroiPer,0 as SchRate" +
                    ",E.Scmper,E.Dis as CDPer,0 as TDPer,0 as CSTPer,0 VatPer,E.NetAmt,'' as [Remark] " +
                    ",Case when i.Location='UNSURE' or i.Location ='' then '' else r.Row end as LOCA,Case when i.Location='UNSURE' or i.Location ='' then '' else r.Rack end as LOCN,'FALSE' as KeepWatch " +
                    ",c.Shortname as DivNick,1 as MyTypeId,E.srlno as MyItemNo,i.Prate as PTS,i.Barcode,'" + EscapeSqlLiteral(lObj.gGSTNo) + "' as VGSTIN,a.GSTNo as CGSTIN,E.HSNCode " +
                    ",convert(decimal(18,2),isnull(E.IGST,0.00)) as [IGST] ,convert(decimal(18,2),isnull(E.IGSTAmt,0.00)) as [IGSTAmt],convert(decimal(18,2),isnull(E.CGST,0.00)) as [CGST],convert(decimal(18,2),isnull(E.CGSTAmt,0.00)) as [CGSTAmt],convert(decimal(18,2),isnull(E.SGST,0.00)) as [SGST] " +
                    ",convert(decimal(18,2),isnull(E.SGSTAmt,0.00)) as [SGSTAmt],convert(decimal(18,2),isnull(E.GSTCess,0.00)) as GCCESSPer,convert(decimal(18,2),isnull(E.GSTCessAmt,0.00)) as GCCESSAmt,'' as UR,'' as EWBN,c.Altercode as MCode " +
                    " from (" + mTableName + " E inner join Item i on E.Itemc = i.Code) inner join Company c on i.CompCode = c.Code inner join acm a with(nolock) on a.code=E.Acno and a.Slcd='CL' " +
                    " left join Master ar with(nolock) on a.area=ar.code and ar.slcd='AR' left join AcmExtra ae with(nolock) on ae.Code=a.code and ae.slcd='CL' " +
                    " left join Rack r with(nolock) on (i.Location=r.Rack) where E.qty+E.fqty > 0 Order By r.Row,r.Rack ";

                // The reader is only closed on the normal path further down.
                SqlDataReader myReader = sqf.ExecuteDataReader(mStrsql);

                // With no rows, no file is opened, so an existing file of that name is left as it
                // was.
                if (myReader.HasRows == true)
                {
                    // This StreamWriter constructor creates the file or overwrites an existing
                    // one, so each call replaces the previous export.
                    using (StreamWriter outsw = new StreamWriter(lfilename))
                    {
                        // The header column order must match the order of the concatenations in
                        // the loop below. Several header names differ from the query aliases they
                        // carry, for example Area from AreaName, Free from fqty, SchPer from
                        // Scmper and INetAmt from NetAmt.
                        lrow = "CNick,Vendor,CUCode,Customer,Area,City,PinCode,InvNo,InvDate,OrderNo,OrderDate,Transport,Freight,Paid,LRNo,LRDate,CreditDays,Ad,Ls,Tx,InvAmt,CNote" +
                            ",MfgrNick,Manufacturer,PrCode,ProductDesc,PPack,MyType,MyMode,BatchNo,ExpDate,Qty,Free,SchQtyAdjInAmt,Rate,GrsAmt,PTR,MRP,WPPer,OctroiPer,SchRate,SchPer,CDPer,TDPer,CSTPer,VATPer,INetAmt,Remark" +
                            ",LOCA,LOCN,KeepWatch,DivNick,MyTypeId,MyItemNo,PTS,Barcode,VGSTIN,CGSTIN,HSNCode,IGSTPer,IGSTAmt,CGSTPer,CGSTAmt,SGSTPer,SGSTAmt,GCCESSPer,GCCESSAmt,UR,EWBN,MCode";

                        outsw.WriteLine(lrow);

                        while (myReader.Read())
                        {
                            // A SQL NULL comes back as DBNull.Value, whose ToString is empty, so
                            // NULL columns become empty fields. A misspelled column name throws
                            // IndexOutOfRangeException, which the catch below logs.
                            lrow = myReader["CNick"].ToString();    //CNick
                            lrow = lrow + "," + myReader["Vendor"]?.ToString();        //Vendor
                            lrow = lrow + "," + myReader["CUCode"]?.ToString();    //CUCode
                            lrow = lrow + "," + myReader["Customer"]?.ToString();  //Customer
                            lrow = lrow + "," + myReader["AreaName"]?.ToString();    //Area
                            lrow = lrow + "," + myReader["city"]?.ToString();    //City
                            lrow = lrow + "," + myReader["pin"]?.ToString();    //PinCode
                            lrow = lrow + "," + myReader["GSTvno"].ToString();    //InvNo
                            lrow = lrow + "," + myReader["vdt"]?.ToString();    //InvDate
                            lrow = lrow + "," + myReader["Ordno"]?.ToString();    //OrderNo
                            lrow = lrow + "," + myReader["Orddt"]?.ToString();    //OrderDate
                            lrow = lrow + "," + myReader["Transport"]?.ToString();    //Transport
                            lrow = lrow + "," + myReader["Freight"]?.ToString();    //Freight
                            lrow = lrow + "," + myReader["Paid"]?.ToString();    //Paid
                            lrow = lrow + "," + myReader["LRNO"]?.ToString();    //LRNo
                            lrow = lrow + "," + myReader["LRDate"]?.ToString();    //LRDate
                            lrow = lrow + "," + myReader["CreditDays"]?.ToString();    //CreditDays
                            lrow = lrow + "," + myReader["AD"]?.ToString();    //AD
                            lrow = lrow + "," + myReader["LS"]?.ToString();    //LS
                            lrow = lrow + "," + myReader["TX"]?.ToString();    //TX 
                            lrow = lrow + "," + myReader["TotInvAmt"]?.ToString();    //InvAmt
                            lrow = lrow + "," + myReader["CNote"]?.ToString();    //CNote 
                            lrow = lrow + "," + myReader["MfgrNick"]?.ToString();    //MfgrNick 
                            // Only the manufacturer and product name go through CsvField; every
                            // other column is appended with a plain ToString.
                            lrow = lrow + "," + CsvField(myReader["Manufacturer"]);    //Manufacturer
                            lrow = lrow + "," + myReader["PrCode"]?.ToString();    //PrCode
                            lrow = lrow + "," + CsvField(myReader["Prname"]);
                            lrow = lrow + "," + myReader["pack"]?.ToString();    //pack
                            lrow = lrow + "," + myReader["MyType"]?.ToString();    //MyType
                            lrow = lrow + "," + myReader["MyMode"]?.ToString();    //MyMode
                            lrow = lrow + "," + myReader["BatchNo"]?.ToString();    //BatchNo
                            lrow = lrow + "," + myReader["Expdt"]?.ToString();    //ExpDate
                            lrow = lrow + "," + myReader["qty"]?.ToString();    //Qty
                            lrow = lrow + "," + myReader["fqty"]?.ToString();    //Free
                            // This is ScmPerAmt plus hsamt from the line, rounded to two decimals
                            // in the query.
                            lrow = lrow + "," + myReader["SchQtyAdjInAmt"]?.ToString();    //SchQtyAdjInAmt
                            lrow = lrow + "," + myReader["Rate"]?.ToString();    //Rate
                            lrow = lrow + "," + myReader["GrsAmt"]?.ToString();    //GrsAmt
                            lrow = lrow + "," + myReader["PTR"]?.ToString();    //PTR
                            lrow = lrow + "," + myReader["MRP"]?.ToString();  //MRP
                            lrow = lrow + "," + myReader["WPPer"]?.ToString();    //WPPer
                            lrow = lrow + "," + myReader["OctroiPer"]?.ToString();    //OctroiPer
                            lrow = lrow + "," + myReader["SchRate"]?.ToString(); ;    //SchRate
                            lrow = lrow + "," + myReader["Scmper"]?.ToString(); ;    //SchPer
                            lrow = lrow + "," + myReader["CDPer"]?.ToString();    //CDPer
                            lrow = lrow + "," + myReader["TDPer"]?.ToString();    //TDPer
                            lrow = lrow + "," + myReader["CSTPer"]?.ToString();    //CSTPer
                            lrow = lrow + "," + myReader["VatPer"]?.ToString();    //VATPer
                            lrow = lrow + "," + myReader["NetAmt"]?.ToString();    //INetAmt
                            lrow = lrow + "," + myReader["Remark"]?.ToString();    //Remark
                            // This column is empty when the item Location is UNSURE or blank,
                            // otherwise it holds the rack's Row.
                            lrow = lrow + "," + myReader["LOCA"]?.ToString();    //LOCA
                            lrow = lrow + "," + myReader["LOCN"]?.ToString();    //LOCN
                            lrow = lrow + "," + myReader["KeepWatch"]?.ToString();    //KeepWatch
                            lrow = lrow + "," + myReader["DivNick"]?.ToString();    //DivNick
                            lrow = lrow + "," + myReader["MyTypeId"]?.ToString();    //MyTypeId
                            lrow = lrow + "," + myReader["MyItemNo"]?.ToString();    //MyItemNo
                            lrow = lrow + "," + myReader["PTS"]?.ToString();    //PTS
                            lrow = lrow + "," + myReader["Barcode"]?.ToString();    //Barcode
                            lrow = lrow + "," + myReader["VGSTIN"]?.ToString();    //VGSTIN
                            lrow = lrow + "," + myReader["CGSTIN"]?.ToString();    //CGSTIN
                            lrow = lrow + "," + myReader["HSNCode"]?.ToString();    //HSNCode
                            lrow = lrow + "," + myReader["IGST"]?.ToString();    //IGSTPer
                            lrow = lrow + "," + myReader["IGSTAmt"]?.ToString();    //IGSTAmt
                            lrow = lrow + "," + myReader["CGST"]?.ToString();    //CGSTPer
                            lrow = lrow + "," + myReader["CGSTAmt"]?.ToString();    //CGSTAmt
                            lrow = lrow + "," + myReader["SGST"]?.ToString();    //SGSTPer
                            lrow = lrow + "," + myReader["SGSTAmt"]?.ToString();    //SGSTAmt
                            lrow = lrow + "," + myReader["GCCESSPer"]?.ToString();    //GCCESSPer
                            lrow = lrow + "," + myReader["GCCESSAmt"]?.ToString();    //GCCESSAmt
                            lrow = lrow + "," + myReader["UR"]?.ToString();    //UR
                            lrow = lrow + "," + myReader["EWBN"]?.ToString();    //EWBN
                            lrow = lrow + "," + myReader["MCode"]?.ToString();    //MCode

                            // The replacement runs on the whole assembled row, so an apostrophe in
                            // any field, including the name fields, is written as a backtick.
                            lrow = lrow.Replace("'", "`");

                            outsw.WriteLine(lrow);
                        }
                        outsw.Close();
                    }
                }
                // When the reader has no rows, this is the only cleanup, and no output is
                // produced.
                myReader.Close();
            }
            catch (Exception ex)
            {

                // Passing true asks for file and line information. Frame 0 is the method where the
                // exception was thrown.
                System.Diagnostics.StackTrace stackTrace = new StackTrace(ex, true);
                StackFrame stackFrame = stackTrace.GetFrame(0);
                // GetFileLineNumber returns 0 when no debug symbols are available, so the log may
                // show ErrorLine 0.
                int lLineNumber = stackFrame.GetFileLineNumber();
                // The log file name embeds the current time from Convert.ToString(DateTime.Now),
                // with ':' replaced by '.' and '/' by '-', so 12:30:05 becomes 12.30.05. Errors
                // logged in different seconds therefore land in different files.
                lib.CreateErroLog(ex.Message + " ErrorLine " + lLineNumber.ToString(), "EINVOICE_Errlog_" + Convert.ToString(DateTime.Now).Replace(":", ".").Replace("/", "-") + ".txt");
            }
            finally
            { }
        }
        /// <summary>
        /// Builds the AlnodorAICOD file: one "H" header row followed by one "T" row per invoice
        /// line. lSuppcode, lCustName and lCustAltercode are received but not read in this method.
        /// </summary>
        void CreateCSV_AlnodorAICOD(string lfilename, string lSmark, string lSuppcode, string lCustName, string lCustAltercode, string lPicPack, string lSbtype, string lState, string ldate)
        {
            string lrow = "";

            try
            {
                // Style 103 gives dd/mm/yyyy, so Invday is its first two characters, InvMonth is
                // characters 4–5 and Invyear is the last four. Expiry MMYY becomes 1MM20YY here.
                // The cgst, sgst and igst rates come from the Item master, with NULL mapped to 0.
                mStrsql = "select '" + EscapeSqlLiteral(lObj.gBranch) + "' as BranchCode,'" + EscapeSqlLiteral(lObj.gCompName) + "' as BranchName,'" + EscapeSqlLiteral(lSmark) + "' as vno,replace(Convert(nvarchar,(E.vdt),103),'-','') as vdt,c.Name as CompName,E.Itemc,i.BarCode,i.Name as ItName," + lPicPack + " as pack,E.Batch1,case when E.Expiry <>'' and E.expiry is not null then '1'+LEFT(E.expiry,2) + '20'+RIGHT(E.Expiry,2) else '' End  as  Expiry,E.Qty / i.unit as qty,E.Fqty/ i.unit as fqty,E.HalfP,E.FTRate,E.Trate,E.MRP,E.Dis,E.Excise,E.Tax,E.AdnlVat,E.NetAmt,E.LocalCent, E.Scm1,E.Scm2,E.Scmper,left(Convert(nvarchar,(E.vdt),103),2) as Invday,right(left(Convert(nvarchar,(E.vdt),103),5),2) as InvMonth, right(Convert(nvarchar,(E.vdt),103),4) as Invyear,'1' as Expday,left(E.Expiry,2) as ExpMonth,right(E.Expiry,2) as Expyear,(select convert(decimal(18,2),round(sum(netamt+taxamt),0)) from " + mTableName + ") as TotInvAmt,i.hsncode,case when i.cgst is null then 0 else i.cgst end as cgst,case when i.sgst is null then 0 else i.sgst end as sgst ,case when i.igst is null then 0 else i.igst end as igst,GSTvno,E.SgstAmt,E.CgstAmt,E.IgstAmt," +
                    "case when E.Expiry<>'' and E.expiry is not null then '01-'+LEFT(E.expiry,2) + '-20'+RIGHT(E.Expiry,2) else '' End as Expdt,i.CompUPC,i.compcode,E.scmperamt,E.disamt from (" + mTableName + " E inner join Item i on E.Itemc = i.Code) inner join Company c on i.CompCode = c.Code where E.qty+E.fqty > 0 Order By E.Srlno";

                SqlDataReader myReader = sqf.ExecuteDataReader(mStrsql);

                // No file is created when the invoice has no lines with a positive quantity.
                if (myReader.HasRows == true)
                {
                    using (StreamWriter outsw = new StreamWriter(lfilename))
                    {

                        // The header carries the fixed version 1.0, the sale mark and the caller's
                        // ldate. After a run of empty fields comes lState followed by a space and
                        // two more empty fields. This row is written as is, without the apostrophe
                        // replacement applied to the T rows.
                        lrow = "H,1.0," + lSmark + "," + ldate + ",,,,,,,,,," + lState + " ,,";
                        outsw.WriteLine(lrow);

                        while (myReader.Read())
                        {
                            lrow = "T";
                            // BranchCode and BranchName are the constants from lObj that the query
                            // selected, so they repeat unchanged on every T row.
                            lrow = lrow + "," + myReader["BranchCode"]?.ToString();    //Customer Code
                            lrow = lrow + "," + CsvField(myReader["BranchName"]);    //Customer Name
                            // Barcode is taken from the item's CompUPC, not from i.BarCode.
                            lrow = lrow + "," + myReader["CompUPC"]?.ToString();  //Barcode
                            lrow = lrow + "," + myReader["Itemc"]?.ToString();    //Prcode
                            lrow = lrow + "," + CsvField(myReader["ItName"]);    //ProductDesc
                            lrow = lrow + "," + myReader["pack"]?.ToString();    //pack
                            lrow = lrow + "," + CsvField(myReader["CompName"]);    //Company
                            lrow = lrow + "," + myReader["Batch1"].ToString();    //BatchNo
                            // This is the 1MM20YY form built in the query, or empty when the
                            // expiry is blank or null.
                            lrow = lrow + "," + myReader["Expiry"]?.ToString();    //Expiry
                            lrow = lrow + "," + myReader["FTRate"]?.ToString();    //PTR
                            lrow = lrow + "," + myReader["Trate"]?.ToString();    //PTS
                            lrow = lrow + "," + myReader["MRP"]?.ToString();    //MRP
                            // Empty placeholders keep the positions of later columns fixed; adding
                            // or removing one shifts every field after it.
                            lrow = lrow + ",";    //WPPer
                            lrow = lrow + ",";    //OctroiPer
                            lrow = lrow + "," + myReader["qty"]?.ToString();    //Qty
                            lrow = lrow + "," + myReader["fqty"]?.ToString();  //Free
                            lrow = lrow + "," + myReader["Dis"]?.ToString();  //DiscountRate
                            lrow = lrow + "," + myReader["Disamt"]?.ToString();    //DiscountAmt
                            lrow = lrow + "," + myReader["Scmper"]?.ToString();    //SC
                            lrow = lrow + "," + myReader["Scmperamt"]?.ToString();    //SCamt
                            lrow = lrow + "," + myReader["NetAmt"]?.ToString();    //IeffectiveAmount
                            // The rate comes from the item master (NULL becomes 0), while the
                            // amount on the next line comes from the invoice line itself.
                            lrow = lrow + "," + myReader["cgst"]?.ToString();    //CGST
                            lrow = lrow + "," + myReader["CgstAmt"]?.ToString();    //CGSTAmount
                            lrow = lrow + "," + myReader["sgst"]?.ToString();    //SGST
                            lrow = lrow + "," + myReader["SgstAmt"]?.ToString();    //SGSTAmount
                            lrow = lrow + "," + myReader["igst"]?.ToString();    //IGSTPer	
                            lrow = lrow + "," + myReader["IgstAmt"]?.ToString();    //IGSTAmount
                            // Cess is not exported in this layout, so both cess columns stay
                            // empty.
                            lrow = lrow + "," ;    //CessPer
                            lrow = lrow + "," ;    //CessAmt
                            lrow = lrow + "," + myReader["hsncode"]?.ToString();    //HSNCode
                            // Each T row has its apostrophes replaced with backticks before it is
                            // written.
                            lrow = lrow.Replace("'", "`");

                            outsw.WriteLine(lrow);
                        }
                        outsw.Close();
                    }
                }
                myReader.Close();
            }
            catch (Exception ex)
            {

                System.Diagnostics.StackTrace stackTrace = new StackTrace(ex, true);
                StackFrame stackFrame = stackTrace.GetFrame(0);
                int lLineNumber = stackFrame.GetFileLineNumber();
                lib.CreateErroLog(ex.Message + " ErrorLine " + lLineNumber.ToString(), "EINVOICE_Errlog_" + Convert.ToString(DateTime.Now).Replace(":", ".").Replace("/", "-") + ".txt");
            }
            finally
            { }
        }
        /// <summary>
        /// Writes the AE layout: an H row built from the invoice header in Salepurchase1, T rows
        /// from the invoice lines, and an F row with the header totals. The header is found by
        /// lVtype, lVdt and lVno, and its date and state code overwrite the ldate and lState
        /// parameters when a match exists.
        /// </summary>
        void CreateCSV_AE(string lfilename, string lSmark, string lState, string ldate, string lPicPack, string lVdt, string lVno,string lVtype)
        {
            // These hold the last header row read by the first query and stay empty when no header
            // matches.
            string lrow = "",lname="", lAltercode = "", lMobile = "", lAddress = "", lAddress1 = "", lAddress2 = "";
            SqlDataReader myReader;
            string lSalesman = "";
            // These totals feed the F row and stay 0 when no header row matches.
            double lTotAmt = 0, lTotDisamt = 0, lTotTaxAmt = 0;

            try
            {
                // The invoice header is matched on voucher type, date and number, with lVdt
                // compared as a quoted literal. The salesman join is a left join, so a header with
                // no 'SM' master still matches, and its salesman is empty.
                mStrsql = "Select s.gstvno,replace(Convert(nvarchar,(s.vdt),103),'-','') as vdt, Acm.Name,Acm.altercode ,s.amt,s.disamtit,s.Taxamt,m.name as salesman,acm.mobile,acm.gstno,acm.address,acm.address1,acm.address2,acm.statecode  from Acm with (nolock) " +
                    " inner join Salepurchase1 s with (nolock) on Acm.Code = s.Acno and Acm.Slcd = s.Slcd " +
                    " left join master m with(nolock) on m.code = s.sman and m.slcd = 'SM' where s.Vtyp = '" + EscapeSqlLiteral(lVtype) + "' and s.vdt = '" + EscapeSqlLiteral(lVdt) + "' and s.Vno = '" + EscapeSqlLiteral(lVno) + "'";

                // The same variable is reused for the second query below, so this reader must be
                // closed before that query runs.
                myReader = sqf.ExecuteDataReader(mStrsql);

                if (myReader.HasRows == true)
                {
                    // If several header rows match, each one overwrites the previous values, and
                    // the last row read wins.
                    while (myReader.Read())
                    {
                        lname = myReader["Name"].ToString();
                        ldate = myReader["vdt"].ToString();
                        lAltercode = myReader["altercode"].ToString();
                        lTotAmt = Convert.ToDouble( myReader["Amt"]);
                        lTotDisamt = Convert.ToDouble(myReader["DisAmtIt"]);
                        lTotTaxAmt = Convert.ToDouble(myReader["TaxAmt"]);
                        lSalesman = myReader["SalesMan"].ToString();
                        lMobile = myReader["Mobile"].ToString();
                        lAddress = myReader["address"].ToString();
                        lAddress1 = myReader["Address1"].ToString();
                        lAddress2 = myReader["address2"].ToString();
                        // This replaces the caller's lState with the header's statecode.
                        lState = myReader["statecode"].ToString();
                    }
                }
                // This reader must be closed before the second query reuses the variable.
                myReader.Close();

                // Strips '-' and '/' from the date, so a style-103 value dd/mm/yyyy becomes
                // ddmmyyyy. The parameter value goes through the same stripping when no header was
                // found.
                ldate = ldate.Replace("-", "").Replace("/","");

                // gst is the sum of the CGST, SGST and IGST rates. TotInvAmt is converted to
                // decimal(18,0), which rounds the whole-table sum of netamt plus taxamt, so
                // 1234.56 becomes 1235.
                mStrsql = "Select Company.altercode as CompCode, Company.Name as CompName,i.Name as ItName,i.BarCode,  " + lPicPack + " as pack,E.Itemc,E.Batch1," +
                    "case when E.Expiry <>'' and E.expiry is not null then '1'+LEFT(E.expiry,2) + '20'+RIGHT(E.Expiry,2) else '' End  as Expiry,E.Qty / i.unit as qty,E.Fqty/ i.unit as fqty,E.HalfP,  " +
                    "E.Trate,E.MRP,E.FTRate,E.Dis,E.Excise,E.Tax,E.AdnlVat,E.NetAmt,E.LocalCent,E.Scm1,  " +
                    "E.Scm2,E.Scmperamt,i.escode,E.hsncode,E.CGST,E.SGST,E.IGST,(E.CGST + E.SGST + E.IGST) as gst,E.SGSTAMT,E.CGSTAMT,E.disamt,E.NTrate,i.srate,i.barcode,  " +
                    "(select convert(decimal(18,0),sum(netamt+taxamt)) as lInvAmt from " + mTableName + ") as TotInvAmt , a.name as suppname  from (" + mTableName + " E with (nolock)  " +
                    "inner join Item i with(nolock) on E.Itemc = i.Code)  " +
                    "inner join Company with(nolock)  on i.CompCode = Company.Code  " +
                    "inner join fifo f with(nolock) on f.psrlno = e.psrlno  " +
                    "inner join acm a with(nolock) on a.code = f.acno where E.qty+E.fqty > 0 Order By E.Srlno ";

                // Output is produced only if this second query returns rows; an invoice header
                // with no qualifying lines writes nothing.
                myReader = sqf.ExecuteDataReader(mStrsql);

                if (myReader.HasRows == true)
                {
                    using (StreamWriter outsw = new StreamWriter(lfilename))
                    {
                        // H-row fields are positional. The stripped ldate is repeated in several
                        // date slots, and single-space fields are written as they stand.
                        lrow = "H";
                        lrow = lrow + ",1";
                        lrow = lrow + "," + lSmark;
                        lrow = lrow + "," +ldate;
                        lrow = lrow + ",";
                        lrow = lrow + "," + ldate;
                        lrow = lrow + ",";
                        lrow = lrow + ",1";
                        lrow = lrow + ", ";
                        lrow = lrow + "," + ldate;
                        lrow = lrow + ", "; 
                        lrow = lrow + ", "; 
                        lrow = lrow + "," + ldate;
                        lrow = lrow + "," + lState;
                        lrow = lrow + ",0";
                        lrow = lrow + ",0";
                        lrow = lrow + ", ";
                        lrow = lrow + ",0";
                        lrow = lrow + ",";
                        lrow = lrow + ", ";
                        lrow = lrow + ",";
                        lrow = lrow + ",";
                        // This is the salesman name from the header's left join, empty when the
                        // sale has no 'SM' master match.
                        lrow = lrow + "," + lSalesman ;
                        lrow = lrow + ", ";
                        lrow = lrow + ", ";
                        lrow = lrow + ", ";//FormatType
                        lrow = lrow + ",S";//InvSrl
                        lrow = lrow + ",";//Remarks
                        lrow = lrow + "," + lAltercode ;
                        lrow = lrow + ", " ;//TransportID
                        lrow = lrow + "," + lname ;//PartyName
                        lrow = lrow + "," + lMobile ;//ContactNumber
                        lrow = lrow + ",";//ContactPerson
                        lrow = lrow + ",";//ContactPersonNumber
                        lrow = lrow + ",";//ContactPersonEmail
                        // DeliveryState M and Deliveryplaceofsupply 2 are fixed constants, not
                        // read from the invoice.
                        lrow = lrow + ",M";//DeliveryState
                        lrow = lrow + ",2";//Deliveryplaceofsupply
                        lrow = lrow + "," + lAddress;//DeliveryAddress1
                        lrow = lrow + "," + lAddress1;//DeliveryAddress2
                        lrow = lrow + "," + lAddress2;//DeliveryAddress3
                        // One literal fills the seven trailing header fields named in the comment.
                        lrow = lrow + ",0,0,,0,,,"; //CashDiscountPercent,ExtraDiscount,BankReceiptType,LRCharges,Vehicleno,LRNumber,MultipleOrdernumber
                        // Replacing apostrophes here keeps names and addresses from the account
                        // record without apostrophes in the written H row.
                        lrow = lrow.Replace("'", "`");
                        outsw.WriteLine(lrow);

                        // Each T row keeps a fixed column count; the bare commas are empty
                        // positions the layout expects.
                        while (myReader.Read())
                        {
                            lrow = "T";
                            lrow = lrow + "," + myReader["CompCode"]?.ToString();
                            lrow = lrow + "," + CsvField(myReader["CompName"]);
                            lrow = lrow + "," + myReader["Barcode"]?.ToString();  //Barcode
                            lrow = lrow + ",";
                            lrow = lrow + "," + CsvField(myReader["ItName"]);
                            lrow = lrow + "," + myReader["pack"]?.ToString();
                            lrow = lrow + ",";
                            lrow = lrow + "," + myReader["Batch1"].ToString();
                            lrow = lrow + "," + myReader["Expiry"]?.ToString();
                            lrow = lrow + ",";
                            lrow = lrow + ",";
                            // This is the combined GST rate computed in the query.
                            lrow = lrow + "," + myReader["gst"]?.ToString();
                            // FTRate fills two consecutive rate columns.
                            lrow = lrow + "," + myReader["FTRate"]?.ToString();
                            lrow = lrow + "," + myReader["FTRate"]?.ToString();
                            lrow = lrow + ",";
                            lrow = lrow + "," + myReader["MRP"]?.ToString();
                            lrow = lrow + ",";
                            lrow = lrow + ",0";
                            lrow = lrow + ",";
                            lrow = lrow + "," + myReader["qty"]?.ToString();
                            lrow = lrow + "," + myReader["fqty"]?.ToString();
                            lrow = lrow + "," + myReader["Dis"]?.ToString();
                            lrow = lrow + "," + myReader["Disamt"]?.ToString();
                            lrow = lrow + ",0";
                            lrow = lrow + "," + myReader["NetAmt"]?.ToString();
                            lrow = lrow + "," + myReader["cgstAmt"]?.ToString();
                            lrow = lrow + ",0";
                            lrow = lrow + ",0";
                            lrow = lrow + ",G";
                            lrow = lrow + ",0";
                            lrow = lrow + ",0";
                            lrow = lrow + ",0";
                            lrow = lrow + ",0";
                            lrow = lrow + ",";
                            lrow = lrow + ",";
                            lrow = lrow + ",";
                            lrow = lrow + ",";
                            lrow = lrow + "," + myReader["hsncode"]?.ToString();    //HSNCode
                            lrow = lrow + "," + CsvField(myReader["ItName"]);    //ProductDesc
                            lrow = lrow + "," + myReader["pack"]?.ToString();    //PackName
                            // Burokrate is taken from the item master's srate, not from the
                            // invoice line.
                            lrow = lrow + "," + myReader["SRate"]?.ToString();    //Burokrate
                            lrow = lrow + ",0"; ;    //BurokTax
                            lrow = lrow + ",0";    //BurokTaxAmount
                            lrow = lrow + ",0";    //ProductTDS
                            lrow = lrow + ",,";
                            lrow = lrow.Replace("'", "`");

                            outsw.WriteLine(lrow);
                        }

                        // The F row follows all T rows and uses the header totals read by the
                        // first query, not a sum of the exported lines.
                        lrow = "F";
                        // double.ToString uses the current culture, so the number format follows
                        // the machine's regional settings.
                        lrow = lrow + "," + lTotAmt.ToString();
                        lrow = lrow + "," + lTotDisamt.ToString();
                        lrow = lrow + ",0";    //extradiscount
                        lrow = lrow + ",0";    //freight
                        lrow = lrow + ",0";    //roundoff
                        lrow = lrow + ",0"; ;    //cashdiscountamt
                        lrow = lrow + ",0";    //freightamt
                        lrow = lrow + ",0";    //extradiscountamount
                        lrow = lrow + "," + lTotTaxAmt.ToString();
                        // This literal pads the footer with a long run of empty fields so its
                        // width matches the layout.
                        lrow = lrow + ",,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,,";
                        lrow = lrow.Replace("'", "`");

                        outsw.WriteLine(lrow);
                        outsw.Close();
                    }
                }
                // This closes the line reader, which is the second reader opened in this method.
                myReader.Close();
            }
            catch (Exception ex)
            {
                // The error handling and log naming are the same as in the other writers.
                System.Diagnostics.StackTrace stackTrace = new StackTrace(ex, true);
                StackFrame stackFrame = stackTrace.GetFrame(0);
                int lLineNumber = stackFrame.GetFileLineNumber();
                lib.CreateErroLog(ex.Message + " ErrorLine " + lLineNumber.ToString(), "EINVOICE_Errlog_" + Convert.ToString(DateTime.Now).Replace(":", ".").Replace("/", "-") + ".txt");
            }
            finally
            { }
        }
        /// <summary>
        /// Writes the Prompt layout: a header row of column names, then one row per invoice line.
        /// Customer code and name come from the lacno and lCustName arguments rather than from the
        /// query. lSuppcode and lCustAltercode are not read.
        /// </summary>
        void CreateCSVPrompt(string lfilename, string lSmark, string lSuppcode, string lCustName, string lCustAltercode, string lacno, string lPicPack)
        {
            string lrow = "";

            try
            {
                // Style 102 renders yyyy.mm.dd, and removing the dots gives yyyymmdd. Expiry here
                // is MM20YY with no blank check, and SQL Server's default NULL concatenation makes
                // a NULL expiry yield NULL, written as an empty field. GstCess is the item's cess
                // rate, with NULL mapped to 0.
                mStrsql = "select E.Srlno as Sr,'" + EscapeSqlLiteral(lSmark) + "' as vno,replace(Convert(nvarchar,(E.vdt),102),'.','') as vdt,c.Name as CompName,E.Itemc,i.BarCode,i.Name as ItName," + lPicPack + " as pack,E.Batch1, LEFT(E.expiry,2) + '20'+RIGHT(E.Expiry,2) as  Expiry,E.Qty / i.unit as qty,E.Fqty/ i.unit as fqty,E.HalfP,E.FTRate,E.Trate,E.MRP,E.Dis,E.Excise,E.Tax,E.AdnlVat,E.NetAmt,E.LocalCent, E.Scm1,E.Scm2,E.Scmper,left(Convert(nvarchar,(E.vdt),103),2) as Invday,right(left(Convert(nvarchar,(E.vdt),103),5),2) as InvMonth, right(Convert(nvarchar,(E.vdt),103),4) as Invyear,'1' as Expday,left(E.Expiry,2) as ExpMonth,right(E.Expiry,2) as Expyear,(select convert(decimal(18,2),round(sum(netamt+taxamt),0)) from " + mTableName + ") as TotInvAmt,i.hsncode,case when i.cgst is null then 0 else i.cgst end as cgst,case when i.sgst is null then 0 else i.sgst end as sgst ,case when i.igst is null then 0 else i.igst end as igst,case when i.gstcess is null then 0 else i.gstcess end as GstCess,GSTvno,E.SgstAmt,E.CgstAmt,E.IgstAmt,e.GstCessAmt," +
                    "case when E.Expiry<>'' and E.expiry is not null then '01-'+LEFT(E.expiry,2) + '-20'+RIGHT(E.Expiry,2) else '' End as Expdt,i.CompUPC,i.compcode,E.scmperamt,E.disamt from (" + mTableName + " E inner join Item i on E.Itemc = i.Code) inner join Company c on i.CompCode = c.Code where E.qty+E.fqty > 0 Order By E.Srlno";

                SqlDataReader myReader = sqf.ExecuteDataReader(mStrsql);

                if (myReader.HasRows == true)
                {
                    using (StreamWriter outsw = new StreamWriter(lfilename))
                    {
                        // The header names must stay in step with the order of the concatenations
                        // in the loop below.
                        lrow = "Sr,CustomerCode, Customer, Invoice#, InvoiceDate, ProductCode,Product, PACK, Company, MRP,Batch, Expiry,Qty,Free,Rate,Amount,CashDiscount%,ProductDiscount%,ProductDiscount,ExtraScheme%,ExtraScheme,TaxableAmount,SGST,SGSTAmount,CGST,CGSTAmount,IGST,IGSTAmount,Cess,CessAmount,PTR,PTS,HSN,Type,BillAmount";
                        outsw.WriteLine(lrow);

                        while (myReader.Read())
                        {
                            lrow = myReader["Sr"].ToString();    //Sr
                            // The same caller-supplied code and name are repeated on every line.
                            lrow = lrow + "," + lacno;    //Customer Code
                            lrow = lrow + "," + lCustName;    //Customer Name
                            lrow = lrow + "," + myReader["GSTvno"]?.ToString();    //InvoiceNo
                            // This is the yyyymmdd form built in the query.
                            lrow = lrow + "," + myReader["Vdt"]?.ToString();    //InvoiceDate
                            lrow = lrow + "," + myReader["Itemc"]?.ToString();  //ProductCODE
                            lrow = lrow + "," + CsvField(myReader["ItName"]);    //product
                            lrow = lrow + "," + myReader["pack"]?.ToString();    //pack
                            lrow = lrow + "," + CsvField(myReader["CompName"]);    //CompanyName	
                            lrow = lrow + "," + myReader["MRP"]?.ToString();    //MRP
                            lrow = lrow + "," + myReader["Batch1"].ToString();    //Batch
                            // This is the MM20YY form built in the query.
                            lrow = lrow + "," + myReader["Expiry"]?.ToString();    //Expiry
                            lrow = lrow + "," + myReader["qty"]?.ToString();    //Qty
                            lrow = lrow + "," + myReader["fqty"]?.ToString();  //free
                            // The rate column takes FTRate, and Amount on the next line takes the
                            // line's NetAmt.
                            lrow = lrow + "," + myReader["FTRate"]?.ToString();  //rate
                            lrow = lrow + "," + myReader["NetAmt"]?.ToString();    //Amount
                            // The discount, scheme and, further down, PTR and PTS columns are
                            // written as constant 0.
                            lrow = lrow + ",0";    //CashDiscount%
                            lrow = lrow + ",0";    //ProductDiscount%
                            lrow = lrow + ",0";    //ProductDiscoun
                            lrow = lrow + ",0";    //ExtraScheme%
                            lrow = lrow + ",0";    //ExtraScheme
                            // TaxableAmount repeats NetAmt, so it always equals the Amount column.
                            lrow = lrow + "," + myReader["NetAmt"]?.ToString();    //TaxableAmount	
                            lrow = lrow + "," + myReader["sgst"]?.ToString();    //SGST
                            lrow = lrow + "," + myReader["SgstAmt"]?.ToString();    //SGSTAmount
                            lrow = lrow + "," + myReader["cgst"]?.ToString();    //CGST
                            lrow = lrow + "," + myReader["cgstAmt"]?.ToString();    //CGSTAmoun	
                            lrow = lrow + "," + myReader["igst"]?.ToString();    //IGST
                            lrow = lrow + "," + myReader["IgstAmt"]?.ToString();    //IGSTAmount
                            lrow = lrow + "," + myReader["GstCess"]?.ToString();    //Cess
                            lrow = lrow + "," + myReader["GstCessAmt"]?.ToString();    //CessAmount
                            lrow = lrow + ",0";    //PTR
                            lrow = lrow + ",0";    //PTS
                            lrow = lrow + "," + myReader["hsncode"]?.ToString();  //HSN
                            lrow = lrow + ",";    //Type
                            // This is the invoice total rounded to a whole number with two
                            // decimals, identical on every row.
                            lrow = lrow + "," + myReader["TotInvAmt"]?.ToString();    //BillAmount	

                            // This apostrophe replacement also covers the lCustName and lacno
                            // arguments appended above.
                            lrow = lrow.Replace("'", "`");

                            outsw.WriteLine(lrow);
                        }
                        outsw.Close();
                    }
                }
                myReader.Close();
            }
            catch (Exception ex)
            {

                // The error handling and log naming are the same as in the other writers.
                System.Diagnostics.StackTrace stackTrace = new StackTrace(ex, true);
                StackFrame stackFrame = stackTrace.GetFrame(0);
                int lLineNumber = stackFrame.GetFileLineNumber();
                lib.CreateErroLog(ex.Message + " ErrorLine " + lLineNumber.ToString(), "EINVOICE_Errlog_" + Convert.ToString(DateTime.Now).Replace(":", ".").Replace("/", "-") + ".txt");
            }
            finally
            { }
        }

        /// <summary>
        /// Prepares a value for embedding inside a single-quoted SQL literal.
        /// </summary>
        private static string EscapeSqlLiteral(object value)
        {
            // Convert.ToString turns null into an empty string. Doubling each quote turns a'b into
            // a''b, which SQL Server reads back as a'b.
            return Convert.ToString(value).Replace("'", "''");
        }
    }
}
