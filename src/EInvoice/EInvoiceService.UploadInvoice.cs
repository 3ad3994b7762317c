/*
 * Uploads pending sales invoices as e-invoices one at a time, reading them from drFinalRecord and
 * recording each outcome in the database. Each invoice must first pass two gates, an amount
 * mismatch against SalePurchase1 and an entry in SaleAutoMod. A failure at either gate goes to
 * EInvoiceError and to uploadmsg in zzTmpUploadEINVOICEService. Otherwise EINVOICEJson is called,
 * and when it returns true the working tables named by mTmpUploadEInv and its three companions are
 * read back. Their rows are concatenated into a JSON array that methodRequest sends with PUT.
 * Accepted results go to einvoice with a QR image, and rejected ones go to EInvoiceError.
 */
using EInvoice;
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data;
using System.Data.SqlClient;

using System.Diagnostics;

using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Text;

namespace EInvoice
{
    public partial class EInvoiceService : ServiceBase
    {         
        /// <summary>
        /// Must be called with drFinalRecord open and before its first row, because this method
        /// advances that reader itself. It also reads invexport, FrBr, Vtype, Vdt and Vno from the
        /// current row after the upload work. Any exception that is not caught locally ends the
        /// loop, so the remaining records are not handled in this call. The finally block still
        /// drops the working tables.
        /// </summary>
        void UploadData()
        {
            // Fragments of the request JSON and values taken from the response. Most are reset at
            // the end of each row or record, so nothing from one invoice carries into the next
            // one's request.
            string mItemList = string.Empty, mInvList = string.Empty, mSeller = string.Empty, mValDtls = "",
                mInvNo = "", mInvValue = "", mTransactionID = "", mBillToCode = "",
                mLegName = "", mSqlQuery = "", mChkTrfAC = "", mAccount_Code = "",
                mShipDtls = "", mShipBuyer = "", mBuyerDtls = "", mContactPerson2 = "",
                mTransaction_Details = "", mDocumentDetails = "", mSacno = "", mSucces = "", mInvoiceStatus = "", mAcknowledgementNumber = "", mAcknowledgementDate = "",
                mIrn = "", mSignedInvoice = "", mSignedQRCode = "", sQR_CodeImageFilePath = "", mErrorMsg = "", mCheckInvNo = "";
            int ClearTaxBatch = lObj.gClearTaxBatch;
            JArray invvalue = new JArray();
            DataTable dtItems, dtBuyer, dtSeller, dtEINVOICE, dtShip, dt_Val;
            bool mIsBuilt = false;
            JArray errors = new JArray();
            long mVno = 0;
            string mFromDate = "", mToDate = "", mInvType = "", mInvDate = "";
            try
            {
                // With no rows the try body does nothing, and only the table drop in the finally
                // block runs.
                if (drFinalRecord.HasRows)
                {
                    while (drFinalRecord.Read())
                    {
                        mInvNo = drFinalRecord["invoiceNo"].ToString();
                        mInvValue = drFinalRecord["invoiceValue"].ToString();
                        // Convert.ToInt64 throws on a blank or non-numeric Vno. That exception
                        // lands in the general catch and stops the rest of the batch.
                        mVno = Convert.ToInt64(drFinalRecord["Vno"].ToString());
                        mInvType = drFinalRecord["Vtype"].ToString();
                        mInvDate = drFinalRecord["invoiceDate"].ToString();
                        // The drop is wrapped in an empty catch because dropping tables that do
                        // not exist raises an error. A blank invoice number skips the drop but
                        // still goes through the gates below.
                        if (mInvNo != "")
                        {
                            try
                            {
                                sqf.ExecuteQuery("SET NOCOUNT ON drop table " + mTmpUploadEInv + ", " + mTmpUploadBuyer + "," + mTmpUploadItemsEINVOICE + "," + mTmpUploadItemsVatEINVOICE);
                            }
                            catch
                            {
                            }
                        }
                        // First gate: a SalePurchase1 row with this GST voucher number whose Amt
                        // differs from invoiceValue marks the invoice as an amount mismatch.
                        // invoiceValue is placed in the SQL as a bare numeric literal, so for
                        // 1500.00 the condition reads Amt <> 1500.00.
                        dr = sqf.ExecuteDataReader("Select vno from SalePurchase1 with(nolock) where GStvno = @gstvno and Amt <> " + mInvValue + "", new SqlParameter("@gstvno", mInvNo));
                        if (dr.HasRows)
                        {
                            // Only existence matters. The row is read and the result is closed
                            // before the next query is issued through sqf.
                            dr.Read(); dr.Close();
                            // Copies the voucher from zzTmpUploadEINVOICEService into
                            // EInvoiceError. GROUP BY collapses duplicate rows for the same
                            // voucher into one, and Sysip limits the copy to rows staged from this
                            // machine.
                            sqf.ExecuteQuery("insert into EInvoiceError(Vtype,Vno,Vdt,GSTVno,Error1,Error2)  select vtyp,vno,vdt,gstvno,'Amt Mismatch','' from zzTmpUploadEINVOICEService  where Gstvno in (@gstvno) and Sysip='" + lObj.gMachineName + "' group by vtyp,vno,vdt,GSTNo,gstvno", new SqlParameter("@gstvno", mInvNo));
                            // uploadmsg gets the same text, so the staging rows show why the
                            // invoice was not sent.
                            sqf.ExecuteQuery("update  zzTmpUploadEINVOICEService   set uploadmsg='Amt Mismatch'  where GStvno in (@gstvno) and Sysip='" + lObj.gMachineName + "'", new SqlParameter("@gstvno", mInvNo));
                        }
                        else
                        {
                            dr.Close();
                            // Second gate: an entry in SaleAutoMod with the same type, date and
                            // voucher number holds the invoice back as Picker Stage. The type and
                            // date are embedded as quoted text and the number without quotes.
                            dr = sqf.ExecuteDataReader("Select InvNum from SaleAutoMod with(nolock) where InvType = '" + mInvType + "' and InvDate = '" + mInvDate + "' and InvNum = " + mVno.ToString() + " ");
                            if (dr.HasRows)
                            {
                                dr.Read(); dr.Close();
                                sqf.ExecuteQuery("insert into EInvoiceError(Vtype,Vno,Vdt,GSTVno,Error1,Error2)  select vtyp,vno,vdt,gstvno,'Picker Stage','' from zzTmpUploadEINVOICEService  where Gstvno in (@gstvno) and Sysip='" + lObj.gMachineName + "' group by vtyp,vno,vdt,GSTNo,gstvno", new SqlParameter("@gstvno", mInvNo));
                                sqf.ExecuteQuery("update  zzTmpUploadEINVOICEService   set uploadmsg='Picker Stage'  where GStvno in (@gstvno) and Sysip='" + lObj.gMachineName + "'", new SqlParameter("@gstvno", mInvNo));
                            }
                            else
                            {
                                dr.Close();

                                // Clears earlier errors for this invoice, so an invoice that gets
                                // past both gates starts without stale EInvoiceError rows. Any
                                // later failure adds a new row.
                                sqf.ExecuteQuery("delete  from EInvoiceError   where GStvno = @gstvno", new SqlParameter("@gstvno", mInvNo));

                                // The window passed to EINVOICEJson runs from two days before now
                                // up to today. Both ends use dd-MMM-yy in the current culture: a
                                // two-digit day, an abbreviated month name and a two-digit year.
                                mFromDate = System.DateTime.Now.AddDays(-2).ToString("dd-MMM-yy");
                                mToDate = System.DateTime.Now.ToString("dd-MMM-yy");
                                //'Reading Parent tables                        
                                mIsBuilt = EINVOICEJson(mFromDate, mToDate, mInvNo);
                                // Only when EINVOICEJson returns true are the working tables read.
                                // On false, nothing is sent and this method writes no status row
                                // for the invoice.
                                if (mIsBuilt == true)
                                {
                                    //'Reading Common tables        
                                    dtEINVOICE = sqf.ExecuteDataTable("select   *  from " + mTmpUploadEInv + "");
                                    // mTransactionID is used briefly to hold the serialized table
                                    // and is then emptied, so each row below starts blank.
                                    // invvalue is assigned again from the response before it is
                                    // read.
                                    mTransactionID = JsonConvert.SerializeObject(dtEINVOICE);
                                    invvalue = JArray.Parse(mTransactionID);
                                    mTransactionID = string.Empty;
                                    // Each row of the working invoice table builds one complete
                                    // request object in mInvList. Because mInvList is overwritten
                                    // rather than appended, only the last row that passes the
                                    // check further down is sent.
                                    foreach (DataRow dr1 in dtEINVOICE.Rows)
                                    {
                                        //'TranDtls
                                        TranDtls tD = new TranDtls();
                                        // TranDtls gets the same fixed values, GST, N and B2B, for
                                        // every invoice.
                                        tD.TaxSch = "GST";
                                        tD.RegRev = "N";
                                        tD.SupTyp = "B2B";
                                        mTransaction_Details = JsonConvert.SerializeObject(tD);
                                        //'DocDtls
                                        DocDtls dD = new DocDtls();
                                        dD.Typ = "INV";
                                        // DocDtls.No and the transaction_id sent with the request
                                        // come from the same column, so they always match.
                                        dD.No = dr1["transaction_id"].ToString();
                                        dD.Dt = dr1["Dt"].ToString();
                                        mDocumentDetails = JsonConvert.SerializeObject(dD);


                                        // These row values choose where the buyer and ship-to data
                                        // come from. BillToCode, Trfac and sacno pick the branch
                                        // below, Code is matched against Addr2 of the working
                                        // buyer table, and contactperson2 may prefix the ship-to
                                        // name.
                                        mTransactionID = dr1["transaction_id"].ToString();
                                        mAccount_Code = dr1["Code"].ToString();
                                        mLegName = dr1["LglNm"].ToString();
                                        mBillToCode = dr1["BillToCode"].ToString();
                                        mChkTrfAC = dr1["Trfac"].ToString();
                                        mSacno = dr1["sacno"].ToString();
                                        mContactPerson2 = dr1["contactperson2"].ToString();
                                        //'ItemList
                                        dtItems = sqf.ExecuteDataTable("select * from " + mTmpUploadItemsEINVOICE + " where GSTvno = @gstvno", new SqlParameter("@gstvno", mTransactionID));
                                        // GSTvno is only the filter key. Removing the column keeps
                                        // it out of ItemList, which stays a JSON array with one
                                        // object per item row.
                                        dtItems.Columns.Remove("GSTvno");
                                        mItemList = JsonConvert.SerializeObject(dtItems);
                                        dt_Val = sqf.ExecuteDataTable("select * from " + mTmpUploadItemsVatEINVOICE + " where GSTvno = @gstvno", new SqlParameter("@gstvno", mTransactionID));
                                        dt_Val.Columns.Remove("GSTvno");
                                        mValDtls = JsonConvert.SerializeObject(dt_Val);
                                        // Serializing a DataTable gives a JSON array, and removing
                                        // every bracket turns a one-row result such as [{"A":10}]
                                        // into {"A":10}, the object form used for ValDtls. A table
                                        // with no rows becomes an empty string, and brackets
                                        // inside values are removed as well.
                                        mValDtls = mValDtls.Replace("[", "");
                                        mValDtls = mValDtls.Replace("]", "");

                                        // Four buyer and ship-to cases are tried in order. Bill-to
                                        // and Trfac both set: the buyer comes from acmbillto and
                                        // the ship-to from the customer account in Acm. Only
                                        // bill-to set: the buyer comes from acmbillto limited to
                                        // slcd CL, and the ship-to from the working buyer table.
                                        // Trfac set and not *: the buyer comes from the Trfac
                                        // account and the ship-to from the sacno account.
                                        // Otherwise: the buyer comes from the working buyer table
                                        // and no ShipDtls is sent.
                                        if (mBillToCode != "0" && mChkTrfAC != "")
                                        {
                                            //'BuyerDtls
                                            dtBuyer = sqf.ExecuteDataTable("select isnull(Address1,'') as Addr2,name as LglNm,convert(varchar,left(statecode,2)) as Pos,GSTNo as Gstin," +
                                                "Address2+Address3  as Addr1,Place as Loc,convert(varchar,Pin) as Pin,StateCode  as State,convert(varchar,left(statecode,2)) as Stcd from acmbillto with(nolock) where code ='" + mBillToCode + "'");
                                            // Same bracket stripping as ValDtls, so the single
                                            // matching bill-to row becomes the BuyerDtls object.
                                            mBuyerDtls = JsonConvert.SerializeObject(dtBuyer);
                                            mBuyerDtls = mBuyerDtls.Replace("[", "");
                                            mBuyerDtls = mBuyerDtls.Replace("]", "");

                                            dtShip = sqf.ExecuteDataTable("select convert(varchar,a.Altercode) as Addr2," +
                                                "isnull(a.contactperson2,'')+a.name as LglNm,  left(a.statecode,2)  as Pos,left((a.address+a.address1+address2+a.address3),100) as Addr1,  " +
                                                "isnull(ae.city,'') as Loc,isnull(ae.pin,'') as Pin,substring(a.statecode,4,20) as State,  convert(varchar,left(a.statecode,2)) as Stcd from Acm a with(nolock)  left join AcmExtra ae with(nolock) on a.code=ae.code  " +
                                                " where a.code ='" + mAccount_Code + "' AND a.slcd='CL'");
                                            mShipBuyer = JsonConvert.SerializeObject(dtShip);
                                            mShipBuyer = mShipBuyer.Replace("[", "");
                                            mShipBuyer = mShipBuyer.Replace("]", "");

                                            // The fragment carries its own key and trailing comma,
                                            // so it fits between BuyerDtls and ItemList. When it
                                            // stays empty, those two neighbours join directly.
                                            mShipDtls = "\"ShipDtls\":" + mShipBuyer + ",";
                                        }
                                        else if (mBillToCode != "0")
                                        {
                                            dtBuyer = sqf.ExecuteDataTable("select isnull(Address1,'') as Addr2,name as LglNm,convert(varchar,left(statecode,2)) as Pos,GSTNo as Gstin," +
                                               "Address2+Address3  as Addr1,Place as Loc,convert(varchar,Pin) as Pin,StateCode  as State,convert(varchar,left(statecode,2)) as Stcd from acmbillto with(nolock) " +
                                               "where code ='" + mBillToCode + "' AND slcd='CL'");
                                            mBuyerDtls = JsonConvert.SerializeObject(dtBuyer);
                                            mBuyerDtls = mBuyerDtls.Replace("[", "");
                                            mBuyerDtls = mBuyerDtls.Replace("]", "");

                                            // For one trade name set in lObj.gTradename, the
                                            // ship-to legal name is prefixed with the row's
                                            // contactperson2. The prefix is embedded as quoted
                                            // text, and the database does the concatenation.
                                            if (lObj.gTradename == "CYNOREX")
                                            {
                                                dtShip = sqf.ExecuteDataTable("select Addr2,'" + mContactPerson2 + "'+LglNm as LglNm,Pos,Gstin,Addr1,Loc,Pin,State,Stcd from " + mTmpUploadBuyer + " where Addr2 ='" + mAccount_Code + "'");
                                            }
                                            else
                                            {
                                                // Columns come exactly as the working buyer table
                                                // defines them, so its column names become the
                                                // ShipDtls keys.
                                                dtShip = sqf.ExecuteDataTable("select * from " + mTmpUploadBuyer + " where Addr2 ='" + mAccount_Code + "'");
                                            }
                                          
                                            mShipBuyer = JsonConvert.SerializeObject(dtShip);
                                            mShipBuyer = mShipBuyer.Replace("[", "");
                                            mShipBuyer = mShipBuyer.Replace("]", "");
                                            mShipDtls = "\"ShipDtls\":" + mShipBuyer + ",";
                                        }
                                        else if (mChkTrfAC != "" && mChkTrfAC != "*")
                                        {
                                            //'BuyerDtls
                                            dtBuyer = sqf.ExecuteDataTable("select  isnull(a.address,'') as Addr2,name as LglNm,case when ShipToState ='' or ShipToState is null then convert(varchar,left(statecode,2)) else convert(varchar,left(ShipToState,2)) end as Pos," +
                                                "GSTNo as Gstin,(a.address1+a.address2) as Addr1,City as Loc,convert(varchar,Pin) as Pin,   case when ShipToState ='' or ShipToState is null then StateCode  else substring(ShipToState,4,20) end as State," +
                                                "case when ShipToState ='' or ShipToState is null then convert(varchar,left(statecode,2)) else convert(varchar,left(ShipToState,2)) end as Stcd  from acm a with(nolock) left join AcmExtra ae with(nolock) on a.code=ae.code where a.Code='" + mChkTrfAC + "'");
                                            // In the query above, ShipToState is preferred over
                                            // statecode for Pos, State and Stcd whenever it is
                                            // non-empty. Pos and Stcd take its first two
                                            // characters and State takes the text from the fourth
                                            // character on. For example, NN-Name yields Pos NN and
                                            // State Name.
                                            mBuyerDtls = JsonConvert.SerializeObject(dtBuyer);
                                            mBuyerDtls = mBuyerDtls.Replace("[", "");
                                            mBuyerDtls = mBuyerDtls.Replace("]", "");

                                            if (lObj.gTradename == "CYNOREX")
                                            {
                                                // In this case the sacno account supplies the
                                                // ship-to party. This variant prefixes
                                                // contactperson2 to the name and always takes the
                                                // state fields from statecode.
                                                dtShip = sqf.ExecuteDataTable("select  convert(varchar,a.Altercode) as Addr2,(contactperson2+name) as LglNm,convert(varchar,left(statecode,2))   as Pos,left((a.address+a.address1+address2+a.address3),100) as Addr1,City as Loc,isnull(pin,'') as Pin," +
                                               "    substring(statecode,4,20)   as State, convert(varchar,left(statecode,2))   as Stcd  from acm a with(nolock) left join AcmExtra ae with(nolock) on a.code=ae.code where a.Code='" + mSacno + "' and a.slcd='CL'");
                                            }
                                            else
                                            {
                                                // Same as the branch above, except that the name has
                                                // no prefix and ShipToState, when set, overrides the
                                                // state fields.
                                                dtShip = sqf.ExecuteDataTable("select  convert(varchar,a.Altercode) as Addr2,name as LglNm,case when ShipToState ='' or ShipToState is null then convert(varchar,left(statecode,2)) else convert(varchar,left(ShipToState,2)) end as Pos," +
                                                "left((a.address+a.address1+a.address2+a.address3),100) as Addr1,City as Loc,isnull(Pin,'') as Pin,   case when ShipToState ='' or ShipToState is null then StateCode  else substring(ShipToState,4,20) end as State," +
                                                "case when ShipToState ='' or ShipToState is null then convert(varchar,left(statecode,2)) else convert(varchar,left(ShipToState,2)) end as Stcd  from acm a with(nolock) left join AcmExtra ae with(nolock) on a.code=ae.code where a.Code='" + mSacno + "' and a.slcd='CL'");
                                            }


                                            mShipBuyer = JsonConvert.SerializeObject(dtShip);
                                            mShipBuyer = mShipBuyer.Replace("[", "");
                                            mShipBuyer = mShipBuyer.Replace("]", "");
                                            mShipDtls = "\"ShipDtls\":" + mShipBuyer + ",";
                                        }
                                        else
                                        {
                                            //'BuyerDtls
                                            dtBuyer = sqf.ExecuteDataTable("select * from " + mTmpUploadBuyer + " where Addr2 ='" + mAccount_Code + "'");
                                            mBuyerDtls = JsonConvert.SerializeObject(dtBuyer);
                                            mBuyerDtls = mBuyerDtls.Replace("[", "");
                                            mBuyerDtls = mBuyerDtls.Replace("]", "");
                                        }
                                        // The seller block is read from control joined to
                                        // StateCodes. With one company row, it strips to a single
                                        // object like the other blocks.
                                        dtSeller = sqf.ExecuteDataTable("select gstno as Gstin,compname1 as LglNm,address as Addr1,city as Loc,Pin,s.StateName as State,s.Statecode as Stcd from control c inner join StateCodes s on c.StateCode=s.Statecode");
                                        mSeller = JsonConvert.SerializeObject(dtSeller);
                                        mSeller = mSeller.Replace("[", "");
                                        mSeller = mSeller.Replace("]", "");
                                        // Assembles the request by plain concatenation in a fixed
                                        // order: Version, TranDtls, DocDtls, SellerDtls,
                                        // BuyerDtls, the optional ShipDtls, ItemList and ValDtls.
                                        // The whole object is wrapped together with its
                                        // transaction_id.
                                        if (mTransactionID != "" && mItemList != "")
                                        {
                                            mInvList = "{\"transaction_id\":\"" + mTransactionID + "\",\"transaction\":{\"Version\":\"1.01\",\"TranDtls\":" + mTransaction_Details + ",\"DocDtls\":" + mDocumentDetails
                                                + ",\"SellerDtls\":" + mSeller + ",\"BuyerDtls\":" + mBuyerDtls + "," + mShipDtls + "\"ItemList\":" + mItemList + ",\"ValDtls\":" + mValDtls + "}}";
                                        }
                                        // Per-row reset. mBillToCode goes back to 0, the value the
                                        // branch tests treat as no bill-to, rather than to an
                                        // empty string.
                                        dtItems.Dispose(); dtBuyer.Dispose(); dtSeller.Dispose(); dt_Val.Dispose();
                                        mTransactionID = ""; mItemList = ""; mBuyerDtls = ""; mSeller = ""; mValDtls = ""; mTransaction_Details = ""; mDocumentDetails = ""; mShipBuyer = "";
                                        mAccount_Code = ""; mLegName = ""; mBillToCode = "0"; mChkTrfAC = ""; mSacno = ""; mShipDtls = ""; mContactPerson2 = "";

                                    }

                                    // An empty mInvList means no row produced a request, so
                                    // nothing is sent for this invoice.
                                    if (mInvList != "")
                                    {
                                        // Sent as a one-element JSON array, so the object {...}
                                        // becomes [{...}].
                                        mInvList = "[" + mInvList + "]";
                                        mStrResponse = methodRequest(mUrl_EINVOICE, mInvList, "PUT", "");
                                        // The request and response are written to separate files
                                        // stamped down to hundredths of a second. This happens
                                        // before the status check, so both files exist even for
                                        // failed calls.
                                        lib.CreateErroLog(mInvList, "E-Invoice_" + DateTime.Now.ToString("ddMMyyHHmmssff") + ".txt");
                                        lib.CreateErroLog(mStrResponse, "E-Invoice_Gov_Response_" + DateTime.Now.ToString("ddMMyyHHmmssff") + ".txt");
                                        // When lib.CheckStatusErr reports an error status, the
                                        // response is not parsed. The invoice instead gets an
                                        // EInvoiceError row whose Error1 is lObj.mStatusCode.
                                        if (lib.CheckStatusErr())
                                        {
                                            lib.CreateErroLog(mStrResponse, "EINVOICE" + lObj.mStatusCode.ToString() + ".txt");
                                            sqf.ExecuteQuery("insert into EInvoiceError(Vtype,Vno,Vdt,GSTVno,Error1,Error2)  select vtyp,vno,vdt,gstvno,'" + lObj.mStatusCode.ToString() + "','' from zzTmpUploadEINVOICEService where Gstvno in (@gstvno) and Sysip='" + lObj.gMachineName + "' group by vtyp,vno,vdt,GSTNo,gstvno", new SqlParameter("@gstvno", mInvNo));
                                        }
                                        else
                                        {
                                            mInvList = string.Empty;
                                            // Otherwise the body is read as a JSON array of
                                            // results. Each result is read for transaction_id,
                                            // document_status and a govt_response object.
                                            invvalue = JsonConvert.DeserializeObject<JArray>(mStrResponse);
                                            if (invvalue.Count > 0)
                                            {
                                                foreach (JToken resultToken in invvalue)
                                                {
                                                    JObject result = (JObject)resultToken;
                                                    mSucces = (string)result["govt_response"]["Success"];
                                                    // Only the text Y counts as success. Any other value
                                                    // goes to the error branch.
                                                    if (NullToString(mSucces) == "Y")
                                                    {
                                                        mTransactionID = (string)result["transaction_id"];
                                                        mInvoiceStatus = (string)result["document_status"];

                                                        mAcknowledgementNumber = (string)result["govt_response"]["AckNo"];
                                                        mAcknowledgementDate = (string)result["govt_response"]["AckDt"];
                                                        mIrn = (string)result["govt_response"]["Irn"];
                                                        mSignedInvoice = (string)result["govt_response"]["SignedInvoice"];
                                                        mSignedQRCode = (string)result["govt_response"]["SignedQRCode"];

                                                        mCheckInvNo = "";
                                                        // The database lookups below use the invoice number
                                                        // from drFinalRecord with single quotes removed, so
                                                        // 'A/123' becomes A/123. This number replaces the
                                                        // echoed transaction_id whenever the two differ.
                                                        mCheckInvNo = mInvNo;
                                                        mCheckInvNo = mCheckInvNo.Replace("'", "");
                                                        if (mTransactionID != mCheckInvNo)
                                                        {
                                                            mTransactionID = mCheckInvNo;
                                                        }
                                                        // Copies one grouped row per voucher from the
                                                        // staging table into einvoice, together with the
                                                        // acknowledgement values. Each response value passes
                                                        // through SqlLiteral before being quoted. Status
                                                        // stores the Success flag and UploadMsg stores the
                                                        // document status.
                                                        mSqlQuery = "insert into einvoice(Vtype,Vno,Vdt,GSTVno,Acno,GSTNo,Name,Amt,Amt01,Taxamt,CgstAmt,  SgstAmt,IgstAmt,CessAmt,Status,UploadMsg,AckNo,AckDt,Irn,SignedInvoice,SignedQRCode,MachineName) " +
                                                            "select vtyp,vno,vdt,gstvno,code,GSTNo,PartyName,amt,amt01,taxamt,cgsttax,SGSTTax,igsttax,gstcessamt,'" + SqlLiteral(mSucces) + "','" + SqlLiteral(mInvoiceStatus) + "',  '" + SqlLiteral(mAcknowledgementNumber) + "','" + SqlLiteral(mAcknowledgementDate) + "','" + SqlLiteral(mIrn) + "','" + SqlLiteral(mSignedInvoice) + "','" + SqlLiteral(mSignedQRCode) + "','" + lObj.gHostName + "' from zzTmpUploadEINVOICEService where Gstvno = ('" + SqlLiteral(mTransactionID) + "') and Sysip='" + lObj.gMachineName + "'   group by vtyp,vno,vdt,GSTNo,gstvno,code,PartyName,amt,amt01,taxamt,cgsttax,SGSTTax,igsttax,gstcessamt";
                                                        sqf.ExecuteQuery(mSqlQuery);
                                                        // The staging rows take the document status, and any
                                                        // error rows left for this invoice are removed.
                                                        sqf.ExecuteQuery("update  zzTmpUploadEINVOICEService set uploadmsg='" + SqlLiteral(mInvoiceStatus) + "'  where GStvno = '" + SqlLiteral(mTransactionID) + "' and Sysip='" + lObj.gMachineName + "'");
                                                        sqf.ExecuteQuery("delete  from EInvoiceError   where GStvno = '" + SqlLiteral(mTransactionID) + "'");
                                                        if (mTransactionID != "")
                                                        {
                                                            // The QR image file is named after the invoice
                                                            // number, for example A123.png.
                                                            sQR_CodeImageFilePath = mTransactionID + ".png";
                                                            try
                                                            {
                                                                // If the folder already exists, an earlier image
                                                                // with the same name is deleted first, with GetFiles
                                                                // given the exact name as its pattern. Failures here
                                                                // are swallowed, so the download is still attempted.
                                                                if (Directory.Exists(lObj.gQRPath) == false)
                                                                {
                                                                    Directory.CreateDirectory(lObj.gQRPath);
                                                                }
                                                                else
                                                                {
                                                                    System.IO.DirectoryInfo di = new DirectoryInfo(lObj.gQRPath);
                                                                    foreach (FileInfo file in di.GetFiles(sQR_CodeImageFilePath))
                                                                    {
                                                                        file.Delete();
                                                                    }
                                                                }
                                                            }
                                                            catch
                                                            {

                                                            }
                                                            try
                                                            {
                                                                WebClient client = new WebClient();

                                                                // The signed QR string is put into the chl parameter
                                                                // of the chart URL as it is. The 250x250 image
                                                                // returned is saved to disk.
                                                                string url = "https://chart.googleapis.com/chart?chs=250x250&cht=qr&chl=" + mSignedQRCode + "&choe=UTF-8";

                                                                StringBuilder sb = new StringBuilder();
                                                                // gQRPath and the file name are joined with no
                                                                // separator added, so gQRPath must end with one for
                                                                // the file to land inside that folder.
                                                                sb.Append(lObj.gQRPath + sQR_CodeImageFilePath);

                                                                client.DownloadFile(url, sb.ToString());
                                                                Console.ReadLine();

                                                                // OPENROWSET with BULK and SINGLE_BLOB reads the
                                                                // whole file as one binary value on the database
                                                                // server's side, so the saved path must be reachable
                                                                // from the SQL Server instance. The bytes go into
                                                                // QrImage of the einvoice row inserted above.
                                                                sqf.ExecuteQuery("UPDATE Einvoice SET QrImage = (SELECT BulkColumn FROM OPENROWSET(BULK '" + sb.ToString() + "', SINGLE_BLOB) AS x) where GStvno = @gstvno", new SqlParameter("@gstvno", mTransactionID));

                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                // A failed download or image load is only logged.
                                                                // The einvoice row stays in place without an image.
                                                                lib.WriteErroLog(ex);
                                                            }
                                                        }
                                                        mInvList = ""; sQR_CodeImageFilePath = "";

                                                    }
                                                    else
                                                    {
                                                        mTransactionID = (string)result["transaction_id"];
                                                        // Only the last error_message in ErrorDetails
                                                        // survives this loop, because each pass overwrites
                                                        // mErrorMsg.
                                                        errors = (JArray)result["govt_response"]["ErrorDetails"];
                                                        foreach (JToken error in errors)
                                                        {
                                                            JObject err = (JObject)error;
                                                            mErrorMsg = err["error_message"].ToString();
                                                        }
                                                        // Single quotes are stripped because the message is
                                                        // placed directly inside quoted SQL literals in the
                                                        // next two statements.
                                                        mErrorMsg = mErrorMsg.Replace("'", "");
                                                        mSqlQuery = "insert into EInvoiceError(Vtype,Vno,Vdt,GSTVno,Error1,Error2)  select vtyp,vno,vdt,gstvno,'" + mErrorMsg + "','' from zzTmpUploadEINVOICEService where Gstvno = '" + SqlLiteral(mTransactionID) + "' and Sysip='" + lObj.gMachineName + "' group by vtyp,vno,vdt,GSTNo,gstvno";
                                                        sqf.ExecuteQuery(mSqlQuery);
                                                        sqf.ExecuteQuery("update  zzTmpUploadEINVOICEService set uploadmsg='" + mErrorMsg + "'  where GStvno = '" + SqlLiteral(mTransactionID) + "' and Sysip='" + lObj.gMachineName + "'");
                                                        // Cleared so that a later failed result with an
                                                        // empty ErrorDetails array does not reuse this text.
                                                        mErrorMsg = "";
                                                    }
                                                }
                                                mInvList = "";
                                            }
                                        }

                                    }
                                }
                            }
                        }
                        // Per-record reset. mInvList is cleared again so that an invoice which
                        // stopped at a gate or failed to build leaves nothing behind for the next
                        // record.
                        mInvNo = ""; ClearTaxBatch = ClearTaxBatch + lObj.gClearTaxBatch; mInvList = "";
                        mInvValue = ""; mVno = 0; mInvType = ""; mInvDate = "";
                       
                        // Print preparation runs after every record, whatever the upload outcome,
                        // when mail is enabled, invexport is not N and FrBr is not Y. It reads the
                        // current drFinalRecord row, which is still on this record.
                        if (lObj.gMail)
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
            catch (SqlException ex1)
            {
                // Logs the message with the line number from the innermost frame of the exception.
                // GetFileLineNumber gives 0 when no debug symbols are available. The log file name
                // uses the current time with colons and slashes replaced, since those characters
                // are not allowed in file names.
                StackTrace st = new StackTrace(ex1, true);
                StackFrame sf = st.GetFrame(0);
                int line = sf.GetFileLineNumber();
                lib.CreateErroLog(ex1.Message + " ErrorLine " + line.ToString(), "EINVOICE_Errlog_" + Convert.ToString(DateTime.Now).Replace(":", ".").Replace("/", "-") + ".txt");
            }
            catch (IOException ioex)
            {
                // IO errors are logged through WriteErroLog without a line number.
                lib.WriteErroLog(ioex);
            }
            catch (Exception ex)
            {
                // Same logging for any other failure, such as a non-numeric Vno or a response that
                // cannot be read as a JSON array.
                StackTrace st = new StackTrace(ex, true);
                StackFrame sf = st.GetFrame(0);
                int line = sf.GetFileLineNumber();
                lib.CreateErroLog(ex.Message + " ErrorLine " + line.ToString(), "EINVOICE_Errlog_" + Convert.ToString(DateTime.Now).Replace(":", ".").Replace("/", "-") + ".txt");
            }
            finally
            {
                // Runs on every exit path. The working tables are dropped again so the next call
                // starts without them, and the empty catch covers tables that were never created
                // or were already dropped.
                dtEINVOICE = null; invvalue = null;
                try
                {
                    sqf.ExecuteQuery("SET NOCOUNT ON drop table " + mTmpUploadEInv + ", " + mTmpUploadBuyer + "," + mTmpUploadItemsEINVOICE + "," + mTmpUploadItemsVatEINVOICE);
                }
                catch
                {
                }
            }
        }
    }
}
