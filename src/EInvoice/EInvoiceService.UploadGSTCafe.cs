/*
 * Uploads sales invoices to an e-invoicing endpoint one record at a time and records what comes
 * back. UploadDataGSTCAFFE walks the rows of the drFinalRecord reader and screens each invoice
 * against SalePurchase1 and SaleAutoMod. It then asks EINVOICEJsonGSTCAFFE to stage the invoice in
 * temporary tables and builds a JSON body by serializing those tables and splicing the pieces
 * together as text. The reply is written into the einvoice table, the zzTmpUploadEINVOICEService
 * staging rows and EInvoiceError, and on success a QR image is downloaded to lObj.gQRPath and
 * loaded into the einvoice row. The temp tables named by the mTmpUpload fields are dropped before
 * each invoice and again when the run ends, and staging rows are matched on Sysip against
 * lObj.gMachineName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Diagnostics;
using System.Management;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;


namespace EInvoice
{
    public partial class EInvoiceService : ServiceBase
    {
        #region GSTCafe Upload

        /// <summary>
        /// Reads drFinalRecord until it is exhausted, so the reader must be open and positioned
        /// before its first row when this is called; it is closed only after the loop finishes
        /// normally. Each invoice goes through screening, staging, JSON building, the POST and
        /// recording of the outcome in that order, and the mail print step then runs for every
        /// record. An exception that escapes the inner try blocks ends the whole loop, so the
        /// remaining records are not handled in this call.
        /// </summary>
        private void UploadDataGSTCAFFE()
        {
            // These strings hold JSON fragments that are later concatenated into one request body.
            // They are reset to empty after each header row, so a branch that does not set one
            // leaves it empty for the next row.
            string mJsonItemDtl = "";
            string mJsonDocDtl = "";
            string mJsonDcpDtl = "";
            string mJsonTranDtl = "";
            string mInvno = "";
            string mJsonBuyerDtl = "";

            string mJSonValueDtl = "";
            string mJSonDispatch = "";

            string mJsonSeller = "";
            string mJsonInvoice = "";
            string mDocumentNo = "";
            string mRespInvno = "";
            string mVtype = "", qry = "";
            // Grows by lObj.gBatch for every reader row, whether or not that row was uploaded.
            int TotalBatch = 0;
            JArray mItemArr = new JArray();


            DataTable Dt;
            DataTable dt, dtValue, dt1, dtg;
            bool bSuccess;
            String mInvAmt = "";
            string mBuyerName = "";
            string mBuyerCcode = "";
            // Starts as "0", which the buyer branch selection below treats as having no bill-to
            // code.
            string mBillTo = "0";
            string mTrfac = "";
            string mSacno = "";

            string mcontactperson = "";

            DataTable dt3 = new DataTable();

            JObject json;

            try
            {
                if (drFinalRecord.HasRows)
                {
                    // Each reader row is one invoice. The columns read here are invoiceNo, Vtype,
                    // invoiceValue, Vno and invoiceDate.
                    while ((drFinalRecord.Read() == true))
                    {
                        mInvno = drFinalRecord["invoiceNo"].ToString();
                        mVtype = drFinalRecord["Vtype"].ToString();
                        mInvAmt = drFinalRecord["invoiceValue"].ToString();
                        // Vno must parse as a 64-bit integer. A non-numeric value throws, and the
                        // outer catch then ends the loop for all remaining rows.
                        var mBillNo = Convert.ToInt64(drFinalRecord["Vno"].ToString());
                        var mdate = "";
                        mdate = drFinalRecord["invoiceDate"].ToString();
                        SqlDataReader drCheck;

                        // Rows with an empty invoice number skip the upload entirely, but they
                        // still reach the reset and mail step at the end of the loop body.
                        if (mInvno != "")
                        {
                            try
                            {
                                // Drops the four temp tables left over from an earlier invoice.
                                // The empty catch swallows the error raised when a table does not
                                // exist, so the first invoice of a run proceeds.
                                sqf.ExecuteQuery("SET NOCOUNT ON drop table " + mTmpUploadEInv + ", " + mTmpUploadBuyer + "," + mTmpUploadItemsEINVOICE + "," + mTmpUploadItemsVatEINVOICE);
                            }
                            catch (Exception)
                            {
                            }


                            // First screen: a SalePurchase1 row with the same voucher type and GST
                            // number but an Amt different from invoiceValue. The amount is spliced
                            // in as bare text, so it must read as a plain number in SQL.
                            drCheck = sqf.ExecuteDataReader("Select vno from SalePurchase1 with(nolock) where VTYP='" + mVtype + "' AND GStvno = @gstvno and Amt <> " + mInvAmt + "", new SqlParameter("@gstvno", mInvno));

                            if (drCheck.HasRows)
                            {
                                // Such an invoice is not uploaded. It gets an 'Amt Mismatch' error
                                // row, and the same text is written to uploadmsg on this machine's
                                // staging rows.
                                drCheck.Read(); drCheck.Close();
                                sqf.ExecuteQuery("insert into EInvoiceError(Vtype,Vno,Vdt,GSTVno,Error1,Error2)  select vtyp,vno,vdt,gstvno,'Amt Mismatch','' from zzTmpUploadEINVOICEService with(nolock) where Gstvno in (@gstvno) and Sysip='" + lObj.gMachineName + "' group by vtyp,vno,vdt,GSTNo,gstvno", new SqlParameter("@gstvno", mInvno));
                                //Mismatch
                                sqf.ExecuteQuery("update  zzTmpUploadEINVOICEService   set uploadmsg='Amt Mismatch'  where GStvno in (@gstvno) and Sysip='" + lObj.gMachineName + "'", new SqlParameter("@gstvno", mInvno));
                            }
                            else
                            {
                                drCheck.Close();

                                // Second screen: a SaleAutoMod row with the same type, date and
                                // number marks the invoice as 'Picker Stage', and it is skipped
                                // with an error row. The date is spliced in as the reader's
                                // string, so its format must be one SQL Server accepts.
                                drCheck = sqf.ExecuteDataReader("Select InvNum from SaleAutoMod with(nolock) where InvType = '" + mVtype + "' and InvDate = '" + mdate + "' and InvNum = " + mBillNo.ToString() + " ");

                                if (drCheck.HasRows)
                                {
                                    drCheck.Read(); drCheck.Close();
                                    sqf.ExecuteQuery("insert into EInvoiceError(Vtype,Vno,Vdt,GSTVno,Error1,Error2)  select vtyp,vno,vdt,gstvno,'Picker Stage','' from zzTmpUploadEINVOICEService with(nolock) where Gstvno in (@gstvno) and Sysip='" + lObj.gMachineName + "' group by vtyp,vno,vdt,GSTNo,gstvno", new SqlParameter("@gstvno", mInvno));
                                    sqf.ExecuteQuery("update  zzTmpUploadEINVOICEService   set uploadmsg='Picker Stage'  where GStvno in (@gstvno) and Sysip='" + lObj.gMachineName + "'", new SqlParameter("@gstvno", mInvno));
                                }
                                else
                                {
                                    drCheck.Close();
                                    // The invoice passed both screens. Earlier errors for this GST
                                    // number are cleared, and staging rows this machine already
                                    // marked ACT are removed before the invoice is staged again.
                                    sqf.ExecuteQuery("delete  from EInvoiceError   where GStvno = @gstvno", new SqlParameter("@gstvno", mInvno));
                                    sqf.ExecuteQuery("delete  from zzTmpUploadEINVOICEService  where Sysip='" + lObj.gMachineName + "' and uploadmsg='ACT'");

                                    // The window passed to EINVOICEJsonGSTCAFFE runs from two days
                                    // before now to now. Both ends use the dd-MMM-yy format: a
                                    // two-digit day, an abbreviated month name in the current
                                    // culture and a two-digit year.
                                    DateTime dt4 = System.DateTime.Now;
                                    dt4 = dt4.AddDays(-2);
                                    string fromDt = dt4.ToString("dd-MMM-yy");
                                    dt4 = System.DateTime.Now;
                                    // A false result skips the POST and writes no error row in
                                    // this method. After true, the header, item, value and buyer
                                    // rows are read from the temp tables named by mTmpUploadEInv,
                                    // mTmpUploadItemsEINVOICE, mTmpUploadItemsVatEINVOICE and
                                    // mTmpUploadBuyer.
                                    bSuccess = EINVOICEJsonGSTCAFFE(fromDt,  dt4.ToString("dd-MMM-yy"),  mInvno);


                                    if (bSuccess == true)
                                    {
                                        Dt = sqf.ExecuteDataTable("select   *  from " + mTmpUploadEInv);
                                        mJsonTranDtl = JsonConvert.SerializeObject(Dt);

                                        mJsonTranDtl = String.Empty;
                                        
                                        // Each header row builds one document body. mJsonInvoice
                                        // is overwritten on every pass, so if there are several
                                        // rows only the last row's body is posted below.
                                        foreach (DataRow dr in Dt.Rows)
                                        {
                                            // Transaction details are fixed for every document:
                                            // RegRev is "N" and SupplyType is "B2B".
                                            var Tran = new EInvoice.TranDtlsGSTCAFFE
                                            {
                                                RegRev = "N",
                                                SupplyType = "B2B"

                                            };
                                            mJsonTranDtl = JsonConvert.SerializeObject(Tran);
                                            var docdtls = new EInvoice.DocDtls
                                            {
                                                Typ = dr["DocumentType"].ToString(),
                                                No = dr["DocumentNumber"].ToString(),
                                                Dt = dr["DocumentDate"].ToString()
                                            };
                                            mJsonDocDtl = JsonConvert.SerializeObject(docdtls);

                                            // These header values drive the buyer and ship-to
                                            // branch below: Code, BillToCode, Trfac and sacno,
                                            // plus contactperson2 for one variant.
                                            mDocumentNo = dr["DocumentNumber"].ToString();
                                            mBuyerCcode = dr["Code"].ToString();
                                            mBuyerName = dr["LegalName"].ToString();
                                            mBillTo = dr["BillToCode"].ToString();
                                            mTrfac = dr["Trfac"].ToString();
                                            mSacno = dr["sacno"].ToString();
                                            mcontactperson = dr["contactperson2"].ToString();


                                            // Items and value totals are filtered by the document
                                            // number. Their GSTvno column is removed so it does
                                            // not appear in the JSON.
                                            dt = sqf.ExecuteDataTable("select * from " + mTmpUploadItemsEINVOICE + " where GSTvno = @gstvno", new SqlParameter("@gstvno", mDocumentNo));
                                            dt.Columns.Remove("GSTvno");
                                            // ItemDetails keeps its array brackets. ValueDetails
                                            // and the other parts below have every '[' and ']'
                                            // stripped, so a one-row table such as [{"x":1}]
                                            // becomes the single object {"x":1}.
                                            mJsonItemDtl = JsonConvert.SerializeObject(dt);

                                            dtValue = sqf.ExecuteDataTable("select * from " + mTmpUploadItemsVatEINVOICE + " where GSTvno = @gstvno", new SqlParameter("@gstvno", mDocumentNo));
                                            dtValue.Columns.Remove("GSTvno");
                                            mJSonValueDtl = JsonConvert.SerializeObject(dtValue);
                                            // Stripping removes every bracket in the text,
                                            // including any inside values. A two-row result
                                            // therefore gives two comma-separated objects rather
                                            // than one.
                                            mJSonValueDtl = mJSonValueDtl.Replace("[", "");
                                            mJSonValueDtl = mJSonValueDtl.Replace("]", "");

                                            // The buyer and ship-to source is picked in this
                                            // order: a bill-to code with Trfac, a bill-to code
                                            // alone, a Trfac other than "*", and otherwise the
                                            // staged buyer row alone. For example, BillToCode "0"
                                            // with Trfac "*" falls through to the last branch and
                                            // sends no ShipDetails.
                                            if (mBillTo != "0" &&  mTrfac != "")
                                            {
                                                // The bill-to address from acmbillto becomes
                                                // BuyerDetails. The customer's own Acm record,
                                                // looked up by the header's Code, becomes
                                                // ShipDetails.
                                                dt1 = sqf.ExecuteDataTable("select isnull(Address1,'') as Address1,name as LegalName,convert(varchar,left(statecode,2)) as PlaceOfSupply,GSTNo as Gstin,Address2+Address3  as Address2,Place as Location,convert(varchar,Pin) as Pincode,convert(varchar,left(statecode,2)) as State from acmbillto with(nolock) where code ='" + mBillTo + "' and slcd='CL'");
                                                mJsonBuyerDtl = JsonConvert.SerializeObject(dt1);

                                                mJsonBuyerDtl = mJsonBuyerDtl.Replace("[", "");
                                                mJsonBuyerDtl = mJsonBuyerDtl.Replace("]", "");

                                                dtg = sqf.ExecuteDataTable("select convert(varchar,a.Altercode) as Address2,isnull(a.contactperson2,'')+a.name as LegalName,  left((a.address+a.address1+address2+a.address3),100) as Address1,  isnull(ae.city,'') as Location,isnull(ae.pin,'') as Pincode,convert(varchar,left(statecode,2)) as StateCode  from Acm a with(nolock)  left join AcmExtra ae with(nolock) on a.code=ae.code   where a.code ='" + mBuyerCcode + "' and a.slcd='CL'");

                                                mJSonDispatch = JsonConvert.SerializeObject(dtg);
                                                mJSonDispatch = mJSonDispatch.Replace("[", "");
                                                mJSonDispatch = mJSonDispatch.Replace("]", "");
                                                // mJsonDcpDtl carries its own key and a trailing
                                                // comma. This lets the body assembly insert either
                                                // it or an empty string in the same spot.
                                                mJsonDcpDtl = "\"ShipDetails\":" + mJSonDispatch + ",";
                                            }
                                            else if (mBillTo != "0" )
                                            {
                                                // The buyer is again the bill-to address.
                                                // ShipDetails comes from the staged buyer row whose
                                                // Address2 equals the customer code.
                                                dt1 = sqf.ExecuteDataTable("select isnull(Address1,'') as Address2,name as LegalName,GSTNo as Gstin,Address2+Address3  as Address1,Place as Location,convert(varchar,Pin) as Pincode,left(StateCode,2)  as State,left(StateCode,2)  as PlaceOfSupply from acmbillto with(nolock) where code ='" + mBillTo + "' and slcd='CL'");
                                                mJsonBuyerDtl = JsonConvert.SerializeObject(dt1);

                                                mJsonBuyerDtl = mJsonBuyerDtl.Replace("[", "");
                                                mJsonBuyerDtl = mJsonBuyerDtl.Replace("]", "");
                                                // For the CYNOREX trade name, the contact person
                                                // text is prefixed to LegalName in the selected
                                                // values.
                                                if (lObj.gTradename == "CYNOREX")
                                                {

                                                dtg = sqf.ExecuteDataTable("select Address2,'" + mcontactperson + "'+LegalName,Gstin,Address1,Location,Pincode,state as StateCode from " + mTmpUploadBuyer + " where Address2 ='" + mBuyerCcode + "'");
                                                }
                                                else
                                                {
                                                dtg = sqf.ExecuteDataTable("select  Address2,Gstin,LegalName,Address1,Location,Pincode,PlaceOfSupply,state as StateCode  from " + mTmpUploadBuyer + " where Address2 ='" + mBuyerCcode + "'");
                                                }


                                                mJSonDispatch = JsonConvert.SerializeObject(dtg);
                                                mJSonDispatch = mJSonDispatch.Replace("[", "");
                                                mJSonDispatch = mJSonDispatch.Replace("]", "");
                                                mJsonDcpDtl = "\"ShipDetails\":" + mJSonDispatch + ",";
                                            }
                                            else if (mTrfac != "" && mTrfac !="*")
                                            {
                                                // The account named by Trfac becomes the buyer. Its
                                                // PlaceOfSupply and State take the first two
                                                // characters of ShipToState, falling back to
                                                // StateCode when ShipToState is empty or null.
                                                dt1 = sqf.ExecuteDataTable("select  isnull(a.address,'') as Address2,name as LegalName,GSTNo as Gstin,(a.address1+a.address2) as Address1,City as Location,  case when ShipToState ='' or left(ShipToState,2) is null then left(StateCode,2)  else left (ShipToState,2) end as PlaceOfSupply,convert(varchar,Pin) as Pincode,   case when ShipToState ='' or left(ShipToState,2) is null then left(StateCode,2)  else left (ShipToState,2) end as State  from acm a with(nolock) left join AcmExtra ae with(nolock) on a.code=ae.code where a.Code='" + mTrfac + "'");
                                                mJsonBuyerDtl = JsonConvert.SerializeObject(dt1);

                                                mJsonBuyerDtl = mJsonBuyerDtl.Replace("[", "");
                                                mJsonBuyerDtl = mJsonBuyerDtl.Replace("]", "");
                                                if (lObj.gTradename == "CYNOREX")
                                                {
                                                    // ShipDetails comes from the Acm record for sacno.
                                                    // The CYNOREX variant prefixes contactperson2 to the
                                                    // name and always uses StateCode.
                                                    dtg = sqf.ExecuteDataTable("select  convert(varchar,a.Altercode) as Address2,(contactperson2+name) as LegalName,left((a.address+a.address1+address2+a.address3),100) as Address1,City as Location,isnull(pin,'') as Pincode,    left(statecode,2)   as StateCode  from acm a with(nolock) left join AcmExtra ae with(nolock) on a.code=ae.code where a.Code='" + mSacno + "' and a.slcd='CL'");
                                                }
                                                else
                                                {
                                                    dtg = sqf.ExecuteDataTable("select  convert(varchar,a.Altercode) as Address2,name as LegalName,left((a.address+a.address1+a.address2+a.address3),100) as Address1,City as Location,isnull(Pin,'') as Pincode,   case when ShipToState ='' or left(ShipToState,2) is null then left(StateCode,2)  else left(ShipToState,2) end as StateCode  from acm a with(nolock) left join AcmExtra ae with(nolock) on a.code=ae.code where a.Code='" + mSacno + "' and a.slcd='CL'");
                                                }

                                                mJSonDispatch = JsonConvert.SerializeObject(dtg);
                                                mJSonDispatch = mJSonDispatch.Replace("[", "");
                                                mJSonDispatch = mJSonDispatch.Replace("]", "");
                                                mJsonDcpDtl = "\"ShipDetails\":" + mJSonDispatch + ",";
                                            }
                                            else
                                            {
                                                // There is no bill-to code or usable Trfac, so the
                                                // staged buyer row is sent as it is. ShipDetails is
                                                // left out because mJsonDcpDtl is still empty from
                                                // the previous reset.
                                                dt1 = sqf.ExecuteDataTable("select * from " + mTmpUploadBuyer + " where Address2 ='" + mBuyerCcode + "'");
                                                mJsonBuyerDtl = JsonConvert.SerializeObject(dt1);
                                                //Removes the start and end brackets for the json.
                                                mJsonBuyerDtl = mJsonBuyerDtl.Replace("[", "");
                                                mJsonBuyerDtl = mJsonBuyerDtl.Replace("]", "");
                                            }

                                           

                                                // Seller details come from the control table joined
                                                // to StateCodes. They are queried again for every
                                                // header row.
                                                dt3 = sqf.ExecuteDataTable("select GSTNo as Gstin,compname1 as LegalName,address as Address1,city as Location,pin as Pincode,c.StateCode as State from control c with(nolock) inner join StateCodes s with(nolock) on c.StateCode=s.Statecode");

                                                mJsonSeller = JsonConvert.SerializeObject(dt3);
                                                mJsonSeller = mJsonSeller.Replace("[", "");
                                                mJsonSeller = mJsonSeller.Replace("]", "");


                                            // Serializing an empty DataTable gives "[]", not "".
                                            // This test therefore passes whenever the document
                                            // number is set, and ItemDetails may be an empty
                                            // array.
                                            if (mDocumentNo != "" && mJsonItemDtl != "")
                                            {
                                                // The body is one object with DocumentNumber,
                                                // DocumentDate and DocumentType as strings, then
                                                // TransactionDetails, SupplierDetails, BuyerDetails,
                                                // an optional ShipDetails, the ItemDetails array and
                                                // ValueDetails.
                                                mJsonInvoice = "{\"DocumentNumber\":\"" + mDocumentNo + "\",\"DocumentDate\":\"" + docdtls.Dt + "\",\"DocumentType\":\"" + docdtls.Typ + "\",\"TransactionDetails\":"+ mJsonTranDtl +",\"SupplierDetails\":" + mJsonSeller + ",\"BuyerDetails\":" + mJsonBuyerDtl + "," + mJsonDcpDtl + " \"ItemDetails\":" + mJsonItemDtl + ",\"ValueDetails\":" + mJSonValueDtl + "}";
                                            }
                                            dt.Dispose();
                                            dt1.Dispose();
                                            dt3.Dispose();
                                            dtValue.Dispose();
                                            // Buffers and codes are reset so the next header row
                                            // cannot inherit a previous row's buyer, ship-to or
                                            // branch keys. mBillTo goes back to "0".
                                            mJsonItemDtl = "";
                                            mJsonBuyerDtl = "";
                                            mDocumentNo = "";
                                            mJsonBuyerDtl = "";
                                            mJsonSeller = "";
                                            mJSonValueDtl = "";
                                            mJsonTranDtl = "";
                                            mJsonDocDtl = "";
                                            mJSonDispatch = "";
                                            mJsonDcpDtl = "";
                                            mBuyerCcode = "";
                                            mBuyerName = "";
                                            mBillTo = "0";
                                            mTrfac = "";
                                            mSacno = "";
                                            mcontactperson = "";
                                        }
                                      
                                        // The request is sent once per invoice, after the header
                                        // loop, with whatever mJsonInvoice holds at that point.
                                        // The reply text is kept in the mStrResponse field.
                                        mStrResponse = methodRequestGSTCAFFE(mUrl_EINVOICEGSTCAFFE, mJsonInvoice, "POST", "");

                                        string DocStatus = "";
                                        string Status = "";
                                        string AckNo = "";
                                        string AckDt = "";
                                        string IRN = "";
                                        string SignedInv = "";
                                        string SignedQRCode = "";
                                        string mInfCD = "";
                                        // The request and the reply are both written to log files
                                        // whose names carry a timestamp down to hundredths of a
                                        // second.
                                        lib.CreateErroLog(mJsonInvoice, "E-Invoice_" + DateTime.Now.ToString("ddMMyyHHmmssff") + ".txt");
                                        lib.CreateErroLog(mStrResponse, "E-Invoice_Gov_Response_" + DateTime.Now.ToString("ddMMyyHHmmssff") + ".txt");
                                        // When lib.CheckStatusErr() reports an error, the reply is
                                        // logged under lObj.mStatusCode. That code becomes Error1
                                        // of a new EInvoiceError row, and the reply is not parsed.
                                        if (lib.CheckStatusErr())
                                        {

                                            lib.CreateErroLog(mStrResponse, "EINVOICE" + lObj.mStatusCode.ToString() + ".txt");
                                            sqf.ExecuteQuery("insert into EInvoiceError(Vtype,Vno,Vdt,GSTVno,Error1,Error2)  select vtyp,vno,vdt,gstvno,'" + lObj.mStatusCode.ToString() + "','' from zzTmpUploadEINVOICEService with(nolock) where Gstvno in (@gstvno) and Sysip='" + lObj.gMachineName + "' group by vtyp,vno,vdt,GSTNo,gstvno", new SqlParameter("@gstvno", mInvno));
                                        }
                                        else
                                        {
                                            mJsonInvoice = string.Empty;

                                            // JObject.Parse throws on a reply that is not a JSON
                                            // object. The exception reaches the outer catch and
                                            // stops the loop.
                                            json = JObject.Parse(mStrResponse);
                                            if (json.GetValue("response_data") != null && json.GetValue("response_data").HasValues)
                                            {
                                                mItemArr = json.GetValue("response_data") as JArray;
                                            }


                                            if (json != null)
                                            {
                                                Status = (string)json["status_cd"];
                                                mRespInvno = "";
                                               

                                                // A status_cd of "1" is handled as accepted.
                                                // mRespInvno comes from DocDtls.No inside
                                                // ExtractedSignedInvoiceData, so the rows below are
                                                // matched by the number the reply echoes back, not
                                                // by mInvno.
                                                if (NullToString(Status) == "1")
                                                {
                                                    mRespInvno = (string)json["response_data"]["ExtractedSignedInvoiceData"]["DocDtls"]["No"];
                                                    DocStatus = (string)json["response_data"]["Status"];
                                                    AckNo = (string)json["response_data"]["AckNo"];
                                                    AckDt = (string)json["response_data"]["AckDt"];
                                                    IRN = (string)json["response_data"]["Irn"];
                                                    SignedInv = (string)json["response_data"]["SignedInvoice"];
                                                    SignedQRCode = (string)json["response_data"]["SignedQrCode"];
                                                    // Each value from the reply goes through
                                                    // QuoteLiteral before it is placed inside a quoted
                                                    // SQL literal. The insert copies one grouped row per
                                                    // distinct voucher from this machine's staging rows
                                                    // and records lObj.gHostName as MachineName.
                                                    qry = "insert into einvoice(Vtype,Vno,Vdt,GSTVno,Acno,GSTNo,Name,Amt,Amt01,Taxamt,CgstAmt,"
                                                    + "SgstAmt,IgstAmt,CessAmt,Status,UploadMsg,AckNo,AckDt,Irn,SignedInvoice,SignedQRCode,MachineName) select vtyp,vno,vdt,gstvno,code,GSTNo,PartyName,amt,amt01,taxamt,cgsttax,SGSTTax,igsttax,gstcessamt,'" + QuoteLiteral(Status) + "','" + QuoteLiteral(DocStatus) + "',"
                                    + "'" + QuoteLiteral(AckNo) + "','" + QuoteLiteral(AckDt) + "','" + QuoteLiteral(IRN) + "','" + QuoteLiteral(SignedInv) + "','" + QuoteLiteral(SignedQRCode) + "','" + lObj.gHostName + "' from zzTmpUploadEINVOICEService with(nolock) where Gstvno = ('" + QuoteLiteral(mRespInvno) + "') and Sysip='" + lObj.gMachineName + "'   group by vtyp,vno,vdt,GSTNo,gstvno,code,PartyName,amt,amt01,taxamt,cgsttax,SGSTTax,igsttax,gstcessamt";
                                                    sqf.ExecuteQuery(qry);
                                                    // The staging rows are updated to carry DocStatus in
                                                    // uploadmsg, and any earlier error rows for this
                                                    // number are removed.
                                                    sqf.ExecuteQuery("update  zzTmpUploadEINVOICEService set uploadmsg='" + QuoteLiteral(DocStatus) + "'  where GStvno = '" + QuoteLiteral(mRespInvno) + "' and Sysip='" + lObj.gMachineName + "'");
                                                    sqf.ExecuteQuery("delete  from EInvoiceError   where GStvno = '" + QuoteLiteral(mRespInvno) + "'");

                                                    if (mRespInvno != "")
                                                    {
                                                        // The QR folder is created if it is missing. The
                                                        // file name is the response number plus ".png",
                                                        // joined to gQRPath by plain concatenation, so
                                                        // gQRPath needs a trailing separator for the file to
                                                        // land inside the folder.
                                                        string mRootPath = lObj.gQRPath;
                                                        if (!Directory.Exists(mRootPath))
                                                            Directory.CreateDirectory(mRootPath);

                                                        string mFilePath = mRespInvno + ".png";

                                                        try
                                                        {
                                                            // An existing image with the same name is deleted so
                                                            // the download writes a fresh file. Failures here
                                                            // are ignored, and the download still runs.
                                                            if (!Directory.Exists(lObj.gQRPath))
                                                            {
                                                                Directory.CreateDirectory(lObj.gQRPath);
                                                            }
                                                            else
                                                            {
                                                                DirectoryInfo di = new DirectoryInfo(lObj.gQRPath);
                                                                foreach (FileInfo file in di.GetFiles(mFilePath))
                                                                {
                                                                    file.Delete();
                                                                }
                                                            }
                                                        }
                                                        catch (Exception)
                                                        {

                                                        }


                                                        try
                                                        {
                                                            WebClient client = new WebClient();
                                                            // The signed QR text is appended as the chl query
                                                            // value of a 250 by 250 QR chart request, and the
                                                            // returned image is saved to the QR folder.
                                                            string url = "https://chart.googleapis.com/chart?chs=250x250&cht=qr&chl=" + SignedQRCode + "&choe=UTF-8";
                                                            var downloadLocation = lObj.gQRPath + mFilePath;

                                                            client.DownloadFile(url, downloadLocation);
                                                            Console.ReadLine();

                                                            // OPENROWSET with BULK reads the file as the SQL
                                                            // Server sees it, so downloadLocation must be a path
                                                            // that server can open. The bytes are stored in
                                                            // QrImage of the einvoice row with this number.
                                                            sqf.ExecuteQuery("UPDATE Einvoice SET QrImage = (SELECT BulkColumn FROM OPENROWSET(BULK '" + QuoteLiteral(downloadLocation) + "', SINGLE_BLOB) AS x) where GStvno = '" + QuoteLiteral(mRespInvno) + "'");
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // Failures in the download or the image load are
                                                            // only logged. They do not undo the einvoice row
                                                            // already written.
                                                            lib.WriteErroLog(ex);
                                                        }

                                                    }
                                                }
                                                else
                                                {
                                                    // For an error reply, every ErrorMessage in the
                                                    // Error array is joined with a trailing comma; two
                                                    // messages A and B give "A,B,".
                                                    if (mRespInvno == "")
                                                    {
                                                        mItemArr = new JArray();

                                                        if (json.GetValue("Error") != null && json.GetValue("Error").HasValues)
                                                        {

                                                            mItemArr = (JArray)json.GetValue("Error");
                                                        }

                                                        foreach (JObject obj in mItemArr)
                                                        {

                                                         
                                                            mInfCD += obj.GetValue("ErrorMessage").ToString();
                                                            mInfCD += ",";
                                                        
                                                        }

                                                        // Single quotes are removed because mInfCD is
                                                        // spliced into SQL literals below without
                                                        // QuoteLiteral.
                                                        mInfCD = mInfCD.Replace("'", "");

                                                        // A duplicate-IRN message means the document is
                                                        // already registered. The acknowledgement number,
                                                        // date and IRN are read from each infodtls entry's
                                                        // Desc and saved as an ACT row, with the literal
                                                        // MANNUAL in the signed invoice and QR columns. No
                                                        // QR image is downloaded in this case.
                                                        if (mInfCD.Contains("Error from IRP Duplicate IRN"))
                                                        {
                                                            mItemArr = (JArray)json.GetValue("infodtls");

                                                            foreach (JObject obj in mItemArr)
                                                            {
                                                                AckNo = (string)obj["Desc"]["AckNo"];
                                                                AckDt = (string)obj["Desc"]["AckDt"];
                                                                IRN = (string)obj["Desc"]["Irn"];

                                                                mRespInvno = mInvno;
                                                                DocStatus = "ACT";
                                                                SignedInv = "MANNUAL";
                                                                SignedQRCode = "MANNUAL";

                                                                qry = "insert into einvoice(Vtype,Vno,Vdt,GSTVno,Acno,GSTNo,Name,Amt,Amt01,Taxamt,CgstAmt,"
                                                                + "SgstAmt,IgstAmt,CessAmt,Status,UploadMsg,AckNo,AckDt,Irn,SignedInvoice,SignedQRCode) select vtyp,vno,vdt,gstvno,code,GSTNo,PartyName,amt,amt01,taxamt,cgsttax,SGSTTax,igsttax,gstcessamt,'" + QuoteLiteral(Status) + "','" + DocStatus + "',"
                                                                + "'" + QuoteLiteral(AckNo) + "','" + QuoteLiteral(AckDt) + "','" + QuoteLiteral(IRN) + "','" + SignedInv + "','" + SignedQRCode + "' from zzTmpUploadEINVOICEService with(nolock) where Gstvno = (@gstvno) and Sysip='" + lObj.gMachineName + "'   group by vtyp,vno,vdt,GSTNo,gstvno,code,PartyName,amt,amt01,taxamt,cgsttax,SGSTTax,igsttax,gstcessamt";
                                                                sqf.ExecuteQuery(qry, new SqlParameter("@gstvno", mInvno));
                                                                sqf.ExecuteQuery("update  zzTmpUploadEINVOICEService set uploadmsg='" + DocStatus + "'  where GStvno = @gstvno and Sysip='" + lObj.gMachineName + "'", new SqlParameter("@gstvno", mInvno));
                                                                sqf.ExecuteQuery("delete  from EInvoiceError   where GStvno = @gstvno", new SqlParameter("@gstvno", mInvno));

                                                            }

                                                        }
                                                        else
                                                        {

                                                            // Any other error text becomes Error1 of an
                                                            // EInvoiceError row and is also written to uploadmsg
                                                            // on the staging rows. The insert matches by GST
                                                            // number alone, while the update also filters by
                                                            // Sysip.
                                                            qry = "insert into EInvoiceError(Vtype,Vno,Vdt,GSTVno,Error1,Error2)  select vtyp,vno,vdt,gstvno,'" + mInfCD + "','' from zzTmpUploadEINVOICEService with(nolock) where Gstvno in (@gstvno) group by vtyp,vno,vdt,GSTNo,gstvno";
                                                            sqf.ExecuteQuery(qry, new SqlParameter("@gstvno", mInvno));
                                                            sqf.ExecuteQuery("update  zzTmpUploadEINVOICEService set uploadmsg='" + mInfCD + "'  where GStvno = @gstvno and Sysip='" + lObj.gMachineName + "'", new SqlParameter("@gstvno", mInvno));
                                                            mInfCD = "";
                                                        }


                                                    }
                                                    else
                                                    {
                                                        mInfCD = (string)json["InfCd"];
                                                        mInfCD = "";
                                                    }
                                                }

                                            }
                                        }
                                    }
                                }
                            }
                        

                        }

                        // Per-record values are cleared so the next reader row starts empty.
                        mInvno = "";
                        TotalBatch += lObj.gBatch;
                        mInvAmt = "";

                        // When mailing is on, rows whose invexport is not "N" and whose FrBr is
                        // not "Y" are passed to FillTempInvPrint with their type, date and number.
                        // This happens whether or not the upload above ran or succeeded.
                        if (lObj.gMail == true)
                        {
                            if (drFinalRecord["invexport"].ToString() != "N")
                            {
                                if (drFinalRecord["FrBr"].ToString() != "Y")
                                {

                                    FillTempInvPrint(drFinalRecord["Vtype"].ToString(), drFinalRecord["Vdt"].ToString(), Convert.ToInt32(drFinalRecord["Vno"]),0,0);
                                }
                            }
                        }
                    }
                }
                drFinalRecord.Close();
            }
            catch (SqlException sEx)
            {
                // The log records the exception message and the line of the innermost stack frame,
                // which reads 0 when no debug symbols are present. The log file name replaces ':'
                // and '/' in the current date-time text so that it is a legal file name.
                StackTrace st = new StackTrace(sEx, true);
                StackFrame frame = st.GetFrame(0);
                int CurrentLine = frame.GetFileLineNumber();

                lib.CreateErroLog(sEx.Message + " ErrorLine " + CurrentLine, "EINVOICEGSTCAFFE_Errlog_" + Convert.ToString(System.DateTime.Now).Replace(":", ".").Replace("/", "-") + ".txt");

            }
            catch (IOException ioex)
            {
                // IO errors, such as those from creating the QR folder outside its own try block,
                // are passed to lib.WriteErroLog instead.
                lib.WriteErroLog(ioex);
            }
            catch (Exception E)
            {

                StackTrace st = new StackTrace(E, true);
                StackFrame frame = st.GetFrame(0);
                int CurrentLine = frame.GetFileLineNumber();

                lib.CreateErroLog(E.Message + " ErrorLine " + CurrentLine, "EINVOICEGSTCAFFE_Errlog_" + Convert.ToString(System.DateTime.Now).Replace(":", ".").Replace("/", "-") + ".txt");
            }
            finally
            {
                // Runs on every exit path. The temp tables are dropped again so none outlive the
                // run, and errors for tables that were never created are ignored.
                mItemArr = null;
               
                try
                {
                    sqf.ExecuteQuery("SET NOCOUNT ON drop table " + mTmpUploadEInv + ", " + mTmpUploadBuyer + "," + mTmpUploadItemsEINVOICE + "," + mTmpUploadItemsVatEINVOICE);
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Doubles each single quote so a value can sit inside a '...' SQL literal; for example,
        /// it's becomes it''s. A null value is returned unchanged, and concatenating it into a
        /// string then gives an empty literal.
        /// </summary>
        private static string QuoteLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        #endregion
    }
}
