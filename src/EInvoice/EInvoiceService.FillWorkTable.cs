/*
 * Builds per-machine work rows for e-invoice upload and turns them into the tables the upload JSON
 * is read from. Each Fill method first deletes this machine's rows from
 * zzTmpUploadEINVOICEService, identified by Sysip = lObj.gMachineName. It then inserts recent
 * documents (voucher date no older than two days) joined with party, GST-line and existing
 * einvoice data, and patches them with update passes from Sp1GstSumm, Master and EinvoiceError.
 * Because of that opening delete, a later Fill call replaces the rows of an earlier one.
 * EINVOICEJsonSuperTax then reads those rows for one GSTvno and uses SELECT INTO to build header,
 * buyer, item and value tables, so a Fill method has to run first.
 */
using System;
using System.Data.SqlClient;
using System.Globalization;
using System.Management;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using System.ServiceProcess;
using Newtonsoft.Json;

namespace EInvoice
{
    /// <summary>
    /// this service for .Net framework 4.8
    /// </summary>
    public partial class EInvoiceService : ServiceBase
    {
        /// <summary>
        /// fill EINVOICE from sale, purchase and locla purchase
        /// </summary>
        private void FillEINVOICE()
        {
            // lMailstage stays 0 unless the modulename lookup below finds a row.
            string Strsql2 = "";
            int lMailstage = 0;
            try
            {
                // Removes only this machine's earlier snapshot, so the insert below starts from an
                // empty slice. Any failure here is swallowed and the method still attempts the
                // insert.
                sqf.ExecuteQuery("delete from  zzTmpUploadEINVOICEService where Sysip='" + lObj.gMachineName + "'");
            }
            catch { }
            try
            {

                // With invoice tracking on, the srl of the BillTrackMst row named 'DO' becomes a
                // lower bound on synctag. No row gives an empty filter. With tracking off,
                // lSynctag keeps whatever value the shared field already held.
                if (mInvTrack == true)
                {
                    // Only the first row returned is read.
                    dr = sqf.ExecuteDataReader("select srl from BillTrackMst where name= 'DO'");
                    if (dr.HasRows == true)
                    { dr.Read(); mStage = dr["srl"].ToString(); lSynctag = "and S.synctag >= '" + mStage + "'"; }
                    else
                    {
                        lSynctag = "";
                    }
                    dr.Close();
                }

                // This lookup runs whether or not tracking is on, and when a row exists it
                // replaces the filter built above. For example, srl 500 and Int5 120 end as "and
                // S.synctag >= '120'". A null Int5 becomes 0.
                Strsql2 = "select isnull(Int5,0) as MailStage from modulename where mCaption = 'INVTK'";
                dr1 = sqf.ExecuteDataReader(Strsql2);
                if (dr1.HasRows == true)
                {
                    dr1.Read();
                    // A non-numeric value makes Convert.ToInt32 throw, which the outer catch logs,
                    // and the insert is skipped.
                    lMailstage = Convert.ToInt32(dr1["MailStage"].ToString());
                    lSynctag = "and S.synctag >= '" + lMailstage.ToString() + "'";
                }
                dr1.Close();

                // A left join keeps documents that have no einvoice row yet; their E columns are
                // null and fall back to the isnull defaults in the select.
                lEinvoiceJoin = "left join";

                // With gGSTCAFEEInvoice set, state is the whole statecode. Otherwise it is the
                // text from the fourth character on, up to 20 characters, so 'ABCDEFG' becomes
                // 'DEFG'.
                if (lObj.gGSTCAFEEInvoice == true)
                {
                    lState = "a.statecode";
                }
                else
                {
                    lState = "substring(a.statecode,4,20)";
                }


                // Party name and GSTNo are taken first from the bill-to record of the transfer
                // account, then from the transfer account itself, then from the main account. Only
                // these documents qualify: vtyp is S followed by a digit or B, or Z followed by 1
                // to 9, or BT when Localcent is 'C'. Status must not be 'C', vno must be positive,
                // and SignedQRCode must be empty, so already signed documents are left out. The
                // cut-off is today minus two days, written as dd-MMM-yy with the invariant
                // culture.
                Strsql = " insert into zzTmpUploadEINVOICEService(vdt,vtyp,vno,Altercode," +
                    "Code,PartyName,statecode,Address,  " +
                    "state,GSTNo,GstVno,amt,amt01,taxamt,branchcode,HsnCode,cgstper,sgstper,  " +
                    "igstper,gston,cgstamt,sgstamt,igstamt,gstcessper,gstcessamt,TotQty,Vno1,appdt,mRefVdt,mRefvtype,mRefvno,GSTVnoParty,GSTVnoPartyDT,UploadMsg,Localcent,GSTSale,  " +
                    "cgsttax,SGSTTax,igsttax,Pin,City,BillToCode,ShipToState,Ackno,PrdDesc,Trfac,contactperson2,sacno,EwbNo,QrImage,Sysip,Irn,AckDt,SignedInvoice,SignedQRCode,Users,invexport,FrBr) " +
                    " Select s.vdt,s.vtyp,s.vno,isnull(a.altercode,'') as Altercode,a.Code," +
                    " case when ab.name is not null and ab.name <> ''  then  ab.name when  a1.name is not null and a1.name <> '' then a1.name else a.name end PartyName," +
                    " a.statecode,isnull(a.Address,'') as Address," + lState + " as state, " +
                    " case when ab.gstno is not null and ab.gstno <> ''  then  ab.gstno when  a1.gstno is not null and a1.gstno <> '' then a1.gstno else a.gstno end  as GSTNo, " +
                    "  isnull(s.GSTvno,'') as GstVno,S.amt,s.amt01,S.taxamt, '" +
                    lObj.gBranch + "' as branchcode,   sg.hsncode,sg.cgstper,sg.sgstper,sg.igstper,sg.gston,sg.cgstamt,sg.sgstamt,sg.igstamt,sg.gstcessper," +
                    "sg.gstcessamt,sg.TotQty,0 as Vno1,ae.appdt,s.mRefVdt,s.mRefvtype,s.mRefvno,s.GSTVnoParty,  " +
                    "s.GSTVnoPartyDT,E.UploadMsg,s.Localcent,0,0,0,0,isnull(ae.Pin,'') as Pin,isnull(ae.City,'') as City,  " +
                    "isnull(a.BillToCode,0) as BillToCode,isnull(a.ShipToState,'') as ShipToState,isnull(E.Ackno,'') as Ackno,''," +
                    "  case when a.trfac is null then '' when left(a.trfac ,1) = '#' then '' else a.trfac end as Trfac,isnull(a.contactperson2,'') as contactperson2,s.acno as sacno,isnull(E.EwbNo,'') as EwbNo,convert(varbinary(max),E.QrImage) as QrImage,'" +
                    lObj.gMachineName + "' as Sysip,  isnull(E.Irn,'') as Irn,isnull(E.AckDt,'1900-01-01') as AckDt,isnull(E.SignedInvoice,'') as SignedInvoice,isnull(E.SignedQRCode,'') as SignedQRCode,isnull(s.ouid,'') as Users,a.invexport,s.FrBr " +
                    "  from Salepurchase1 s with(nolock) inner join Sp1Gst sg with(nolock) on S.vdt=sg.vdt  and S.vtyp=sg.vtype and S.vno=sg.vno " +
                    " inner join acm a with(nolock) on s.acno=a.code left join acm a1 with(nolock)  on s.TrfAc =convert(varchar,a1.code)  left join acmbillto ab with(nolock)  on a1.BillToCode = ab.code left join acmextra ae with(nolock) on a.code=ae.code and a.slcd=ae.slcd  " +
                    " " + lEinvoiceJoin + " einvoice E With(nolock) on (S.Vdt = E.Vdt and S.vtyp = E.Vtype and S.Vno = E.Vno)  where s.vdt >='" + DateTime.Now.AddDays(-2).ToString("dd-MMM-yy", CultureInfo.InvariantCulture) + "'  " +
                    lSynctag + " and  (s.Vtyp like 'S[0-9B]' or s.vtyp like 'Z[1-9]' or (s.vtyp like 'BT' and s.Localcent = 'C'))  and (s.Status <> 'C' or s.Status is null) and  s.vno > 0  and " +
                    "((a.GSTno <> '' and (S.vdt >= ae.appdt or appdt is null) and (S.vdt <= ae.Leavedt or ae.Leavedt is null or ae.AppDt >= ae.Leavedt)) or a1.GSTNo <> '') and (a.Slcd ='CL' or a.SalePur='B') and isnull(E.SignedQRCode,'')='' ";

                // Each Sp1Gst line becomes its own row, so an invoice with three rate lines gives
                // three rows sharing one header. GSTSale, the three tax totals and PrdDesc are
                // inserted as 0 or '' and filled by the updates below. The party must have a GSTno
                // and a voucher date inside its appdt..Leavedt window, or the transfer account
                // must have a GSTNo. Its Slcd must be 'CL' or SalePur 'B'.
                sqf.ExecuteQuery(Strsql);

                // A message already copied from einvoice is kept; only a blank one takes the
                // summary's message. The summary's GSTSale and tax totals overwrite the zero
                // placeholders. Rows with no Sp1GstSumm match keep their zeros, since the join is
                // inner.
                sqf.ExecuteQuery("update Z set z.UploadMsg = (case when isnull(Z.UploadMsg,'') = '' then isnull(sp1.UploadMsg,'') else isnull(Z.UploadMsg,'') end)," +
                    "  Z.GSTSale=sp1.GSTSale,Z.cgsttax=sp1.cgsttax,Z.SGSTTax=sp1.SGSTTax,Z.igsttax=Sp1.igsttax  " +
                    "from zzTmpUploadEINVOICEService Z inner join Sp1GstSumm Sp1 with(nolock) on Z.vdt=sp1.vdt " +
                    " and Z.vtyp=sp1.vtype and Z.vno=sp1.vno " +
                    "  where Z.Sysip='" + lObj.gMachineName + "' ");

                // Master must match on HSN code and all three rates. When no row matches, or its
                // name is blank, the fixed text 'DRUGS AND MEDICINES' is used.
                sqf.ExecuteQuery("update Z set Z.PrdDesc=case when (m1.name is null or m1.name ='') then 'DRUGS AND MEDICINES' else m1.name end " +
                    " from zzTmpUploadEINVOICEService Z left join Master M1 with(nolock) on Z.HSNCode =m1.altercode and Z.CGSTPer =m1.CGST " +
                    "and Z.SGSTPer =m1.SGST and Z.IGSTPer =m1.IGST  where Z.Sysip='" + lObj.gMachineName + "'");

                // Vno1 was inserted as 0 and is set to 1 here for every row of this machine.
                sqf.ExecuteQuery("Update zzTmpUploadEINVOICEService set vno1=1 " +
                    "where Sysip='" + lObj.gMachineName + "'");

                // Runs last, so a stored EinvoiceError text replaces any message set by the
                // earlier passes. The match also needs gstvno, so an error filed under another GST
                // number is not applied.
                sqf.ExecuteQuery("update Z set z.UploadMsg =E.Error1  from zzTmpUploadEINVOICEService Z inner join EinvoiceError E with(nolock) on " +
                    "Z.vdt=E.Vdt and Z.Vtyp =E.Vtype and Z.vno=E.Vno and Z.gstvno =E.gstvno  where Sysip='" + lObj.gMachineName + "'");


            }
            catch (Exception ex)
            {
                // Steps that finished before an exception stay in effect, so the work table can be
                // left with rows that are only partly updated.
                lib.WriteErroLog(ex);
            }
        }

        /// <summary>
        /// fill ECDNR from sale and purchase e-invoice table
        /// </summary>
        private void FillECDNR() 
        {
            try
            {
                // Same per-machine clear as in FillEINVOICE; a failed delete is ignored.
                sqf.ExecuteQuery("delete from  zzTmpUploadEINVOICEService where Sysip='" + lObj.gMachineName + "'");
            }
            catch { }
            // Set outside the try; the same statecode rule as in FillEINVOICE decides the state
            // column.
            if (lObj.gGSTCAFEEInvoice == true)
            {
                lState = "a.statecode";
            }
            else
            {
                lState = "substring(a.statecode,4,20)";
            }
            try
            {
                // The second Salepurchase1 join (s11) follows mRefVdt, mRefvtype and mRefvno to
                // the referenced document, giving RefGstVno and RefGstVdt. Only trntype SR, DN or
                // CN qualify, with vtyp not SC or RC. Vtyp CN and DN also need slcd1 'SA'. No
                // synctag filter and no SignedQRCode filter apply here, so signed notes are loaded
                // again on each run.
                Strsql = " insert into zzTmpUploadEINVOICEService(vdt,vtyp,vno,Altercode," +
                    "Code,PartyName,statecode,Address,  " +
                    "state,GSTNo,GstVno,amt,amt01,taxamt,branchcode,HsnCode,cgstper,sgstper,  " +
                    "igstper,gston,cgstamt,sgstamt,igstamt,gstcessper,gstcessamt,TotQty,Vno1,appdt,mRefVdt,mRefvtype,mRefvno,GSTVnoParty,GSTVnoPartyDT,UploadMsg,Localcent,GSTSale,  " +
                    "cgsttax,SGSTTax,igsttax,Pin,City,BillToCode,ShipToState,Ackno,PrdDesc,Trfac,contactperson2,sacno,EwbNo,QrImage,Sysip,Irn,AckDt,SignedInvoice,SignedQRCode,RefGstVno,RefGstVdt,invexport,FrBr) " +
                    " Select s.vdt,s.vtyp,s.vno,isnull(a.altercode,'') as Altercode,a.Code," +
                    " case when ab.name is not null and ab.name <> ''  then  ab.name when  a1.name is not null and a1.name <> '' then a1.name else a.name end PartyName," +
                    " a.statecode,isnull(a.Address,'') as Address," + lState + " as state, " +
                    " case when ab.gstno is not null and ab.gstno <> ''  then  ab.gstno when  a1.gstno is not null and a1.gstno <> '' then a1.gstno else a.gstno end  as GSTNo, " +
                    "  isnull(s.GSTvno,'') as GstVno,S.amt,s.amt01,S.taxamt,  '" +
                    lObj.gBranch + "' as branchcode,sg.hsncode,sg.cgstper,sg.sgstper,sg.igstper,sg.gston,sg.cgstamt,sg.sgstamt,sg.igstamt,sg.gstcessper,sg.gstcessamt,sg.TotQty,0 as Vno1,ae.appdt,s.mRefVdt,s.mRefvtype,s.mRefvno,s.GSTVnoParty,  " +
                    "s.GSTVnoPartyDT,E.UploadMsg,s.Localcent,0,0,0,0,isnull(ae.Pin,'') as Pin,isnull(ae.City,'') as City,  " +
                    "isnull(a.BillToCode,0) as BillToCode,isnull(a.ShipToState,'') as ShipToState,isnull(E.Ackno,'') as Ackno,''," +
                    "  case when a.trfac is null then '' when left(a.trfac ,1) = '#' then '' else a.trfac end as Trfac,isnull(a.contactperson2,'') as contactperson2,s.acno as sacno,isnull(E.EwbNo,'') as EwbNo,convert(varbinary(max),E.QrImage) as QrImage,'" +
                    lObj.gMachineName + "' as Sysip,  isnull(E.Irn,'') as Irn,isnull(E.AckDt,'1900-01-01') as AckDt,isnull(E.SignedInvoice,'') as SignedInvoice,isnull(E.SignedQRCode,'') as SignedQRCode,isnull(s11.GstVno,'') as RefGstVno,isnull(s11.vdt,'') as RefGstVdt,a.invexport,s.FrBr " +
                    "  from Salepurchase1 s with(nolock) inner join Sp1Gst sg with(nolock) on S.vdt=sg.vdt  and S.vtyp=sg.vtype and S.vno=sg.vno " +
                    "  inner join acm a with(nolock) on s.acno=a.code left join acm a1 with(nolock)  on s.TrfAc =convert(varchar,a1.code)  left join acmbillto ab with(nolock)  on a1.BillToCode = ab.code " +
                    "left join acmextra ae with(nolock) on a.code=ae.code and a.slcd=ae.slcd  " +
                    "left join Salepurchase1 s11 with(nolock) on s.mrefvdt=s11.vdt " +
                    " and s.mrefvtype=s11.vtyp and s.mrefvno=s11.vno " +
                    " left join einvoice E With(nolock) on (S.Vdt = E.Vdt and S.vtyp = E.Vtype and S.Vno = E.Vno) " +
                    " where s.vdt >= '" + DateTime.Now.AddDays(-2).ToString("dd-MMM-yy", CultureInfo.InvariantCulture) + "' and " +
                    " (s.status is null or s.status <> 'C') and s.trntype in ('SR','DN','CN') and s.vtyp  not in ('SC','RC') and " +
                    "  (s.slcd1='SA' or (s.vtyp <>'CN' and s.vtyp <>'DN')) and s.vno > 0 ";
                // Unlike FillEINVOICE, the main account must have a GSTno; a transfer account's
                // GSTNo alone does not qualify the note.
                Strsql += " and (a.GSTno <> '' and (S.vdt >= ae.appdt or appdt is null) and (S.vdt <= ae.Leavedt " +
                    "or ae.Leavedt is null or ae.AppDt >= ae.Leavedt))";

                // One row per Sp1Gst line, as in FillEINVOICE; the Users column is not filled by
                // this insert.
                sqf.ExecuteQuery(Strsql);

                // Same summary merge as in FillEINVOICE: an existing message is kept and the zero
                // totals are replaced when Sp1GstSumm has a row.
                sqf.ExecuteQuery("update Z set z.UploadMsg = (case when isnull(Z.UploadMsg,'') = '' then isnull(sp1.UploadMsg,'') else isnull(Z.UploadMsg,'') end)," +
                    "  Z.GSTSale=sp1.GSTSale,Z.cgsttax=sp1.cgsttax,Z.SGSTTax=sp1.SGSTTax,Z.igsttax=Sp1.igsttax  " +
                    "from zzTmpUploadEINVOICEService Z inner join Sp1GstSumm Sp1 with(nolock) on Z.vdt=sp1.vdt " +
                    " and Z.vtyp=sp1.vtype and Z.vno=sp1.vno " +
                    "  where Z.Sysip='" + lObj.gMachineName + "' ");
                // Same product-description fill, with the fixed default text when Master has no
                // named match.
                sqf.ExecuteQuery("update Z set Z.PrdDesc=case when (m1.name is null or m1.name ='') then 'DRUGS AND MEDICINES' else m1.name end " +
                    " from zzTmpUploadEINVOICEService Z left join Master M1 with(nolock) on Z.HSNCode =m1.altercode and Z.CGSTPer =m1.CGST " +
                    "and Z.SGSTPer =m1.SGST and Z.IGSTPer =m1.IGST  where Z.Sysip='" + lObj.gMachineName + "'");

                // No Vno1 update runs in this method, so these rows keep the 0 inserted above.
                sqf.ExecuteQuery("update Z set z.UploadMsg =E.Error1  from zzTmpUploadEINVOICEService Z inner join EinvoiceError E with(nolock) on " +
                    "Z.vdt=E.Vdt and Z.Vtyp =E.Vtype and Z.vno=E.Vno and Z.gstvno =E.gstvno where Z.Sysip='" + lObj.gMachineName + "'");
            }
            catch (Exception ex)
            {
                // Logged only; earlier steps that completed are not undone.
                lib.WriteErroLog(ex);
            }
        }

        /// <summary>
        /// fill ETRANSFER from  sale challan
        /// </summary>
        private void FillETRANSFER()
        {
            try
            {
                // Clears this machine's rows before loading transfers; errors are ignored.
                sqf.ExecuteQuery("delete from  zzTmpUploadEINVOICEService where Sysip='" + lObj.gMachineName + "'");
            }
            catch { }
            try
            {
                // Lines come from Salepurchase2 rather than Sp1Gst. Its cgst, sgst and igst go
                // into the rate columns, netamt into gston and Qty into TotQty, with null cess
                // values turned into 0. GSTNo is always the main account's. The state is always
                // the substring form, whatever gGSTCAFEEInvoice says. GSTSale starts as Amt01 and
                // igsttax as taxamt. Only trntype SC or BT with localcent 'C' are loaded.
                Strsql = " insert into zzTmpUploadEINVOICEService(vdt,vtyp,vno,Altercode," +
                    "Code,PartyName,statecode,Address,  " +
                    "state,GSTNo,GstVno,amt,amt01,taxamt,branchcode,HsnCode,cgstper,sgstper,  " +
                    "igstper,gston,cgstamt,sgstamt,igstamt,gstcessper,gstcessamt,TotQty,Vno1,appdt,mRefVdt,mRefvtype,mRefvno,GSTVnoParty,GSTVnoPartyDT,UploadMsg,Localcent,GSTSale,  " +
                    "cgsttax,SGSTTax,igsttax,Pin,City,BillToCode,ShipToState,Ackno,PrdDesc,Trfac,contactperson2,sacno,EwbNo,QrImage,Sysip,Irn,AckDt,SignedInvoice,SignedQRCode,Users,invexport,FrBr) " +
                    " Select s.vdt,s.vtyp,s.vno,isnull(a.altercode,'') as Altercode,a.Code," +
                    " case when ab.name is not null and ab.name <> ''  then  ab.name when  a1.name is not null and a1.name <> '' then a1.name else a.name end PartyName," +
                    " a.statecode,isnull(a.Address,'') as Address,substring(a.statecode,4,20) as state, a.gstno as GSTNo, " +
                    "  isnull(s.GSTvno,'') as GstVno,S.amt,s.amt01,S.taxamt,'" +
                    lObj.gBranch + "' as branchcode,  sg.hsncode,sg.cgst,sg.sgst,sg.igst,sg.netamt,sg.CGSTAmt,Sg.SGSTAmt,sg.IGSTAmt,isnull(sg.gstcess,0) as gstcess,isnull(sg.gstcessamt,0) as gstcessamt,sg.Qty,0 as Vno1,ae.appdt,s.mRefVdt,s.mRefvtype,s.mRefvno,s.GSTVnoParty,  " +
                    "s.GSTVnoPartyDT,isnull(E.UploadMsg,'') as UploadMsg,s.Localcent,S.Amt01,0,0,isnull(s.taxamt,0) as igsttax,isnull(ae.Pin,'') as Pin,isnull(ae.City,'') as City,  " +
                    "isnull(a.BillToCode,0) as BillToCode,isnull(a.ShipToState,'') as ShipToState,isnull(E.Ackno,'') as Ackno,''," +
                    "  case when a.trfac is null then '' when left(a.trfac ,1) = '#' then '' else a.trfac end as Trfac,isnull(a.contactperson2,'') as contactperson2,s.acno as sacno,isnull(E.EwbNo,'') as EwbNo,convert(varbinary(max),E.QrImage) as QrImage,'" +
                    lObj.gMachineName + "' as Sysip,  isnull(E.Irn,'') as Irn,isnull(E.AckDt,'1900-01-01') as AckDt,isnull(E.SignedInvoice,'') as SignedInvoice,isnull(E.SignedQRCode,'') as SignedQRCode, isnull(s.ouid,'') as Users,a.invexport,s.FrBr " +
                    "  from Salepurchase1 s with(nolock) inner join Salepurchase2 sg with(nolock) on S.vdt=sg.vdt  and S.vtyp=sg.vtype and S.vno=sg.vno " +
                    " inner join acm a with(nolock) on s.acno=a.code left join acm a1 with(nolock)  on s.TrfAc =convert(varchar,a1.code)  left join acmbillto ab with(nolock)  on a1.BillToCode = ab.code left join acmextra ae with(nolock) on a.code=ae.code and a.slcd=ae.slcd  " +
                    "left join einvoice E With(nolock) on (S.Vdt = E.Vdt and S.vtyp = E.Vtype and S.Vno = E.Vno) " +
                    "  where s.vdt >= '" + DateTime.Now.AddDays(-2).ToString("dd-MMM-yy", CultureInfo.InvariantCulture) + "' and " +
                    " s.trntype in ('SC','BT') " +
                    " and  s.localcent='C' and s.vno > 0 " +
                    " and (a.GSTno <> '' and (S.vdt >= ae.appdt or appdt is null) and (S.vdt <= ae.Leavedt " +
                    "or ae.Leavedt is null or ae.AppDt >= ae.Leavedt)) ";
                // Produces one row per Salepurchase2 line for each qualifying challan.
                sqf.ExecuteQuery(Strsql);

                // Where Sp1GstSumm has a row, its totals replace the Amt01 and taxamt values set
                // by the insert; otherwise those values stay.
                sqf.ExecuteQuery("update Z set z.UploadMsg = (case when isnull(Z.UploadMsg,'') = '' then isnull(sp1.UploadMsg,'') else isnull(Z.UploadMsg,'') end)," +
                    "  Z.GSTSale=sp1.GSTSale,Z.cgsttax=sp1.cgsttax,Z.SGSTTax=sp1.SGSTTax,Z.igsttax=Sp1.igsttax  " +
                    "from zzTmpUploadEINVOICEService Z inner join Sp1GstSumm Sp1 with(nolock) on Z.vdt=sp1.vdt " +
                    " and Z.vtyp=sp1.vtype and Z.vno=sp1.vno " +
                    "  where Z.Sysip='" + lObj.gMachineName + "' ");
                // Same Master lookup on HSN code and the three rates.
                sqf.ExecuteQuery("update Z set Z.PrdDesc=case when (m1.name is null or m1.name ='') then 'DRUGS AND MEDICINES' else m1.name end " +
                    " from zzTmpUploadEINVOICEService Z left join Master M1 with(nolock) on Z.HSNCode =m1.altercode and Z.CGSTPer =m1.CGST " +
                    "and Z.SGSTPer =m1.SGST and Z.IGSTPer =m1.IGST  where Z.Sysip='" + lObj.gMachineName + "'");

                // Error text from EinvoiceError is applied last, so it wins over the summary
                // message.
                sqf.ExecuteQuery("update Z set z.UploadMsg =E.Error1  from zzTmpUploadEINVOICEService Z inner join EinvoiceError E with(nolock) on " +
                    "Z.vdt=E.Vdt and Z.Vtyp =E.Vtype and Z.vno=E.Vno and Z.gstvno =E.gstvno where Z.Sysip='" + lObj.gMachineName + "'");
            }
            catch (Exception ex)
            {
                // Any failure is logged and the rows written so far stay in the table.
                lib.WriteErroLog(ex);
            }

        }

        /// <summary>
        /// fill EVOUCHER from GST voucher
        /// </summary>
        private void FillEVOUCHER()
        {
            try
            {
                // Clears this machine's rows; errors are ignored.
                sqf.ExecuteQuery("delete from  zzTmpUploadEINVOICEService where Sysip='" + lObj.gMachineName + "'");
            }
            catch { }
            try
            {
                // State comes from trndet's statecode here, not from the account.
                if (lObj.gGSTCAFEEInvoice == true)
                {
                    lState = "S.statecode";
                }
                else
                {
                    lState = "substring(s.statecode,4,20)";
                }
                // Rows are driven from SP1GstSumm, inner-joined to trndet vouchers of vtype 'VS'
                // with a GSTNo and to their Sp1Gst lines. amt is Billamt, amt01 is dramt and
                // taxamt is the sum of the three tax amounts. Code is Cracno and GSTvnoParty is
                // pbillno. The summary totals are written directly, so no separate summary update
                // follows. VNO1 is inserted as 1 and branchcode as ''.
                Strsql = "insert into zzTmpUploadEINVOICEService(vdt,vtyp,vno,Altercode,PartyName,statecode,GSTNo,GstVno,amt,amt01,taxamt,branchcode," +
                    "  hsncode,cgstper,sgstper,igstper,gston,cgstamt,sgstamt,igstamt,gstcessper,gstcessamt,TotQty,VNO1,UploadMsg," +
                    "  GSTvnoParty,igsttax,Code,Address,gstsale,cgsttax,SGSTTax,Pin,City,BillToCode,ShipToState,Ackno,PrdDesc,Trfac,contactperson2,sacno,EwbNo,QrImage,Sysip,Irn,AckDt,SignedInvoice,SignedQRCode,Users,State,invexport,FrBr) " +
                    "select s.vdt,s.vtype,s.vno,'',S.suppName,s.statecode,s.GSTNo,sp1.GSTvno,sp1.Billamt,s.dramt,(s.CGSTAmt+s.sgstamt+s.igstamt),'' as branchcode," +
                    " sg.hsncode,sg.cgstper,sg.sgstper,sg.igstper,sg.gston,sg.cgstamt,sg.sgstamt,sg.igstamt,sg.gstcessper,sg.gstcessamt,sg.TotQty,1," +
                    " sp1.UploadMsg,s.pbillno,isnull(sp1.igsttax,0),s.Cracno,s.Address1,isnull(sp1.GSTSale,0),isnull(sp1.cgsttax,0),isnull(sp1.sgsttax,0),isnull(s.pin,'')," +
                    " isnull(s.City,''),0,'',isnull(E.ackno,''),'','' as Trfac," +
                    " '' as contactperson2,0,isnull(E.EwbNo,'') as EwbNo,convert(varbinary(max),E.QrImage) as QrImage,'" + lObj.gMachineName + "' as Sysip,  isnull(E.Irn,'') as Irn,isnull(E.AckDt,'1900-01-01') as AckDt,isnull(E.SignedInvoice,'') as SignedInvoice,isnull(E.SignedQRCode,'') as SignedQRCode,'',"
                    + lState + ",'' as invexport,'' as FrBr " +
                    "  from SP1GstSumm sp1 with (nolock) " +
                    " inner join trndet s with (nolock) on (s.Vdt = sp1.Vdt and S.vtype = sp1.Vtype and S.Vno = sp1.vno)" +
                    " inner join Sp1Gst sg with(nolock) on S.vdt=sg.vdt  and S.vtype=sg.vtype and S.vno=sg.vno " +
                    " left join einvoice E With(nolock) on (Sp1.Vdt = E.Vdt and Sp1.vtype = E.Vtype and Sp1.Vno = E.Vno) where" +
                    " s.GSTno <> '' and  S.vtype = 'VS' and S.vdt >= '" + DateTime.Now.AddDays(-2).ToString("dd-MMM-yy", CultureInfo.InvariantCulture) + "' ";

                // No status or synctag filter applies; every qualifying voucher from the last two
                // days is loaded.
                sqf.ExecuteQuery(Strsql);
                // Same product-description fill as the other loaders.
                sqf.ExecuteQuery("update Z set Z.PrdDesc=case when (m1.name is null or m1.name ='') then 'DRUGS AND MEDICINES' else m1.name end " +
                    " from zzTmpUploadEINVOICEService Z left join Master M1 with(nolock) on Z.HSNCode =m1.altercode and Z.CGSTPer =m1.CGST " +
                    "and Z.SGSTPer =m1.SGST and Z.IGSTPer =m1.IGST  where Z.Sysip='" + lObj.gMachineName + "'");
                sqf.ExecuteQuery("update Z set z.UploadMsg =''  from zzTmpUploadEINVOICEService Z inner join EinvoiceError E with(nolock) on " +
                  "Z.vdt=E.Vdt and Z.Vtyp =E.Vtype and Z.vno=E.Vno and Z.gstvno =E.gstvno where Z.Sysip='" + lObj.gMachineName + "'");

                // Rows that match an EinvoiceError on date, type, number and gstvno end with that
                // error's Error1 text.
                sqf.ExecuteQuery("update Z set z.UploadMsg =E.Error1  from zzTmpUploadEINVOICEService Z inner join EinvoiceError E with(nolock) on " +
                    "Z.vdt=E.Vdt and Z.Vtyp =E.Vtype and Z.vno=E.Vno and Z.gstvno =E.gstvno where Z.Sysip='" + lObj.gMachineName + "'");
            }
            catch (Exception ex)
            {
                // Logged; no value is returned to the caller.
                lib.WriteErroLog(ex);
            }
        }

        /// <summary>
        ///  EINVOICEJsonSuperTax
        /// </summary>
        public static bool EINVOICEJsonSuperTax(string dtfrom, string dtto, string gstvno)
        {
            // Stays false unless both batches below run without an exception.
            bool lRetvalue = false;
            string Strsql = "";
            string Strsql_1 = "";
            string Strsql_2 = "";
            string lType = "";
            // A new Sqlf is created because this static method cannot reach the instance sqf.
            Sqlf sqlff = new Sqlf();
            // gType B2B or VOUCHER gives INV, and CDNR gives CRN. Any other value leaves lType
            // empty, so Typ is '' for every vtyp except DN.
            if (lObj.gType == "B2B" || lObj.gType == "VOUCHER")
            {
                lType = "INV";
            }
            else if (lObj.gType == "CDNR")
            {
                lType = "CRN";
            }
            try
            {
                // SELECT INTO creates the header table, so a table with that name must not already
                // exist or SQL Server raises an error. Grouping collapses the per-line rows to one
                // row per distinct header combination. vtyp DN becomes DBN. Dt uses style 103,
                // day/month/year. @gstvno is bound as a single value, so IN matches only rows
                // whose GSTvno equals the whole string.
                Strsql = "select   Code,GSTvno as transaction_id,'1.01' as Version,'GST' as TaxSch,'N' as RegRev,'B2B' as SupTyp," +
                "case when vtyp ='DN' then 'DBN' else '" + lType + "' end as Typ,PartyName as LglNm,GSTvno as No,convert(varchar,vdt,103) as Dt,BillToCode,convert(varchar,Trfac) as Trfac,sacno,contactperson2" +
                "    into " + mTmpUploadEInv + "  from zzTmpUploadEINVOICEService WHERE GSTvno in (@gstvno) and Sysip='" + lObj.gMachineName + "' " +
                " group by GSTvno,vdt,Amt,PartyName,code,BillToCode,convert(varchar,Trfac),sacno,contactperson2,vtyp";
                // Pos and Stcd are the first two characters of ShipToState when it is set, and of
                // statecode otherwise. State is likewise the ShipToState text from the fourth
                // character, or the stored state. Code is converted to text as Addr2.
                Strsql_2 = " select convert(varchar,Code) as Addr2,PartyName as LglNm,case when ShipToState ='' then convert(varchar,left(statecode,2)) else convert(varchar,left(ShipToState,2)) end as Pos,GSTNo as Gstin,address as Addr1,City as Loc,convert(varchar,Pin) as Pin," +
                " case when ShipToState ='' then state else substring(ShipToState,4,20) end as State,case when ShipToState ='' then convert(varchar,left(statecode,2)) else convert(varchar,left(ShipToState,2)) end as Stcd into " + mTmpUploadBuyer + " from zzTmpUploadEINVOICEService WHERE GSTvno in (@gstvno) and Sysip='" + lObj.gMachineName + "'  " +
                " group by Code,PartyName,GSTNo,address,state,statecode,pin,city,ShipToState";
                // Header, buyer and item statements go to the server as one batch; Strsql_2's
                // leading space keeps the statements apart.
                Strsql = Strsql + Strsql_2;
                // SlNo numbers rows in no defined order, because ORDER BY (SELECT 1) ties them to
                // no column. IsServc is 'Y' when the HSN starts with 99. A zero TotQty counts as
                // 1. TotAmt rounds the unrounded quotient times Qty, not UnitPrice times Qty, so
                // the two can differ in the last digit. TotItemVal adds the three taxes, GSTOn and
                // the cess amount.
                Strsql = Strsql + " select GSTvno,convert(varchar,ROW_NUMBER() OVER(ORDER BY (SELECT 1))) as SlNo,PrdDesc as PrdDesc,case when hsncode like " +
                " '99%' then  'Y' else 'N' end  as IsServc,hsncode as HsnCd,case when TotQty=0 then 1 else TotQty end as Qty,  " +
                " 'BOX' as Unit,convert(decimal(18,2),(gston/case when TotQty=0 then 1 else TotQty end)) as UnitPrice,convert(decimal(18,2),(gston/case when TotQty=0 then 1 else TotQty end)*(case when TotQty=0 then 1 else TotQty end)) as TotAmt,0 as Discount,  " +
                " CgstAmt,SgstAmt,IgstAmt,GSTOn as AssAmt,CGSTPer+SGSTPer+IGSTPer as GstRt,gstcessPer as CesRt,CGSTAmt+SGSTAmt+IGSTAmt+GSTOn+gstcessamt as TotItemVal  into " + mTmpUploadItemsEINVOICE + " " +
                " from zzTmpUploadEINVOICEService where GSTvno in (@gstvno) and Sysip='" + lObj.gMachineName + "'";
                // One call runs all three SELECT INTO statements with the same @gstvno value.
                sqlff.ExecuteQuery(Strsql, new SqlParameter("@gstvno", gstvno));
                // OthChrg is what Amt holds beyond Amt01 plus Taxamt, floored at zero. Amt 1200,
                // Amt01 1000 and Taxamt 180 give 20; Amt 1150 gives -30, which becomes 0. The
                // values come from the summary columns copied onto every line row, and grouping
                // reduces them to one row per distinct set.
                Strsql_1 = "select GSTvno,Amt01 as AssVal,convert(decimal(18,2),cgsttax) as CgstVal," +
                "convert(decimal(18,2),SGSTTax) as SgstVal,convert(decimal(18,2),igsttax) as IgstVal,convert(decimal(18,2),gstcessamt) as CesVal," +
                "Amt as TotInvVal,case when Amt-(Amt01+Taxamt) < 0 then 0 else Amt-(Amt01+Taxamt) end  " +
                " as OthChrg " +
                " into " + mTmpUploadItemsVatEINVOICE + " from zzTmpUploadEINVOICEService where GSTvno in (@gstvno) and Sysip='" + lObj.gMachineName + "'" +
                " group by GSTvno,Amt01,Amt,cgsttax,SGSTTax,igsttax,gstcessamt,taxamt";
                // Runs as a separate batch after the first, with its own parameter instance.
                sqlff.ExecuteQuery(Strsql_1, new SqlParameter("@gstvno", gstvno));
                lRetvalue = true;
            }
            catch (Exception)
            {
                // Any exception from either batch, including one from an existing target table,
                // ends here. It is not logged; the caller only sees false.
                lRetvalue = false;
            }
            return lRetvalue;
        }
    }
}
