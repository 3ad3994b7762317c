/*
 * Builds the print rows for one voucher in a per-machine work table, copies them into
 * TempInvPrintMail, and then calls PrintReport. FillTempInvPrint reads settings flags, the voucher
 * header in salepurchase1 and its lines in salepurchase2 (or a private copy of them). It inserts
 * item rows, rows for linked and adjusted vouchers, and HSN summary rows. It then stamps header,
 * party, rate-variation, e-invoice and tax fields onto every row tagged with this machine's sysip,
 * and writes one row of extra values to tempinvprintExtra under the same tag. Later updates depend
 * on rows that earlier inserts made. SqlText escapes each spliced text value.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;
using System.Net.Mail;
using CrystalDecisions.CrystalReports.Engine;
using System.Management;
using System.Configuration.Install;
using System.Text.RegularExpressions;
using System.Security.Cryptography;


namespace EInvoice
{
    public partial class EInvoiceService : System.ServiceProcess.ServiceBase
    {

        #region FillTempInvPrint

        /// <summary>
        /// The voucher is identified by type code, date text and number. lVdt is spliced into SQL
        /// as a quoted literal and is also parsed by Convert.ToDateTime, so both must accept it.
        /// lAcno and lNextAcno are only passed on to PrintReport; the account used for filtering
        /// comes from the voucher header. Nothing is returned: the output is the rows left in
        /// TempInvPrintMail and tempinvprintExtra under the sysip 'AutoMail' plus the machine name.
        /// </summary>
        private void FillTempInvPrint(string lVtype, string lVdt, long lVno, long lAcno, long lNextAcno = 0)
        {
            try
            {
                // These locals hold settings flags and header values gathered by the early queries
                // and used by the later SQL. Any of them that no query fills keeps the starting
                // value shown here, and that value goes into the statements unchanged.
                string MultiBatchRate = "";
                string MultiBatch = "";
                string Batch = "";
                double ItemRate = 0;
                string Multirate = "";
                string RateColumn = "";
                long Acno = 0;
                string CustomerName = "";
                string catg = "";
                string address = "";
                string address1 = "";
                string AreaName = "";
                string ToTax = "";
                double ToTaxAmt = 0;
                string AcnoSlcd = "";
                string lSlcd = "";
                string SyncTag = "";
                string DisRoff = "";
                string GstNo = "";
                string PrintReplNote = "";
                double adj = 0;
                string BillAdj = "";
                string TrateFlag = "";
                string DistType = "";
                bool boolPrintMr = false;
                bool boolPrintMr2 = false;

                string DLPrintInv = "";
                string mBatchMergeLock = "";
                string PanNo = "";
                long PNLCatg = 0;
                double totTrate = 0;
                string PBillNo = "", PBillDate = "";
                // These are fixed here. InvFormat is stamped as 1, and with lcalcType 1 and
                // NopForWt 0 the print-count update below takes its single-increment branch for
                // the matching voucher types.
                int lFormatType = 1;
                int lBillCount = 0;
                int lcalcType = 1;
                int NopForWt = 0;
                string ItDisAmt = "", SalePur2 = "", TmpSI1 = "";
                string LossOfItem1 = "", LossOfItem2 = "";
                string GstVno = "", Amt = "", MrName = "", UnLocked = "", sp1trfac = "";
                string BatchRef = "";
                string TCSAmt = "", TCSPer = "", TDSAmt = "", TDSPer = "";
                string Add_Sc = "", ssql1 = "", ssql2 = "", TDSApplicable = "";
                string lPDt = "";
                string tel1 = "", Mobile = "";

                bool showOs = false;
                double tOsAmt = 0;
                long tOsInv = 0;

                // showOs becomes true for the global flag or trade name tested here. Otherwise it
                // becomes true when any PRINTSALELOSSOFITEM module row exists. Only the row's
                // existence is checked; its contents are never read.
                if (lObj.gCSquare || lObj.gTradename == "VASU")
                    showOs = true;
                else
                {
                    dr = sqf.ExecuteDataReader("select * from Modulename with(nolock) where mcaption = 'PRINTSALELOSSOFITEM' and mvalue = 'PRINT SALE LOSS OF ITEM'");
                    if (dr.HasRows)
                        showOs = true;
                    dr.Close();
                }

                // The financial-year label moves the voucher date back three months before taking
                // two-digit years. A date from January to March counts toward the previous year,
                // so the label is that year and the voucher's year. A date from April to December
                // gives the voucher's year and the next.
                DateTime lFyDate = Convert.ToDateTime(lVdt).AddMonths(-3);
                string Finyear = lFyDate.ToString("yy") + "-" + lFyDate.AddYears(1).ToString("yy");
                sqf.ExecuteQuery("select srl from BillTrackMst with(nolock) where name= '" + lObj.gType + "'");
                // Each defaults lookup only tests whether a matching row exists. MULTIRATE turns
                // on the distinct-trade-rate count in the rate loop. MULTIRATE/BATCH sets
                // MultiBatch to Y. MULTIPACKING turns on the same-item row count.
                dr = sqf.ExecuteDataReader("select * from defaults with (nolock) where upper(formname) = 'FRMSALES' and upper(taxt) = 'MULTIRATE'");
                if (dr.HasRows)
                    boolPrintMr = true;
                dr.Close();

                dr = sqf.ExecuteDataReader("select * from defaults with (nolock) where upper(formname) = 'FRMSALES' and upper(taxt) = 'MULTIRATE/BATCH'");
                if (dr.HasRows)
                    MultiBatch = "Y";
                dr.Close();

                dr = sqf.ExecuteDataReader("select * from defaults with (nolock) where upper(formname) = 'FRMSALES' and upper(taxt) = 'MULTIPACKING'");
                if (dr.HasRows)
                    boolPrintMr2 = true;
                dr.Close();

                // Only the first row of info and of infodesk is read. If a table is empty its
                // flags stay empty. In that case BatchMergeLock matches none of N, Y or C, and
                // DisRoff matches neither A nor Y.
                dr = sqf.ExecuteDataReader("select BatchMergeLock,DLPrintInv from info with (nolock)");
                if (dr.HasRows)
                {
                    dr.Read();
                    mBatchMergeLock = dr["BatchMergeLock"].ToString();
                    DLPrintInv = dr["DLPrintInv"].ToString();
                }
                dr.Close();

                dr = sqf.ExecuteDataReader("select PrintReplNote,DisRoff,Trate,MultiBatchRate from infodesk with (nolock)");
                if (dr.HasRows)
                {
                    dr.Read();
                    PrintReplNote = dr["PrintReplNote"].ToString();
                    DisRoff = dr["DisRoff"].ToString();
                    TrateFlag = dr["Trate"].ToString();
                    MultiBatchRate = dr["MultiBatchRate"].ToString();
                }
                dr.Close();

                // This first header read fixes Acno and AcnoSlcd before the line inserts, which
                // filter salepurchase2 on sp2.acno. SI vouchers use acno1/slcd1 instead of
                // acno/slcd. Without a header row, Acno stays 0.
                dr = sqf.ExecuteDataReader("select acno,amt,slcd,isnull(synctag,0) as synctag,trfac,acno1,slcd1 from salepurchase1 with (nolock) where vdt = '" + lVdt + "' and vtyp = '" + lVtype + "' and vno = " + lVno);
                if (dr.HasRows)
                {
                    dr.Read();
                    if (lVtype == "SI")
                    {
                        Acno = Convert.ToInt32(dr["acno1"]);
                        AcnoSlcd = dr["slcd1"].ToString();
                    }
                    else
                    {
                        Acno = Convert.ToInt32(dr["acno"]);
                        AcnoSlcd = dr["slcd"].ToString();
                    }
                    SyncTag = dr["synctag"].ToString();
                    // The sp1trfac value read here is replaced from the main header read below
                    // whenever that row is found.
                    if (dr["trfac"] == null)
                        sp1trfac = "";
                    else
                        sp1trfac = dr["trfac"].ToString();
                }
                dr.Close();

                // When the PRINTOSAMTININV module row exists, this counts and sums the account's
                // non-zero, non-held outstanding bills of the listed types in the CL ledger. The
                // results in tOsInv and tOsAmt later fill TotInv and TotOsAmt in
                // tempinvprintExtra; otherwise both stay 0.
                dr = sqf.ExecuteDataReader("Select * from modulename with(nolock) where upper(mCaption) = 'SALE' and upper(mValue) = 'PRINTOSAMTININV'");
                if (dr.HasRows)
                {
                    dr1 = sqf.ExecuteDataReader("select isnull(sum(osamt),0) as TotalOsAmt,count(vno) as TotalOsInvNo  from billost with (nolock) where vtype in ('SB','S1','S2','S3','S4','S5','S6','S7','S8','S9') AND osamt <> 0 and  slcd = 'CL' and acno = " + Acno + " and hold <> 'Y'");
                    if (dr1.HasRows)
                    {
                        dr1.Read();
                        tOsInv = Convert.ToInt32(dr1["TotalOsInvNo"]);
                        tOsAmt = Convert.ToDouble(dr1["TotalOsAmt"]);
                    }
                    dr1.Close();
                }
                dr.Close();

                // The work table's name carries the machine name, and every row written here
                // carries the sysip 'AutoMail' plus the same name. Each machine therefore has its
                // own table and its own rows in the shared print tables.
                TmpSI1 = "zzTmpTempinvPrintMail" + lObj.gMachineName;
                try
                {
                    // This drops any table left by an earlier call. The error raised when the
                    // table doesn't exist is swallowed, so the SELECT INTO below can always create
                    // the table fresh.
                    sqf.ExecuteQuery("SET NOCOUNT ON drop table " + TmpSI1);
                }
                catch (Exception)
                {

                }
                // SELECT INTO creates the work table with TempInvPrintMail's columns in the same
                // order. The final copy-back relies on that order when it uses select *.
                sqf.ExecuteQuery("select * into " + TmpSI1 + " from TempInvPrintMail with(nolock) where sysip = '#$'");
                // This clears the previous tempinvprintExtra row for this machine, because each
                // call inserts one new row near the end.
                sqf.ExecuteQuery("Delete from tempinvprintExtra where sysip = 'AutoMail" + lObj.gMachineName + "'");

                // The company address lines come from the first control row. An empty DistType
                // falls back to the fixed distributor caption.
                dr = sqf.ExecuteDataReader("Select address,address1,DistType from control with (nolock)");
                if (dr.HasRows)
                {
                    dr.Read();
                    address = dr["address"].ToString();
                    address1 = dr["address1"].ToString();
                    if (dr["DistType"].ToString() == null || dr["DistType"].ToString() == "")
                        DistType = "(PHARMACEUTICAL DISTRIBUTORS)";
                    else
                        DistType = dr["DistType"].ToString();
                }
                dr.Close();

                // The voucher type picks the batch column the line SQL reads: Batch1 for these
                // types, batch otherwise. It also picks the column copied into ItDisAllow.
                // VatOnSrate is used only for the trade-name prefix tested here, and that choice
                // decides later whether the ItDisAllow zeroing step runs.
                if (lVtype == "SE" || lVtype == "SB" || lVtype == "SN" || lVtype == "SC" || lVtype == "BT" || lVtype == "PI")
                {
                    Batch = "Batch1";
                    if (stringTxt.Left(lObj.gTradename, 6) == "UNNATI")
                        ItDisAmt = "VatOnSrate";
                    else
                        ItDisAmt = "ITDisAllow";
                }
                else
                {
                    Batch = "batch";
                    ItDisAmt = "ITDisAllow";
                }
                // Lines are read from salepur2Misc for P# vouchers and from salepurchase2
                // otherwise. Mode N below swaps this for a private copy.
                if (lVtype == "P#")
                    SalePur2 = "salepur2Misc";
                else
                    SalePur2 = "salepurchase2";

                // BatchMergeLock decides how voucher lines become print rows. In mode N, lines are
                // first copied to zzTmpSp2 plus the machine name and read from there, grouped for
                // every type except PB. In mode Y, each line becomes one row taken straight from
                // salepurchase2, with psrlno kept. In mode C, rows are grouped from salepurchase2
                // without the reference columns. Lines with status 'A' and lines for accounts
                // other than Acno are always left out.
                if (mBatchMergeLock == "N")
                {
                    SalePur2 = "zzTmpSp2" + lObj.gMachineName;
                    try
                    {
                        sqf.ExecuteQuery("SET NOCOUNT ON drop table " + SalePur2);
                    }
                    catch (Exception) { };
                    // Only this voucher's lines are copied, so the insert and the later srlno
                    // lookups in mode N read a small table.
                    Strsql = "select * into " + SalePur2 + " from Salepurchase2 with (nolock) where vtype = '" + lVtype + "' and vdt = '" + lVdt + "' and vno = " + lVno;
                    sqf.ExecuteQuery(Strsql);

                    // PB vouchers get one print row per line, with no Hideit filter. ccnumber gets
                    // '#' when the net rate differs from the default rate or the flag is S.
                    if (lVtype == "PB")
                        Strsql = "insert into " + TmpSI1 + "(sysip,vtype,itname,unit,pack, batch,qty,Fqty,ntrate,ftrate,itdis,itdisamt,expiry, vno,vdt,itemc,Refvtype,refvdt,refvno,saletype,ItemComp, Stax,barcode,ittaxamt,netamt,ScmPer,ScmPerAmt,SaleRet,HsAmt, halfp,Inclusive,Desc1,Desc2,Excise,Mrp,ItCase,ItBox, ItLessAmt,Trate,acno,ItAddamt,BE,ItLessAmt1,ItAddAmt1,ItDisAllow,FqtyRemarks,Adnlvat,srlno,Gdn,ccnumber,less3,less4,Cinno,GRoupno,HSNCODE,CGST,SGST,IGST,CGSTAMT,SGSTAMT,IGSTAMT,Status,GstCess,GstCessAmt) "
                              + " select 'AutoMail" + lObj.gMachineName + "', '" + lVtype + "',it.name,sp2.unit,it.pack," + Batch + ",qty,fqty,Ntrate,sp2.ftrate,sp2.dis,disamt,  sp2.expiry," + lVno + ",'" + lVdt + "',itemc,Refvtype, Refvdt,isnull(refvno,0),sp2.pstype,it.compname,(sp2.Tax + isnull(sp2.CGST,0) + isnull(sp2.SGST,0) + isnull(sp2.IGST,0)),it.barcode, "
                              + " sp2.taxamt,sp2.netamt,sp2.ScmPer,Sp2.ScmPerAmt,'N', sp2.hsamt,sp2.halfp,It.Inclusive,it.Desc1, it.desc2,sp2.excise,sp2.Mrp,it.itCase,It.Box, "
                              + " LessAmt,Sp2.TRate,Sp2.acno,AddAmt,Betype,sp2.LessAmt1, sp2.AddAmt1,Sp2." + ItDisAmt + ""
                              + ",ltrim(isnull(sp2.FqtyRemarks,'')+isnull(sp2.Flag,'')),sp2.Adnlvat,case when sp2.itemc = -1 then sp2.srlno else 0 end,case when sp2.gdn is null or sp2.gdn <> '2' then '1' else sp2.Gdn end"
                              + ", case when (sp2.defrate <> sp2.ntrate) or sp2.flag = 'S' then '#' else '' end,sp2.RDCharged,sp2.RDActual,'',0,isnull(sp2.HSNCODE,''),isnull(sp2.CGST,0),isnull(sp2.SGST,0),isnull(sp2.IGST,0),isnull(sp2.CGSTAMT,0),isnull(sp2.SGSTAMT,0),isnull(sp2.IGSTAMT,0),sp2.Status,isnull(sp2.GstCess,0),isnull(sp2.GSTCessAMT,0) "
                              + " from " + SalePur2 + " sp2 with (nolock) inner join item it with (nolock) on  sp2.itemc = it.code where vtype='" + lVtype + "' and sp2.vdt = '" + lVdt + "' and sp2.vno =" + lVno + " and sp2.acno = " + Acno + " and (sp2.status<>'A' or sp2.status is null) ";
                    else
                    {
                        // Other vouchers are grouped by item, batch, rates, discount, expiry,
                        // reference, tax and the other listed columns, and their quantities and
                        // amounts are summed. For SN, the challan quantities are summed in place
                        // of qty/fqty. The last GROUP BY term keeps lines with positive qty apart
                        // from lines with zero or negative qty. For example, lines of one batch
                        // with qty 5 and 3 become one row with qty 8, while a line with qty -2
                        // stays a separate row.
                        Strsql = "insert into " + TmpSI1 + "(sysip,vtype,itname,unit,pack, batch,qty,Fqty,ntrate,ftrate,itdis,itdisamt,expiry, vno,vdt,itemc,Refvtype,refvdt,refvno,saletype,ItemComp, Stax,barcode,ittaxamt,netamt,ScmPer,ScmPerAmt,SaleRet,HsAmt, halfp,Inclusive,Desc1,Desc2,Excise,Mrp,ItCase,ItBox, ItLessAmt,Trate,acno,ItAddamt,BE,ItLessAmt1,ItAddAmt1,ItDisAllow,FqtyRemarks,Adnlvat,srlno,Gdn,ccnumber,less3,less4,Cinno,GRoupno,HSNCODE,CGST,SGST,IGST,CGSTAMT,SGSTAMT,IGSTAMT,Status,GstCess,GstCessAmt) "
                              + "select 'AutoMail" + lObj.gMachineName + "', '" + lVtype + "',it.name,sp2.unit,it.pack," + Batch + ",case when '" + lVtype + "'='SN' then sum(Chlnqty) else  sum(qty) end,"
                              + " case when '" + lVtype + "'='SN' then sum(ChlnFqty) else  sum(fqty) end,Ntrate,sp2.ftrate,sp2.dis,sum(sp2.disamt),  sp2.expiry," + lVno + ",'" + lVdt + "',itemc,Refvtype, Refvdt,isnull(refvno,0),sp2.pstype,it.compname,(sp2.Tax + isnull(sp2.CGST,0) + isnull(sp2.SGST,0) + isnull(sp2.IGST,0)),it.barcode, "
                              + " sum(sp2.taxamt),sum(sp2.netamt),sp2.ScmPer,sum(Sp2.ScmPerAmt),'N', sum(sp2.hsamt),sp2.halfp,It.Inclusive,it.Desc1, it.desc2,sp2.excise,sp2.Mrp,it.itCase,It.Box, "
                              + " sum(LessAmt),Sp2.TRate,Sp2.acno,sum(AddAmt),Betype,sum(sp2.LessAmt1), sum(sp2.AddAmt1),Sp2." + ItDisAmt + ""
                              + ",ltrim(isnull(sp2.FqtyRemarks,'')+isnull(sp2.Flag,'')),sp2.Adnlvat,case when sp2.itemc = -1 then sp2.srlno else 0 end,case when sp2.gdn is null or sp2.gdn <> '2' then '1' else sp2.Gdn end"
                              + ", case when sp2.flag in ('L','N','A','S','B','F') then sp2.flag else '' end,sp2.RDCharged,sp2.RDActual,'',0,isnull(sp2.HSNCODE,''),isnull(sp2.CGST,0),isnull(sp2.SGST,0),isnull(sp2.IGST,0),sum(isnull(sp2.CGSTAMT,0)),sum(isnull(sp2.SGSTAMT,0)),sum(isnull(sp2.IGSTAMT,0)),sp2.Status,isnull(sp2.GstCess,0),sum(isnull(sp2.GSTCessAMT,0))  "
                              + " from " + SalePur2 + " sp2 with (nolock) inner join item it with (nolock) on  sp2.itemc = it.code where (Sp2.Hideit <>'Y' or sp2.HideIt is null) and vtype='" + lVtype + "'  and sp2.vdt = '" + lVdt + "'  and sp2.vno =" + lVno + " and sp2.acno = " + Acno + " and (sp2.status<>'A' or sp2.status is null)  "
                              + " GROUP BY itemc,it.name,pack," + Batch + ",ntrate,ftrate,dis, sp2.expiry,sp2.unit,sp2.itemc,sp2.refvtype,sp2.refvdt, sp2.refvno,sp2.pstype,compname,(sp2.Tax + isnull(sp2.CGST,0) + isnull(sp2.SGST,0) + isnull(sp2.IGST,0)),barcode,sp2.scmPer, "
                              + " It.inclusive,it.Desc1,it.desc2,sp2.Mrp,It.itcase, It.Box,Sp2.Trate,Sp2.acno,Betype,sp2.excise,Sp2." + ItDisAmt + ",sp2.FqtyRemarks,sp2.Flag,sp2.Adnlvat,sp2.halfp, "
                              + " case when sp2.itemc = -1 then sp2.srlno else 0 end,case when sp2.gdn is null or sp2.gdn <> '2' then '1' else sp2.Gdn end, sp2.defrate,sp2.RDCharged,sp2.RDActual,isnull(sp2.HSNCODE,''),isnull(sp2.CGST,0),isnull(sp2.SGST,0),isnull(sp2.IGST,0),sp2.Status, isnull(sp2.GstCess,0),case when sp2.qty > 0 then 0 else 1 end ";
                    }
                }
                else if (mBatchMergeLock == "Y")
                    Strsql = "insert into " + TmpSI1 + "(sysip,vtype,itname,unit,pack, batch,qty,Fqty,ntrate,ftrate,itdis,itdisamt,expiry, vno,vdt,itemc,Refvtype,refvdt,refvno,saletype,ItemComp, Stax,barcode,ittaxamt,ScmPer,ScmPerAmt,SaleRet,HsAmt, halfp,Inclusive,Desc1,Desc2,Excise,Mrp,ItCase,ItBox, ItLessAmt,Trate,acno,ItAddamt,BE,ItLessAmt1,ItAddAmt1,ItDisAllow,Srlno,sp2.FqtyRemarks,Adnlvat,Gdn, less3,less4,Cinno,GRoupno,HSNCODE,CGST,SGST,IGST,CGSTAMT,SGSTAMT,IGSTAMT,Status, GSTCess,GSTCessAmt,Psrlno,ccnumber) "
                    + " select 'AutoMail" + lObj.gMachineName + "', '" + lVtype + "',it.name,sp2.unit,it.pack," + Batch + ",case when '" + lVtype + "'='SN' then Chlnqty else  qty end,case when '" + lVtype + "'='SN' then ChlnFqty else fqty end,Ntrate,sp2.ftrate,sp2.dis,sp2.disamt,  sp2.expiry," + lVno + ",'" + lVdt + "',itemc,Refvtype, Refvdt,isnull(refvno,0),sp2.pstype,it.compname,(sp2.Tax + isnull(sp2.CGST,0) + isnull(sp2.SGST,0) + isnull(sp2.IGST,0)),it.barcode, "
                    + " sp2.taxamt,sp2.ScmPer,Sp2.ScmPerAmt,'N',sp2.hsamt,sp2.halfp,It.Inclusive,it.Desc1,it.desc2,sp2.excise,sp2.Mrp,it.itCase,It.Box, "
                    + " LessAmt,Sp2.TRate,Sp2.acno,AddAmt,Betype,sp2.LessAmt1,sp2.AddAmt1,Sp2." + ItDisAmt + ",Sp2.Srlno, ltrim(isnull(sp2.FqtyRemarks,'')+isnull(sp2.Flag,'')),sp2.Adnlvat,sp2.Gdn,sp2.RDCharged,sp2.RDActual,'',0, isnull(sp2.HSNCODE,''),isnull(sp2.CGST,0),isnull(sp2.SGST,0),isnull(sp2.IGST,0),isnull(sp2.CGSTAMT,0),isnull(sp2.SGSTAMT,0),isnull(sp2.IGSTAMT,0), sp2.Status,isnull(sp2.GstCess,0),isnull(sp2.GstCessAmt,0),sp2.psrlno,  case when sp2.flag in ('L','N','A','S','B','F') then sp2.flag else '' end "
                    + " from salepurchase2 sp2 with (nolock) inner join item it with (nolock) on  sp2.itemc = it.code where (Sp2.Hideit <>'Y' or sp2.HideIt is null) and vtype='" + lVtype + "'  and sp2.vdt = '" + lVdt + "'  and sp2.vno =" + lVno + " and sp2.acno = " + Acno + " and (sp2.status<>'A' or sp2.status is null)";
                else if (mBatchMergeLock == "C")
                    Strsql = " insert into " + TmpSI1 + "(sysip,vtype,itname,unit,pack, batch,qty,Fqty,ntrate,ftrate,itdis,itdisamt,expiry, vno,vdt,itemc,saletype,ItemComp, Stax,barcode,ittaxamt,ScmPer,ScmPerAmt,SaleRet,HsAmt, halfp,Inclusive,Desc1,Desc2,Excise,Mrp,ItCase,ItBox, ItLessAmt,Trate,acno,ItAddamt,BE,ItLessAmt1,ItAddAmt1,ItDisAllow,sp2.FqtyRemarks,Adnlvat,Gdn,less3,less4,Cinno,GRoupno,HSNCODE,CGST,SGST,IGST,CGSTAMT,SGSTAMT,IGSTAMT,Status,GstCess,GstCessAmt) "
                    + " select 'AutoMail" + lObj.gMachineName + "', '" + lVtype + "',it.name,sp2.unit,it.pack, " + Batch + ", case when '" + lVtype + "'='SN' then sum(Chlnqty) else  sum(qty) end,"
                    + "case when '" + lVtype + "'='SN' then sum(ChlnFqty) else  sum(fqty) end,Ntrate,sp2.ftrate,sp2.dis,sum(sp2.disamt),  sp2.expiry," + lVno + ",'" + lVdt + "',itemc, sp2.pstype,it.compname,(sp2.Tax + isnull(sp2.CGST,0) + isnull(sp2.SGST,0) + isnull(sp2.IGST,0)),it.barcode, "
                    + " sum(sp2.taxamt),sp2.ScmPer,sum(Sp2.ScmPerAmt),'N', sum(sp2.hsamt),sum(sp2.halfp),It.Inclusive,it.Desc1, it.desc2,sp2.excise,sp2.Mrp,it.itCase,It.Box, "
                    + " sum(LessAmt),Sp2.TRate,Sp2.acno,sum(AddAmt),Betype,sum(sp2.LessAmt1),sum(sp2.AddAmt1),Sp2." + ItDisAmt + ""
                    + ",ltrim(isnull(sp2.FqtyRemarks,'')+isnull(sp2.Flag,'')),sp2.Adnlvat,case when sp2.gdn is null or sp2.gdn <> '2' then '1' else sp2.Gdn end"
                    + ",sp2.RDCharged,sp2.RDActual,'',0,isnull(sp2.HSNCODE,''),isnull(sp2.CGST,0),isnull(sp2.SGST,0),isnull(sp2.IGST,0),sum(isnull(sp2.CGSTAMT,0)),sum(isnull(sp2.SGSTAMT,0)),sum(isnull(sp2.IGSTAMT,0)),sp2.Status,isnull(sp2.GstCess,0),sum(isnull(sp2.GSTCessAMT,0))  "
                    + " from salepurchase2 sp2 with (nolock) inner join item it with (nolock) on  sp2.itemc = it.code where (Sp2.Hideit <>'Y' or sp2.HideIt is null) and vtype='" + lVtype + "'  and sp2.vdt = '" + lVdt + "'  and sp2.vno =" + lVno + " and sp2.acno = " + Acno + " and (sp2.status<>'A' or sp2.status is null)  "
                    + " GROUP BY itemc,it.name,pack," + Batch + ",ntrate,ftrate,dis, sp2.expiry,sp2.unit,sp2.itemc, sp2.pstype,compname,(sp2.Tax + isnull(sp2.CGST,0) + isnull(sp2.SGST,0) + isnull(sp2.IGST,0)),barcode,sp2.scmPer, "
                    + " It.inclusive,it.Desc1,it.desc2,sp2.Mrp,It.itcase, It.Box,Sp2.Trate,Sp2.acno,Betype,sp2.excise,Sp2." + ItDisAmt + ",sp2.FqtyRemarks,sp2.Flag,sp2.Adnlvat,case when sp2.gdn is null or sp2.gdn <> '2' then '1' else sp2.Gdn end,sp2.RDCharged,sp2.RDActual,isnull(sp2.HSNCODE,''),isnull(sp2.CGST,0),isnull(sp2.SGST,0),isnull(sp2.IGST,0),sp2.Status,isnull(sp2.GstCess,0)";
                // This runs the insert chosen above. Mode Y rows carry psrlno and srlno per line,
                // so later steps can join them to fifo. The grouped modes leave psrlno empty and
                // fill srlno (except for itemc -1) in the rate loop.
                sqf.ExecuteQuery(Strsql);
                // Where the item master has a non-blank Mfgby, it replaces the company name copied
                // from it.compname on this machine's rows.
                sqf.ExecuteQuery("update t set t.ItemComp = item.Mfgby from " + TmpSI1 + " t inner join item with (nolock) on item.code = t.Itemc where t.sysip = 'AutoMail" + lObj.gMachineName + "' and Ltrim(item.Mfgby)<>'' and not item.mfgby is null");
                // This second header read gets the reference voucher fields (sbrn*), the Misc
                // text, and ExcisePer under the alias mrcode, which is then used as a staffdetail
                // code.
                Strsql = "select sbrnvtype,sbrnvdt,sbrnvno,vtyp,isnull(ExcisePer,0) as mrcode,isnull(Misc,'') as Misc from salepurchase1 with (nolock) where vtyp='" + lVtype + "' and vdt = '" + lVdt + "' and vno = " + lVno;



                dr = sqf.ExecuteDataReader(Strsql);
                if (dr.HasRows)
                {
                    dr.Read();
                    // If #UNLOCK appears anywhere in Misc, UnLocked is set to Y, and that value
                    // goes into tempinvprintExtra.
                    if (dr["misc"].ToString().Contains("#UNLOCK"))
                        UnLocked = "Y";
                    if (dr["mrcode"] != "0")
                    {

                        // The staff name whose code equals mrcode, converted to an integer,
                        // becomes MrName for tempinvprintExtra. If no staff row matches, MrName
                        // stays empty.
                        dr1 = sqf.ExecuteDataReader("select staffName from staffdetail with (nolock) where code = " + Convert.ToInt32(dr["mrcode"]));
                        if (dr1.HasRows)
                        {
                            dr1.Read();
                            MrName = dr1["staffName"].ToString();
                        }
                        dr1.Close();

                    }

                    // A positive sbrnvno means this voucher points to another voucher. That
                    // voucher's lines for Acno are added as groupNo 2 rows. Each row uses batch1
                    // when it is set and batch otherwise, and Refamt holds the other voucher's
                    // total.
                    if (Convert.ToInt32(dr["sbrnvno"]) > 0)
                    {
                        Strsql = "insert into " + TmpSI1 + "(sysip,vtype,vdt,vno,Itname,pack,qty,fqty,batch,Expiry,itemc,groupNo, ntrate,ftrate,itdis,itdisamt,Itamt,unit,refvtype,refvdt,refvno,Refamt,Srlno,slcd,acno,Cinno,HSNCODE,CGST,SGST,IGST,CGSTAMT,SGSTAMT,IGSTAMT) "
                        + "select 'AutoMail" + lObj.gMachineName + "','" + lVtype + "','" + lVdt + "'," + lVno + ", item.name,item.pack,qty,fqty,case when sp2.batch1 = '' or sp2.batch1 is null then sp2.batch else sp2.batch1 end,sp2.expiry,Sp2.itemc,2,sp2.ntrate,sp2.ftrate,Sp2.dis, "
                        + " sp2.disamt,Sp2.Netamt,sp2.unit,'" + dr["sbrnVtype"] + "','" + dr["sbrnVdt"] + "'," + dr["sbrnVno"] + ",sp1.amt,SP2.srlno,sp2.slcd,sp2.acno,'',isnull(sp2.HSNCODE,''),isnull(sp2.CGST,0),isnull(sp2.SGST,0),isnull(sp2.IGST,0),isnull(sp2.CGSTAMT,0),isnull(sp2.SGSTAMT,0),isnull(sp2.IGSTAMT,0)  " +
                        " FROM (Salepurchase2 AS sp2 with (nolock) INNER JOIN item with (nolock) ON sp2.Itemc = item.code) INNER JOIN Salepurchase1 sp1 with (nolock) ON (sp2.Vno = sp1.Vno) AND (sp2.Vdt = sp1.Vdt) AND (sp2.Vtype = sp1.Vtyp) where sp2.vtype = '" + dr["sbrnVtype"] + "' and  sp2.vdt = '" + dr["sbrnVdt"] + "' and sp2.vno = " + dr["sbrnVno"] + "  and sp2.acno = " + Acno;
                        sqf.ExecuteQuery(Strsql);


                        // This reads the adjustments recorded against the referenced voucher, in
                        // avtype/avno order. Each one is joined to its own header so the code has
                        // both the adjusted amount and that voucher's total.
                        Strsql = "select avtype,avdt,avno,adjstmnt.amount as Amount,Salepurchase1.Amt from Adjstmnt with (nolock) inner join Salepurchase1 with (nolock) on (Salepurchase1.vtyp = Adjstmnt.avtype) and (Salepurchase1.vdt = Adjstmnt.avdt)  and (Salepurchase1.vno = Adjstmnt.aVno)  where Adjstmnt.vtype = '" + dr["sbrnVtype"] + "' and  Adjstmnt.vdt = '" + dr["sbrnVdt"] + "' and Adjstmnt.vno = " + dr["sbrnVno"] + " order by avtype,avno";

                        dr1 = sqf.ExecuteDataReader(Strsql);
                        if (dr1.HasRows)
                        {
                            string t = ""; double refamt = 0;
                            while (dr1.Read())
                            {
                                // A negative avno produces one placeholder row with a blank item
                                // and groupNo 1, carrying only the reference and that voucher's
                                // total. Otherwise each line of the adjusted voucher is copied as
                                // a groupNo 1 row. ftrate is forced to 0 where itdisallow is Y,
                                // and halfp/hsamt go into ScmPer/ScmperAmt.
                                if (Convert.ToInt32(dr1["avno"]) < 0)
                                {
                                    Strsql = "insert into " + TmpSI1 + "(sysip,vtype,vdt,vno,Itname,pack,qty,fqty,batch,Expiry,itemc,groupNo, ntrate,ftrate,itdis,itdisamt,Itamt,unit,refvtype,refvdt,refvno,Refamt,PrintBrExp,ScmPer,ScmperAmt,Srlno,CINNO) " +
                                     "select 'AutoMail" + lObj.gMachineName + "','" + lVtype + "','" + lVdt + "'," + lVno + ", '','',0,0,'','',0,1,0,0,0,0,0,1,'" + dr1["avtype"] + "','" + dr1["avdt"] + "'," + dr1["aVno"] + ",sp1.amt,'" + PrintReplNote + "',0,0,1,'' FROM Salepurchase1 sp1 with (nolock) where sp1.vtyp = '" + dr1["avtype"] + "' and  sp1.vdt = '" + dr1["avdt"] + "' and sp1.vno = " + dr1["aVno"] + "";
                                }
                                else
                                {
                                    Strsql = "insert into " + TmpSI1 + "(sysip,vtype,vdt,vno,Itname,pack,qty,fqty,batch,Expiry,itemc,groupNo, ntrate,ftrate,itdis,itdisamt,Itamt,unit,refvtype,refvdt,refvno,Refamt,PrintBrExp,ScmPer,ScmperAmt,Srlno,slcd,acno,CINNO,HSNCODE,CGST,SGST,IGST,CGSTAMT,SGSTAMT,IGSTAMT) " +
                                        "select 'AutoMail" + lObj.gMachineName + "','" + lVtype + "','" + lVdt + "'," + lVno + ", item.name,item.pack,qty,fqty,sp2.batch,sp2.expiry,Sp2.itemc,1,sp2.ntrate,case when sp2.itdisallow = 'Y' then 0 else sp2.ftrate end,Sp2.dis, " +
                                        " sp2.disamt,Sp2.Netamt,sp2.unit,'" + dr1["avtype"] + "','" + dr1["avdt"] + "'," + dr1["aVno"] + ",sp1.amt,'" + PrintReplNote + "',sp2.Halfp,sp2.hsamt,SP2.srlno,sp2.slcd,sp2.acno,'' ,isnull(sp2.HSNCODE,''),isnull(sp2.CGST,0),isnull(sp2.SGST,0),isnull(sp2.IGST,0),isnull(sp2.CGSTAMT,0),isnull(sp2.SGSTAMT,0),isnull(sp2.IGSTAMT,0)  " +
                                        " FROM (Salepurchase2 AS sp2 with (nolock) INNER JOIN item with (nolock) ON sp2.Itemc = item.code) INNER JOIN Salepurchase1 sp1 with (nolock) ON (sp2.Vno = sp1.Vno) AND (sp2.Vdt = sp1.Vdt) AND (sp2.Vtype = sp1.Vtyp) where sp2.vtype = '" + dr1["avtype"] + "' and  sp2.vdt = '" + dr1["avdt"] + "' and sp2.vno = " + dr1["aVno"] + "";
                                }
                                sqf.ExecuteQuery(Strsql);
                                // refamt adds up the adjusted amounts, and t collects avtype/avno
                                // pairs, each preceded by a comma. For example, adjustments A1/5
                                // of 100 and A1/7 of 50 give t = ',A1/5,A1/7' and refamt = 150.
                                refamt = refamt + Convert.ToDouble(dr1["Amount"]);
                                t = t + "," + dr1["avtype"] + "/" + dr1["avno"];
                            }
                            // Every groupNo 1 row then gets the same RefDesc (the first 100
                            // characters of t, leading comma included) and the summed Refamt. This
                            // overwrites the per-voucher totals inserted above.
                            sqf.ExecuteQuery("update " + TmpSI1 + " set RefDesc = '" + SqlText(stringTxt.Left(t, 100)) + "',Refamt = " + refamt + " where sysip ='AutoMail" + lObj.gMachineName + "' and vtype='" + lVtype + "' and vdt='" + lVdt + "' and vno=" + lVno + " and groupno =1");
                        }
                        dr1.Close();
                    }
                }
                dr.Close();

                // This is the main header read, joined to the account master and acmextra. For
                // acno -1 or status P, X or Y, the name and address come from the voucher's narr
                // fields instead of the account. DLNO and TIN use narr4/narr5 only for acno -1 or
                // status P or X. orddate and duedate fall back to a fixed date and are formatted
                // yyyy-MM-dd. PNL1 takes lObj.gFoodLicNo unless the status is Y.
                Strsql = "select ae.appdt,ae.leavedt,sp1.pbillno,sp1.type,sp1.gstvno,acm.trfac,acm.wrtype,sp1.mrefvno,Sp1.Gacno,Sp1.vno,Sp1.vdt,Sp1.RndAmt,sp1.Inclusive,sp1.bedno, " +
                    "case when acno=-1 or Sp1.status='P' or Sp1.status='X' or Sp1.status='Y' then Sp1.narr1 else acm.name end as custname, " +
                    "case when acno=-1 or Sp1.status='P' or Sp1.status='X' or Sp1.status='Y' then '' else  acm.Altercode end as custCode, " +
                    "case when acno=-1 or Sp1.status='P' or Sp1.status='X' or Sp1.status='Y' then Sp1.narr2 else address end as maddress, " +
                    "case when acno=-1 or Sp1.Status='P' or Sp1.status='X' or Sp1.status='Y' then Sp1.narr3 else address1 end as maddress1, " +
                    "case when acno=-1 or Sp1.status='P' or Sp1.status='X' or Sp1.status='Y' then ' ' else address2 end as maddress2, " +
                    "Sp1.disP,Sp1.Disamt,Sp1.Amt,drname,amtrecd,uid,mtime,isnull(ordno,'') as ordno , " +
                    " format(isnull(orddate,'1990-01-01'),'yyyy-MM-dd') as orddate,grno,grdate,chlno,chldate,cases,Sp1.transport, " +
                    " rem1,rem1dt,Rem1Amt,rem2,rem2dt,Rem2Amt,rem3,rem4,rem5,less1,less2, add1,add2,localcent,centtaxp,telephone,telephone1,mobile,Contact1Mobile,Contact2Mobile, " +
                    "case when acno=-1 or Sp1.Status='P' or Sp1.status='X' then Sp1.narr4 else dlno end as DLNO, Acm.DLno1,lstno,cstno, " +
                    "case when acno=-1 or Sp1.Status='P' or Sp1.status='X' then Sp1.narr5 else tin end as TIN,Gstno, " +
                    "taxamt,format(isnull(duedate,'1990-01-01'),'yyyy-MM-dd') as duedate,personalmsg,Sp1.CodeCent,sp1.DrCode, " +
                    "case when sp1.status = 'Y' then sp1.ref else acm.Ref end as ref ,Sp1.acno,amt01,amt02,amt03,Dis1,Dis1Amt,InvLessAmt, " +
                    "Adjinv,TOTax,ToTaxAmt,Sp1.TaxRetinv,Sp1.Ward, acm.altercode,Sp1.area,Sp1.FrBr,isnull(sp1.SaleMisNo,'') as SaleMisNo , " +
                    "sp1.slcd,case when sp1.status = 'Y' then sp1.PNL1 else '" + SqlText(lObj.gFoodLicNo) + "' end as PNL1,isnull(sp1.PNL2,'') as PNL2 ,Acm.DisRoff, " +
                    "sp1.AdnlScPer,sp1.AdnlScAmt,sp1.PnlCat,sp1.centlessamt,acm.email,sp1.cashtrn,acm.pan,sp1.trfac as sp1trfac,sp1.slcd1,sp1.acno1,sp1.centtaxdis, " +
                    "sp1.Subvno,acm.Add_sc,isnull(ae.TDSApplicable,'') as TDSApplicable  from salepurchase1 sp1 with (nolock) " +
                    "left join acm with (nolock) on (acm.code = Sp1.acno) and (acm.slcd = Sp1.slcd) " +
                    "left join acmextra ae with (nolock) on acm.code = ae.code and acm.slcd = ae.slcd " +
                    " where vtyp='" + lVtype + "' and Sp1.vno = " + lVno + " and vdt = '" + lVdt + "'";
                dr = sqf.ExecuteDataReader(Strsql);
                // Every step from here to the copy into TempInvPrintMail needs this header row.
                // Without it, no header fields are stamped and nothing reaches TempInvPrintMail or
                // tempinvprintExtra, but PrintReport still runs.
                if (dr.HasRows)
                {
                    dr.Read();
                    // The infodesk DisRoff value controls discount rounding. A forces rounding on,
                    // Y defers to the account's own DisRoff, and any other value is kept as read.
                    // Only a final Y triggers the discount rounding further down.
                    if (DisRoff == "A")
                        DisRoff = "Y";
                    else if (DisRoff == "Y")
                        DisRoff = dr["disroff"].ToString();
                    // Acno and lSlcd are read again here, from acno1/slcd1 for SI vouchers. This
                    // Acno is the one used by the family-group, outstanding-bill, ledger-balance
                    // and receipt lookups below.
                    Acno = Convert.ToInt32(dr["Acno"]);
                    lSlcd = dr["SLCD"].ToString();
                    if (lVtype == "SI")
                    {
                        Acno = Convert.ToInt32(dr["acno1"]);
                        lSlcd = dr["Slcd1"].ToString();
                    }
                    else
                    {
                        Acno = Convert.ToInt32(dr["Acno"]);
                        lSlcd = dr["SLCD"].ToString();
                    }
                    if (dr["totax"] == null)
                        ToTax = "0";
                    else
                        ToTax = dr["totax"].ToString();
                    if (dr["totaxamt"] == null)
                        ToTaxAmt = 0;
                    else
                        ToTaxAmt = Convert.ToDouble(dr["totaxamt"]);
                    if (dr["PNLCAT"] == null)
                        PNLCatg = 0;
                    else
                        PNLCatg = Convert.ToInt32(dr["PNLCAT"]);

                    if (dr["pan"] == null)
                        PanNo = "";
                    else
                        PanNo = dr["pan"].ToString();
                    if (dr["sp1trfac"] == null)
                        sp1trfac = "";
                    else
                        sp1trfac = dr["sp1trfac"].ToString();

                    if (dr["add_sc"] == null)
                        Add_Sc = "";
                    else
                        Add_Sc = dr["add_sc"].ToString();

                    // The account's TDSApplicable value from acmextra must be Y before any TDS
                    // amount is put into tempinvprintExtra.
                    TDSApplicable = dr["TDSApplicable"].ToString();

                    // For voucher type A, the previous bill number stored on the voucher is used.
                    // For any other type, the code looks up the account's latest earlier SB
                    // voucher in the same ledger, skipping status C and this voucher number. That
                    // voucher's number and date are then printed.
                    if (dr["Type"].ToString() == "A")
                    {
                        if (dr["PbillNo"] == null)
                            PBillNo = "";
                        else
                            PBillNo = dr["PbillNo"].ToString();
                    }
                    else
                    {
                        dr1 = sqf.ExecuteDataReader("select top 1 Format(vdt,'yyyy-MM-dd') as vdt,vno from Salepurchase1 with (nolock) where Acno = " + dr["Acno"] + " and trntype = 'SB' and Slcd = '" + SqlText(dr["SLCD"]) + "' and vno <> " + lVno + " and vdt < '" + lVdt + "' and (status <> 'C' or status is null) order by Vdt desc,Vno desc");
                        if (dr1.HasRows)
                        {
                            dr1.Read();
                            if (dr1["Vno"] == null)
                                PBillNo = "0";
                            else
                                PBillNo = dr1["Vno"].ToString();
                            if (dr1["vDt"] == null)
                                PBillDate = "";
                            else
                                PBillDate = dr1["vDt"].ToString();
                        }
                        dr1.Close();
                    }


                    // When a family group is set and the voucher is not SE, the printed name is
                    // the group member's name for Acno. In that case telephone, mobile and GST
                    // number stay empty; otherwise all of them come from the header.
                    if (Convert.ToInt32(dr["Gacno"]) != 0 && lVtype != "SE")
                    {
                        Strsql = "select name from FamilyGroup with (nolock) where acno=" + Acno + " and Gacno = " + dr["Gacno"];
                        dr1 = sqf.ExecuteDataReader(Strsql);
                        if (dr1.HasRows)
                        {
                            dr1.Read();
                            CustomerName = dr1["Name"].ToString();
                        }
                        dr1.Close();
                    }
                    else
                    {
                        CustomerName = dr["Custname"].ToString();
                        tel1 = dr["telephone1"].ToString();
                        Mobile = dr["mobile"].ToString();
                        GstNo = dr["Gstno"].ToString();
                    }

                    // The voucher's area code is resolved to its name in master. If no row
                    // matches, AreaName stays empty.
                    System.Data.SqlClient.SqlDataReader areaReader = sqf.ExecuteDataReader("select name from master with (nolock) where code = " + dr["Area"]);
                    if (areaReader.HasRows)
                    {
                        areaReader.Read();
                        if (areaReader["Name"] == null)
                            AreaName = "";
                        else
                            AreaName = areaReader["Name"].ToString();
                    }
                    areaReader.Close();

                    if (dr["GSTVno"] == null)
                        GstVno = "";
                    else
                        GstVno = dr["GSTVno"].ToString();
                    Amt = dr["Amt"].ToString();
                    #region Print HSN Sumary

                    // HSN summary rows are added only when the PRINTHSNSUMMARY default exists and
                    // the type is S0-S9, SB, SR or R0-R9. Each sp1gst row becomes one row with
                    // itemc -1 and groupNo 999999, so the item-row pass, which reads groupno 0,
                    // skips it. The IGST percent goes into Centtaxp, the IGST amount into amtcent,
                    // TotQty into qty and gston into centtaxdis.
                    dr1 = sqf.ExecuteDataReader("select * from defaults with (nolock) where upper(formname) = 'FRMSALES' and upper(taxt) = 'PRINTHSNSUMMARY'");
                    if (dr1.HasRows && (Regex.IsMatch(lVtype, "^S[0-9B]$") || lVtype == "SR" || Regex.IsMatch(lVtype, "^R[0-9]$")))
                    {
                        dr2 = sqf.ExecuteDataReader("select * from sp1gst with (nolock) where vdt = '" + lVdt + "' and vno = " + lVno + " and vtype = '" + lVtype + "'");
                        if (dr2.HasRows)
                        {

                            while (dr2.Read())
                            {
                                double gstper = Convert.ToDouble(dr2["iGstPer"]);
                                double GstAmt = Convert.ToDouble(dr2["Igstamt"]);
                                Strsql = "insert into " + TmpSI1 + "(sysip,vtype,vdt,vno,Itname,pack,batch,Expiry,itemc,groupNo, ntrate,ftrate,itdis,itdisamt,Itamt,unit,PrintBrExp,ScmPer,ScmperAmt,Srlno,CINNO,HSNCode, ";
                                Strsql = Strsql + "Centtaxp,amtcent,qty,billamt,acno,slcd,linkcontrol,centtaxdis,adjamt,adjinv,GSTVNO) ";
                                // Amt, adj and BillAdj are spliced in as they are. At this point
                                // adj is still 0 and BillAdj is empty, so every summary row gets
                                // adjamt 0 and a blank adjinv.
                                Strsql = Strsql + " select 'AutoMail" + lObj.gMachineName + "','" + lVtype + "','" + lVdt + "'," + lVno + ", 'HSNSUMMARY','','','',-1,999999,0,0,0,0,0,1,'',0,0,1,'','" + SqlText(dr2["HSNCode"]) + "'," + gstper + "," + GstAmt + ", " + dr2["TotQty"] + "," + Amt + "," + Acno + ",'" + SqlText(AcnoSlcd) + "',0," + dr2["gston"] + "," + adj + ",'" + SqlText(BillAdj) + "','" + SqlText(GstVno) + "'";
                                sqf.ExecuteQuery(Strsql);
                            }
                        }
                        dr2.Close();
                    }
                    dr1.Close();
                    #endregion
                    // lCentc divides amt03 in the update below and is never zero, because a zero
                    // centlessamt becomes 1. For example, amt03 100 with centlessamt 4 is stored
                    // as 25, and with centlessamt 0 it stays 100.
                    int lCentc = 0;
                    string Mlocation;
                    // The two address lines are joined with a space, cut to 60 characters, and
                    // stored in the address column. The separate lines go to address1 through
                    // address3.
                    Mlocation = dr["mAddress"].ToString() + " " + dr["mAddress1"].ToString();
                    if (Convert.ToInt32(dr["centlessamt"]) == 0)
                    {
                        lCentc = 1;
                    }
                    else
                        lCentc = Convert.ToInt32(dr["centlessamt"]);
                    // This stamps the header onto every row of this voucher under this machine's
                    // tag, including reference and HSN summary rows. itamt is recomputed for each
                    // row as ftrate times qty divided by unit, with a unit of 0 treated as 1; for
                    // example, ftrate 50, qty 3 and unit 10 give 15. Text values pass through
                    // SqlText, while numeric header columns are spliced in as bare numbers.
                    Strsql = "update " + TmpSI1 + " set GstVno = '" + SqlText(GstVno) + "',Finyear = '" + Finyear + "',LinkControl = 0,CustFullName='" + SqlText(dr["wrtype"]) + "' ," +
                             "Dlno1 = '" + SqlText(lObj.gDlNo1) + "',Cstno = '" + SqlText(lObj.gCstNo) + "',GdnAddress = '" + SqlText(lObj.gGdnAddress) + "',Email = '" + SqlText(lObj.gEmail) + "',compname = '" + SqlText(lObj.gCompName) + "'," +
                        "compaddress = '" + SqlText(lObj.gCompAddress) + "' ,compadd1 = '" + SqlText(address.ToString().Trim()) + "',CompAdd2 = '" + SqlText(address1.ToString().Trim()) + "',dlno= '" + SqlText(lObj.gDLNo) + "'," +
                        "stno = '" + SqlText(lObj.gGSTNo) + "' ,telno = '" + SqlText(lObj.gTelNo) + "',amtrec = " + dr["amtrecd"] + ", pname='" + SqlText(CustomerName.Trim()) + "',CustAltercode = '" + SqlText(dr["custCode"]) + "' ," +
                        "address = '" + SqlText(stringTxt.Left(Mlocation, 60)) + "',address1 = '" + SqlText(dr["maddress"]) + "',address2 = '" + SqlText(dr["maddress1"]) + "',address3 = '" + SqlText(dr["maddress2"]) + "',doctor = '" + SqlText(dr["drname"]) + "' ,itamt=convert(decimal(15,5),(ftrate * qty) / case when Unit = 0 then 1 else unit end)," +
                        "billdis = " + Convert.ToInt32(dr["disP"]) + ",billdisamt=" + Convert.ToDouble(dr["Disamt"]) + ",billamt =" + dr["Amt"] + ",amtrecd=" + Convert.ToDouble(dr["amtrecd"]) + "," +
                        "uid='" + SqlText(dr["uid"]) + "' ,mtime='" + SqlText(dr["mtime"]) + "',adjinv= '" + SqlText(BillAdj) + "',betype = '" + SqlText(dr["FrBr"]) + "'," +
                        "CustEmail = '" + SqlText(dr["email"]) + "',pbillno = '" + SqlText(PBillNo) + "',pbilldt = '" + SqlText(PBillDate) + "',Cinno = '" + SqlText(lObj.gCinNo) + "' " +
                        ",localcent='" + SqlText(dr["localcent"]) + "',custdlno1 = '" + SqlText(dr["DLno1"]) + "',custdlno = '" + SqlText(dr["DLNO"]) + "' ,custlstno = '" + SqlText(dr["lstno"]) + "',custcstno = '" + SqlText(dr["cstno"]) + "',PNL1 = '" + SqlText(dr["PNL1"]) + "',PNL2 = '" + SqlText(dr["PNL2"]) + "' ,custtin = '" + SqlText(GstNo) + "',taxamt=" + dr["taxamt"] + "," +
                        "personalMsg = '" + SqlText(dr["personalmsg"]) + "',ordno ='" + SqlText(stringTxt.Left(dr["ordno"].ToString(), 50)) + "' ,orddate ='" + SqlText(dr["orddate"]) + "',Ref = '" + SqlText(dr["ref"]) + "'," +
                        "amt01 = " + dr["amt01"] + ",amt02 = " + dr["amt02"] + ",amt03 = " + dr["amt03"] + " /" + lCentc + " ,Dis1= " + dr["Dis1"] + ",Dis1amt=" + dr["Dis1Amt"] + ",InvLessAmt = " + dr["InvLessAmt"] + ",ToTax = " + ToTax + ",ToTaxAmt = " + ToTaxAmt + " ," +
                        "TaxRetInv = '" + SqlText(dr["TaxretInv"]) + "',Ward = '" + SqlText(catg) + "',AlterCode = '" + SqlText(dr["altercode"]) + "',AreaName = '" + SqlText(AreaName) + "' ,SaleMisNo = '" + SqlText(dr["SaleMisNo"]) + "',slcd = '" + SqlText(dr["slcd"]) + "',DrCode = " + dr["DrCode"] + ", " +
                        "InvFormat = " + lFormatType + " ,RndAmt = " + dr["RndAmt"] + ",InvInclusive = '',Disttype = '" + SqlText(DistType) + "',duedate = '" + SqlText(dr["duedate"]) + "' ,AdnlScPer =" + dr["AdnlScPer"] + ",AdnlScAmt =" + dr["AdnlScAmt"] + " " +
                        ",less1 =" + dr["less1"] + ", Tel='" + SqlText(tel1) + "', Mobile='" + SqlText(Mobile) + "' where sysip ='AutoMail" + lObj.gMachineName + "' and vtype='" + lVtype + "' and vdt='" + lVdt + "' and vno=" + lVno + "";
                    sqf.ExecuteQuery(Strsql);
                    // add1 is copied only when the account's Add_sc is Y.
                    if (Add_Sc == "Y")
                    {
                        Strsql = "update " + TmpSI1 + " set add1=" + dr["add1"] + " where sysip ='AutoMail" + lObj.gMachineName + "' and vtype='" + lVtype + "' and vdt='" + lVdt + "' and vno=" + lVno + "";
                        sqf.ExecuteQuery(Strsql);
                    }
                    // The rate-variation pass walks only item rows (groupno 0). It skips rows of
                    // BE vouchers whose BE column is B or E. Ordering by itemc puts rows of the
                    // same item next to each other, which the previous-row comparison depends on.
                    Strsql = "select itemc,batch,ftrate,itdis,expiry,refvno,NtRate,Trate,MRP,psrlno from " + TmpSI1 + " t with (nolock) where groupno=0 and sysip ='AutoMail" + lObj.gMachineName + "' and ((t.BE not in('B','E') or t.BE is null) or t.vtype <> 'BE') order by itemc";
                    dr2 = sqf.ExecuteDataReader(Strsql);
                    // mrp and itemc keep the previous row's ItemRate and item code from one
                    // iteration to the next. Both start at 0.
                    double mrp = 0;
                    int itemc = 0;
                    if (dr2.HasRows)
                    {
                        while (dr2.Read())
                        {
                            // Multirate is recomputed for each row, starting at N. Its final value
                            // is written to the MultiRate column for that row.
                            Multirate = "N";

                            // The stock query depends on the settings. With MULTIRATE, it reads
                            // distinct TRate values among fifo rows that have stock.
                            // MultiBatchRate R looks for stock at a Trate or Srate (chosen by the
                            // Trate flag) other than the row's Trate. M looks for stock at a
                            // different MRP. Otherwise it looks for stock in a different batch.
                            if (boolPrintMr)
                            {
                                RateColumn = "TRate";
                                Strsql = "select distinct " + RateColumn + " from fifo with (nolock) where itemc=" + dr2["itemc"] + " and bqty > 0";
                                totTrate = 0;
                            }
                            else if (MultiBatchRate == "R")
                            {
                                ItemRate = Convert.ToDouble(dr2["Trate"]);
                                if (TrateFlag == "Y")
                                    RateColumn = "Trate";
                                else
                                    RateColumn = "Srate";
                                Strsql = "select " + RateColumn + " from fifo with (nolock) where itemc=" + dr2["itemc"] + " and bqty > 0 and " + RateColumn + " <> " + ItemRate;
                            }
                            else if (MultiBatchRate == "M")
                            {
                                if (dr2["MRP"] == null)
                                    ItemRate = 0;
                                else
                                    ItemRate = Convert.ToDouble(dr2["MRP"]);
                                RateColumn = "Mrp";
                                Strsql = "select " + RateColumn + " from fifo with (nolock) where itemc=" + dr2["itemc"] + " and bqty > 0 and " + RateColumn + " <> " + ItemRate;
                            }
                            else
                            {
                                Strsql = "select fifo.Batch from fifo with (nolock) where itemc=" + dr2["itemc"] + " and bqty > 0 and fifo.Batch <> '" + SqlText(dr2["batch"]) + "'";
                            }
                            dr1 = sqf.ExecuteDataReader(Strsql);
                            // Without MULTIRATE, any matching stock row marks the item Y, or B/#
                            // on the MultiBatch # path. With MULTIRATE, it takes a second distinct
                            // TRate: two rates give Y, and a single rate leaves N.
                            if (dr1.HasRows)
                            {
                                if (!boolPrintMr)
                                {
                                    if (MultiBatch != "#")
                                        Multirate = "Y";
                                    else
                                    {
                                        if (Multirate == "Y")
                                            Multirate = "#";
                                        else
                                            Multirate = "B";
                                    }
                                }
                                else
                                {
                                    while (dr1.Read())
                                    {
                                        totTrate++;
                                        if (totTrate > 1)
                                        {
                                            Multirate = "Y";
                                            break;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // If no other stock is found, the row is still marked Y when the
                                // previous row had the same item code and left an ItemRate
                                // different from the current one.
                                if (!boolPrintMr)
                                {
                                    if (itemc == Convert.ToInt32(dr2["itemc"]) && mrp != ItemRate)
                                    {
                                        Multirate = "Y";
                                    }
                                }

                            }
                            dr1.Close();

                            // With MULTIPACKING on, the item is also marked Y when the work table
                            // holds more than one row for this item code, joined to item by name.
                            if (boolPrintMr2)
                            {
                                dr1 = sqf.ExecuteDataReader("select count(*) as NoOfItem from " + TmpSI1 + " t with (nolock) inner join item i with (nolock) on i.name = t.itname where sysip = 'AutoMail" + lObj.gMachineName + "' and itemc = " + dr2["itemc"] + " having count(*) > 1");
                                if (dr1.HasRows)
                                {
                                    Multirate = "Y";
                                }
                                dr1.Close();
                            }
                            if (MultiBatch == "Y")
                                MultiBatch = "#";
                            if (MultiBatch == "#")
                                MultiBatch = "Y";

                            // In the grouped modes (N and C), each aggregated row is matched back
                            // to a source line by item, batch, ftrate, discount, expiry and
                            // reference, to recover srlno and psrlno. A line whose batch column is
                            // null also matches. Unreferenced rows in mode N read the private copy
                            // and require refvno 0 or null. Mode C and referenced rows read
                            // salepurchase2.
                            if (mBatchMergeLock != "Y")
                            {
                                if (dr2["refvno"].ToString() == "0" || dr2["refvno"].ToString() == "")
                                {
                                    if (mBatchMergeLock == "C")
                                        Strsql = "select srlno,psrlno,Refvno from salepurchase2 with (nolock) where vtype = '" + lVtype + "' and vdt = '" + lVdt + "' and vno = " + lVno + " and itemc = " + dr2["itemc"] + " and (" + Batch + " = '" + SqlText(dr2["batch"]) + "' or " + Batch + " is null) and ftrate = " + dr2["ftrate"] + " and dis = " + dr2["itdis"] + " and expiry = '" + SqlText(dr2["expiry"]) + "'";
                                    else
                                        Strsql = "select srlno,psrlno,Refvno from " + SalePur2 + " with (nolock) where vtype = '" + lVtype + "' and vdt = '" + lVdt + "' and vno = " + lVno + " and itemc = " + dr2["itemc"] + " and (" + Batch + " = '" + SqlText(dr2["batch"]) + "' or " + Batch + " is null) and ftrate = " + dr2["ftRate"] + " and dis = " + dr2["itdis"] + " and expiry = '" + SqlText(dr2["expiry"]) + "' and (refvno = 0 or refvno is null)";
                                }
                                else
                                    Strsql = "select srlno,isnull(psrlno,0)as psrlno,Refvno from salepurchase2 with (nolock) where vtype = '" + lVtype + "' and vdt = '" + lVdt + "' and vno = " + lVno + " and itemc = " + dr2["itemc"] + " and (" + Batch + " = '" + SqlText(dr2["batch"]) + "' or " + Batch + " is null) and ftrate = " + dr2["ftRate"] + " and dis = " + dr2["itdis"] + " and expiry = '" + SqlText(dr2["expiry"]) + "' and refvno = " + dr2["refvno"];

                                if (lVtype == "SR" && lPDt != "" && lVdt != lPDt)
                                    Strsql = Strsql.Replace(lVdt, lPDt);

                                // Only the first matching line is used. If it has a psrlno, its
                                // fifo batch supplies wsrate, MfgDt, BatchRef and the inclusive
                                // flag. Otherwise the item master supplies wsrate and the
                                // inclusive flag, and the other fields are blank.
                                System.Data.SqlClient.SqlDataReader srlReader = sqf.ExecuteDataReader(Strsql);
                                if (srlReader.HasRows)
                                {
                                    srlReader.Read();
                                    System.Data.SqlClient.SqlDataReader fifoReader;
                                    if (Convert.ToInt32(srlReader["psrlno"]) != 0)
                                        fifoReader = sqf.ExecuteDataReader("select wsrate,MfgDt,isnull(BatchRef,'') as BatchRef,Inc,batch from fifo with (nolock) where psrlno = " + srlReader["psrlno"]);
                                    else
                                        fifoReader = sqf.ExecuteDataReader("select wsrate,'' as MfgDt,'' as BatchRef,inclusive as Inc,'' as batch from item with (nolock) where code = " + dr2["itemc"] + "");
                                    // Outside mode C, the update also matches on refvno and skips
                                    // itemc -1. srlno is filled only where it is still null or 0.
                                    // When the fifo BatchRef is SR and the batch ends in a dot,
                                    // the extra clause removes dots from the stored batch.
                                    if (mBatchMergeLock != "C")
                                    {
                                        if (dr2["itemc"].ToString() != "-1")
                                        {
                                            fifoReader.Read();
                                            if (fifoReader["BatchRef"].ToString() == "SR" && stringTxt.Right(dr2["batch"].ToString(), 1) == ".")
                                                BatchRef = ",Batch =  replace(batch,'.','')";
                                            else
                                                BatchRef = "";
                                            Strsql = "update " + TmpSI1 + " set srlno =  case when srlno is null or srlno = 0 then " + srlReader["srlno"] + " else srlno end,wsrate= " + fifoReader["wsrate"] + ",MultiRate='" + Multirate + "',MfgDt = '" + SqlText(fifoReader["MfgDt"]) + "', BatchRef='" + SqlText(fifoReader["BatchRef"]) +
                                                "',BatchInc = '" + SqlText(fifoReader["Inc"]) + "'" + BatchRef + " where sysip='AutoMail" + lObj.gMachineName + "' and itemc=" + dr2["itemc"] + " and batch='" + SqlText(dr2["batch"]) + "' and ftrate=" + dr2["ftrate"] + " and itdis=" + dr2["itdis"] + " and expiry='" + SqlText(dr2["expiry"]) + "' and refvno = " + dr2["refvno"] + "";
                                        }
                                    }
                                    else
                                    {
                                        // Mode C rows have no refvno, so this update matches on
                                        // item, batch, ftrate, discount and expiry only.
                                        fifoReader.Read();
                                        Strsql = "update " + TmpSI1 + " set srlno = case when srlno is null or srlno = 0 then " + srlReader["srlno"] + " else Srlno end,wsrate= " + fifoReader["wsrate"] + ",MultiRate='" + Multirate + "',MfgDt = '" + SqlText(fifoReader["MfgDt"]) + "', BatchRef='" + SqlText(fifoReader["BatchRef"]) +
                                            "',BatchInc = '" + SqlText(fifoReader["Inc"]) + "' where sysip='AutoMail" + lObj.gMachineName + "' and itemc=" + dr2["itemc"] + " and batch='" + SqlText(dr2["batch"]) + "' and ftrate=" + dr2["ftRate"] + " and itdis=" + dr2["itdis"] + " and expiry='" + SqlText(dr2["expiry"]) + "'";
                                    }
                                    sqf.ExecuteQuery(Strsql);
                                    fifoReader.Close();
                                }
                                srlReader.Close();
                            }
                            else
                            {
                                // Mode Y rows already carry psrlno, so only MultiRate is set here.
                                // The fifo fields are joined in one bulk update after the loop.
                                sqf.ExecuteQuery("update " + TmpSI1 + " set MultiRate='" + Multirate + "' where sysip='AutoMail" + lObj.gMachineName + "' and psrlno=" + dr2["psrlno"] + "");
                            }


                            // These values are saved for the next row's same-item comparison.
                            mrp = ItemRate;
                            itemc = Convert.ToInt32(dr2["itemc"]);


                        }

                        // In mode Y, wsrate, MfgDt, BatchRef and Inc (N when null) are copied from
                        // fifo by psrlno for all of this machine's rows.
                        if (mBatchMergeLock == "Y")
                        {
                            Strsql = "update t set wsrate= f.WsRate,MfgDt = isnull(f.MfgDt,''), BatchRef=f.BatchRef,BatchInc =isnull(f.Inc,'N') from " + TmpSI1 + " t inner join fifo f with (nolock) on t.psrlno = f.psrlno  where t.sysip='AutoMail" + lObj.gMachineName + "'";
                            sqf.ExecuteQuery(Strsql);
                        }

                        // If any row has a negative quantity, every row for this machine is marked
                        // as a sale return (Saleret Y).
                        dr = sqf.ExecuteDataReader("select qty from " + TmpSI1 + " with (nolock) where sysip='AutoMail" + lObj.gMachineName + "' and qty < 0");
                        if (dr.HasRows)
                        {
                            Strsql = "update " + TmpSI1 + " set Saleret='Y' where sysip='AutoMail" + lObj.gMachineName + "'";
                            sqf.ExecuteQuery(Strsql);
                        }
                        double LedgerBalance = 0;

                        // Ldgrbal is written as 0 for any account other than -1.
                        if (Acno != -1)
                        {
                            sqf.ExecuteQuery("update " + TmpSI1 + " set Ldgrbal= " + LedgerBalance + " where sysip='AutoMail" + lObj.gMachineName + "'");
                        }

                        // This is the print count. For the listed types, with lcalcType and
                        // NopForWt as set at the top, salepurchase1.Nop goes up by 1; other types
                        // add NopForWt. The einvoice row's Nop goes up by 1 only when it has a QR
                        // image. Both increments run only when item rows exist, and they change
                        // stored data on every call.
                        if ((Regex.IsMatch(lVtype, "^S[0-9BNC]$") || lVtype == "BT" || lVtype == "SR" || Regex.IsMatch(lVtype, "^R[0-9]$")) && (lcalcType == 1 || lcalcType == 3))
                        {
                            if (NopForWt == 0)
                            {
                                Strsql = "Update salepurchase1 set Nop = isnull(Nop,0) + 1 where vtyp = '" + lVtype + "' and vdt ='" + lVdt + "' and vno = " + lVno + "";

                            }
                        }
                        else
                        {
                            Strsql = "Update salepurchase1 set Nop = isnull(Nop,0) + " + NopForWt + " where vtyp = '" + lVtype + "' and vdt ='" + lVdt + "' and vno = " + lVno + "";
                        }
                        sqf.ExecuteQuery(Strsql);
                        sqf.ExecuteQuery("Update einvoice set Nop = isnull(Nop,0) + 1 where qrimage is not null and  vtype = '" + lVtype + "' and vdt ='" + lVdt + "' and vno = " + lVno);
                    }
                    dr2.Close();
                    // This rounds fractional item discounts up. Because convert(int, ...)
                    // truncates, 5.5 becomes 6, while 5 is left as is.
                    if (DisRoff == "Y")
                    {
                        Strsql = "update " + TmpSI1 + " set ItDis = convert(int,ItDis) +1 where itdis <> convert(int,ItDis) and sysip ='AutoMail" + lObj.gMachineName + "' and vtype='" + lVtype + "' and vdt='" + lVdt + "' and vno=" + lVno + "";
                        sqf.ExecuteQuery(Strsql);
                    }
                    // When ItDisAllow was filled from the ITDisAllow column, rows flagged Y print
                    // with no amount and no discount.
                    if (ItDisAmt.ToUpper() == "ITDISALLOW")
                    {
                        sqf.ExecuteQuery("UPdate " + TmpSI1 + " set ItAmt = 0,Itdis = 0 where ItDisAllow = 'Y' and sysip ='AutoMail" + lObj.gMachineName + "' and vtype='" + lVtype + "' and vdt='" + lVdt + "' and vno=" + lVno + "");
                    }
                    // With DLPrintInv set to Y, the account's outstanding bills are printed as
                    // 'type/no (Bal.Rs.amount)', comma-separated and oldest first. Because
                    // lBillCount starts at 1, the first entry gets no comma; for example, two
                    // bills give 'SB/10 (Bal.Rs.500),SB/12 (Bal.Rs.200)'. BE bills count only with
                    // status C and tagno X. The text is cut to 255 characters.
                    if (DLPrintInv == "Y")
                    {
                        System.Data.SqlClient.SqlDataReader billReader;
                        string BillTypes = "";
                        lBillCount = 1;
                        Strsql = "select vtype,vno,osamt from billost with (nolock) where (Vtype In ('S0','SB','S1','S2','S3','S4','S5','S6','S7','S8','S9','RT','SR','R1','R2','R3','R4','R5','R6','R7','R8','R9','DN','CN','RQ','PT','BE','I1') or substring(vtype,1,1) like '[YZ]') and (vtype<>'BE' or (status ='C' and tagno='X')) AND osamt <> 0 and slcd = '" + SqlText(lSlcd) + "' and acno = " + Acno + " order by vdt,vno";
                        billReader = sqf.ExecuteDataReader(Strsql);
                        if (billReader.HasRows)
                        {
                            while (billReader.Read())
                            {
                                if (lBillCount > 1)
                                {
                                    BillTypes += ",";
                                }
                                BillTypes = BillTypes + billReader["vtype"] + "/" + billReader["vno"] + " (Bal.Rs." + billReader["osamt"] + ")";
                                lBillCount++;
                            }
                        }
                        billReader.Close();
                        if (BillTypes != "")
                        {
                            sqf.ExecuteQuery("UPdate " + TmpSI1 + " set DLPrintInv= '" + stringTxt.Left(BillTypes, 255) + "' where sysip ='AutoMail" + lObj.gMachineName + "' and vtype='" + lVtype + "' and vdt='" + lVdt + "' and vno=" + lVno + "");
                        }
                        else
                        {
                            // When there are no outstanding bills, S0-S9 and SB vouchers list
                            // their own adjustments instead, with a comma before each entry.
                            if (Regex.IsMatch(lVtype, "^S[0-9B]$"))
                            {
                                dr = sqf.ExecuteDataReader("select aVtype + '/' + convert(varchar(6),avno) + ' (' + convert(varchar(20),amount) + ')' as detail from Adjstmnt with (nolock) where vno  = " + lVno + " and Vtype = '" + lVtype + "' and Vdt ='" + lVdt + "'");
                                if (dr.HasRows)
                                {
                                    while (dr.Read())
                                    {
                                        BillTypes = BillTypes + "," + dr["detail"];
                                    }
                                    sqf.ExecuteQuery("UPdate " + TmpSI1 + " set DLPrintInv= '" + stringTxt.Left(BillTypes, 255) + "' where sysip ='AutoMail" + lObj.gMachineName + "' and vtype='" + lVtype + "' and vdt='" + lVdt + "' and vno=" + lVno + "");
                                }
                                dr.Close();
                            }

                        }
                    }
                    // Rows with acno 0 get ledger code 00.
                    sqf.ExecuteQuery("update " + TmpSI1 + " set slcd = '00' where acno = 0 and sysip ='AutoMail" + lObj.gMachineName + "' and vtype='" + lVtype + "' and vdt='" + lVdt + "' and vno=" + lVno + "");
                    // Where adnlvat is null or 0, it falls back to stax. The decfield1 steps below
                    // divide by 100 plus adnlvat and multiply by adnlvat.
                    sqf.ExecuteQuery("update " + TmpSI1 + " set adnlvat = case when adnlvat is null or adnlvat = 0 then stax else adnlvat end where sysip = 'AutoMail" + lObj.gMachineName + "' and " + TmpSI1 + ".vtype='" + lVtype + "' and " + TmpSI1 + ".vdt='" + lVdt + "' and " + TmpSI1 + ".vno=" + lVno + "");

                    // When salepurchase2extra has a row for the same voucher, item and srlno, it
                    // overrides the printed name, pack, unit and company. This only matches rows
                    // whose srlno was filled earlier.
                    Strsql = "update t set t.itname = s.itemname,t.pack = s.pack,t.unit = s.unit, t.ItemComp = s.compnm from " + TmpSI1 + " t inner join salepurchase2extra s on t.vtype = s.vtype and t.vdt = s.vdt and t.vno = s.vno and t.itemc = s.itemc and t.srlno = s.srlno";
                    sqf.ExecuteQuery(Strsql);

                    // When the global setting is on, FullExpiry is filled from fifo's Evdt,
                    // reached through the voucher line with the same item and batch.
                    if (lObj.gFullExpiryDate)
                    {
                        Strsql = "Update t set t.FullExpiry = Fifo.Evdt from " + TmpSI1 + " t inner join salepurchase2 on t.vtype = salepurchase2.vtype and t.vdt = salepurchase2.vdt and t.vno = salepurchase2.vno and t.Itemc = Salepurchase2.Itemc and t.Batch = salepurchase2.Batch " +
                        "inner join Fifo on Salepurchase2.Psrlno = Fifo.Psrlno where sysip = 'AutoMail" + lObj.gMachineName + "' and t.vtype='" + lVtype + "' and t.vdt='" + lVdt + "' and t.vno=" + lVno + "";
                        sqf.ExecuteQuery(Strsql);
                    }

                    // When the global setting is on, trate1 is filled from fifo's splrate through
                    // the same voucher-line join.
                    if (lObj.gExtraTrate)
                    {
                        Strsql = "Update t set t.trate1 = f.splrate from " + TmpSI1 + " t inner join salepurchase2 s on t.vtype = s.vtype and t.vdt = s.vdt and t.vno = s.vno and t.Itemc = s.Itemc and t.Batch = s.Batch " +
                        "inner join Fifo f with (nolock) on s.Psrlno = f.Psrlno  where sysip = 'AutoMail" + lObj.gMachineName + "' and t.vtype='" + lVtype + "' and t.vdt='" + lVdt + "' and t.vno=" + lVno + "";
                        sqf.ExecuteQuery(Strsql);
                    }

                    // For SB vouchers under the settings tested here, decfield1 is worked out from
                    // the free quantity. Rows with ItDisallow Y take the MRP net of adnlvat, times
                    // fqty divided by unit. For the trade names tested next, rows with ItDisallow
                    // N take ftrate times fqty divided by unit. The adnlvat percent is then
                    // applied. For example, mrp 112, adnlvat 12, fqty 2 and unit 1 give 200, then
                    // 200 × 12 / 100 = 24.
                    if ((lObj.gCSquare || stringTxt.Right(lObj.gTradename, 4) == "KYAL") && (lVtype == "SB"))
                    {
                        sqf.ExecuteQuery("update " + TmpSI1 + " set decfield1 = 0 where sysip = 'AutoMail" + lObj.gMachineName + "'");
                        sqf.ExecuteQuery("update " + TmpSI1 + " set decfield1 = (((mrp/(100+AdnlVat))*100)*fqty) / Unit where sysip = 'AutoMail" + lObj.gMachineName + "' and fqty <> 0 and ItDisallow = 'Y'");
                        if (lObj.gTradename == "UNNATI-M" || stringTxt.Right(lObj.gTradename, 4) == "KYAL")
                            sqf.ExecuteQuery("update " + TmpSI1 + " set decfield1 = ((ftrate*fqty) / Unit) where sysip = 'AutoMail" + lObj.gMachineName + "' and fqty <> 0 and ItDisallow = 'N'");
                        sqf.ExecuteQuery("update " + TmpSI1 + " set decfield1 =  decfield1 * AdnlVat / 100 where sysip = 'AutoMail" + lObj.gMachineName + "' and decfield1 <> 0");

                    }
                    dr.Close();

                    //Get TCS and TDS Details from Salepur1Adnl table
                    dr = sqf.ExecuteDataReader("select Vtype,Vno,Vdt,isnull(TCSAmt,0)As TCSAmt,isnull(TCSPer,0)As TCSPer,ARNo,ARDt,SyncTag,TrayId,BillType,NoPicking,Multitray,isnull(TDSAmt,0) As TDSAmt,isnull(TDSPer,0) As TDSPer from SalePur1Adnl with (nolock) where vtype='" + lVtype + "' and vno=" + lVno + " and vdt='" + lVdt + "'");
                    if (dr.HasRows)
                    {
                        dr.Read();

                        if (Convert.ToDouble(dr["TCSAmt"]) > 0)
                        {
                            TCSAmt = dr["TCSAmt"].ToString();
                            TCSPer = dr["TCSPer"].ToString();
                        }

                        if (Convert.ToDouble(dr["TDSAmt"]) > 0 && TDSApplicable == "Y")
                        {
                            TDSAmt = dr["TDSAmt"].ToString();
                            TDSPer = dr["TDSPer"].ToString();
                        }
                    }
                    dr.Close();

                    // For SB and S0-S9 vouchers, the account's latest receipt (not cancelled, mode
                    // not A or D) adds its date, type, number, amount and mode as str3, str4,
                    // int1, dec3 and str5. ssql1 holds the column names and ssql2 the matching
                    // values, so every addition must append to both in the same order.
                    if ((lVtype == "SB") || Regex.IsMatch(lVtype, "^S[0-9]$"))
                    {
                        dr = sqf.ExecuteDataReader("select top 1 r.vdt,r.vtype,r.vno,r.amt,r.mode from RcptPymt r with(nolock) where r.acno=" + Acno + " and (r.status <> 'C' or r.status is null) and r.mode not in ('A','D') order by r.vdt desc");
                        if (dr.HasRows)
                        {
                            dr.Read();
                            ssql1 = ",str3,str4,int1,dec3,str5";
                            ssql2 = ",'" + SqlText(dr["vDt"]) + "','" + SqlText(dr["VType"]) + "'," + dr["Vno"] + "," + dr["Amt"] + ",'" + SqlText(dr["mode"]) + "'";
                        }
                    }
                    dr.Close();
                    // For SB vouchers, or when invoice tracking is on, the user from the
                    // bill-tracking stage marked PrintUser Y goes into checkedby. The trade-name
                    // branch also adds a tray token as str1 and the user of the CO stage as str2.
                    if (lVtype == "SB" || lObj.gInvoiceTracking)
                    {
                        dr = sqf.ExecuteDataReader("select isnull(username,'') as username from billtrackdet bd with (nolock) inner join billtrackmst bm with (nolock) on bd.srl = bm.srl  where bm.PrintUser = 'Y' and bd.vtype='" + lVtype + "' and bd.vdt='" + lVdt + "' and bd.vno=" + lVno + "");
                        if (dr.HasRows)
                        {
                            dr.Read();
                            ssql1 = ssql1 + ",checkedby";
                            ssql2 = ssql2 + ",'" + SqlText(dr["UserName"]) + "'";
                        }
                        dr.Close();
                        if (lObj.gTradename == "MEHER")
                        {
                            dr = sqf.ExecuteDataReader("select isnull(tokenno,'') as TokenNo from salepurchase1extra with(nolock) where mcaption = '#TRAY-NUMBER' and  vdt = '" + lVdt + "' and vtype = '" + lVtype + "' and vno = " + lVno + " and TokenNo <> ''");
                            if (dr.HasRows)
                            {
                                dr.Read();
                                ssql1 = ssql1 + ",str1";
                                ssql2 = ssql2 + ",'" + SqlText(dr["TokenNo"]) + "'";
                            }
                            dr.Close();

                            dr = sqf.ExecuteDataReader("select isnull(username,'') as username from billtrackdet bd with (nolock) inner join billtrackmst bm with (nolock) on bd.srl = bm.srl  where bm.altercode = 'CO' and bd.vtype='" + lVtype + "' and bd.vdt='" + lVdt + "' and bd.vno=" + lVno + "");
                            if (dr.HasRows)
                            {
                                dr.Read();
                                ssql1 = ssql1 + ",str2";
                                ssql2 = ssql2 + ",'" + SqlText(dr["UserName"]) + "'";
                            }
                            dr.Close();
                        }

                    }

                    // The TCS and TDS values are spliced into the insert as bare numbers, so empty
                    // values become 0.
                    if (TCSAmt == "")
                        TCSAmt = "0";
                    if (TCSPer == "")
                        TCSPer = "0";
                    if (TDSAmt == "")
                        TDSAmt = "0";
                    if (TDSPer == "")
                        TDSPer = "0";

                    // This inserts one tempinvprintExtra row per call. It holds the PANs,
                    // outstanding totals, MrName, UnLocked, the transfer account text, and TCS/TDS
                    // in Dec1, Dec2, Dec4 and Dec5, plus any optional columns collected above.
                    Strsql = "insert into tempinvprintExtra(sysip,vtype,vno,vdt,CompPAN,CustPAN,LossOfItem1,LossOfItem2,TotInv,TotOsAmt, MrName,Unlocked,TrfAc,Dec1,Dec2,Dec4,Dec5" + ssql1 + ") values ('AutoMail" + lObj.gMachineName + "','" + lVtype + "'," + lVno + ",'" + lVdt + "','" + SqlText(lObj.gCOMPPAN) + "','" + SqlText(PanNo) + "', '" + SqlText(LossOfItem1) + "','" + SqlText(LossOfItem2) + "'," + tOsInv + "," + tOsAmt + ",'" + SqlText(MrName) + "', '" + SqlText(UnLocked) + "','" + SqlText(sp1trfac) + "'," + TCSAmt + "," + TCSPer + "," + TDSAmt + "," + TDSPer + ssql2 + ")";
                    sqf.ExecuteQuery(Strsql);

                    // The e-invoice acknowledgement, IRN and QR image are copied only where an
                    // einvoice row exists for the voucher.
                    sqf.ExecuteQuery("Update " + TmpSI1 + " Set AckNo=e.AckNo,AckDt=e.AckDt,IRN=e.Irn from " + TmpSI1 + " z  inner join Einvoice e on e.vtype=z.vtype and e.vno=z.vno and e.vdt=z.vdt  where z.sysip='AutoMail" + lObj.gMachineName + "' and z.vno=" + lVno + " and z.vdt='" + lVdt + "' and z.vtype='" + lVtype + "' ");
                    sqf.ExecuteQuery("Update " + TmpSI1 + " Set QrCode=e.QrImage from " + TmpSI1 + " z  inner join Einvoice e on e.vtype=z.vtype and e.vno=z.vno and e.vdt=z.vdt  where z.sysip='AutoMail" + lObj.gMachineName + "' and z.vno=" + lVno + " and z.vdt='" + lVdt + "' and z.vtype='" + lVtype + "' ");
                    // The TDS/TCS columns come straight from salepur1adnl for every row, without
                    // the TDSApplicable test used for the extra row. OSAMT is the voucher's own
                    // outstanding amount from billost.
                    sqf.ExecuteQuery("Update " + TmpSI1 + " Set TDSPer=s.TDSPer,TDSAmt=s.TDSAmt,TCSPer=s.TCSPer,TCSAmt=s.TCSAmt from " + TmpSI1 + " z  inner join salepur1adnl s on s.vtype=z.vtype and s.vno=z.vno and s.vdt=z.vdt  where z.sysip='AutoMail" + lObj.gMachineName + "' and z.vno=" + lVno + " and z.vdt='" + lVdt + "' and z.vtype='" + lVtype + "' ");
                    sqf.ExecuteQuery("Update " + TmpSI1 + " Set OSAMT=s.OSAMT from " + TmpSI1 + " z  inner join billost s on s.vtype=z.vtype and s.vno=z.vno and s.vdt=z.vdt  where z.sysip='AutoMail" + lObj.gMachineName + "' and z.vno=" + lVno + " and z.vdt='" + lVdt + "' and z.vtype='" + lVtype + "' ");

                    // This machine's rows in TempInvPrintMail are replaced: first deleted, then
                    // refilled with the whole work table. select * works because the work table
                    // was created from TempInvPrintMail's own columns.
                    sqf.ExecuteQuery("Delete from TempInvPrintMail where sysip = 'AutoMail" + lObj.gMachineName + "'");

                    sqf.ExecuteQuery("insert into TempInvPrintMail select * from " + TmpSI1);

                    // Each drop runs only when the name differs from the shared table it is
                    // compared with, and drop errors are ignored.
                    if (TmpSI1.ToUpper() != "TEMPINVPRINTMAIL")
                    {
                        try
                        {
                            sqf.ExecuteQuery("SET NOCOUNT ON  drop table " + TmpSI1);
                        }
                        catch (Exception)
                        { }
                    }

                    if (SalePur2.ToUpper() != "SALEPURCHASE2")
                    {
                        try
                        {
                            sqf.ExecuteQuery("SET NOCOUNT ON drop table " + SalePur2);
                        }
                        catch (Exception)
                        { }
                    }

                }
                // PrintReport runs even when the header wasn't found, and it gets the caller's
                // account values rather than Acno.
                PrintReport(lVtype, lVdt, lVno, lAcno, lNextAcno);
                dr.Close();
            }
            catch (Exception ex)
            {

                // Whatever Strsql last held is appended to the logged exception. The exception is
                // not rethrown, so the caller sees no failure.
                lib.WriteErroLog(ex.ToString() + Strsql, "");
            }
        }

        /// <summary>
        /// Doubles single quotes so any value can sit inside a quoted SQL literal; for example,
        /// it's becomes it''s. Null gives an empty string, and DBNull.Value also gives an empty
        /// string through its ToString.
        /// </summary>
        private static string SqlText(object value)
        {
            return value == null ? "" : value.ToString().Replace("'", "''");
        }
        #endregion
    }
}
