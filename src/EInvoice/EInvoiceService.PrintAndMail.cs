/*
 * Renders each staged invoice to a PDF through a Crystal report, hands a CSV path to
 * ExportInvoice, and queues both files per customer so that they can be mailed later. PrintReport
 * reads the rows in TempInvPrintMail tagged "AutoMail" plus the machine name. It marks the sale
 * header, fills a DataSet for the report, exports the files and adds a SyncFile to FileForSyncing.
 * SendMail only reads that shared list, so it yields attachments only after PrintReport has queued
 * entries. It groups the entries by customer code, emails them, flags the sales as sent, deletes
 * the files and empties the list. Both methods share the dr, sqf, lObj and Strsql fields, and
 * PrintReport also appends to mVnoStr across calls.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.ServiceProcess;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Linq;
using EInvoiceService.Model;

using System.Management;
using CrystalDecisions.CrystalReports;
using CrystalDecisions.Shared;


namespace EInvoice
{
    public partial class EInvoiceService : ServiceBase
    {
        /// <summary>
        /// Only a customer with a non-empty email on acm gets a rendered invoice. For that customer
        /// the method updates the sale, refreshes the dispatch extras, loads the report data,
        /// exports PDF and CSV, and queues a SyncFile. Any exception is logged and ends the call.
        /// </summary>
        private void PrintReport(string lVtype, string lVdt, long lVno, long lAcno, long lNextAcno)
        {
            long vShift = 0;
            SqlDataReader lTmpdr, tpmdr;
            string lMsg = "";
            string[] vAddinfo = new string[50];
            int lCust = 0;
            string Email = "";
            long nPRE2Amt = 0;
            long nPRE3Amt = 0;
            string lRemark2 = "";
            try
            {
                // The customer code comes from the first staged row for this machine. If no row
                // exists, lCust stays 0 and the acm lookup below runs with code 0.
                dr = sqf.ExecuteDataReader("select acno from TempInvPrintMail with(nolock) where sysip='AutoMail" + lObj.gMachineName + "'");
                if (dr.HasRows)
                {
                    dr.Read();
                    lCust = Convert.ToInt32(dr["acno"]);
                }
                dr.Close();



                // isnull folds a NULL email into an empty string, so the single check below covers
                // both a missing value and a NULL one.
                dr = sqf.ExecuteDataReader("select isnull(EMail,'') as Email from acm with(nolock) where code=" + lCust + "");
                if (dr.HasRows)
                {
                    dr.Read();
                    Email = dr["Email"].ToString();
                }
                dr.Close();


                // The return comes before the synctag update, so an invoice without a customer
                // email is neither marked, rendered nor queued.
                if (Email == "")
                {
                    lib.WriteErroLog("Customer Email Id not found For Invoice No. " + Convert.ToString(lVno), "");
                    return;
                }

                // Only the presence of this defaults row matters. If it exists, the message is the
                // series-wise one from ldgr for this voucher type; otherwise it is the one from
                // infodesk. In both cases only the first row is read.
                lTmpdr = sqf.ExecuteDataReader("Select * from defaults with (nolock) where upper(formname) = 'FRMSALES' and upper(taxt) = 'SERIES_WISE_MSG'");
                if (lTmpdr.HasRows)
                {
                    tpmdr = sqf.ExecuteDataReader("select msg from ldgr with (nolock) where vtype = '" + lVtype + "' ");
                    if (tpmdr.HasRows)
                    {
                        tpmdr.Read();
                        if (tpmdr["msg"] == null)
                        { lMsg = ""; }
                        else
                        { lMsg = tpmdr["msg"].ToString(); }
                    }
                    tpmdr.Close();
                }
                else
                {
                    tpmdr = sqf.ExecuteDataReader("select msg from infodesk with (nolock) ");
                    if (tpmdr.HasRows)
                    {
                        tpmdr.Read();
                        if (tpmdr["msg"].ToString() == null)
                        { lMsg = ""; }
                        else
                        { lMsg = tpmdr["msg"].ToString(); }
                    }
                    tpmdr.Close();
                }
                lTmpdr.Close();

                // Moves the sale header from synctag C1 to FP. It appends to ref the first 10
                // characters of the user id and the current local time. Only rows still at C1
                // match, so a second call for the same invoice leaves ref unchanged.
                sqf.ExecuteQuery("update salepurchase1 set synctag = 'FP',ref = ref + '" + stringTxt.Left(lObj.gUserID, 10) + "" + System.DateTime.Now.ToLocalTime() + "' where synctag = 'C1' and vtyp = '" + lVtype + "' and vno = " + lVno + " and  vdt = '" + lVdt + "'");


                // Reads the dispatch-summary extra row for this invoice. int1, int2 and int3
                // become the shift and two amounts, and str1 becomes the remark. isnull keeps
                // Convert.ToInt32 from meeting DBNull.
                tpmdr = sqf.ExecuteDataReader("select isnull(int1,0) as int1,isnull(int2,0) as int2,isnull(int3,0) as int3,isnull(str1,0) as str1 from salepurchase1extra with (nolock) where vtype = '" + lVtype + "' and vno = " + lVno + " and  vdt = '" + lVdt + "' and mcaption = '#DISPATCH-SUMM'");
                if (tpmdr.HasRows)
                {
                    tpmdr.Read();
                    vShift = Convert.ToInt32(tpmdr["int1"]);
                    nPRE2Amt = Convert.ToInt32(tpmdr["int2"]);
                    nPRE3Amt = Convert.ToInt32(tpmdr["int3"]);
                    lRemark2 = tpmdr["Str1"].ToString();
                    tpmdr.Close();


                    // This is an upsert keyed on machine tag and invoice. An existing
                    // TempInvPrintExtra row is updated, otherwise one is inserted, so the report's
                    // join on TempInvPrintExtra finds the dispatch values.
                    tpmdr = sqf.ExecuteDataReader("select * from TempinvPrintExtra with (nolock) where sysip = 'AutoMail" + lObj.gMachineName + "' and vtype = '" + lVtype + "' and vno = " + lVno + " and  vdt = '" + lVdt + "'");
                    if (tpmdr.HasRows)
                    {
                        // Doubling single quotes keeps the remark inside its SQL literal, so
                        // O'Neil is written as O''Neil. The other values are numbers and go in
                        // without quotes.
                        sqf.ExecuteQuery("update tempinvprintextra set str1 = '" + lRemark2.Replace("'", "''") + "',int1 = " + vShift + ",int2 = " + nPRE2Amt + ",int3 = " + nPRE3Amt + " where sysip = 'AutoMail" + lObj.gMachineName + "' and vtype = '" + lVtype + "' and vno = " + lVno + " and  vdt = '" + lVdt + "'");
                    }
                    else
                    {
                        sqf.ExecuteQuery("insert into tempinvprintextra(sysip,vdt,vtype,vno,str1,int1,int2,int3)  values('AutoMail" + lObj.gMachineName + "','" + lVdt + "','" + lVtype + "'," + lVno + ",'" + lRemark2.Replace("'", "''") + "'," + vShift + "," + nPRE2Amt + "," + nPRE3Amt + ")");
                    }
                    tpmdr.Close();
                }

                // When the REMOVE_SPL_CHAR default exists, a leading '#' is dropped from this
                // invoice's staged item names. For example, "#PARACETAMOL" is 12 characters long,
                // so right(itname, 11) gives "PARACETAMOL".
                lTmpdr = sqf.ExecuteDataReader("Select * from defaults with (nolock) where upper(formname) = 'FRMSALES' and upper(taxt) = 'REMOVE_SPL_CHAR'");
                if (lTmpdr.HasRows)

                {
                    sqf.ExecuteQuery("update TempInvPrintMail set itname = right(itname,len(itname)-1) where left(itname,1) = '#' and sysip = 'AutoMail" + lObj.gMachineName + "' and vtype='" + lVtype + "' and vdt= '" + lVdt + "' and vno = " + lVno + "");

                }
                lTmpdr.Close();

                // Builds name=value strings in fixed slots of vAddinfo. Slots 1 to 5 and 11
                // onwards stay null.
                vAddinfo[0] = "msg= '" + lMsg + "'";

                vAddinfo[6] = "ToWords = ''";
                vAddinfo[7] = "InvOrder='1'";
                vAddinfo[8] = "V4='4'";
                vAddinfo[9] = "V12='12.5'";
                vAddinfo[10] = "PaymentDetail = ''";





                // The report layout is loaded from the Reports folder under the service's base
                // directory, not from the working directory.
                CrystalDecisions.CrystalReports.Engine.ReportDocument CR = new CrystalDecisions.CrystalReports.Engine.ReportDocument();

                CR.Load(AppDomain.CurrentDomain.BaseDirectory + "\\Reports\\EInvoicePlaneGST.rpt");

                DataSet DS = new DataSet();
                // In "multitables" mode the flat query is skipped, and the TempInvPrint table is
                // filled by the per-table loop below instead.
                if (lObj.gReportFormat == "multitables")
                {
                }
                else
                {
                    // Returns one row per staged line, joined to its Salepurchase2 line by vtype,
                    // vno, vdt, itemc and srlno. The inner joins drop staged lines that have no
                    // sale header or sale line. The left joins keep a line even when customer,
                    // company, e-invoice, item, rack, tracking or salesman data is missing. The
                    // filter is only the machine tag, so every invoice staged for this machine is
                    // included.
                    Strsql = @"SELECT TempInvPrintMail.vtype, TempInvPrintMail.vdt, TempInvPrintMail.vno, TempInvPrintMail.Pname, TempInvPrintMail.Itname,TempInvPrintMail.qty, TempInvPrintMail.batch,
                                TempInvPrintMail.expiry, TempInvPrintMail.itamt,TempInvPrintMail.itemc, TempInvPrintMail.itdis, TempInvPrintMail.itdisamt, TempInvPrintMail.billamt, TempInvPrintMail.ftrate,
                                TempInvPrintMail.trate,TempInvPrintMail.ccnumber, TempInvPrintMail.compname, TempInvPrintMail.compaddress, TempInvPrintMail.dlno, TempInvPrintMail.stno, TempInvPrintMail.telno,
                                TempInvPrintMail.Duedate, TempInvPrintMail.Tel, TempInvPrintMail.Mobile, TempInvPrintMail.CustDlno, TempInvPrintMail.CustLstno, TempInvPrintMail.CustTin, TempInvPrintMail.LocalCent, TempInvPrintMail.Fqty, TempInvPrintMail.PersonalMsg, TempInvPrintMail.address1, TempInvPrintMail.address2, TempInvPrintMail.address3, TempInvPrintMail.Mrp, TempInvPrintMail.RefVno, TempInvPrintMail.ItTaxamt, TempInvPrintMail.ScmPer, TempInvPrintMail.ScmPerAmt, TempInvPrintMail.AdjInv, TempInvPrintMail.HsAmt, TempInvPrintMail.MultiRate, TempInvPrintMail.AlterCode, TempInvPrintMail.CompAdd1, TempInvPrintMail.CompAdd2, TempInvPrintMail.CstNo, TempInvPrintMail.DlNo1, TempInvPrintMail.PrintBrExp, TempInvPrintMail.DistType, TempInvPrintMail.CustDLno1, TempInvPrintMail.Rem5, TempInvPrintMail.AdnlVat, TempInvPrintMail.CINNO, TempInvPrintMail.HSNCode, TempInvPrintMail.CGST, TempInvPrintMail.SGST, TempInvPrintMail.IGST, TempInvPrintMail.CGSTAmt, TempInvPrintMail.SGSTAmt, TempInvPrintMail.IGSTAmt, TempInvPrintMail.GSTVno,TempInvPrintMail.halfp,TempInvPrintMail.Taxamt,TempInvPrintMail.GroupNo,TempInvPrintMail.AdjAmt, TempInvPrintMail.Add1,TempInvPrintMail.add2,TempInvPrintMail.Less1,TempInvPrintMail.Less2,TempInvPrintMail.pack,
                                 TempInvPrintMail.RefDesc,TempInvPrintMail.RefAmt,TempInvPrintMail.RefVtype,Item.Barcode, Item.Compname,
                                 Item.Pic,Salepurchase1.Ouid, Salepurchase1.Nop, Salepurchase1.NoOfItem,Acm.Altercode, Acm.PAN, Acm.CreditCardNo, Acm.Panel, Acm.address3,
                                 Acm.Name2A2B, Acm.StateCode,Control.Compname1,  Control.Email, Control.FoodLicNo, Control.CompPAN,
                                 BillTrackSP1.UrGentMark, BillTrackSP1.CounterMark, BillTrackSP1.CODMark,
                                 TempInvPrintExtra.Str1, TempInvPrintExtra.Str2, TempInvPrintExtra.Dec1, TempInvPrintExtra.Dec2, 
                                 EInvoice.EwbNo, EInvoice.EwbDt, EInvoice.EwbValidTill, EInvoice.QrImage,AcmExtra.PIN, AcmExtra.NarcoLicence,
                                 AcmExtra.NDPSNo, AcmExtra.ScheduleXNo,Master.Flag,
                                 TempInvPrintMail.AckNo,TempInvPrintMail.AckDt,TempInvPrintMail.IRN,TempInvPrintMail.QrCode,
                                TempInvPrintMail.TDSPer,TempInvPrintMail.TDSAmt,TempInvPrintMail.TCSPer,TempInvPrintMail.TCSAmt,
                                TempInvPrintMail.OSAmt,TempInvPrintMail.LEDGERBAL,TempInvPrintMail.ItemComp,TempInvPrintMail.MTime,TempInvPrintMail.Uid,
                                 Rack.Rack,Rack.Row,Salepurchase2.scm1 ,Salepurchase2.scm2,TempInvPrintMail.billdisamt,TempInvPrintMail.cases,
                                 TempInvPrintMail.RndAmt,acm.wrtype,acm.DLExpiry,control.BankName,control.BankAccount,control.BankBranch,
                                 control.IFSCCode,salepurchase1.Amt,salepurchase1.OLDAMT,
                                 TempInvPrintExtra.LossOfItem1, TempInvPrintExtra.LossOfItem2
                                 FROM TempInvPrintMail with(nolock) 
                                 INNER JOIN 
                                Salepurchase1 with(nolock) ON TempInvPrintMail.vtype = Salepurchase1.Vtyp AND TempInvPrintMail.vno = Salepurchase1.Vno AND  TempInvPrintMail.vdt = Salepurchase1.Vdt 
                                INNER JOIN 
                                Salepurchase2 with(nolock) ON TempInvPrintMail.vtype = Salepurchase2.Vtype AND TempInvPrintMail.vno = Salepurchase2.Vno AND  TempInvPrintMail.vdt = Salepurchase2.Vdt 
                                AND TempInvPrintMail.itemc = Salepurchase2.itemc AND TempInvPrintMail.srlno = Salepurchase2.Srlno 
                                LEFT OUTER JOIN 
                                Acm with(nolock) ON TempInvPrintMail.acno = Acm.code AND TempInvPrintMail.slcd = Acm.Slcd 
                                LEFT OUTER JOIN 
                                AcmExtra with(nolock) ON Acm.code = AcmExtra.Code AND Acm.Slcd = AcmExtra.slcd 
                                LEFT OUTER JOIN 
                                Control with(nolock) ON TempInvPrintMail.LinkControl = Control.LinkControl 
                                LEFT OUTER JOIN 
                                BillTrackSP1 with(nolock) ON TempInvPrintMail.vtype = BillTrackSP1.Vtyp AND TempInvPrintMail.vno = BillTrackSP1.Vno AND 
                                TempInvPrintMail.vdt = BillTrackSP1.Vdt 
                                LEFT OUTER JOIN 
                                TempInvPrintExtra with(nolock) ON TempInvPrintMail.sysip = TempInvPrintExtra.Sysip AND TempInvPrintMail.vdt = TempInvPrintExtra.Vdt 
                                AND TempInvPrintMail.vtype = TempInvPrintExtra.Vtype AND TempInvPrintMail.vno = TempInvPrintExtra.Vno 
                                LEFT OUTER JOIN EInvoice with(nolock) ON TempInvPrintMail.vtype = EInvoice.Vtype AND TempInvPrintMail.vno = EInvoice.Vno AND 
                                TempInvPrintMail.vdt = EInvoice.Vdt 
                                LEFT OUTER JOIN 
                                Item with(nolock) ON TempInvPrintMail.itemc = Item.code 
                                LEFT OUTER JOIN 
                                Rack with(nolock) ON Item.Location = Rack.rack 
                                LEFT OUTER JOIN 
                                Ldgr with(nolock) ON TempInvPrintMail.vtype = Ldgr.vtype 
                                LEFT OUTER JOIN Master with(nolock) ON Salepurchase1.Sman = Master.code and Master.SLCD='SM'
                                where TempInvPrintMail.sysip=@sysip";

                    SqlCommand cmd = new SqlCommand(Strsql, lObj.con);
                    cmd.CommandType = CommandType.Text;
                    // The machine tag goes in as a parameter here, while the other statements in
                    // this method build their values into the SQL text.
                    cmd.Parameters.AddWithValue("@sysip", "AutoMail" + lObj.gMachineName);
                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    // The whole flat result becomes a single DataSet table named TempInvPrint.
                    da.Fill(DS, "TempInvPrint");


                }


                string lTableName;


                // Each listed table is filled as its own DataTable. The staged lines themselves
                // are fetched here only in multitables mode.
                foreach (string lTableName1 in new string[] { "TempInvPrintMail", "Salepurchase2", "Item", "Rack" })
                {
                    // Outside multitables, TempInvPrint already holds the line items from the query above.
                    if (lTableName1 == "TempInvPrintMail" && lObj.gReportFormat != "multitables") continue;
                    // Item and Rack use distinct column lists, so an item sold on three lines
                    // yields one Item row instead of three.
                    lTableName = lTableName1 + ".*";
                    if (lTableName1 == "Item")
                        lTableName = "distinct Item.code,Item.Barcode, Item.Compname, Item.Pic, Item.Location";
                    else if (lTableName1 == "Rack")
                        lTableName = "distinct Rack.Rack,Rack.Row";


                    // Unlike the flat query, all joins here are inner joins, so a line whose item
                    // has no Item row or whose location has no Rack row is absent from all of
                    // these tables.
                    Strsql = @"SELECT " + lTableName + @" FROM TempInvPrintMail with(nolock)  inner JOIN Salepurchase2 with(nolock) ON TempInvPrintMail.vtype = Salepurchase2.Vtype AND TempInvPrintMail.vno = Salepurchase2.Vno AND  TempInvPrintMail.vdt = Salepurchase2.Vdt 
                    AND TempInvPrintMail.itemc = Salepurchase2.itemc AND TempInvPrintMail.srlno = Salepurchase2.Srlno 
                    inner JOIN 
                    Item with(nolock) ON TempInvPrintMail.itemc = Item.code 
                    inner JOIN 
                    Rack with(nolock) ON Item.Location = Rack.rack 
                    where TempInvPrintMail.sysip=@sysip ";

                    SqlCommand cmd1 = new SqlCommand(Strsql, lObj.con);
                    cmd1.CommandType = CommandType.Text;
                    cmd1.Parameters.AddWithValue("@sysip", "AutoMail" + lObj.gMachineName);
                    using (SqlDataAdapter da1 = new SqlDataAdapter(cmd1))
                    {
                        // Staged lines are stored under the name TempInvPrint, the same name the
                        // flat query uses, so either mode fills that table.
                        if (lTableName1 == "TempInvPrintMail")
                        {
                            da1.Fill(DS, "TempInvPrint");
                        }
                        else { da1.Fill(DS, lTableName1); }
                    }

                }


                // Header-level tables get at most one row each. Because every join except EInvoice
                // is inner, a missing customer, customer extra, company, tracking, extra, ledger
                // or salesman row leaves all seven tables empty. TOP 1 without ORDER BY returns
                // whichever matching row the server reads first.
                foreach (string lTableName1 in new string[] { "TempInvPrintExtra", "Salepurchase1", "Acm", "AcmExtra", "Control", "Ldgr", "Master" })
                {

                    Strsql = @"SELECT top 1 " + lTableName1 + @".* FROM TempInvPrintMail with(nolock) INNER JOIN 
                    Salepurchase1 with(nolock) ON TempInvPrintMail.vtype = Salepurchase1.Vtyp AND TempInvPrintMail.vno = Salepurchase1.Vno AND 
                     TempInvPrintMail.vdt = Salepurchase1.Vdt 
                    inner JOIN 
                    Acm with(nolock) ON TempInvPrintMail.acno = Acm.code AND TempInvPrintMail.slcd = Acm.Slcd 
                    inner JOIN 
                    AcmExtra with(nolock) ON Acm.code = AcmExtra.Code AND Acm.Slcd = AcmExtra.slcd 
                    inner JOIN 
                    Control with(nolock) ON TempInvPrintMail.LinkControl = Control.LinkControl 
                    inner JOIN 
                    BillTrackSP1 with(nolock) ON TempInvPrintMail.vtype = BillTrackSP1.Vtyp AND TempInvPrintMail.vno = BillTrackSP1.Vno AND 
                    TempInvPrintMail.vdt = BillTrackSP1.Vdt 
                    inner JOIN 
                    TempInvPrintExtra with(nolock) ON TempInvPrintMail.sysip = TempInvPrintExtra.Sysip AND TempInvPrintMail.vdt = TempInvPrintExtra.Vdt 
                    AND TempInvPrintMail.vtype = TempInvPrintExtra.Vtype AND TempInvPrintMail.vno = TempInvPrintExtra.Vno 
                    inner JOIN 
                    Ldgr with(nolock) ON TempInvPrintMail.vtype = Ldgr.vtype
                    inner JOIN Master with(nolock) ON Salepurchase1.Sman = Master.code and Master.SLCD='SM' 
                    left JOIN 
                    EInvoice with(nolock) ON TempInvPrintMail.vtype = EInvoice.Vtype AND TempInvPrintMail.vno = EInvoice.Vno AND TempInvPrintMail.vdt = EInvoice.Vdt 
                    where TempInvPrintMail.sysip=@sysip ";

                    SqlCommand cmd1 = new SqlCommand(Strsql, lObj.con);
                    cmd1.CommandType = CommandType.Text;
                    cmd1.Parameters.AddWithValue("@sysip", "AutoMail" + lObj.gMachineName);
                    using (SqlDataAdapter da1 = new SqlDataAdapter(cmd1))
                    {
                        da1.Fill(DS, lTableName1);
                    }

                }


                // Binds the filled DataSet as the report's data and supplies the server login from
                // lObj.
                CR.SetDataSource(DS);
                CR.SetDatabaseLogon(lObj.gServerUserID, lObj.gServerUserPWD);
                string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                //Create a folder if not exists
                string baseDirectoryPDF = baseDirectory + "\\PDF";
                string baseDirectoryCSV = baseDirectory + "\\CSV";
                // The PDF and CSV folders sit under the service base directory and are created on
                // first use.
                if (!Directory.Exists(baseDirectoryPDF))
                {
                    Directory.CreateDirectory(baseDirectoryPDF);
                }
                if (!Directory.Exists(baseDirectoryCSV))
                {
                    Directory.CreateDirectory(baseDirectoryCSV);
                }
                //Export to PDF
                string pdfFileName = baseDirectoryPDF + "\\E_Invoice" + Convert.ToString(lVno) + ".pdf";

                CR.ExportToDisk(ExportFormatType.PortableDocFormat, pdfFileName);

                string csvFileName = baseDirectoryCSV + "\\CSV" + Convert.ToString(lVno) + ".csv";
                // ExportInvoice is given the invoice key and the CSV path that is queued below.
                ExportInvoice(lVtype, lVdt, lVno, csvFileName);

                // This entry is the only link SendMail has to these files. They stay on disk until
                // SendMail deletes them after mailing.
                FileForSyncing.Add(new SyncFile
                {
                    cust_code = lCust,
                    vno = lVno,
                    vdt = lVdt,
                    vtype = lVtype,
                    email = Email,
                    pdf_file_name = pdfFileName,
                    csv_file_name = csvFileName
                });

                // mVnoStr accumulates the invoice numbers across calls as a comma list, so after
                // invoices 101 and 102 it holds "101,102".
                if (mVnoStr == "")
                {
                    mVnoStr = Convert.ToString(lVno);
                }
                else
                {
                    mVnoStr = mVnoStr + "," + Convert.ToString(lVno);
                }

                Strsql = "select * from zzTmpUploadEINVOICEService with(nolock) where Sysip='" + lObj.gMachineName + "' and code = '" + System.Convert.ToString(lCust) + "' and vno not in (" + mVnoStr + ")";
                SqlDataReader dr1 = sqf.ExecuteDataReader(Strsql);
                dr1.Close();
                // Releases the report document once both exports and the queueing are done.
                CR.Close();
            }

            catch (Exception ex)
            {
                // Any failure is logged and the invoice is not queued. If it happens after the
                // synctag update, that update has already been applied.
                lib.WriteErroLog(ex);
            }
        }

        /// <summary>
        /// Sends every queued invoice grouped by customer. For each customer, each email address
        /// gets one message carrying all of that customer's PDF and CSV files. The sale headers are
        /// then flagged FrBr='Y' and the files are deleted. Afterwards the queue is cleared.
        /// </summary>
        private void SendMail()
        {
            try
            {
                // Distinct customer codes mean that a customer with three queued invoices gets one
                // message per address, not three.
                foreach (int custcode in FileForSyncing.Select(c => c.cust_code).Distinct())
                {
                    // This inner try isolates customers from each other. A failure logs and moves
                    // on to the next customer, and the failing customer's files are not deleted
                    // because the deletion step comes later.
                    try
                    {
                        string custemail = "";
                        // The address is read again from acm rather than taken from the queued
                        // SyncFile, so it reflects the current customer record.
                        dr = sqf.ExecuteDataReader("select isnull(EMail,'') as Email from acm with(nolock) where code=" + custcode + "");
                        if (dr.HasRows)
                        {
                            dr.Read();
                            custemail = dr["Email"].ToString();
                        }
                        dr.Close();
                        if (custemail == "") continue;
                        var toMails = custemail.Split(';');
                        foreach (var toMail in toMails)
                        {
                            if (string.IsNullOrWhiteSpace(toMail)) continue;
                            // The comparison ignores case through ToUpper. Gmail uses gEmailID and
                            // gEmailPassword as credentials; any other host uses gSMTPUser and
                            // gSMTPPassword and gets dated subjects and an HTML body.
                            if (lObj.gSMTP.ToUpper() == "SMTP.GMAIL.COM")
                            {
                                using (MailMessage mail = new MailMessage(lObj.gEmailID, toMail))
                                {
                                    // The subject lists the customer's queued invoice numbers, for
                                    // example "Invoice No.[101,102]" followed by the company name.
                                    mail.Subject = "Invoice No.[" + string.Join(",", FileForSyncing.Where(c => c.cust_code == custcode).Select(c => c.vno)) + "]" + lObj.gCompName + " ";
                                    mail.Body = "Please Find Attached Invoice No.[" + string.Join(",", FileForSyncing.Where(c => c.cust_code == custcode).Select(c => c.vno)) + "]";
                                    foreach (var file in FileForSyncing.Where(c => c.cust_code == custcode))
                                    {
                                        // Files that no longer exist are silently left out, so a
                                        // message can go out with fewer attachments than invoices.
                                        if (System.IO.File.Exists(file.pdf_file_name))
                                        {
                                            mail.Attachments.Add(new Attachment(file.pdf_file_name));
                                        }
                                        if (System.IO.File.Exists(file.csv_file_name))
                                        {
                                            mail.Attachments.Add(new Attachment(file.csv_file_name));
                                        }
                                    }
                                    using (SmtpClient smtp = new SmtpClient())
                                    {
                                        smtp.Host = lObj.gSMTP;
                                        smtp.Credentials = new NetworkCredential
                                        {
                                            UserName = lObj.gEmailID,
                                            Password = lObj.gEmailPassword
                                        };
                                        // Both branches use port 587 with SSL enabled.
                                        smtp.Port = 587;
                                        smtp.EnableSsl = true;
                                        smtp.Send(mail);
                                        foreach (var file in FileForSyncing.Where(c => c.cust_code == custcode))
                                        {
                                            // The FrBr flag is set only after Send returns. With
                                            // several addresses the same update runs once per
                                            // address.
                                            sqf.ExecuteQuery("update salepurchase1 set FrBr='Y' where vno=" + file.vno + " and vdt='" + file.vdt + "' and vtyp='" + file.vtype + "'");
                                        }
                                    }
                                }
                            }
                            else
                            {
                                using (SmtpClient smtp = new SmtpClient())
                                {
                                    var credentials = new NetworkCredential(lObj.gSMTPUser, lObj.gSMTPPassword);

                                    using (MailMessage mail = new MailMessage())
                                    {
                                        MailAddress fromMail = new MailAddress(lObj.gEmailID);
                                        // FirstOrDefault always finds an entry, because custcode
                                        // came from this same list. Slashes in the first invoice's
                                        // date are turned into dashes for the subject, and the
                                        // body lists every invoice's date in the same way.
                                        mail.Subject = "Invoice No.[" + string.Join(",", FileForSyncing.Where(c => c.cust_code == custcode).Select(c => c.vno)) + "] Dated:" + FileForSyncing.Where(c => c.cust_code == custcode).FirstOrDefault().vdt.Replace("/", "-") + " " + lObj.gCompName + " ";
                                        mail.Body = "Please Find Attached Invoice No.[" + string.Join(",", FileForSyncing.Where(c => c.cust_code == custcode).Select(c => c.vno)) + "] Dated:[" + string.Join(",", FileForSyncing.Where(c => c.cust_code == custcode).Select(c => c.vdt.Replace("/", "-"))) + "]";  
                                            foreach (var file in FileForSyncing.Where(c => c.cust_code == custcode))
                                            {
                                            if (System.IO.File.Exists(file.pdf_file_name))
                                            {
                                                mail.Attachments.Add(new Attachment(file.pdf_file_name));
                                            }
                                            if (System.IO.File.Exists(file.csv_file_name))
                                            {
                                                mail.Attachments.Add(new Attachment(file.csv_file_name));
                                            }
                                        }
                                        // Only this branch marks the body as HTML.
                                        mail.IsBodyHtml = true;
                                        mail.From = fromMail;
                                        mail.To.Add(toMail);
                                        smtp.Host = lObj.gSMTP;
                                        smtp.Credentials = credentials;
                                        smtp.Port = 587;
                                        smtp.EnableSsl = true;
                                        smtp.Send(mail);
                                        foreach (var file in FileForSyncing.Where(c => c.cust_code == custcode))
                                        {
                                            sqf.ExecuteQuery("update salepurchase1 set FrBr='Y' where vno=" + file.vno + " and vdt='" + file.vdt + "' and vtyp='" + file.vtype + "'");
                                        }
                                    }
                                }
                            }
                        }
                        // The one-second pause comes after all addresses have been sent and the
                        // messages disposed, before the files are deleted.
                        System.Threading.Thread.Sleep(1000);
                        //Delete the created PDF and CSV files
                        foreach (var file in FileForSyncing.Where(c => c.cust_code == custcode))
                        {
                            // File.Delete does not throw for a path that does not exist, so
                            // entries whose files are already gone are passed over without error.
                            System.IO.File.Delete(file.pdf_file_name);
                            System.IO.File.Delete(file.csv_file_name);
                        }
                    }
                    catch (Exception ex)
                    {
                        lib.WriteErroLog(ex);
                    }
                }
                // The queue is cleared whether or not the sends succeeded, so invoices that failed
                // to mail are not retried from this list.
                FileForSyncing.Clear();
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-customer loop, such as in building the list of
                // distinct customers, and logs them.
                lib.WriteErroLog(ex);
            }

        }
    }
}
