/*
 * Uploads e-invoices one invoice number at a time, taking the numbers from the member reader
 * drFinalRecord and reading it forward row by row. For each number it checks the amount against
 * SalePurchase1. It then has EINVOICEJsonSuperTax fill the temp tables named by mTmpUploadEInv,
 * mTmpUploadBuyer, mTmpUploadItemsEINVOICE and mTmpUploadItemsVatEINVOICE, and joins their rows
 * into hand-built JSON. That JSON is posted through methodRequestSuperTax, and the outcome is
 * written to einvoice, EInvoiceError and zzTmpUploadEINVOICEService. State is shared through class
 * members: the readers drFinalRecord and dr, the query helper sqf, the settings in lObj and the
 * response text mStrResponse. The temp tables are dropped before each invoice and again in
 * finally, so each build starts from fresh tables.
 */
#region "Namespace Export"
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using System.Data;
using System.Data.SqlClient;
using System.Data.Sql;
using System.ServiceProcess;
using System.Diagnostics;
using System.Configuration.Install;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
#endregion

namespace EInvoice
{
    public partial class EInvoiceService : ServiceBase
    {
        #region "Function"

        /// <summary>
        /// Doubles every single quote so the value can sit inside a single-quoted SQL literal; for
        /// example O'Neil becomes O''Neil. Null comes back as null, which string concatenation then
        /// treats as an empty string.
        /// </summary>
        static string SqlSafe(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
        
        #region "SuperTax Upload"
        /// <summary>
        /// Any exception is caught and logged inside this method, so the caller is never told of a
        /// failure. An exception in the row loop stops the remaining rows, and the finally block
        /// still drops the temp tables.
        /// </summary>
        void UploadDataSuperTax()
        {
            // Scratch text that holds the header table's JSON at one point and SQL statements at
            // another.
            string mSqlQuery = "";
            string mDItemList = "";
            string mSBuyerDtls = "";
            string mSellerDtls = "";
            // Holds one invoice object as JSON text. Each header row replaces the previous value,
            // so the request carries the object built for the last row that had a document number.
            string mJuDoctoCreate = "";
            string mDocNo = "";
            string mDValDtls = "";
            string mDTranDtlsSuper = "";
            string mDDocDtls = "";
            string mSHDocDtls = "";
            string mDShipDtls = "";
            string mDIrn = "";
            string mDSignedInvoice = "";
            string mDSignedQRCode = "";
            string mDBuyerCode = "";
            string mSBillToCode = "";
            string mSTrfac = "";
            string mSsacno = "";
            string mSStatus = "";

            string mSName = "";
            string mcontactperson2 = "";

            int mintView = 1;
            string mstinvoiceno;
            string mstinvoiceval;
            // dt holds the header rows and the other tables hold one document's items, totals,
            // seller, buyer and ship rows. Each is reloaded for every header row.
            DataTable dt, dtItemlist, dtSeller, dttblBuyer, dttblship, dtValue;
            bool isBuilt;
            

            // First holds a JSON copy of the header table; after a successful post it is replaced
            // by the response's invoices array.
            JArray mInvoiceList = new JArray();

            try
            {
                // With no rows the method does nothing but run the finally block.
                if (drFinalRecord.HasRows)
                {
                    while (drFinalRecord.Read())
                    {
                        // invoiceValue is placed unquoted into the SQL comparison below, so it
                        // must be numeric text for that query to parse.
                        mstinvoiceno = drFinalRecord["invoiceNo"].ToString();
                        mstinvoiceval = drFinalRecord["invoiceValue"].ToString();
                        // Rows with an empty invoice number skip the upload but still reach the
                        // mail step further down.
                        if (mstinvoiceno != "")
                        {
                            #region "Upload JSON"
                            
                            try
                            {
                                // Drops tables left by a previous invoice so EINVOICEJsonSuperTax
                                // can create them again. The catch absorbs the error raised when
                                // they do not exist yet, as on the first row.
                                sqf.ExecuteQuery("SET NOCOUNT ON drop table " + mTmpUploadEInv + ", " + mTmpUploadBuyer + "," + mTmpUploadItemsEINVOICE + "," + mTmpUploadItemsVatEINVOICE);
                            }
                            catch { }

                            // Looks for vouchers with this GST number whose stored amount differs
                            // from the reader's value. For example, a value of 1180 against a
                            // stored Amt of 1100 returns a row, while a stored 1180 returns none
                            // and the upload goes ahead.
                            dr = sqf.ExecuteDataReader("Select vno from SalePurchase1 with(nolock) where GStvno = '" + SqlSafe(mstinvoiceno) + "' and Amt <> " + mstinvoiceval + "");
                            if (dr.HasRows)
                            {
                                // Only the existence of a mismatching row matters, so the reader
                                // is closed right after the first read.
                                dr.Read(); dr.Close();

                                // Records the mismatch once per voucher, limited to staging rows
                                // of this machine, and the invoice is not uploaded.
                                sqf.ExecuteQuery("insert into EInvoiceError(Vtype,Vno,Vdt,GSTVno,Error1,Error2)  select vtyp,vno,vdt,gstvno,'Amt Mismatch','' from zzTmpUploadEINVOICEService with(nolock) where Gstvno in ('" + SqlSafe(mstinvoiceno) + "') and Sysip='" + SqlSafe(lObj.gMachineName) + "' group by vtyp,vno,vdt,GSTNo,gstvno");

                                sqf.ExecuteQuery("update  zzTmpUploadEINVOICEService   set uploadmsg='Amt Mismatch'  where GStvno in ('" + SqlSafe(mstinvoiceno) + "') and Sysip='" + SqlSafe(lObj.gMachineName) + "'");
                            }
                            else
                            {

                                dr.Close();
                                // Clears earlier errors for this number, so after this attempt
                                // EInvoiceError holds only what the new attempt records.
                                sqf.ExecuteQuery("delete  from EInvoiceError   where GStvno = '" + SqlSafe(mstinvoiceno) + "'");
                                // The build covers a window from two days before today up to
                                // today, both passed as dd-MMM-yy text.
                                DateTime lsdt = System.DateTime.Now;
                                lsdt = lsdt.AddDays(-2);
                                string lrfdt = lsdt.ToString("dd-MMM-yy");
                                lsdt = System.DateTime.Now;
                                // Fills the temp tables for this invoice number; false means
                                // nothing was built and the upload step is skipped.
                                isBuilt = EINVOICEJsonSuperTax(lrfdt, lsdt.ToString("dd-MMM-yy"), mstinvoiceno);

                                if (isBuilt)
                                {
                                    // Each row of the header temp table describes one document to
                                    // send.
                                    dt = sqf.ExecuteDataTable(@"select   *  from " + mTmpUploadEInv + "");
                                    dt = lib.ConvertOfString(dt);
                                    mSqlQuery = JsonConvert.SerializeObject(dt);
                                    mInvoiceList = JArray.Parse(mSqlQuery);
                                    mSqlQuery = string.Empty;
                                    dt.Dispose();

                                    // The rows are still readable after Dispose above, because
                                    // disposing a DataTable does not clear its rows; the JSON copy
                                    // in mInvoiceList is not used by this loop.
                                    foreach (DataRow r in dt.Rows)
                                    {
                                        // The supply type is fixed to B2B for every document built
                                        // here.
                                        TranDtlsSuper mTran = new TranDtlsSuper();
                                        mTran.SupTyp = "B2B";
                                        mDTranDtlsSuper = JsonConvert.SerializeObject(mTran);

                                        DocDtls mdDoc = new DocDtls();
                                        mdDoc.Typ = r["Typ"].ToString();
                                        mdDoc.No = r["transaction_id"].ToString();
                                        mdDoc.Dt = r["Dt"].ToString();
                                        mDDocDtls = JsonConvert.SerializeObject(mdDoc);


                                        // transaction_id serves as CustDocNo, as DocDtls.No, and
                                        // as the GSTvno key into the item and totals tables.
                                        mDocNo = r["transaction_id"].ToString();
                                        mDBuyerCode = r["Code"].ToString();
                                        mSName = r["LglNm"].ToString();
                                        mSBillToCode = r["BillToCode"].ToString();
                                        mSTrfac = r["Trfac"].ToString();
                                        mSsacno = r["sacno"].ToString();
                                        mcontactperson2 = r["contactperson2"].ToString();

                                        // The GSTvno key column is removed so it does not appear
                                        // among the item fields of the JSON.
                                        dtItemlist = sqf.ExecuteDataTable(@"select * from " + mTmpUploadItemsEINVOICE + " where GSTvno ='" + SqlSafe(mDocNo) + "'");
                                        dtItemlist.Columns.Remove("GSTvno");
                                        mDItemList = JsonConvert.SerializeObject(dtItemlist);

                                        // Totals come from the same kind of keyed table and get
                                        // the same column removal.
                                        dtValue = sqf.ExecuteDataTable(@"select * from " + mTmpUploadItemsVatEINVOICE + " where GSTvno ='" + SqlSafe(mDocNo) + "'");
                                        dtValue.Columns.Remove("GSTvno");
                                        mDValDtls = JsonConvert.SerializeObject(dtValue);


                                        // Taking out the brackets turns a one-row array into a
                                        // single object for ValDtls. This also removes any bracket
                                        // that appears inside a string value.
                                        mDValDtls = mDValDtls.Replace("[", "");
                                        mDValDtls = mDValDtls.Replace("]", "");

                                        // Chooses where buyer and ship details come from. If
                                        // BillToCode is not "0" and Trfac is set, the buyer comes
                                        // from acmbillto and the ship details from the buyer's own
                                        // Acm record. If only BillToCode is set, the buyer comes
                                        // from acmbillto and the ship details from the temp buyer
                                        // table. If Trfac is set and is not "*", the buyer comes
                                        // from Acm by Trfac and there are no ship details.
                                        // Otherwise the buyer comes from the temp buyer table. For
                                        // example, BillToCode "0" with Trfac "*" takes the last
                                        // branch.
                                        if (mSBillToCode != "0" && mSTrfac != "")
                                        {
                                            dttblBuyer = sqf.ExecuteDataTable(@"select isnull(Address1,'') as Addr2,name as LglNm,convert(varchar,left(statecode,2)) as Pos,GSTNo as Gstin,Address2+Address3  as Addr1,Place as Loc,convert(varchar,Pin) as Pin,StateCode  as State,convert(varchar,left(statecode,2)) as Stcd from acmbillto with(nolock) where code ='" + SqlSafe(mSBillToCode) + "' and slcd='CL'");
                                            mSBuyerDtls = JsonConvert.SerializeObject(dttblBuyer);
                                            // Buyer, ship and seller details go through the same
                                            // bracket stripping, so each query is expected to
                                            // return exactly one row. Zero rows leaves an empty
                                            // string: ShipDtls is then left out, while an empty
                                            // buyer or seller makes the JSON invalid; two rows
                                            // leave two objects separated by a comma.
                                            mSBuyerDtls = mSBuyerDtls.Replace("[", "");
                                            mSBuyerDtls = mSBuyerDtls.Replace("]", "");
                                            // The ship record puts Altercode in Addr2 and prefixes
                                            // contactperson2 to the name. Its four address parts
                                            // are joined and cut to 100 characters.
                                            dttblship = sqf.ExecuteDataTable(@"select convert(varchar,a.Altercode) as Addr2,isnull(a.contactperson2,'')+a.name as LglNm,  left(a.statecode,2)  as Pos,left((a.address+a.address1+address2+a.address3),100) as Addr1,  isnull(ae.city,'') as Loc,convert(varchar,isnull(ae.pin,'')) as Pin,substring(a.statecode,4,20) as State,  convert(varchar,left(a.statecode,2)) as Stcd from Acm a with(nolock)  left join AcmExtra ae with(nolock) on a.code=ae.code   where a.code ='" + SqlSafe(mDBuyerCode) + "' and a.slcd='CL'");
                                            mDShipDtls = JsonConvert.SerializeObject(dttblship);
                                            mDShipDtls = mDShipDtls.Replace("[", "");
                                            mDShipDtls = mDShipDtls.Replace("]", "");
                                            // The trailing comma lets this text sit between
                                            // BuyerDtls and ItemList in the invoice JSON; with no
                                            // ship row nothing is inserted.
                                            mSHDocDtls = mDShipDtls == "" ? "" : @"""ShipDtls"":" + mDShipDtls + @",";
                                        }
                                        else if (mSBillToCode != "0")
                                        {
                                            dttblBuyer = sqf.ExecuteDataTable(@"select isnull(Address1,'') as Addr2,name as LglNm,convert(varchar,left(statecode,2)) as Pos,GSTNo as Gstin,Address2+Address3  as Addr1,Place as Loc,convert(varchar,Pin) as Pin,StateCode  as State,convert(varchar,left(statecode,2)) as Stcd from acmbillto with(nolock) where code ='" + SqlSafe(mSBillToCode) + "' and slcd='CL'");
                                            mSBuyerDtls = JsonConvert.SerializeObject(dttblBuyer);
                                            mSBuyerDtls = mSBuyerDtls.Replace("[", "");
                                            mSBuyerDtls = mSBuyerDtls.Replace("]", "");

                                            // For this trade name the ship name gets the header
                                            // row's contactperson2 in front of it.
                                            if (lObj.gTradename == "CYNOREX")
                                            {
                                                // Temp buyer rows are keyed by Addr2 holding the
                                                // buyer code, so the Code from the header row picks
                                                // the matching row.
                                                dttblship = sqf.ExecuteDataTable(@"select Addr2,'" + SqlSafe(mcontactperson2) + @"'+LglNm,Pos,Gstin,Addr1,Loc,Pin,State,Stcd from " + mTmpUploadBuyer + " where Addr2 ='" + SqlSafe(mDBuyerCode) + "'");
                                            }
                                            else
                                            {
                                                dttblship = sqf.ExecuteDataTable(@"select * from " + mTmpUploadBuyer + " where Addr2 ='" + SqlSafe(mDBuyerCode) + "'");
                                            }

                                            mDShipDtls = JsonConvert.SerializeObject(dttblship);
                                            mDShipDtls = mDShipDtls.Replace("[", "");
                                            mDShipDtls = mDShipDtls.Replace("]", "");
                                            mSHDocDtls = mDShipDtls == "" ? "" : @"""ShipDtls"":" + mDShipDtls + @",";
                                        }
                                        else if (mSTrfac != "" && mSTrfac != "*")
                                        {
                                            // When ShipToState is set it overrides statecode. Its
                                            // first two characters become Pos and Stcd, and from
                                            // the fourth character onward it becomes State; for a
                                            // value shaped like NN-Name, that gives NN and Name.
                                            dttblBuyer = sqf.ExecuteDataTable(@"select  isnull(a.address,'') as Addr2,name as LglNm,case when ShipToState ='' or ShipToState is null then convert(varchar,left(statecode,2)) else convert(varchar,left(ShipToState,2)) end as Pos,GSTNo as Gstin,(a.address1+a.address2) as Addr1,City as Loc,convert(varchar,Pin) as Pin,   case when ShipToState ='' or ShipToState is null then StateCode  else substring(ShipToState,4,20) end as State,case when ShipToState ='' or ShipToState is null then convert(varchar,left(statecode,2)) else convert(varchar,left(ShipToState,2)) end as Stcd  from acm a with(nolock) left join AcmExtra ae with(nolock) on a.code=ae.code where a.Code='" + SqlSafe(mSTrfac) + "' and a.slcd='CL'");
                                            mSBuyerDtls = JsonConvert.SerializeObject(dttblBuyer);
                                            mSBuyerDtls = mSBuyerDtls.Replace("[", "");
                                            // No ship details are built in this branch, so
                                            // mSHDocDtls keeps the empty value set by the reset at
                                            // the end of the previous row.
                                            mSBuyerDtls = mSBuyerDtls.Replace("]", "");

                                        }
                                        else
                                        {
                                            // Fallback: the buyer row comes straight from the temp
                                            // buyer table, matched on Addr2.
                                            dttblBuyer = sqf.ExecuteDataTable(@"select * from " + mTmpUploadBuyer + " where Addr2 ='" + SqlSafe(mDBuyerCode) + "'");
                                            mSBuyerDtls = JsonConvert.SerializeObject(dttblBuyer);
                                            mSBuyerDtls = mSBuyerDtls.Replace("[", "");
                                            mSBuyerDtls = mSBuyerDtls.Replace("]", "");
                                        }

                                        // Seller details come from the control table joined to
                                        // StateCodes and go through the same bracket stripping, so
                                        // one row is expected.
                                        dtSeller = sqf.ExecuteDataTable(@"select gstno as Gstin,compname1 as LglNm,address as Addr1,city as Loc,Pin,s.StateName as State,s.Statecode as Stcd from control c with(nolock) inner join StateCodes s with(nolock) on c.StateCode=s.Statecode");
                                        mSellerDtls = JsonConvert.SerializeObject(dtSeller);
                                        mSellerDtls = mSellerDtls.Replace("[", "");
                                        mSellerDtls = mSellerDtls.Replace("]", "");

                                        // An item table with no rows serializes to "[]", not an
                                        // empty string, so this test passes whenever a document
                                        // number was read.
                                        if (mDocNo != "" && mDItemList != "")
                                        {

                                            // Built by string joining because each part is already
                                            // JSON text. Key order is CustDocNo, TranDtls,
                                            // DocDtls, SellerDtls, BuyerDtls, optional ShipDtls,
                                            // ItemList, ValDtls.
                                            mJuDoctoCreate = @"{""CustDocNo"":""" + mDocNo + @""",""TranDtls"":" + mDTranDtlsSuper + @",""DocDtls"":" + mDDocDtls + @",""SellerDtls"":" + mSellerDtls + @",""BuyerDtls"":" + mSBuyerDtls + @"," + mSHDocDtls + @"""ItemList"":" + mDItemList + @",""ValDtls"":" + mDValDtls + @"}";

                                        }


                                        // Disposes this row's tables and resets the per-row
                                        // values, so nothing from this document leaks into the
                                        // next one.
                                        dtItemlist.Dispose();
                                        dttblBuyer.Dispose();
                                        dtSeller.Dispose();
                                        dtValue.Dispose();
                                        mSqlQuery = "";
                                        mDItemList = "";
                                        mDocNo = "";
                                        mSBuyerDtls = "";
                                        mSellerDtls = "";
                                        mDValDtls = "";
                                        mDTranDtlsSuper = "";
                                        mDDocDtls = "";
                                        mDBuyerCode = "";
                                        mSName = "";
                                        // Reset to "0" rather than empty so the branch tests above
                                        // treat the next row as having no bill-to code unless the
                                        // row supplies one.
                                        mSBillToCode = "0";
                                        mSTrfac = "";
                                        mSsacno = "";
                                        mSHDocDtls = "";
                                        mDShipDtls = "";
                                        mcontactperson2 = "";


                                    }
                                    // Nothing is posted when no document was built for this
                                    // invoice.
                                    if (mJuDoctoCreate != "")
                                    {
                                        // Wraps the single invoice object in an invoices array,
                                        // the envelope whose response is read back below.
                                        mJuDoctoCreate = @"{""invoices"":[" + mJuDoctoCreate + @"]}";
                                        // The response text is kept in the member mStrResponse for
                                        // the status check and the parsing that follow.
                                        mStrResponse = methodRequestSuperTax(mUrl_EINVOICESuperTax, mJuDoctoCreate, "POST", "");
                                        // Request and response are logged to files named with the
                                        // current time; ':' and '/' are replaced because Windows
                                        // does not allow them in file names.
                                        lib.WriteErroLog(mJuDoctoCreate, "E-Invoice_" + System.Convert.ToString(System.DateTime.Now).Replace(":", ".").Replace("/", "-") + ".txt");
                                        lib.WriteErroLog(mStrResponse, "E-Invoice_Gov_Response_" + System.Convert.ToString(System.DateTime.Now).Replace(":", ".").Replace("/", "-") + ".txt");
                                        // When the status check reports an error, the status code
                                        // is logged and stored as the error text for each voucher
                                        // of this invoice.
                                        if (lib.CheckStatusErr())
                                        {
                                            lib.WriteErroLog(mStrResponse, "EINVOICE" + lObj.mStatusCode.ToString() + ".txt");
                                            sqf.ExecuteQuery("insert into EInvoiceError(Vtype,Vno,Vdt,GSTVno,Error1,Error2)  select vtyp,vno,vdt,gstvno,'" + lObj.mStatusCode.ToString() + "','' from zzTmpUploadEINVOICEService with(nolock) where Gstvno in ('" + SqlSafe(mstinvoiceno) + "') and Sysip='" + SqlSafe(lObj.gMachineName) + "' group by vtyp,vno,vdt,GSTNo,gstvno");
                                            mJuDoctoCreate = string.Empty;
                                        }
                                        else
                                        {
                                            mJuDoctoCreate = string.Empty;
                                            // Each entry of the response's invoices array is
                                            // handled on its own, keyed by the CustDocNo it echoes
                                            // back.
                                            JObject mResponse = JObject.Parse(mStrResponse);
                                            if (mResponse.GetValue("invoices").HasValues)
                                            {

                                                mInvoiceList = (JArray)mResponse.GetValue("invoices");
                                            }
                                            if (mInvoiceList.Count > 0)
                                            {
                                                #region "Store the response"

                                                foreach (JObject o in mInvoiceList)
                                                {
                                                    // A JSON true converts to the string "True", so a
                                                    // boolean or a string "True" both count as success.
                                                    mSBillToCode = (string)o["Success"];
                                                    if (NullToString(mSBillToCode) == "True")
                                                    {
                                                        #region

                                                        // mSBillToCode and the following variables are
                                                        // reused here to hold response fields: "Y" is the
                                                        // status flag, mSTrfac the ack number and mSsacno the
                                                        // ack date.
                                                        mSBillToCode = "Y";
                                                        mDocNo = (string)o["CustDocNo"];
                                                        mSStatus = (string)o["Status"];
                                                        mSTrfac = (string)o["AckNo"];
                                                        mSsacno = (string)o["AckDate"];
                                                        mDIrn = (string)o["Irn"];
                                                        mDSignedInvoice = "";
                                                        mDSignedQRCode = (string)o["SignedQRCode"];
                                                        // An ERROR status on an entry marked successful is
                                                        // stored as REGISTERED.
                                                        if (mSStatus == "ERROR")
                                                        {
                                                            mSStatus = "REGISTERED";
                                                        }
                                                        // Writes one einvoice row per voucher group of this
                                                        // machine's staging rows for the document. The row
                                                        // carries the ack number, ack date, IRN and signed
                                                        // QR code, and SignedInvoice is stored empty.
                                                        mSqlQuery = "insert into einvoice(Vtype,Vno,Vdt,GSTVno,Acno,GSTNo,Name,Amt,Amt01,Taxamt,CgstAmt,  SgstAmt,IgstAmt,CessAmt,Status,UploadMsg,AckNo,AckDt,Irn,SignedInvoice,SignedQRCode,MachineName) select vtyp,vno,vdt,gstvno,code,GSTNo,PartyName,amt,amt01,taxamt,cgsttax,SGSTTax,igsttax,gstcessamt,'" + mSBillToCode + "','" + SqlSafe(mSStatus) + @"',  '" + SqlSafe(mSTrfac) + @"','" + SqlSafe(mSsacno) + @"','" + SqlSafe(mDIrn) + @"','" + mDSignedInvoice + @"','" + SqlSafe(mDSignedQRCode) + @"','" + SqlSafe(lObj.gHostName) + "' from zzTmpUploadEINVOICEService with(nolock) where Gstvno = ('" + SqlSafe(mDocNo) + @"') and Sysip='" + SqlSafe(lObj.gMachineName) + @"'   group by vtyp,vno,vdt,GSTNo,gstvno,code,PartyName,amt,amt01,taxamt,cgsttax,SGSTTax,igsttax,gstcessamt";
                                                        sqf.ExecuteQuery(mSqlQuery);
                                                        // The staging rows get the stored status as their
                                                        // message, and any earlier error rows for the
                                                        // document are removed.
                                                        sqf.ExecuteQuery("update  zzTmpUploadEINVOICEService set uploadmsg='" + SqlSafe(mSStatus) + "'  where GStvno = '" + SqlSafe(mDocNo) + "' and Sysip='" + SqlSafe(lObj.gMachineName) + "'");
                                                        sqf.ExecuteQuery("delete  from EInvoiceError   where GStvno = '" + SqlSafe(mDocNo) + "'");
                                                        #endregion

                                                        #region "Add Qr Code in Image Field"
                                                        string mQrimgfilename;
                                                        // QR handling needs a document number; any failure
                                                        // in either block below is ignored, and the einvoice
                                                        // row is then left without an image.
                                                        if (mDocNo != "")
                                                        {
                                                            mQrimgfilename = mDocNo + ".png";
                                                            try
                                                            {
                                                                // Makes sure a folder under gQRPath named after the
                                                                // image file exists, and empties it if it already
                                                                // does.
                                                                if (!Directory.Exists(lObj.gQRPath + mQrimgfilename))
                                                                {
                                                                    Directory.CreateDirectory(lObj.gQRPath + mQrimgfilename);
                                                                }
                                                                else
                                                                {
                                                                    System.IO.DirectoryInfo di = new DirectoryInfo(lObj.gQRPath + mQrimgfilename);
                                                                    foreach (FileInfo file in di.GetFiles())
                                                                    {
                                                                        file.Delete();
                                                                    }
                                                                }
                                                            }
                                                            catch { }
                                                            try
                                                            {
                                                                // Downloads a QR image of the signed QR code text
                                                                // from the chart service to the Desktop folder. It
                                                                // then loads the file's bytes into Einvoice.QrImage.
                                                                // OPENROWSET BULK reads that path on the SQL Server
                                                                // machine, so the file must be reachable from there.
                                                                using (WebClient client = new WebClient())
                                                                {
                                                                    string url = "https://chart.googleapis.com/chart?chs=250x250&cht=qr&chl=" + mDSignedQRCode + "&choe=UTF-8";
                                                                    string desktopFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
                                                                    string fileName = desktopFolder + "\\" + mQrimgfilename;
                                                                    client.DownloadFile(url, fileName);
                                                                    Console.ReadLine();

                                                                    sqf.ExecuteQuery("UPDATE Einvoice SET QrImage = (SELECT BulkColumn FROM OPENROWSET(BULK '" + SqlSafe(fileName) + @"', SINGLE_BLOB) AS x) where GStvno = '" + SqlSafe(mDocNo) + "'");
                                                                }
                                                            }
                                                            catch { }

                                                        }
                                                        mSqlQuery = "";
                                                        mQrimgfilename = "";
                                                        #endregion
                                                    }
                                                    else
                                                    {
                                                        // For a failed entry, the Messages text is recorded
                                                        // as the error unless it mentions a duplicate IRN,
                                                        // which is left unrecorded.
                                                        mDocNo = (string)o["CustDocNo"];
                                                        mSStatus = (string)o["Status"];
                                                        mSName = (string)o["Messages"];
                                                        if (mSName.Contains("Duplicate IRN"))
                                                        {

                                                        }
                                                        else
                                                        {
                                                            // Error rows are limited to this machine's staging
                                                            // rows and grouped so each voucher gets one row.
                                                            mSqlQuery = "insert into EInvoiceError(Vtype,Vno,Vdt,GSTVno,Error1,Error2)  select vtyp,vno,vdt,gstvno,'" + SqlSafe(mSName) + "','' from zzTmpUploadEINVOICEService with(nolock) where Gstvno in ('" + SqlSafe(mDocNo) + "') and Sysip='" + SqlSafe(lObj.gMachineName) + "' group by vtyp,vno,vdt,GSTNo,gstvno";
                                                            sqf.ExecuteQuery(mSqlQuery);
                                                            sqf.ExecuteQuery("update  zzTmpUploadEINVOICEService set uploadmsg='" + SqlSafe(mSName) + "'  where GStvno = '" + SqlSafe(mDocNo) + "' and Sysip='" + SqlSafe(lObj.gMachineName) + "'");

                                                            mSName = "";
                                                        }


                                                    }


                                                }
                                                mSqlQuery = "";
                                                #endregion

                                            }


                                        }
                                    }

                                }
                            }

                            // Resets the per-invoice values and advances mintView by the
                            // configured batch size.
                            mstinvoiceno = "";
                            mintView = mintView + lObj.gESuperTaxBatch;
                            mstinvoiceval = "";
                            #endregion
                        }
                        // When mail is enabled, rows not marked invexport "N" and not marked FrBr
                        // "Y" are passed to FillTempInvPrint with their voucher type, date and
                        // number. This runs for every row, whatever the upload result.
                        if(lObj.gMail)
                        {
                            if (drFinalRecord["invexport"].ToString() != "N")
                            {
                                if (drFinalRecord["FrBr"].ToString() != "Y")
                                {
                                    FillTempInvPrint(drFinalRecord["Vtype"].ToString(), drFinalRecord["Vdt"].ToString(), Convert.ToInt32(drFinalRecord["Vno"]), 0, 0);
                                }
                            }
                        }
                        
                    }

                }
            }

            catch (SqlException err)
            {
                // Logs the message with the file line of the top stack frame. That number reads 0
                // when no debug symbols are available.
                var st = new StackTrace(err, true);
                var frame = st.GetFrame(0);
                var line = frame.GetFileLineNumber();
                lib.WriteErroLog(err.Message + " ErrorLine " + line.ToString(), "EINVOICE_Errlog_" + System.Convert.ToString(System.DateTime.Now).Replace(":", ".").Replace("/", "-") + ".txt");
            }
            catch (IOException ioex)
            {
                // IO errors are logged through a separate overload of WriteErroLog, with no line
                // number added.
                lib.WriteErroLog(ioex);
            }
            catch (Exception ex)
            {
                var st = new StackTrace(ex, true);
                var frame = st.GetFrame(0);
                var line = frame.GetFileLineNumber();
                lib.WriteErroLog(ex.Message + " ErrorLine " + line.ToString(), "EINVOICE_Errlog_" + System.Convert.ToString(System.DateTime.Now).Replace(":", ".").Replace("/", "-") + ".txt");
            }
            finally
            {
                try
                {
                    // Drops the temp tables so none survive the run, even after an exception;
                    // errors here are ignored.
                    sqf.ExecuteQuery("SET NOCOUNT ON drop table " + mTmpUploadEInv + ", " + mTmpUploadBuyer + "," + mTmpUploadItemsEINVOICE + "," + mTmpUploadItemsVatEINVOICE);
                }
                catch { }

            }
        }

        #endregion

        #endregion



    }
}
