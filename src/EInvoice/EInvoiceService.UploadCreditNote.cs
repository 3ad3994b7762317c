/*
 * Uploads credit notes for e-invoicing and records what the government response says about each
 * one. For each invoice number read from drFinalRecord it drops the four temporary tables and
 * clears old error rows for that invoice. It then calls EINVOICECDNJson for a window running from
 * two days ago to today. It builds one credit note JSON payload per row of mTmpUploadEInv, with
 * transaction, document, seller, buyer, optional shipping, item, value and preceding-invoice
 * sections. It sends the payload with methodRequest as a PUT to mUrl_EINVOICE and keeps the reply
 * in mStrResponse. Accepted documents become einvoice rows with acknowledgement data and a stored
 * QR image, while rejected ones get EInvoiceError rows and an uploadmsg update.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.ServiceProcess;
using System.Net;
using System.IO;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using CrystalDecisions.Shared;
using CrystalDecisions.CrystalReports.Engine;
using Newtonsoft.Json.Linq;
using System.Security;
using System.Net.Mail;
using System.Diagnostics;

namespace EInvoice
{
    public partial class EInvoiceService : ServiceBase
    {
        /// <summary>
        /// Runs the whole credit note upload for every record in drFinalRecord, which must already
        /// be open and unread. Per-invoice failures from the remote side are written to tables
        /// rather than thrown. Any exception that escapes the inner steps (SQL, JSON parsing,
        /// casts, Convert.ToInt32) ends the while loop at once, so the records after it are not
        /// processed in this call. The temporary tables are dropped again in finally whatever
        /// happened.
        /// </summary>
        private void UploadDataCDN()
        {

            string mvJSItems = "";
            string mvJSSellerDtls = "";
            string mvJSBuyerDtls = "";
            string mvTranID = "";
            string mvJSShipDtls = "";
            string mvJSValDtls = "";
            string mvInvList = "";
            string mvJSRows = "";
            string mvJSDocDtls = "";
            string mvAcno = "";
            string mvJSTranDtls = "";
            string mvError = "";
            string mvBuyerPartyName = "";
            string mvBillTocode = "";
            string mvSACNO = "";
            string mvTrfac = "";
            string mvContactPerson2 = "";
            string mvInvNo = "";
            string mvgStvno = "";
            string mvSqlQuery = "";
            string mvUploadMsg = "";
            string mvSuccess = "";
            string mvAckNo = "";
            string mvAckDt = "";
            string mvIrn = "";
            string mvSignedInvoice = "";
            string mvSignedQRCode = "";
            string ShipDtlsString = "";
            string mvPath = "";
            string mvfilename = "";
            string mvCheckInvNo = "";

            int mvBatch = lObj.gClearTaxBatch;
            JArray mvResults = new JArray();
            DataTable dtd, dtd1, dtd3, dtd6, dtd4, dtd5;
            bool blnResult;
            JArray mvErrorDetails = new JArray();
            try
            {
                // With no rows nothing is sent, and only the finally block's table drops run.
                if (drFinalRecord.HasRows)
                {
                    while (drFinalRecord.Read())
                    {
                        // A record with an empty invoiceNo is skipped entirely, including the mail
                        // and print step at the end of the loop body.
                        mvInvNo = drFinalRecord["invoiceNo"].ToString();
                        if (mvInvNo != "")
                        {
                            // Each drop swallows its own error, so a table that does not exist yet
                            // is not a failure. Dropping them first means no rows left over from
                            // the previous invoice or an earlier run are read after
                            // EINVOICECDNJson.
                            try { sqf.ExecuteQuery("SET NOCOUNT ON drop table "+ mTmpUploadEInv); } catch { }
                            try { sqf.ExecuteQuery("SET NOCOUNT ON drop table " + mTmpUploadBuyer); } catch { }
                            try { sqf.ExecuteQuery("SET NOCOUNT ON drop table " + mTmpUploadItemsEINVOICE); } catch { }
                            try { sqf.ExecuteQuery("SET NOCOUNT ON drop table " + mTmpUploadItemsVatEINVOICE); } catch { }
                            // Old error rows for this invoice are removed before the new attempt,
                            // so EInvoiceError afterwards reflects only this upload.
                            sqf.ExecuteQuery("delete  from EInvoiceError   where GStvno = '" + SqlText(mvInvNo) + "'");
                            DateTime dtDate = DateTime.Now;
                            dtDate = dtDate.AddDays(-2);
                            // The "dd-MMM-yy" pattern uses the current culture's abbreviated month
                            // name. Together with date1 below, this gives a window from two days
                            // before now up to today.
                            string date = dtDate.ToString("dd-MMM-yy");

                            dtDate = DateTime.Now;
                            string date1 = dtDate.ToString("dd-MMM-yy");
                            // When this returns false nothing is built or sent, but the code after
                            // this block still runs: mvInvNo is cleared and the mail step can
                            // still print.
                            blnResult = EINVOICECDNJson(date, date1, mvInvNo);

                            if (blnResult)
                            {
                                // Every row of mTmpUploadEInv produces one payload in the loop
                                // below.
                                dtd = sqf.ExecuteDataTable("select   *  from " + mTmpUploadEInv + "");
                                mvJSRows = JsonConvert.SerializeObject(dtd);
                                // The parsed rows are kept in mvResults until the response
                                // handling reuses that variable.
                                mvResults = JArray.Parse(mvJSRows); mvJSRows = string.Empty;
                                foreach (DataRow dr in dtd.Rows)
                                {
                                    // These transaction settings are fixed for every credit note:
                                    // GST scheme, no reverse charge, B2B supply.
                                    TranDtls tran = new TranDtls();
                                    tran.TaxSch = "GST";
                                    tran.RegRev = "N";
                                    tran.SupTyp = "B2B";
                                    mvJSTranDtls = JsonConvert.SerializeObject(tran);

                                    DocDtls docDtls = new DocDtls();
                                    // The document is typed "CRN", and its number and date come
                                    // from the row's transaction_id and Dt columns.
                                    docDtls.Typ = "CRN";
                                    docDtls.No = dr["transaction_id"].ToString();
                                    docDtls.Dt = dr["Dt"].ToString();
                                    mvJSDocDtls = JsonConvert.SerializeObject(docDtls);

                                    PrecDocDtls precDocDtls = new PrecDocDtls();
                                    precDocDtls.InvNo = dr["RefGstVno"].ToString();
                                    precDocDtls.InvDt = dr["RefGstVdt"].ToString();
                                    string mvJSPrecDocDtls = JsonConvert.SerializeObject(precDocDtls);
                                    // The brace left open here is closed by the final "}}}" of the
                                    // payload. That closes RefDtls, then transaction, then the
                                    // outer object, giving for example
                                    // "RefDtls":{"PrecDocDtls":[{...}]}.
                                    string mvJSRefDocDtls = "{\"PrecDocDtls\":[" + mvJSPrecDocDtls +
                                        "]";
                                    mvTranID = dr["transaction_id"].ToString();
                                    mvAcno = dr["Code"].ToString();
                                    mvBuyerPartyName = dr["LglNm"].ToString();
                                    mvBillTocode = dr["BillToCode"].ToString();
                                    mvTrfac = dr["Trfac"].ToString();
                                    mvSACNO = dr["sacno"].ToString();
                                    mvContactPerson2 = dr["contactperson2"].ToString();

                                    // Items are filtered to this transaction. GSTvno is removed so
                                    // the key column does not appear inside ItemList.
                                    dtd3 = sqf.ExecuteDataTable("select * from " + mTmpUploadItemsEINVOICE + " where GSTvno ='" + SqlText(mvTranID) + "'");
                                    dtd3.Columns.Remove("GSTvno");
                                    mvJSItems = JsonConvert.SerializeObject(dtd3);


                                    dtd1 = sqf.ExecuteDataTable("select * from " + mTmpUploadItemsVatEINVOICE + " where GSTvno ='" + SqlText(mvTranID) + "'");
                                    dtd1.Columns.Remove("GSTvno");
                                    mvJSValDtls = JsonConvert.SerializeObject(dtd1);
                                    // Stripping the brackets turns a one-row table such as
                                    // [{"AssVal":1}] into the single object {"AssVal":1}. This
                                    // expects exactly one value row per transaction.
                                    mvJSValDtls = mvJSValDtls.Replace("[", "");
                                    mvJSValDtls = mvJSValDtls.Replace("]", "");

                                    //==================================Buyer Dtls================================

                                    if ((mvBillTocode != "0") && (mvTrfac != ""))
                                    {
                                        // This is the first of four buyer and shipping cases,
                                        // tested in order. Case one: bill-to code other than "0"
                                        // and any non-empty Trfac. Case two: bill-to code only.
                                        // Case three: Trfac non-empty and not "*". Otherwise, case
                                        // four. For example, BillToCode "0" with Trfac "*" falls
                                        // to the last case. Here the buyer comes from acmbillto by
                                        // bill-to code.
                                        dtd4 = sqf.ExecuteDataTable("select isnull(Address1,'') as Addr2,name as LglNm,convert(varchar,left(statecode,2)) as Pos,GSTNo as Gstin,Address2+Address3  as Addr1,Place as Loc,convert(varchar,Pin) as Pin,StateCode  as State,convert(varchar,left(statecode,2)) as Stcd from acmbillto with(nolock) where code ='" + SqlText(mvBillTocode) + "' and slcd='CL'");
                                        mvJSBuyerDtls = JsonConvert.SerializeObject(dtd4);
                                        mvJSBuyerDtls = mvJSBuyerDtls.Replace("[", "");
                                        mvJSBuyerDtls = mvJSBuyerDtls.Replace("]", "");
                                        // In this case the ship-to party is the row's own account
                                        // from Acm, and Addr1 is cut to 100 characters. Stcd takes
                                        // the first two characters of statecode and State the text
                                        // from the fourth on. A statecode like "NN-Name" gives
                                        // Stcd "NN" and State "Name".
                                        dtd5 = sqf.ExecuteDataTable(" select convert(varchar,a.Altercode) as Addr2,isnull(a.contactperson2,'')+a.name as LglNm,  left(a.statecode,2)  as Pos,left((a.address+a.address1+address2+a.address3),100) as Addr1,  isnull(ae.city,'') as Loc,isnull(ae.pin,'') as Pin,substring(a.statecode,4,20) as State,  convert(varchar,left(a.statecode,2)) as Stcd from Acm a with(nolock)  left join AcmExtra ae with(nolock) on a.code=ae.code   where a.code ='" + SqlText(mvAcno) + "' and a.slcd='CL'");
                                        mvJSShipDtls = JsonConvert.SerializeObject(dtd5);
                                        mvJSShipDtls = mvJSShipDtls.Replace("[", "");
                                        mvJSShipDtls = mvJSShipDtls.Replace("]", "");
                                        // The trailing comma is needed because this fragment is
                                        // spliced between BuyerDtls and ItemList. When it is
                                        // empty, BuyerDtls is followed directly by ItemList.
                                        ShipDtlsString = "\"ShipDtls\":" + mvJSShipDtls + ",";

                                    }
                                    else if ((mvBillTocode != "0"))
                                    {
                                        dtd4 = sqf.ExecuteDataTable("select isnull(Address1,'') as Addr2,name as LglNm,convert(varchar,left(statecode,2)) as Pos,GSTNo as Gstin,Address2+Address3  as Addr1,Place as Loc,convert(varchar,Pin) as Pin,StateCode  as State,convert(varchar,left(statecode,2)) as Stcd from acmbillto with(nolock) where code ='" + SqlText(mvBillTocode) + "' and slcd='CL'");
                                        mvJSBuyerDtls = JsonConvert.SerializeObject(dtd4);
                                        mvJSBuyerDtls = mvJSBuyerDtls.Replace("[", "");
                                        mvJSBuyerDtls = mvJSBuyerDtls.Replace("]", "");
                                        // For CYNOREX, the contact person is prefixed to the
                                        // shipping legal name.
                                        if (lObj.gTradename == "CYNOREX")
                                        {
                                            dtd5 = sqf.ExecuteDataTable("select Addr2,'" + SqlText(mvContactPerson2) + "'+LglNm,Pos,Gstin,Addr1,Loc,Pin,State,Stcd from " + mTmpUploadBuyer + " where Addr2 ='" + SqlText(mvAcno) + "'");
                                        }
                                        else
                                        {
                                            // Shipping details are the mTmpUploadBuyer row whose
                                            // Addr2 equals the row's Code.
                                            dtd5 = sqf.ExecuteDataTable("select * from " + mTmpUploadBuyer + " where Addr2 ='" + SqlText(mvAcno) + "'");
                                        }
                                        
                                        mvJSShipDtls = JsonConvert.SerializeObject(dtd5);
                                        mvJSShipDtls = mvJSShipDtls.Replace("[", "");
                                        mvJSShipDtls = mvJSShipDtls.Replace("]", "");
                                        ShipDtlsString = "\"ShipDtls\":" + mvJSShipDtls + ",";
                                    }
                                    else if ((mvTrfac != "") && (mvTrfac != "*"))
                                    {dtd4 = sqf.ExecuteDataTable("select  isnull(a.address,'') as Addr2,name as LglNm,case when ShipToState ='' or ShipToState is null then convert(varchar,left(statecode,2)) else convert(varchar,left(ShipToState,2)) end as Pos,GSTNo as Gstin,(a.address1+a.address2) as Addr1,City as Loc,convert(varchar,Pin) as Pin,   case when ShipToState ='' or ShipToState is null then StateCode  else substring(ShipToState,4,20) end as State,case when ShipToState ='' or ShipToState is null then convert(varchar,left(statecode,2)) else convert(varchar,left(ShipToState,2)) end as Stcd  from acm a with(nolock) left join AcmExtra ae with(nolock) on a.code=ae.code where convert(varchar,a.Code)='" + SqlText(mvTrfac) + "'");
                                        // In the Trfac case the buyer is the account whose code
                                        // equals Trfac. A non-empty ShipToState takes precedence
                                        // over statecode for Pos, State and Stcd.
                                        mvJSBuyerDtls = JsonConvert.SerializeObject(dtd4);
                                        mvJSBuyerDtls = mvJSBuyerDtls.Replace("[", "");
                                        mvJSBuyerDtls = mvJSBuyerDtls.Replace("]", "");
                                        if (lObj.gTradename == "CYNOREX")
                                        {
                                            // For that trade name the ship-to party is read from
                                            // the sacno account, and contactperson2 is prefixed to
                                            // the name.
                                            dtd5 = sqf.ExecuteDataTable("select  convert(varchar,a.Altercode) as Addr2,(contactperson2+name) as LglNm,convert(varchar,left(statecode,2))   as Pos,left((a.address+a.address1+address2+a.address3),100) as Addr1,City as Loc,isnull(pin,'') as Pin,    substring(statecode,4,20)   as State, convert(varchar,left(statecode,2))   as Stcd  from acm a with(nolock) left join AcmExtra ae with(nolock) on a.code=ae.code where a.Code='" + SqlText(mvSACNO) + "' and a.slcd='CL'");

                                        }
                                        else
                                        {
                                            // Otherwise the same sacno account is used, with
                                            // ShipToState preferred over statecode as for the
                                            // buyer.
                                            dtd5 = sqf.ExecuteDataTable("select  convert(varchar,a.Altercode) as Addr2,name as LglNm,case when ShipToState ='' or ShipToState is null then convert(varchar,left(statecode,2)) else convert(varchar,left(ShipToState,2)) end as Pos,left((a.address+a.address1+a.address2+a.address3),100) as Addr1,City as Loc,isnull(Pin,'') as Pin,   case when ShipToState ='' or ShipToState is null then StateCode  else substring(ShipToState,4,20) end as State,case when ShipToState ='' or ShipToState is null then convert(varchar,left(statecode,2)) else convert(varchar,left(ShipToState,2)) end as Stcd  from acm a with(nolock) left join AcmExtra ae with(nolock) on a.code=ae.code where a.Code='" + SqlText(mvSACNO) + "' and a.slcd='CL'");

                                        }
                                        mvJSShipDtls = JsonConvert.SerializeObject(dtd5);
                                        mvJSShipDtls = mvJSShipDtls.Replace("[", "");
                                        mvJSShipDtls = mvJSShipDtls.Replace("]", "");
                                        ShipDtlsString = "\"ShipDtls\":" + mvJSShipDtls + ",";
                                    }
                                    else
                                    {
                                        // In the fallback case the buyer comes from
                                        // mTmpUploadBuyer and no ShipDtls section is sent, because
                                        // ShipDtlsString stays empty from the per-row reset.
                                        dtd4 = sqf.ExecuteDataTable("select * from " + mTmpUploadBuyer + " where Addr2 ='" + SqlText(mvAcno) + "'");
                                        mvJSBuyerDtls = JsonConvert.SerializeObject(dtd4);
                                        mvJSBuyerDtls = mvJSBuyerDtls.Replace("[", "");
                                        mvJSBuyerDtls = mvJSBuyerDtls.Replace("]", "");
                                    }

                                    //=========================Seller Dtls====================//

                                    dtd6 = sqf.ExecuteDataTable("select gstno as Gstin,compname1 as LglNm,address as Addr1,city as Loc,Pin,s.StateName as State,s.Statecode as Stcd from control c inner join StateCodes s on c.StateCode=s.Statecode");
                                    // The seller is read again for every row from the control
                                    // table joined to StateCodes. The brackets are stripped as
                                    // above, so one control row is expected.
                                    mvJSSellerDtls = JsonConvert.SerializeObject(dtd6);
                                    mvJSSellerDtls = mvJSSellerDtls.Replace("[", "");
                                    mvJSSellerDtls = mvJSSellerDtls.Replace("]", "");




                                    if (mvTranID != "" && mvJSItems != "")
                                    {
                                        // mvInvList is assigned, not appended. After the loop it
                                        // holds the payload of the last row that passed the check,
                                        // and earlier rows' payloads are replaced. Version "1.01"
                                        // is fixed in the text.
                                        mvInvList = "{\"transaction_id\":\"" + mvTranID + "\"," +
                                         "\"transaction\":{\"Version\":\"1.01\",\"TranDtls\":" + mvJSTranDtls +
                                         "," +
                                         "\"DocDtls\":" + mvJSDocDtls + "," +
                                         "\"SellerDtls\":" + mvJSSellerDtls + "," +
                                         "\"BuyerDtls\":" + mvJSBuyerDtls + "," + ShipDtlsString +
                                         " \"ItemList\":" + mvJSItems +
                                         "," +
                                         "\"ValDtls\":" + mvJSValDtls +
                                         "," +
                                         "\"RefDtls\":" + mvJSRefDocDtls
                                         + "}}}";
                                    }

                                    // Per-row strings are reset so the next row cannot reuse this
                                    // row's sections. mvBillTocode is reset to "0", the value the
                                    // buyer cases treat as "no bill-to code".
                                    dtd3.Dispose(); dtd4.Dispose(); dtd6.Dispose(); dtd1.Dispose();
                                    mvJSItems = ""; mvJSSellerDtls = ""; mvBuyerPartyName = ""; mvJSBuyerDtls = ""; mvJSValDtls = ""; mvJSTranDtls = "";
                                    mvJSRows = ""; mvJSDocDtls = ""; mvJSShipDtls = ""; mvAcno = ""; mvTranID = ""; mvSACNO = "";
                                    ShipDtlsString = "";
                                    mvBillTocode = "0"; mvTrfac = ""; mvContactPerson2 = ""; mvJSRefDocDtls = ""; mvJSPrecDocDtls = "";

                                }

                                if (mvInvList != "")
                                {
                                    // The single payload is wrapped in a JSON array before
                                    // sending, and the response is later parsed as an array too.
                                    mvInvList = "[" + mvInvList + "]";
                                    mStrResponse = methodRequest(mUrl_EINVOICE, mvInvList, "PUT", "");
                                    // The request and response are each written to a file whose
                                    // name carries the time down to hundredths of a second.
                                    lib.CreateErroLog(mvInvList, "E-InvoiceCDN_" + DateTime.Now.ToString("ddMMyyHHmmssff") + ".txt");
                                    lib.CreateErroLog(mStrResponse, "E-Invoice_Gov_Response_CDN_" + DateTime.Now.ToString("ddMMyyHHmmssff") + ".txt");

                                    // When the status check reports an error, only the status code
                                    // is stored as Error1 for this invoice, and the response body
                                    // is not parsed.
                                    if (lib.CheckStatusErr())
                                    {
                                        lib.CreateErroLog(mStrResponse, "EINVOICE" + lObj.mStatusCode.ToString() + ".txt");
                                        sqf.ExecuteQuery("insert into EInvoiceError(Vtype,Vno,Vdt,GSTVno,Error1,Error2)  select vtyp,vno,vdt,gstvno,'" + lObj.mStatusCode.ToString() + "','' from zzTmpUploadEINVOICEService where Gstvno in ('" + SqlText(mvInvNo) + "') and Sysip='" + SqlText(lObj.gMachineName) + "' group by vtyp,vno,vdt,GSTNo,gstvno");
                                        mvInvList = string.Empty;
                                    }
                                    else
                                    {
                                        mvInvList = string.Empty;
                                        // The response must be a JSON array. Anything else throws
                                        // here and ends the whole run through the outer catch.
                                        mvResults = JArray.Parse(mStrResponse);
                                        if (mvResults != null && mvResults.Count > 0)
                                        {
                                            foreach (JToken p in mvResults)
                                            {
                                                JObject o = (JObject)p;
                                                mvSuccess = (string)o["govt_response"]["Success"];
                                                // NullToString lets a missing Success value fall to
                                                // the failure branch rather than compare against
                                                // null.
                                                if (NullToString(mvSuccess) == "Y")
                                                {
                                                    mvgStvno = (string)o["transaction_id"];
                                                    mvUploadMsg = (string)o["document_status"];
                                                    mvAckNo = (string)o["govt_response"]["AckNo"];
                                                    mvAckDt = (string)o["govt_response"]["AckDt"];
                                                    mvIrn = (string)o["govt_response"]["Irn"];
                                                    mvSignedInvoice = (string)o["govt_response"]["SignedInvoice"];
                                                    mvSignedQRCode = (string)o["govt_response"]["SignedQRCode"];
                                                    mvCheckInvNo = "";
                                                    mvCheckInvNo = mvInvNo;
                                                    mvCheckInvNo = mvCheckInvNo.Replace("'", "");
                                                    // Whatever transaction_id the response carries, the
                                                    // key used below becomes the reader's invoice number
                                                    // with single quotes removed.
                                                    if (mvgStvno != mvCheckInvNo) mvgStvno = mvCheckInvNo;
                                                    // One einvoice row is inserted per group of matching
                                                    // rows for this machine. The returned status,
                                                    // message, acknowledgement number and date, IRN and
                                                    // signed data are stored as text, with gHostName as
                                                    // the machine name.
                                                    mvSqlQuery = "insert into einvoice(Vtype,Vno,Vdt,GSTVno,Acno,GSTNo,Name,Amt,Amt01,Taxamt,CgstAmt,  SgstAmt,IgstAmt,CessAmt,Status,UploadMsg,AckNo,AckDt,Irn,SignedInvoice,SignedQRCode,MachineName) " +
                                                    "select vtyp,vno,vdt,gstvno,code,GSTNo,PartyName,amt,amt01,taxamt,cgsttax,SGSTTax,igsttax,gstcessamt,'" + SqlText(mvSuccess) + "','" + SqlText(mvUploadMsg) + "',  " +
                                                    "'" + SqlText(mvAckNo) + "','" + SqlText(mvAckDt) + "','" + SqlText(mvIrn) + "','" + SqlText(mvSignedInvoice) + "','" + SqlText(mvSignedQRCode) + "','" + SqlText(lObj.gHostName) + "' from zzTmpUploadEINVOICEService where Gstvno = ('" + SqlText(mvgStvno) + "') and Sysip='" + SqlText(lObj.gMachineName) + "'" +
                                                    "  group by vtyp,vno,vdt,GSTNo,gstvno,code,PartyName,amt,amt01,taxamt,cgsttax,SGSTTax,igsttax,gstcessamt";

                                                    sqf.ExecuteQuery(mvSqlQuery);

                                                    // The staging row is marked with the returned
                                                    // document status for this machine's rows only.
                                                    sqf.ExecuteQuery("update  zzTmpUploadEINVOICEService set uploadmsg='" + SqlText(mvUploadMsg) + "'  where GStvno = '" + SqlText(mvgStvno) + "' and Sysip='" + SqlText(lObj.gMachineName) + "'");

                                                    if (mvgStvno != "")
                                                    {
                                                        mvPath = lObj.gQRPath;
                                                        // filePath is built by plain concatenation, so
                                                        // gQRPath must end with a directory separator for
                                                        // the image to land inside it.
                                                        if (!Directory.Exists(mvPath))
                                                            Directory.CreateDirectory(mvPath);
                                                        mvfilename = mvgStvno + ".png";
                                                        try
                                                        {

                                                            if (!Directory.Exists(lObj.gQRPath))
                                                            {
                                                                Directory.CreateDirectory(lObj.gQRPath);
                                                            }
                                                            else
                                                            {
                                                                DirectoryInfo di = new DirectoryInfo(lObj.gQRPath);
                                                                // Any existing image with this invoice's file name
                                                                // is deleted so the download writes a fresh one.
                                                                // Errors in this cleanup are ignored.
                                                                foreach (FileInfo file in di.GetFiles(mvfilename))
                                                                {
                                                                    file.Delete();
                                                                }
                                                            }
                                                        }
                                                        catch
                                                        { }

                                                        try
                                                        {
                                                            WebClient client = new WebClient();
                                                            // The signed QR text is passed as the chart
                                                            // request's chl parameter to get a 250x250 PNG.
                                                            string url = "https://chart.googleapis.com/chart?chs=250x250&cht=qr&chl=" + mvSignedQRCode + "&choe=UTF-8";
                                                            string filePath = lObj.gQRPath + mvfilename;
                                                            client.DownloadFile(url, filePath);
                                                            Console.ReadLine();
                                                            // OPENROWSET(BULK ...) is resolved by the SQL Server
                                                            // instance, so filePath must be readable from the
                                                            // database server. The image is stored in QrImage of
                                                            // the einvoice rows for this invoice.
                                                            sqf.ExecuteQuery("UPDATE Einvoice SET QrImage = (SELECT BulkColumn FROM OPENROWSET(BULK '" + SqlText(filePath) + "', SINGLE_BLOB) AS x) where GStvno = '" + SqlText(mvgStvno) + "'");
                                                        }
                                                        catch (Exception ex)
                                                        { lib.WriteErroLog(ex); }
                                                    }

                                                    mvfilename = "";
                                                }
                                                else
                                                {
                                                    mvgStvno = (string)o["transaction_id"];
                                                    // Only the last error_message in ErrorDetails
                                                    // survives the loop. It is the one written to
                                                    // uploadmsg and EInvoiceError.
                                                    mvErrorDetails = (JArray)o["govt_response"]["ErrorDetails"];
                                                    foreach (JToken k in mvErrorDetails)
                                                    {
                                                        JObject j = (JObject)k;
                                                        mvError = j["error_message"].ToString();
                                                    }
                                                    sqf.ExecuteQuery("update  zzTmpUploadEINVOICEService set uploadmsg='" + SqlText(mvError) + "'  where GStvno = '" + SqlText(mvgStvno) + "' and Sysip='" + SqlText(lObj.gMachineName) + "'");
                                                    mvSqlQuery = "insert into EInvoiceError(Vtype,Vno,Vdt,GSTVno,Error1,Error2)  select vtyp,vno,vdt,gstvno,'" + SqlText(mvError) + "','' from zzTmpUploadEINVOICEService where Gstvno = '" + SqlText(mvgStvno) + "' and Sysip='" + SqlText(lObj.gMachineName) + "' group by vtyp,vno,vdt,GSTNo,gstvno";
                                                    sqf.ExecuteQuery(mvSqlQuery);
                                                    // This clears the message so the next response
                                                    // element does not inherit it.
                                                    mvError = "";
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            mvInvNo = "";
                            mvBatch += lObj.gClearTaxBatch;

                            // When mail is enabled, an invoice whose invexport is not "N" and
                            // whose FrBr is not "Y" is passed to FillTempInvPrint. This happens
                            // whether or not the upload succeeded.
                            if (lObj.gMail)
                            {
                                if ( drFinalRecord["invexport"].ToString() != "N")
                                {
                                    if (drFinalRecord["FrBr"].ToString() != "Y")
                                    {
                                        // Vno must convert to an int. A non-numeric value throws
                                        // and stops processing of the remaining records.
                                        FillTempInvPrint(drFinalRecord["Vtype"].ToString(), drFinalRecord["Vdt"].ToString(), Convert.ToInt32(drFinalRecord["Vno"]), 0, 0);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (SqlException e)
            {
                // The first stack frame gives the throw site's line, which is 0 when no debug
                // symbols are available.
                StackTrace st1 = new StackTrace(e, true);
                StackFrame frame1 = st1.GetFrame(0);
                int iLine1 = frame1.GetFileLineNumber();
                // The log name comes from the culture-formatted current time with ':' and '/'
                // replaced, so it is usable as a file name.
                lib.CreateErroLog(e.Message + " ErrorLine " + iLine1.ToString(), "EINVOICE_Errlog_" + Convert.ToString(DateTime.Now).Replace(":", ".").Replace("/", "-") + ".txt");
            }
            catch (IOException ioex)
            { lib.WriteErroLog(ioex); }
            catch (Exception e)
            {
                StackTrace st1 = new StackTrace(e, true);
                StackFrame frame1 = st1.GetFrame(0);
                int iLine1 = frame1.GetFileLineNumber();
                lib.CreateErroLog(e.Message + " ErrorLine " + iLine1.ToString(), "EINVOICE_Errlog_" + Convert.ToString(DateTime.Now).Replace(":", ".").Replace("/", "-") + ".txt");
            }
            finally
            {
                // The temporary tables are dropped here as well, so they do not outlive this run
                // even after an exception.
                dtd = null;
                mvResults = null;
                try { sqf.ExecuteQuery("SET NOCOUNT ON drop table " + mTmpUploadEInv); } catch { }
                try { sqf.ExecuteQuery("SET NOCOUNT ON drop table " + mTmpUploadBuyer); } catch { }
                try { sqf.ExecuteQuery("SET NOCOUNT ON drop table " + mTmpUploadItemsEINVOICE); } catch { }
                try { sqf.ExecuteQuery("SET NOCOUNT ON drop table " + mTmpUploadItemsVatEINVOICE); } catch { }
            }
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal, for example
        /// A'B becomes A''B. Null becomes an empty string.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }
    }

}
