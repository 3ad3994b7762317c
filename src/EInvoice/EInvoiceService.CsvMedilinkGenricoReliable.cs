/*
 * Builds CSV exports from the working table named by mTableName: each export method runs one
 * SELECT joining that table to Item and Company (the third export also to fifo), then writes a
 * header and one comma-separated line per returned row to lfilename. The four exports differ only
 * in column layout and in which values they derive in SQL or fix as constants. mTableName must
 * already name a populated table, because every query reads it directly. A query with no rows
 * writes no file at all. Exceptions are written to a timestamped error log and are not rethrown,
 * so callers cannot tell from the call whether a file was produced.
 */
using EInvoiceService.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Configuration.Install;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.ServiceProcess;

namespace EInvoice
{
    public partial class EInvoiceService : ServiceBase
    {
        /// <summary>
        /// Static, so these values are shared by every instance of the service class rather than
        /// held per object.
        /// </summary>
        public static string mTmpUploadEInv = "";
        public static string mTmpUploadBuyer = "";
        public static string mTmpUploadItemsEINVOICE = "";
        public static string mTmpUploadItemsVatEINVOICE = "";

        public static string mStrResponse = "";
        public static string mGSTNo = "";
        /// <summary>
        /// Each export method stores its SELECT text here before running it, and the general
        /// export's error handler appends it to the log entry.
        /// </summary>
        public static string mStrsql = "";
        public static int mStatusCode = 0;
        /// <summary>
        /// ConfigurationManager.AppSettings returns null for a missing key, so the built-in address
        /// applies only when the key is absent; a key present with an empty value yields an empty
        /// string.
        /// </summary>
        public static string mUrl_EINVOICESuperTax = System.Configuration.ConfigurationManager.AppSettings["mUrl_EINVOICESuperTax"] ?? "https://asp3.supertaxgst.in/api/integration/einvoices/v1.01/sales/save";
        public static string mUrl_EINVOICEGSTCAFFE = System.Configuration.ConfigurationManager.AppSettings["mUrl_EINVOICEGSTCAFFE"] ?? "https://api.mygstcafe.com/einvoice/api/v1/generateirn";

        /// <summary>
        /// Same pattern as above: the app setting wins whenever the key exists, and the literal is
        /// used only when it does not.
        /// </summary>
        public static string mUrl_EINVOICE = System.Configuration.ConfigurationManager.AppSettings["mUrl_EINVOICE"] ?? "https://api-einv.cleartax.in/v2/eInvoice/generate";
        public static string mServiceName = "";
        /// <summary>
        /// A .NET custom date format: two-digit day, abbreviated month name and four-digit year,
        /// joined by hyphens.
        /// </summary>
        public static string mDtFormat = "dd-MMM-yyyy";

        /// <summary>
        /// Writes a 48-column layout in which invoice-level fields are repeated on every item line.
        /// lacno and lCustName fill the first two columns. lSbtype chooses the rate written under
        /// RetPrice.
        /// </summary>
        private void CreateCSVMEDILINK(string lfilename, string lSmark, string lSuppcode, string lCustName, string lCustAltercode, string lacno, string lPicPack, string lSbtype)
        {
            string datastring = "";

            try
            {
                // Single quotes in lSmark are doubled so the value stays one SQL string literal;
                // null becomes empty. An Expiry such as 0326 yields Expiry 032026 and Expdt
                // 01-03-2026. TotInvAmt sums netamt+taxamt over the whole table and rounds to
                // whole units, so 1234.56 becomes 1235.00 on every row. Null GST rates from Item
                // become 0, and rows whose qty plus free qty is not positive are excluded.
                mStrsql = "select E.Srlno as Sr,i.ItCase as ItCase,'" + (lSmark ?? "").Replace("'", "''") + "' as vno,substring(convert(varchar,E.vdt,105),0,11) as vdt,c.Name as CompName,E.Itemc,i.BarCode,i.Name as ItName," + lPicPack + " as pack,E.Batch1, LEFT(E.expiry,2) + '20'+RIGHT(E.Expiry,2) as  Expiry," +
                "E.Qty / i.unit as qty,E.Fqty/ i.unit as fqty,E.HalfP,E.FTRate,E.Trate,E.MRP,E.Dis,E.Excise,E.Tax,E.AdnlVat,E.NetAmt,E.LocalCent, E.Scm1,E.Scm2,E.Scmper," +
                "left(Convert(nvarchar,(E.vdt),103),2) as Invday,right(left(Convert(nvarchar,(E.vdt),103),5),2) as InvMonth, right(Convert(nvarchar,(E.vdt),103),4) as Invyear,'1' as Expday," +
                "left(E.Expiry,2) as ExpMonth,right(E.Expiry,2) as Expyear,(select convert(decimal(18,2),round(sum(netamt+taxamt),0)) from " + mTableName + ") as TotInvAmt,i.hsncode,case when i.cgst is null then 0 else i.cgst end as cgst," +
                "case when i.sgst is null then 0 else i.sgst end as sgst ,case when i.igst is null then 0 else i.igst end as igst,case when i.gstcess is null then 0 else i.gstcess end as GstCess,GSTvno,E.SgstAmt,E.CgstAmt,E.IgstAmt,e.GstCessAmt," +
                "case when E.Expiry<>'' and E.expiry is not null then '01-'+LEFT(E.expiry,2) + '-20'+RIGHT(E.Expiry,2) else '' End as Expdt,i.CompUPC,i.compcode,E.scmperamt,E.disamt from (" + mTableName + " E inner join Item i on E.Itemc = i.Code) " +
                "inner join Company c on i.CompCode = c.Code where E.qty+E.fqty > 0 Order By E.Srlno";

                SqlDataReader lrssql = sqf.ExecuteDataReader(mStrsql);
                // When the query returns nothing, the writer is never opened, so no file is
                // created and any existing file at lfilename is left as it was.
                if (lrssql.HasRows == true)
                {
                    // This StreamWriter constructor overwrites an existing file rather than
                    // appending to it.
                    using (StreamWriter writer = new StreamWriter(lfilename))
                    {
                        // The header has 48 names, and each row appends exactly 48 values in the
                        // same order, so inserting or removing a value below shifts every later
                        // column.
                        datastring = "CustCode,CustName,FeedNo,FeedDate,LrNo,LrDate,OrdNo,OrdDate,Cases,Freight,Comment,SubTotal,SumProdDis,SumSchDis,SumDis,SumSGST,SumCGST,SumIGST,Adjust,DebitAmt,CreditAmt,Rounding,NetAmt,ProdCode,ProdName,Packing,BatchNo,Qty,Free,Rate,ProValue,IDisPer,IMark,Expiry,Mrp,MrpIncl,ComCode,ComName,MfgDate,MfgCode,MfgName,RetPrice,SGSTPer,CGSTPer,igstper,HSN,IGSTBill,Email";
                        writer.WriteLine(datastring);

                        while (lrssql.Read() == true)
                        {

                            datastring = lacno;
                            datastring = datastring + "," + lCustName;
                            datastring = datastring + "," + lrssql["GSTvno"].ToString();
                            datastring = datastring + "," + lrssql["Vdt"].ToString();
                            // These four empty values fill LrNo, LrDate, OrdNo and OrdDate.
                            datastring = datastring + ",";
                            datastring = datastring + ",";
                            datastring = datastring + ",";
                            datastring = datastring + ",";
                            // Cases takes the item's ItCase value, and Freight is fixed at 0.
                            datastring = datastring + "," + lrssql["itcase"].ToString();
                            datastring = datastring + ",0";
                            datastring = datastring + ",";
                            // The line's NetAmt fills SubTotal here and is written again under
                            // NetAmt and ProValue; it is the row's own amount, not the invoice
                            // total.
                            datastring = datastring + "," + lrssql["NetAmt"].ToString();
                            datastring = datastring + ",0";
                            datastring = datastring + ",0";
                            datastring = datastring + ",0";
                            // SumSGST, SumCGST and SumIGST take this row's tax amounts, not totals
                            // across the invoice.
                            datastring = datastring + "," + lrssql["SgstAmt"].ToString();
                            datastring = datastring + "," + lrssql["cgstAmt"].ToString();
                            datastring = datastring + "," + lrssql["IgstAmt"].ToString();
                            datastring = datastring + ",0";
                            datastring = datastring + ",0";
                            datastring = datastring + ",0";
                            datastring = datastring + ",0";
                            datastring = datastring + "," + lrssql["NetAmt"].ToString();
                            datastring = datastring + "," + lrssql["BarCode"].ToString();
                            // Only the free-text name columns pass through CsvField; codes,
                            // batches and numbers are appended as their raw ToString values.
                            datastring = datastring + "," + CsvField(lrssql["ItName"]);
                            datastring = datastring + "," + lrssql["pack"].ToString();
                            datastring = datastring + "," + lrssql["Batch1"].ToString();
                            datastring = datastring + "," + lrssql["qty"].ToString();
                            datastring = datastring + "," + lrssql["fqty"].ToString();
                            datastring = datastring + "," + lrssql["FTRate"].ToString();
                            datastring = datastring + "," + lrssql["NetAmt"].ToString();
                            datastring = datastring + "," + lrssql["Dis"].ToString();
                            datastring = datastring + ",0";
                            datastring = datastring + "," + lrssql["Expiry"].ToString();
                            datastring = datastring + "," + lrssql["MRP"].ToString();
                            // MrpIncl is always written as False.
                            datastring = datastring + ",False";
                            datastring = datastring + "," + lrssql["CompCode"].ToString();
                            datastring = datastring + "," + CsvField(lrssql["CompName"]);
                            // These three empty values fill MfgDate, MfgCode and MfgName.
                            datastring = datastring + ",";
                            datastring = datastring + ",";
                            datastring = datastring + ",";
                            // RetPrice uses FTRate only when lSbtype is exactly "1"; any other
                            // value, including null or empty, writes Trate.
                            if (lSbtype != "1")
                            {
                                datastring = datastring + "," + lrssql["Trate"].ToString();
                            }
                            else
                            {
                                datastring = datastring + "," + lrssql["FTRate"].ToString();
                            }
                            datastring = datastring + "," + lrssql["sgst"].ToString();
                            datastring = datastring + "," + lrssql["cgst"].ToString();
                            datastring = datastring + "," + lrssql["igst"].ToString();
                            datastring = datastring + "," + lrssql["hsncode"].ToString();
                            // IGSTBill is fixed at 0 and Email is left empty as the 48th value.
                            datastring = datastring + ",0";
                            datastring = datastring + ",";

                            // Every apostrophe in the finished line becomes a backtick, including
                            // any inside the name fields passed through CsvField.
                            datastring = datastring.Replace("'", "`");
                            writer.WriteLine(datastring);
                        }
                        writer.Close();
                    }
                }
                lrssql.Close();

            }
            catch (Exception Ex)
            {
                // With file info requested, frame 0 is the frame where the exception was thrown;
                // its line number is 0 when no debug symbols are available.
                System.Diagnostics.StackTrace trace = new System.Diagnostics.StackTrace(Ex, true);
                System.Diagnostics.StackFrame frame = trace.GetFrame(0);
                int line = frame.GetFileLineNumber();
                // Colons and slashes from the current-culture date string are replaced because
                // Windows file names cannot contain them.
                lib.CreateErroLog(Ex.Message + " ErrorLine " + line.ToString(), "EINVOICE_Errlog_" + Convert.ToString(DateTime.Now).Replace(":", ".").Replace("/", "-") + ".txt");
            }
        }

        /// <summary>
        /// Copies purchase-order numbers into the working table and then writes a 38-column layout.
        /// lAmt is placed into SQL as an expression and lands unchanged in the netamt column of
        /// every row.
        /// </summary>
        private void CreateCSV_GENRICO(string lfilename, string lSmark, string lPicPack, string lAmt)
        {
            string datastring = "";

            try
            {

                // This UPDATE must run before the SELECT below, so that E.pono carries
                // Porder.AdnlOrdno for rows matched on item, account and order number. Rows with
                // no match keep their earlier Pono.
                sqf.ExecuteQuery("update Z set Z.Pono=P.AdnlOrdno  from " + mTableName + " Z inner join Porder P with(nolock) on Z.Itemc =P.itemc and Z.Acno=P.Acno and Z.Porderno=P.ordno");

                // itemvalue is quantity in packs times Trate, e.g. Qty 30 with unit 10 and Trate
                // 12.5 gives 37.50. scheme adds hsamt and ScmPerAmt with nulls as 0. Inner-joining
                // fifo on psrlno drops rows that lack a fifo entry. [add] is bracketed because ADD
                // is a T-SQL reserved word. duedate repeats the bill date.
                mStrsql = "select E.GSTVno as billno,Convert(nvarchar,(E.vdt),103) as billdate,E.srlno as [srno],i.BarCode,i.Name as ItName," + lPicPack + " as pack,c.Shortname as manf ,c.name as companyname," +
                "E.Batch as batchno,case when E.Expiry<>'' and E.expiry is not null then '01-'+LEFT(E.expiry,2) + '-20'+RIGHT(E.Expiry,2) else '' End as Expdt ,E.Trate as Rate,E.Ntrate as Ntrate,E.MRP,convert(decimal(18,2),((E.Qty / i.unit) * E.Trate)) as itemvalue," +
                "convert(decimal(18,2),(E.Qty / i.unit)) as qnty,convert(decimal(18,2),(E.Fqty/ i.unit)) as fqty,(isnull(E.hsamt,0.00) + isnull(E.ScmPerAmt,0.00)) as [ScmPerAmt],E.Dis as cd,E.Disamt as disc ,0 as cnno,0 as cnamount,0 as [add]," + lAmt + " as InvNetAmt,'' as [upc] ," +
                "Convert(nvarchar,(E.vdt),103) as duedate,E.Trate as ptr,convert(decimal(18,2),isnull(E.SGST,0.00)) as [SGST],convert(decimal(18,2),isnull(E.SGSTAmt,0.00)) as [SGSTAmt] ,convert(decimal(18,2),isnull(E.CGST,0.00)) as [CGST],convert(decimal(18,2),isnull(E.CGSTAmt,0.00)) as [CGSTAmt]," +
                "convert(decimal(18,2),isnull(E.IGST,0.00)) as [IGST] ,convert(decimal(18,2),isnull(E.IGSTAmt,0.00)) as [IGSTAmt],convert(decimal(18,2),isnull(E.GSTCess,0.00)) as CESSPer,convert(decimal(18,2),isnull(E.GSTCessAmt,0.00)) as CESSAmt ,isnull(E.HSNCode,'') as [HSNCode] ,'"+lObj.gGSTNo+"' as gstin" +
                ",'' as ewbno,f.psrlnotrf as barcode,E.pono   from (" + mTableName + " E inner join Item i with(nolock) on E.Itemc = i.Code) inner join fifo f with (nolock) on e.psrlno = f.psrlno inner join Company c with(nolock) on i.CompCode = c.Code where E.qty+E.fqty > 0 Order By E.Srlno ";

                SqlDataReader lrssql = sqf.ExecuteDataReader(mStrsql);
                
                if (lrssql.HasRows == true)
                {
                    using (StreamWriter writer = new StreamWriter(lfilename))
                    {
                        // 38 header names match the 38 values each row appends; the itemcode
                        // column receives the item BarCode, while the barcode column receives
                        // fifo.psrlnotrf.
                        datastring = "billno,billdate,srno,itemcode,itemdescription,packing,manf,companyname,batchno,expdt,rate,mrp,itemvalue,qnty,free,scheme,cd,disc,cnno,cnamount,add,netamt,upc,duedate,ptr,sgstper,sgstamt,cgstper,cgstamt,igstper,igstamt,cessper,cessamt,hsncode,gstin,ewbno,barcode,pono";
                        writer.WriteLine(datastring);

                        while (lrssql.Read() == true)
                        {

                            datastring = lrssql["billno"].ToString();
                            datastring = datastring + "," + lrssql["billdate"].ToString();
                            datastring = datastring + "," + lrssql["srno"].ToString();
                            datastring = datastring + "," + lrssql["BarCode"].ToString();
                            datastring = datastring + "," + CsvField(lrssql["ItName"]);
                            datastring = datastring + "," + lrssql["pack"].ToString();
                            datastring = datastring + "," + CsvField(lrssql["manf"]);
                            datastring = datastring + "," + CsvField(lrssql["companyname"]);
                            datastring = datastring + "," + lrssql["batchno"].ToString();
                            datastring = datastring + "," + lrssql["Expdt"].ToString();
                            // Only when lObj.gFormat, upper-cased, equals the literal tested here
                            // is the rate column taken from Ntrate; every other format writes
                            // Trate.
                            if (lObj.gFormat.ToUpper() == "GALAXY")
                            {
                                datastring = datastring + "," + lrssql["Ntrate"].ToString();
                            }
                            else
                            {
                                datastring = datastring + "," + lrssql["Rate"].ToString();
                            }
                            datastring = datastring + "," + lrssql["MRP"].ToString();
                            datastring = datastring + "," + lrssql["itemvalue"].ToString();
                            datastring = datastring + "," + lrssql["qnty"].ToString();
                            datastring = datastring + "," + lrssql["fqty"].ToString();
                            datastring = datastring + "," + lrssql["ScmPerAmt"].ToString();
                            datastring = datastring + "," + lrssql["cd"].ToString();
                            datastring = datastring + "," + lrssql["disc"].ToString();
                            // cnno, cnamount and add are constant zeros from the query, and upc is
                            // a constant empty string.
                            datastring = datastring + "," + lrssql["cnno"].ToString();
                            datastring = datastring + "," + lrssql["cnamount"].ToString();
                            datastring = datastring + "," + lrssql["add"].ToString();

                            // The same lAmt value is repeated on every line, unlike itemvalue,
                            // which differs per row.
                            datastring = datastring + "," + lrssql["InvNetAmt"].ToString();
                            datastring = datastring + "," + lrssql["upc"].ToString();
                            datastring = datastring + "," + lrssql["duedate"].ToString();
                            datastring = datastring + "," + lrssql["ptr"].ToString();
                            datastring = datastring + "," + lrssql["SGST"].ToString();
                            datastring = datastring + "," + lrssql["SGSTAmt"].ToString();
                            datastring = datastring + "," + lrssql["CGST"].ToString();
                            datastring = datastring + "," + lrssql["CGSTAmt"].ToString();
                            datastring = datastring + "," + lrssql["IGST"].ToString();
                            datastring = datastring + "," + lrssql["IGSTAmt"].ToString();
                            datastring = datastring + "," + lrssql["CESSPer"].ToString();
                            datastring = datastring + "," + lrssql["CESSAmt"].ToString();
                            datastring = datastring + "," + lrssql["HSNCode"].ToString();
                            // gstin is lObj.gGSTNo, embedded as a literal in the query, so all
                            // rows carry the same value.
                            datastring = datastring + "," + lrssql["gstin"].ToString();
                            datastring = datastring + "," + lrssql["ewbno"].ToString();
                            datastring = datastring + "," + lrssql["barcode"].ToString();
                            datastring = datastring + "," + lrssql["pono"].ToString();

                            datastring = datastring.Replace("'", "`");
                            writer.WriteLine(datastring);
                        }
                        writer.Close();
                    }
                }
                lrssql.Close();

            }
            catch (Exception Ex)
            {
                System.Diagnostics.StackTrace trace = new System.Diagnostics.StackTrace(Ex, true);
                System.Diagnostics.StackFrame frame = trace.GetFrame(0);
                int line = frame.GetFileLineNumber();
                lib.CreateErroLog(Ex.Message + " ErrorLine " + line.ToString(), "EINVOICE_Errlog_" + Convert.ToString(DateTime.Now).Replace(":", ".").Replace("/", "-") + ".txt");
            }
        }

        /// <summary>
        /// Writes a 21-column layout. The TCS amount and percent are embedded in the query, while
        /// the CSV line is built only from the 21 fields named in the header.
        /// </summary>
        private void CreateCSV_RELIABLE(string lfilename, string lSmark, string lSuppcode, string lCustName, string lCustAltercode, string lPicPack, string lSbtype, decimal lTCSAmt, decimal lTCSPer, string lAmt)
        {
            string datastring = "";

            try
            {
                // BarCode falls back to the item code only when i.BarCode is an empty string. igst
                // here is the sum of the three GST rates, e.g. 0 + 6 + 6 gives 12. Cst, dnid and
                // fDisp are constant 0, and both VAT flags are the text False. Dates use style
                // 105, giving dd-mm-yyyy.
                mStrsql = "select E.vno as vno,Convert(nvarchar,(E.vdt),105) as vdt,c.Name as CompName,E.Itemc,case when i.BarCode='' then i.code else i.barcode end as BarCode,i.Name as ItName," + lPicPack + " as pack,E.Batch1, case when E.Expiry<>'' and E.expiry is not null then '01-'+LEFT(E.expiry,2) + '-20'+RIGHT(E.Expiry,2) else '' End as Expiry,E.scmper as PDis," +
                "0 as fDisp,E.dis as BDis,0 as Cst,0 as dnid,'False' as VATonMRP,'False' as VATonFREE,  convert(decimal(18,2),E.Qty/i.unit) as qty,convert(decimal(18,2),E.Fqty/i.unit) as fqty,E.HalfP,E.FTRate,E.Trate,E.MRP,E.Dis,E.Excise,E.Tax,E.AdnlVat,E.NetAmt,E.LocalCent, (E.igst+E.cgst+E.sgst) as igst,GSTvno,E.psrlno as Batchid," + lTCSAmt + " as TCSAmt," + lTCSPer + " as TCSPer from (" + mTableName + " E inner join Item i on E.Itemc = i.Code) " +
                "inner join Company c on i.CompCode = c.Code where E.qty+E.fqty > 0 Order By E.Srlno";
                
                SqlDataReader lrssql = sqf.ExecuteDataReader(mStrsql);
                if (lrssql.HasRows == true)
                {
                    using (StreamWriter writer = new StreamWriter(lfilename))
                    {
                        // The header lists the 21 values each row appends, with fDisp placed
                        // between PDis and BDis.
                        datastring = "Code,Name,Company,BillNo,BillDt,PTR,Batch,ExDt,MRP,CST,st,Qty,Free,Pack,PDis,fDisp,BDis,dnid,VATonMRP,VATonFREE,Batchid";
                        writer.WriteLine(datastring);

                        while (lrssql.Read() == true)
                        {
                            datastring = lrssql["BarCode"].ToString();
                            datastring = datastring + "," + CsvField(lrssql["ItName"]);
                            datastring = datastring + "," + CsvField(lrssql["CompName"]);
                            datastring = datastring + "," + lrssql["vno"].ToString();
                            datastring = datastring + "," + lrssql["vdt"].ToString();
                            datastring = datastring + "," + lrssql["Trate"].ToString();
                            datastring = datastring + "," + lrssql["Batch1"].ToString();
                            datastring = datastring + "," + lrssql["Expiry"].ToString();
                            datastring = datastring + "," + lrssql["MRP"].ToString();
                            datastring = datastring + "," + lrssql["Cst"].ToString();
                            // The combined GST rate from the query is written under the header
                            // column st.
                            datastring = datastring + "," + lrssql["igst"].ToString();
                            datastring = datastring + "," + lrssql["qty"].ToString();
                            datastring = datastring + "," + lrssql["fqty"].ToString();
                            datastring = datastring + "," + lrssql["Pack"].ToString();
                            datastring = datastring + "," + lrssql["PDis"].ToString();
                            datastring = datastring + "," + lrssql["fDisp"].ToString();
                            datastring = datastring + "," + lrssql["BDis"].ToString();
                            datastring = datastring + "," + lrssql["dnid"].ToString();
                            datastring = datastring + "," + lrssql["VATonMRP"].ToString();
                            datastring = datastring + "," + lrssql["VATonFREE"].ToString();
                            // Batchid carries E.psrlno, so a line can be traced back to the table
                            // row it came from.
                            datastring = datastring + "," + lrssql["Batchid"].ToString();

                            datastring = datastring.Replace("'", "`");
                            writer.WriteLine(datastring);
                        }
                        writer.Close();
                    }
                }
                lrssql.Close();
            }
            catch (Exception Ex)
            {
                System.Diagnostics.StackTrace trace = new System.Diagnostics.StackTrace(Ex, true);
                System.Diagnostics.StackFrame frame = trace.GetFrame(0);
                int line = frame.GetFileLineNumber();
                lib.CreateErroLog(Ex.Message + " ErrorLine " + line.ToString(), "EINVOICE_Errlog_" + Convert.ToString(DateTime.Now).Replace(":", ".").Replace("/", "-") + ".txt");
            }
        }

        /// <summary>
        /// The most general layout: supplier, customer code and supplier code come from the
        /// arguments, and the invoice amount comes from lAmt. The optional parameters let callers
        /// pass only the first six arguments, in which case TCS values and the invoice amount are
        /// 0.
        /// </summary>
        private void CreateCSV(string lfilename, string lSmark, string lSuppcode, string lCustName, string lCustAltercode, string lPicPack, string lSbtype = "", decimal lTCSAmt = 0, decimal lTCSPer = 0, string lAmt = "0")
        {
            string datastring = "";
            
            try
            {

                // Style 103 gives dd/mm/yyyy, so LEFT 2 is the day, characters 4 to 5 are the
                // month and RIGHT 4 is the year. ExpMonth and Expyear are the first and last two
                // characters of Expiry. Unlike the first export, GST rates here come from the
                // working table, not from Item.
                mStrsql = "select '" + (lSmark ?? "").Replace("'", "''") + "' as vno,Convert(nvarchar,(E.vdt),103) as vdt,c.Name as CompName,E.Itemc,i.BarCode,i.Name as ItName," + lPicPack + " as pack,E.Batch1, E.Expiry,E.Qty/i.unit as qty,E.Fqty/ i.unit as fqty,E.HalfP,E.FTRate,E.Trate,E.MRP,E.Dis,E.Excise,E.Tax,E.AdnlVat,E.NetAmt,E.LocalCent, E.Scm1,E.Scm2,E.Scmper," +
                "left(Convert(nvarchar,(E.vdt),103),2) as Invday,right(left(Convert(nvarchar,(E.vdt),103),5),2) as InvMonth, right(Convert(nvarchar,(E.vdt),103),4) as Invyear,'1' as Expday,left(E.Expiry,2) as ExpMonth,right(E.Expiry,2) as Expyear," + lAmt + " as TotInvAmt,i.hsncode, case when E.cgst is null then 0 else E.cgst end as cgst," +
                "case when E.sgst is null then 0 else E.sgst end as sgst ,case when E.igst is null then 0 else E.igst end as igst,GSTvno,E.psrlno as PSRLNO," + lTCSAmt.ToString() + " as TCSAmt," + lTCSPer.ToString() + " as TCSPer from (" + mTableName + " E inner join Item i on E.Itemc = i.Code) " +
                "inner join Company c on i.CompCode = c.Code where E.qty+E.fqty > 0 Order By E.Srlno";
                
                SqlDataReader lrssql = sqf.ExecuteDataReader(mStrsql);
                
                
                if (lrssql.HasRows == true)
                {
                    using (StreamWriter writer = new StreamWriter(lfilename))
                    {
                        // 41 header names map in order to the 41 values appended per row; SUPPLIER
                        // takes lCustName and SUPPCODE takes lSuppcode.
                        datastring = "SUPPLIER, BILL NO., DATE, COMPANY, CODE, BARCODE, ITEM NAME, PACK, BATCH, EXPIRY, QTY, F.QTY, HALFP, FTRATE, SRATE, MRP, DIS, EXCISE, VAT, ADNLVAT, AMOUNT, LOCALCENT, SCM1, SCM2, SCMPER, CUSTCODE, INVDAY, INVMONTH, INVYEAR, EXPDAY, EXPMONTH, EXPYEAR, SUPPCODE, INV.AMT,HSNCode,CGST,SGST,IGST,PSRLNO,TCSPER,TCSAMT";
                        writer.WriteLine(datastring);

                        while (lrssql.Read() == true)
                        {

                            datastring = lCustName;
                            datastring = datastring + "," + lrssql["GSTvno"].ToString();
                            datastring = datastring + "," + lrssql["vdt"].ToString();
                            datastring = datastring + "," + CsvField(lrssql["CompName"]);
                            datastring = datastring + "," + lrssql["Itemc"].ToString();
                            datastring = datastring + "," + lrssql["BarCode"].ToString();
                            datastring = datastring + "," + CsvField(lrssql["ItName"]);
                            datastring = datastring + "," + lrssql["pack"].ToString();
                            datastring = datastring + "," + lrssql["Batch1"].ToString();
                            datastring = datastring + "," + lrssql["Expiry"].ToString();
                            datastring = datastring + "," + lrssql["qty"].ToString();
                            datastring = datastring + "," + lrssql["fqty"].ToString();
                            datastring = datastring + "," + lrssql["HalfP"].ToString();
                            datastring = datastring + "," + lrssql["FTRate"].ToString();
                            datastring = datastring + "," + lrssql["Trate"].ToString();
                            datastring = datastring + "," + lrssql["MRP"].ToString();
                            datastring = datastring + "," + lrssql["Dis"].ToString();
                            datastring = datastring + "," + lrssql["Excise"].ToString();
                            // VAT and ADNLVAT are written as 0, even though the query also selects
                            // Tax and AdnlVat.
                            datastring = datastring + ",0";
                            datastring = datastring + ",0";
                            datastring = datastring + "," + lrssql["NetAmt"].ToString();
                            datastring = datastring + "," + lrssql["LocalCent"].ToString();
                            datastring = datastring + "," + lrssql["Scm1"].ToString();
                            datastring = datastring + "," + lrssql["Scm2"].ToString();
                            datastring = datastring + "," + lrssql["Scmper"].ToString();
                            // CUSTCODE is the lCustAltercode argument, identical on every row.
                            datastring = datastring + "," + lCustAltercode;
                            datastring = datastring + "," + lrssql["Invday"].ToString();
                            datastring = datastring + "," + lrssql["InvMonth"].ToString();
                            datastring = datastring + "," + lrssql["Invyear"].ToString();
                            datastring = datastring + "," + lrssql["Expday"].ToString();
                            datastring = datastring + "," + lrssql["ExpMonth"].ToString();
                            datastring = datastring + "," + lrssql["ExpYear"].ToString();
                            datastring = datastring + "," + lSuppcode;
                            // INV.AMT repeats the lAmt expression from the query on every line.
                            datastring = datastring + "," + lrssql["TotInvAmt"].ToString();
                            datastring = datastring + "," + lrssql["hsncode"].ToString();
                            datastring = datastring + "," + lrssql["cgst"].ToString();
                            datastring = datastring + "," + lrssql["sgst"].ToString();
                            datastring = datastring + "," + lrssql["igst"].ToString();
                            datastring = datastring + "," + lrssql["PSRLNO"].ToString();
                            // The order here is percent then amount, matching TCSPER then TCSAMT
                            // in the header.
                            datastring = datastring + "," + lrssql["TCSPer"].ToString();
                            datastring = datastring + "," + lrssql["TCSAmt"].ToString();

                            datastring = datastring.Replace("'", "`");
                            writer.WriteLine(datastring);
                        }
                        writer.Close();
                    }

                }
                lrssql.Close();

            }
            catch (Exception Ex)
            {
                System.Diagnostics.StackTrace trace = new System.Diagnostics.StackTrace(Ex, true);
                System.Diagnostics.StackFrame frame = trace.GetFrame(0);
                int line = frame.GetFileLineNumber();
                // This handler alone appends the failing query text to the message, so the log
                // shows the exact SQL that was sent.
                lib.CreateErroLog(Ex.Message + " ErrorLine " + line.ToString() + mStrsql, "EINVOICE_Errlog_" + Convert.ToString(DateTime.Now).Replace(":", ".").Replace("/", "-") + ".txt");
            }
        }

        /// <summary>
        /// Disposes the designer component container when called from Dispose rather than from a
        /// finalizer, then lets ServiceBase release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the name by which the Windows service control manager identifies this service.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "VeltedexSyncService";
        }

    }
}
