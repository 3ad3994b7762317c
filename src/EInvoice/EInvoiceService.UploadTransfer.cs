/*
 * Sends e-invoice upload requests for invoices read from drFinalRecord, records the government
 * response, and loads provider settings into lObj. For each row with an invoice number,
 * UploadDataTransfer drops four temp tables, clears earlier errors, and has EINVOICETRANSFERJson
 * refill the tables. It then joins JSON fragments from those tables and from master tables into
 * one transaction string and sends it with a PUT request. The reply either adds rows to
 * EInvoiceError or is parsed per transaction into the einvoice table and upload messages.
 * GetUserIdPass fills lObj from tpsettings and related tables, including the batch size
 * UploadDataTransfer reads at its start.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Data.SqlClient;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Management;

namespace EInvoice
{
    public partial class EInvoiceService : ServiceBase
    {
        /// <summary>
        /// Walks drFinalRecord one row at a time. A row with an invoice number goes through
        /// rebuild, payload, send and response handling, and every row then reaches the mail step.
        /// Exceptions are caught in three blocks by type, so a failure on one row ends the whole
        /// pass. The finally block drops the temp tables on every exit path.
        /// </summary>
        private void UploadDataTransfer()
        {
            String mStockTr = "";
            String mItemsDtl = "";
            String mGstvno = "";
            String mVatJson = "";
            String mBillTo = "";
            String mshipto = "";
            String mSellerDtl = "";
            String mDocDtls = "";
            String mTranDtls = "";
            String mBuyerCode = "";
            String mInvNo = "";
            String mShipDtls = "";
            String mCName = "";
            String mBillCode = "";
            String mSacno = "";
            String mPersonName = "";
            String mUploadJson = "";
            // Starts at lObj.gClearTaxBatch, which GetUserIdPass sets from the EINVOICE settings
            // row when its Interval is non-zero. It grows by the same amount for each record read.
            int mSpan = lObj.gClearTaxBatch;
            JArray jsonResult = new JArray();
            DataTable dt1;

            try
            {
                DataTable dt2;
                DataTable dt5;
                // When the reader has no rows, nothing is sent, and only the finally block runs.
                if (drFinalRecord.HasRows)
                {
                    while (drFinalRecord.Read())
                    {

                        // A DBNull invoiceNo gives "" through ToString. Such a row skips the
                        // upload block but still reaches the mail step below.
                        mInvNo = drFinalRecord["invoiceNo"].ToString();
                        
                        if (mInvNo != "")
                        {
                            try
                            {
                                // These temp tables may remain from an earlier pass. Dropping a
                                // missing table throws, and that error is ignored on purpose so
                                // EINVOICETRANSFERJson can recreate the tables fresh.
                                sqf.ExecuteQuery("SET NOCOUNT ON drop table " + mTmpUploadEInv);
                            }
                            catch { }
                            try
                            {
                                sqf.ExecuteQuery("SET NOCOUNT ON drop table " + mTmpUploadBuyer);
                            }
                            catch { }
                            try
                            {
                                sqf.ExecuteQuery("SET NOCOUNT ON drop table " + mTmpUploadItemsEINVOICE);
                            }
                            catch { }
                            try
                            {
                                sqf.ExecuteQuery("SET NOCOUNT ON drop table " + mTmpUploadItemsVatEINVOICE);
                            }
                            catch { }

                            // Removing earlier EInvoiceError rows for this invoice means a retry
                            // does not leave a stale error next to a fresh result.
                            sqf.ExecuteQuery("delete  from EInvoiceError   where GStvno = '" + SqlLiteral(mInvNo) + "'");

                            // Rebuilds the temp tables for a window from two days before now up to
                            // now, both as dd-MMM-yy, limited to this invoice. When it returns
                            // false, nothing is sent for this invoice and control goes to the mail
                            // step.
                            bool isBuilt = EINVOICETRANSFERJson(System.DateTime.Now.AddDays(-2).ToString("dd-MMM-yy"), System.DateTime.Now.ToString("dd-MMM-yy"), mInvNo);

                            if (isBuilt)
                            {

                                // Each row of mTmpUploadEInv produces one transaction string
                                // through the loop below.
                                dt1 = sqf.ExecuteDataTable("select   *  from " + mTmpUploadEInv);
                                mStockTr = JsonConvert.SerializeObject(dt1);
                                jsonResult = JArray.Parse(mStockTr);
                                mStockTr = string.Empty;

                                foreach (DataRow row1 in dt1.Rows)
                                {
                                    // The transaction details are fixed for every document: GST
                                    // scheme, RegRev "N" and SupTyp "B2B".
                                    TranDtls TranDtls = new TranDtls();
                                    TranDtls.TaxSch = "GST";
                                    TranDtls.RegRev = "N";
                                    TranDtls.SupTyp = "B2B";
                                    mTranDtls = JsonConvert.SerializeObject(TranDtls);

                                    DocDtls DocDetails = new DocDtls();
                                    DocDetails.Typ = "INV";
                                    // transaction_id serves as the document number. It is also the
                                    // key used below to select item and value rows.
                                    DocDetails.No = row1["transaction_id"].ToString();
                                    DocDetails.Dt = row1["Dt"].ToString();
                                    mDocDtls = JsonConvert.SerializeObject(DocDetails);

                                    mGstvno = row1["transaction_id"].ToString();
                                    mBuyerCode = row1["Code"].ToString();
                                    mCName = row1["LglNm"].ToString();
                                    mBillCode = row1["BillToCode"].ToString();
                                    mshipto = row1["Trfac"].ToString();
                                    mSacno = row1["sacno"].ToString();
                                    mPersonName = row1["contactperson2"].ToString();
                                    // The GSTvno column is removed after filtering so it does not
                                    // appear inside each ItemList element. The table serializes as
                                    // a JSON array, which ItemList keeps as an array.
                                    dt2 = sqf.ExecuteDataTable("select * from " + mTmpUploadItemsEINVOICE + " where GSTvno ='" + SqlLiteral(mGstvno) + "'");
                                    dt2.Columns.Remove("GSTvno");
                                    mItemsDtl = JsonConvert.SerializeObject(dt2);
                                    DataTable dt4 = sqf.ExecuteDataTable("select * from " + mTmpUploadItemsVatEINVOICE + " where GSTvno ='" + SqlLiteral(mGstvno) + "'");
                                    dt4.Columns.Remove("GSTvno");
                                    mVatJson = JsonConvert.SerializeObject(dt4);
                                    // Stripping the brackets turns a one-row array into the single
                                    // object ValDtls expects. With zero rows, "[]" becomes an
                                    // empty string. Any bracket inside a text value is removed as
                                    // well.
                                    mVatJson = mVatJson.Replace("[", "");
                                    mVatJson = mVatJson.Replace("]", "");

                                    // Four cases, picked by the bill-to code and the Trfac value.
                                    // For example, BillToCode "12" with Trfac "A1" takes this
                                    // branch. "12" with "*" takes the next one. "0" with "A1"
                                    // takes the third. "0" with "*" falls to the last one, which
                                    // sends buyer details only.
                                    if (mBillCode != "0" && mshipto != "" && mshipto != "*")
                                    {
                                        // The buyer comes from acmbillto by bill-to code. Pos and
                                        // Stcd are the first two characters of statecode, and
                                        // State is the full code.
                                        dt5 = sqf.ExecuteDataTable("select isnull(Address1,'') as Addr2,name as LglNm,convert(varchar,left(statecode,2)) as Pos,GSTNo as Gstin,Address2+Address3  as Addr1,Place as Loc,convert(varchar,Pin) as Pin,StateCode  as State,convert(varchar,left(statecode,2)) as Stcd from acmbillto with(nolock) where code ='" + SqlLiteral(mBillCode) + "'");
                                        mBillTo = JsonConvert.SerializeObject(dt5);
                                        mBillTo = mBillTo.Replace("[", "");
                                        mBillTo = mBillTo.Replace("]", "");
                                        // The ship-to comes from Acm joined to AcmExtra by the
                                        // buyer code. Addr1 is the four address parts joined and
                                        // cut to 100 characters. For a statecode such as
                                        // "ab-cdef", Pos gives "ab" and substring from position 4
                                        // gives "cdef".
                                        DataTable dt7 = sqf.ExecuteDataTable("select convert(varchar,a.Altercode) as Addr2,isnull(a.contactperson2,'')+a.name as LglNm,  left(a.statecode,2)  as Pos,left((a.address+a.address1+address2+a.address3),100) as Addr1,  isnull(ae.city,'') as Loc,isnull(ae.pin,'') as Pin,substring(a.statecode,4,20) as State,  convert(varchar,left(a.statecode,2)) as Stcd from Acm a with(nolock)  left join AcmExtra ae with(nolock) on a.code=ae.code   where a.code ='" + SqlLiteral(mBuyerCode) + "' ");
                                        mshipto = JsonConvert.SerializeObject(dt7);
                                        mshipto = mshipto.Replace("[", "");
                                        mshipto = mshipto.Replace("]", "");
                                        // The trailing comma is needed because the payload
                                        // template places this fragment directly before
                                        // "ItemList". The last branch leaves mShipDtls empty, so
                                        // that payload simply has no ShipDtls section.
                                        mShipDtls = "\"ShipDtls\":" + mshipto + ",";


                                    }

                                    else if (mBillCode != "0")
                                    {
                                        // Same bill-to lookup as the first branch. The ship-to
                                        // here comes from the temp buyer table, matched where
                                        // Addr2 equals the buyer code.
                                        dt5 = sqf.ExecuteDataTable("select isnull(Address1,'') as Addr2,name as LglNm,convert(varchar,left(statecode,2)) as Pos,GSTNo as Gstin,Address2+Address3  as Addr1,Place as Loc,convert(varchar,Pin) as Pin,StateCode  as State,convert(varchar,left(statecode,2)) as Stcd from acmbillto with(nolock) where code ='" + SqlLiteral(mBillCode) + "'");
                                        mBillTo = JsonConvert.SerializeObject(dt5);
                                        mBillTo = mBillTo.Replace("[", "");
                                        mBillTo = mBillTo.Replace("]", "");
                                        DataTable dt3;
                                        // For this one trade name, the contact person name from
                                        // the invoice row is put in front of LglNm. Other trade
                                        // names take the temp buyer row as it is.
                                        if (lObj.gTradename == "CYNOREX")
                                        {
                                            dt3 = sqf.ExecuteDataTable("select Addr2,'"+SqlLiteral(mPersonName)+"'+LglNm as LglNm,Pos,Gstin,Addr1,Loc,Pin,State,Stcd from " + mTmpUploadBuyer + " where Addr2 ='" + SqlLiteral(mBuyerCode) + "'");

                                        }
                                        else
                                        {
                                            dt3 = sqf.ExecuteDataTable("select * from " + mTmpUploadBuyer + " where Addr2 ='" + SqlLiteral(mBuyerCode) + "'");

                                        }
                                        mshipto = JsonConvert.SerializeObject(dt3);
                                        mshipto = mshipto.Replace("[", "");
                                        mshipto = mshipto.Replace("]", "");
                                        mShipDtls = "\"ShipDtls\":" + mshipto + ",";
                                    }
                                    
                                    else if (mshipto != "" && mshipto!="*")
                                    {
                                        DataTable dt3;
                                        // The buyer comes from Acm by the Trfac code. When
                                        // ShipToState is null or blank, Pos, Stcd and State come
                                        // from statecode. Otherwise they come from ShipToState,
                                        // with the same two-character and from-fourth-character
                                        // split.
                                        dt5 = sqf.ExecuteDataTable("select  isnull(a.address,'') as Addr2,name as LglNm,case when ShipToState ='' or ShipToState is null then convert(varchar,left(statecode,2)) else convert(varchar,left(ShipToState,2)) end as Pos,GSTNo as Gstin,(a.address1+a.address2) as Addr1,City as Loc,convert(varchar,Pin) as Pin,  case when ShipToState ='' or ShipToState is null then StateCode  else substring(ShipToState,4,20) end as State,case when ShipToState ='' or ShipToState is null then convert(varchar,left(statecode,2)) else convert(varchar,left(ShipToState,2)) end as Stcd  from acm a with(nolock) left join AcmExtra ae with(nolock) on a.code=ae.code where a.Code='" + SqlLiteral(mshipto) + "'");

                                        mBillTo = JsonConvert.SerializeObject(dt5);
                                        mBillTo = mBillTo.Replace("[", "");
                                        mBillTo = mBillTo.Replace("]", "");


                                        if (lObj.gTradename == "CYNOREX")
                                        {
                                            // The ship-to is looked up in Acm by the sacno value
                                            // from the invoice row, not by the buyer code. The
                                            // contact person name is put in front of the name.
                                            dt3 = sqf.ExecuteDataTable("select  convert(varchar,a.Altercode) as Addr2,(contactperson2+name) as LglNm,convert(varchar,left(statecode,2))   as Pos,left((a.address+a.address1+address2+a.address3),100) as Addr1,City as Loc,isnull(pin,'') as Pin,   substring(statecode,4,20)   as State, convert(varchar,left(statecode,2))   as Stcd  from acm a with(nolock) left join AcmExtra ae with(nolock) on a.code=ae.code where a.Code='" + SqlLiteral(mSacno) + "'");

                                        }
                                        else
                                        {
                                            // Same source as the branch above, but the state
                                            // fields prefer ShipToState, as in the buyer query of
                                            // this branch.
                                            dt3 = sqf.ExecuteDataTable("select  convert(varchar,a.Altercode) as Addr2,name as LglNm,case when ShipToState ='' or ShipToState is null then convert(varchar,left(statecode,2)) else convert(varchar,left(ShipToState,2)) end as Pos,left((a.address+a.address1+a.address2+a.address3),100) as Addr1,City as Loc,isnull(Pin,'') as Pin,   case when ShipToState ='' or ShipToState is null then StateCode  else substring(ShipToState,4,20) end as State,case when ShipToState ='' or ShipToState is null then convert(varchar,left(statecode,2)) else convert(varchar,left(ShipToState,2)) end as Stcd  from acm a with(nolock) left join AcmExtra ae with(nolock) on a.code=ae.code where a.Code='" + SqlLiteral(mSacno) + "'");


                                        }
                                        mshipto = JsonConvert.SerializeObject(dt3);
                                        mshipto = mshipto.Replace("[", "");
                                        mshipto = mshipto.Replace("]", "");
                                        mShipDtls = "\"ShipDtls\":" + mshipto + ",";
                                    }
                                    else
                                    {

                                        // Only the buyer is taken, from the temp buyer table.
                                        // mShipDtls stays empty, so the payload has no ShipDtls
                                        // section.
                                        dt5 = sqf.ExecuteDataTable("select * from " + mTmpUploadBuyer + " where Addr2 ='" + SqlLiteral(mBuyerCode) + "'");
                                        mBillTo = JsonConvert.SerializeObject(dt5);
                                        mBillTo = mBillTo.Replace("[", "");
                                        mBillTo = mBillTo.Replace("]", "");
                                    }
                                    // Seller details come from control joined to StateCodes and
                                    // are queried again for each row. If several rows match,
                                    // bracket stripping leaves comma-separated objects.
                                    DataTable dtSeller = sqf.ExecuteDataTable("select gstno as Gstin,compname1 as LglNm,address as Addr1,city as Loc,Pin,s.StateName as State,s.Statecode as Stcd from control c inner join StateCodes s on c.StateCode=s.Statecode");
                                    mSellerDtl = JsonConvert.SerializeObject(dtSeller);
                                    mSellerDtl = mSellerDtl.Replace("[", "");
                                    mSellerDtl = mSellerDtl.Replace("]", "");
                                    // An items table with no rows still serializes to "[]". In
                                    // practice this check turns on mGstvno.
                                    if (mGstvno != "" && mItemsDtl != "")
                                    {
                                        // mShipDtls brings its own trailing comma, so both forms
                                        // of the string stay valid JSON: one with ShipDtls and one
                                        // without.
                                        mUploadJson = "{\"transaction_id\":\"" + mGstvno + "\",\"transaction\":{\"Version\":\"1.01\",\"TranDtls\":" + mTranDtls + ",\"DocDtls\":" + mDocDtls + ",\"SellerDtls\":" + mSellerDtl + ",\"BuyerDtls\":" + mBillTo + "," + mShipDtls + "\"ItemList\":" + mItemsDtl + ",\"ValDtls\":" + mVatJson + "}}";
                                    }
                                    
                                    // The per-row fragments are cleared so values from this row
                                    // cannot leak into the next one. mBillCode returns to "0", the
                                    // no-bill-to value tested above.
                                    dt2.Dispose();
                                    dt5.Dispose();
                                    dtSeller.Dispose();
                                    dt4.Dispose();
                                    mItemsDtl = "";
                                    mGstvno = "";
                                    mBillTo = "";
                                    mSellerDtl = "";
                                    mVatJson = "";
                                    mTranDtls = "";
                                    mDocDtls = "";
                                    mshipto = "";
                                    mBuyerCode = "";
                                    mCName = "";
                                    mShipDtls = "";
                                    mStockTr = "";
                                    mBillCode = "0";
                                    mshipto = "";
                                    mSacno = "";
                                    mPersonName = "";
                                }

                                // The government endpoint body is a JSON array of transactions.
                                // When no payload was built, the empty string is sent as it
                                // stands.
                                if (mUploadJson != "") mUploadJson = "[" + mUploadJson + "]";

                                // mStrResponse holds the raw reply text. Both branches below work
                                // on it.
                                mStrResponse = methodRequest(mUrl_EINVOICE, mUploadJson, "PUT", "");

                                // The request and the reply are each written to a file whose name
                                // carries a timestamp down to hundredths of a second.
                                lib.CreateErroLog(mUploadJson, "E-InvoiceStockTransfer_" + DateTime.Now.ToString("ddMMyyHHmmssff") + ".txt");
                                lib.CreateErroLog(mStrResponse, "E-InvoiceStockTransfer_Gov_Response_" + DateTime.Now.ToString("ddMMyyHHmmssff") + ".txt");
                                string mChkResult = "";
                                string mChkIrnResult = "";

                                // On an error status, one EInvoiceError row is inserted per
                                // grouped voucher of this invoice, with lObj.mStatusCode as
                                // Error1. Sysip limits the rows to this machine.
                                if (lib.CheckStatusErr())
                                {
                                    lib.CreateErroLog(mStrResponse, "EINVOICEStockTransfer" + lObj.mStatusCode + ".txt");
                                    sqf.ExecuteQuery("insert into EInvoiceError(Vtype,Vno,Vdt,GSTVno,Error1,Error2)  select vtyp,vno,vdt,gstvno,'" + lObj.mStatusCode + "','' from zzTmpUploadEINVOICEService where Gstvno in ('" + SqlLiteral(mInvNo) + "') and Sysip='" + SqlLiteral(lObj.gMachineName) + "' group by vtyp,vno,vdt,GSTNo,gstvno");
                                    mUploadJson = string.Empty;
                                }
                                else
                                {
                                    mChkResult = "";

                                    mUploadJson = string.Empty;

                                    // The reply is read as a JSON array with one result object per
                                    // transaction. Text that is not an array throws here and lands
                                    // in the general catch.
                                    jsonResult = JArray.Parse(mStrResponse);

                                    if (jsonResult != null && jsonResult.Count > 0)
                                    {
                                        foreach (JToken resultToken in jsonResult)
                                        {

                                            JObject result = (JObject)resultToken;
                                            // A missing govt_response throws a
                                            // NullReferenceException here, which the general catch
                                            // logs.
                                            mChkIrnResult = (string)result["govt_response"]["Success"];



                                            if (NullToString(mChkIrnResult) == "Y")
                                            {

                                                string gstvno = (string)result["transaction_id"];
                                                string mDocStatus = (string)result["document_status"];
                                                string mAck = (string)result["govt_response"]["AckNo"];
                                                string mDateAck = (string)result["govt_response"]["AckDt"];
                                                string mIRNNo = (string)result["govt_response"]["Irn"];
                                                string mSignedInvoice = (string)result["govt_response"]["SignedInvoice"];
                                                string mSignedQRCode = (string)result["govt_response"]["SignedQRCode"];
                                                // mBillTo is reused to hold the local invoice number
                                                // with single quotes removed. When it differs from
                                                // the returned transaction_id, it replaces it, so
                                                // the rows below are keyed on the local number.
                                                mBillTo = "";
                                                mBillTo = mInvNo;
                                                mBillTo = mBillTo.Replace("'", "");
                                                if (gstvno != mBillTo)
                                                {
                                                    gstvno = mBillTo;
                                                }

                                                // Inserts one einvoice row per distinct voucher
                                                // group. The row carries the totals from the temp
                                                // service table, "Y" as Status, document_status as
                                                // UploadMsg, the acknowledgement and IRN values, and
                                                // the host name.
                                                mItemsDtl = "insert into einvoice(Vtype,Vno,Vdt,GSTVno,Acno,GSTNo,Name,Amt,Amt01,Taxamt,CgstAmt,  SgstAmt,IgstAmt,CessAmt,Status,UploadMsg,AckNo,AckDt,Irn,SignedInvoice,SignedQRCode,MachineName) select vtyp,vno,vdt,gstvno,code,GSTNo,PartyName,amt,amt01,taxamt,cgsttax,SGSTTax,igsttax,gstcessamt,'" + SqlLiteral(mChkIrnResult) + "','" + SqlLiteral(mDocStatus) + "',  '" + SqlLiteral(mAck) + "','" + SqlLiteral(mDateAck) + "','" + SqlLiteral(mIRNNo) + "','" + SqlLiteral(mSignedInvoice) + "','" + SqlLiteral(mSignedQRCode) + "','" + SqlLiteral(lObj.gHostName) + "' from zzTmpUploadEINVOICEService where Gstvno = ('" + SqlLiteral(gstvno) + "') and Sysip='" + SqlLiteral(lObj.gMachineName) + "'  group by vtyp,vno,vdt,GSTNo,gstvno,code,PartyName,amt,amt01,taxamt,cgsttax,SGSTTax,igsttax,gstcessamt";

                                                sqf.ExecuteQuery(mItemsDtl);
                                                // document_status is stored as the upload message so
                                                // the service table shows the outcome of each
                                                // voucher.
                                                sqf.ExecuteQuery("update  zzTmpUploadEINVOICEService set uploadmsg='" + SqlLiteral(mDocStatus) + "'  where GStvno = '" + SqlLiteral(gstvno) + "' and Sysip='" + SqlLiteral(lObj.gMachineName) + "'");
                                            }
                                            else
                                            {
                                                string gstvno = (string)result["transaction_id"];

                                                // Only the last error_message in ErrorDetails
                                                // survives the loop. If ErrorDetails is absent, the
                                                // cast gives null and the foreach throws.
                                                JArray errors = (JArray)result["govt_response"]["ErrorDetails"];

                                                foreach (JToken error in errors)
                                                {
                                                    JObject err = (JObject)error;
                                                    mChkResult = err["error_message"].ToString();
                                                }
                                                // The message is cleared afterwards so the next
                                                // failed result does not reuse it.
                                                sqf.ExecuteQuery("update  zzTmpUploadEINVOICEService set uploadmsg='" + SqlLiteral(mChkResult) + "'  where GStvno = '" + SqlLiteral(gstvno) + "' and Sysip='" + SqlLiteral(lObj.gMachineName) + "'");
                                                mChkResult = "";
                                            }
                                        }
                                        mStockTr = "";
                                    }
                                }
                            }


                        }

                        // Cleared so the next row starts without an invoice number.
                        mInvNo = "";


                        mSpan += lObj.gClearTaxBatch;


                        // This runs for each row, whether or not an upload happened. Printing is
                        // filled only when mail is on, invexport is not "N" and FrBr is not "Y".
                        // Vno must convert to Int32, or the general catch ends the pass.
                        if (lObj.gMail)
                        {
                            if (drFinalRecord["invexport"].ToString() != "N")
                            {
                                if (drFinalRecord["FrBr"].ToString() != "Y")
                                {
                                    FillTempInvPrint(drFinalRecord["Vtype"].ToString(), drFinalRecord["Vdt"].ToString(), System.Convert.ToInt32(drFinalRecord["Vno"]), 0, 0);

                                }
                            }
                        }

                    }
                }

            }

            catch (SqlException ex)
            {
                // StackTrace built with true reads file information from the innermost frame.
                // Without debug symbols the position logged is zero.
                StackTrace sTrace = new StackTrace(ex, true);
                StackFrame sFrame = sTrace.GetFrame(0);
                int LineNumber = sFrame.GetFileLineNumber();
                // Replacing ':' and '/' in the current date text keeps the log file name free of
                // path and drive separators.
                lib.CreateErroLog(ex.Message + " ErrorLine " + LineNumber, "EINVOICE_Errlog_" + Convert.ToString(DateTime.Now).Replace(":", ".").Replace("/", "-") + ".txt");
            }
            catch (IOException e)
            {
                // IOException goes to the library writer instead of the timestamped message file.
                lib.WriteErroLog(e);
            }
            catch (Exception ex)
            {
                StackTrace sTrace = new StackTrace(ex, true);
                StackFrame sFrame = sTrace.GetFrame(0);
                int LineNumber = sFrame.GetFileLineNumber();
                lib.CreateErroLog(ex.Message + " ErrorLine " + LineNumber, "EINVOICE_Errlog_" + Convert.ToString(DateTime.Now).Replace(":", ".").Replace("/", "-") + ".txt");
            }
            finally
            {
                dt1 = null;
                jsonResult = null;
                try
                {
                    // All four temp tables are dropped in one statement. Any error, for example a
                    // table that is already gone, is swallowed.
                    sqf.ExecuteQuery("SET NOCOUNT ON drop table " + mTmpUploadEInv + ", " + mTmpUploadBuyer + "," + mTmpUploadItemsEINVOICE + "," + mTmpUploadItemsVatEINVOICE);
                }
                catch { }
            }



        }

        /// <summary>
        /// Sets flags, credentials and counters on lObj from info, ModuleName, defaults and
        /// tpsettings. Each reader is closed before the next one opens. The three Mapby='Y'
        /// provider queries all write gEsplCode and the API counters, so the last matching provider
        /// in this order sets them.
        /// </summary>
        public void GetUserIdPass()
        {
            // Three trade names turn gCSquare on. The CSqModule value can also turn it on, and
            // nothing here turns it off.
            if (lObj.gTradename == "ELNOREL" || lObj.gTradename == "CYNOREX"
                || lObj.gTradename == "CYNODEX")
            {
                lObj.gCSquare = true;
            }

            SqlDataReader drCSModule = sqf.ExecuteDataReader("select isnull(CSqModule,'') as CSqModule from info");

            if (drCSModule.HasRows)
            {
                drCSModule.Read();

                // isnull turns a missing module value into "", which leaves the flag unchanged.
                if (drCSModule["CSqModule"].ToString() == "Y")
                {
                    lObj.gCSquare = true;
                }
            }
            drCSModule.Close();

            // This flag, and the two below it, depend only on whether any matching row exists.
            // Column values are not read.
            SqlDataReader drExtraTrate = sqf.ExecuteDataReader("select * from ModuleName where mcaption='SALE' and mvalue='EXTRATRADETRATE'");

            if (drExtraTrate.HasRows)
            {
                lObj.gExtraTrate = true;
            }
            drExtraTrate.Close();

            SqlDataReader drFullExpiry = sqf.ExecuteDataReader("select * from defaults where FormName='FRMPURCHASE' and taxt='FULLEXPIRYDATE'");

            if (drFullExpiry.HasRows)
            {
                lObj.gFullExpiryDate = true;
            }
            drFullExpiry.Close();

            SqlDataReader drInvTracking = sqf.ExecuteDataReader("Select * from moduleName where mcaption='INVTK'");

            if (drInvTracking.HasRows)
            {
                lObj.gInvoiceTracking = true;
            }
            drInvTracking.Close();

            // Takes the first tpsettings row whose name contains Einvoice.
            SqlDataReader dr31 = sqf.ExecuteDataReader("select * from tpsettings  where TPName like '%Einvoice%'");

            if (dr31.HasRows)
            {
                dr31.Read();
                // Sets mapby='Y' on the first matching E-invoice provider row. The
                // tpname='EINVOICE' query further down requires Mapby='Y', so this must run first.
                sqf.ExecuteQuery("update tpsettings set mapby='Y' where tpname='" + SqlLiteral(dr31["TPName"].ToString()) + "'");
            }
            dr31.Close();

            // Interval is converted through Convert.ToInt32 of its text. An empty or non-numeric
            // value throws FormatException, which this method does not catch.
            SqlDataReader dr32 = sqf.ExecuteDataReader("select UserID,Pword,Interval,Token,group_org,websync from tpsettings where tpname='CLEARTAX'");

            if (dr32.HasRows)
            {
                dr32.Read();
                lObj.gUserID = dr32["UserID"].ToString();
                lObj.gPassword = dr32["Pword"].ToString();
                lObj.gToken = dr32["Token"].ToString();
                lObj.gBatch = Convert.ToInt32(dr32["Interval"].ToString());
                lObj.gClientId = dr32["group_org"].ToString();
                lObj.gClientSecret = dr32["WebSync"].ToString();


            }
            dr32.Close();

            SqlDataReader drToken2 = sqf.ExecuteDataReader("select UserID,Pword,Interval,Token,Group_Org,isnull(mapby,'') as MapBy,isnull(BranchName,'') as BranchName,leastlevel as Total,stocklessper as Used from tpsettings where tpname='SUPERTAXEINVOICE' and Mapby='Y'");



            if (drToken2.HasRows)
            {
                drToken2.Read();
                lObj.gESuperTaxUserID = drToken2["UserID"].ToString();
                lObj.gESuperPassword = drToken2["Pword"].ToString();
                lObj.gESuperTaxToken = drToken2["Token"].ToString();

                // An Interval of zero keeps the previous batch size instead of setting it to zero.
                if (Convert.ToInt32(drToken2["Interval"].ToString()) != 0)
                {
                    lObj.gESuperTaxBatch = Convert.ToInt32(drToken2["Interval"].ToString());
                }
                lObj.gOrgName = drToken2["Group_Org"].ToString();
                lObj.gSuperTaxEInvoice = true;
                lObj.gEsplCode = drToken2["BranchName"].ToString();
                lObj.gBalAPI = Convert.ToInt32(drToken2["Total"].ToString());
                lObj.gUsedAPI = Convert.ToInt32(drToken2["Used"].ToString());
                // The remaining API count is total minus used. For example, 500 total and 120 used
                // leave 380.
                lObj.gAvailAPI = lObj.gBalAPI - lObj.gUsedAPI;

            }
            drToken2.Close();


            SqlDataReader drEInvoice = sqf.ExecuteDataReader("select Token,AuthToken,Interval,isnull(mapby,'') as MapBy,isnull(BranchName,'') as BranchName,leastlevel as Total,stocklessper as Used from tpsettings where tpname='EINVOICE' and Mapby='Y'");


            if (drEInvoice.HasRows)
            {
                drEInvoice.Read();
                lObj.gEInvoiceToken = drEInvoice["Token"].ToString();
                lObj.gEInvoiceOwnerid = drEInvoice["AuthToken"].ToString();
                // The non-zero guard works as above. This value is the one UploadDataTransfer
                // starts mSpan from.
                if (Convert.ToInt32(drEInvoice["Interval"].ToString()) != 0)
                {
                    lObj.gClearTaxBatch = Convert.ToInt32(drEInvoice["Interval"].ToString());
                }
                lObj.gEsplCode = drEInvoice["BranchName"].ToString();
                lObj.gBalAPI = Convert.ToInt32(drEInvoice["Total"].ToString());
                lObj.gUsedAPI = Convert.ToInt32(drEInvoice["Used"].ToString());
                lObj.gAvailAPI = lObj.gBalAPI - lObj.gUsedAPI;

            }
            drEInvoice.Close();

            SqlDataReader drgstcafeInvoice = sqf.ExecuteDataReader("select Token,AuthToken,UserID,Pword,WebSync,Interval,isnull(mapby,'') as MapBy,isnull(BranchName,'') as BranchName,leastlevel as Total,stocklessper as Used from tpsettings where tpname='GSTCAFEINVOICE' and Mapby='Y'");


            if (drgstcafeInvoice.HasRows)
            {
                drgstcafeInvoice.Read();
                lObj.gGSTCAFEEAPIID = drgstcafeInvoice["Token"].ToString();
                lObj.gGSTCAFEEAPISEC = drgstcafeInvoice["AuthToken"].ToString();
                lObj.gGSTCAFEEUSERID = drgstcafeInvoice["UserID"].ToString();
                lObj.gGSTCAFEPAAS = drgstcafeInvoice["Pword"].ToString();
                lObj.gGSTCAFECUSTID = drgstcafeInvoice["WebSync"].ToString();
                // This Interval is taken without the zero guard used by the other two providers.
                lObj.gGSTCAFFEBatch = Convert.ToInt32(drgstcafeInvoice["Interval"].ToString());
                lObj.gGSTCAFEEInvoice = true;
                lObj.gEsplCode = drgstcafeInvoice["BranchName"].ToString();
                lObj.gBalAPI = Convert.ToInt32(drgstcafeInvoice["Total"].ToString());
                lObj.gUsedAPI = Convert.ToInt32(drgstcafeInvoice["Used"].ToString());
                lObj.gAvailAPI = lObj.gBalAPI - lObj.gUsedAPI;

            }
            drgstcafeInvoice.Close();

            // Each schema change runs in its own try so that one failure does not stop the rest.
            // Adding a column that already exists throws and is ignored, so the block can run on
            // every start.
            try
            {
                sqf.ExecuteQuery("Alter table zzTmpUploadEINVOICEService alter column  IdResult nvarchar(1) NULL");
            }
            catch { }
            try
            {
                sqf.ExecuteQuery("Alter table zzTmpUploadEINVOICEService alter column  processgstin [varchar](1)  NULL");
            }
            catch { }
            try
            {
                sqf.ExecuteQuery("Alter table zzTmpUploadEINVOICEService alter column  Rem1 [nvarchar](255)  NULL");
            }
            catch { }
            try
            {
                sqf.ExecuteQuery("Alter table zzTmpUploadEINVOICEService alter column  Rem2 [nvarchar](255)  NULL");
            }
            catch { }
            try
            {
                sqf.ExecuteQuery("Alter table zzTmpUploadEINVOICEService alter column  Rem1dt [smalldatetime] NULL");
            }
            catch { }
            try
            {
                sqf.ExecuteQuery("Alter table zzTmpUploadEINVOICEService alter column  TransId [int]  NULL");
            }
            catch { }
            try
            {
                sqf.ExecuteQuery("Alter table EINVOICE Add MachineName nvarchar(255)");
            }
            catch { }
            try
            {
                sqf.ExecuteQuery("Alter table EINVOICE Add TransDocNo nvarchar(50)");
            }
            catch { }
        }
    }

}
