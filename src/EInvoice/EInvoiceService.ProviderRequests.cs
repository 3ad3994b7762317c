/*
 * Stages one voucher's e-invoice data in SQL tables and sends request bodies to e-invoice web
 * APIs. The four builder methods read the rows for one GSTvno and this machine's Sysip from
 * zzTmpUploadEINVOICEService. They copy those rows with SELECT INTO into header, buyer, item and
 * totals tables named by mTmpUploadEInv, mTmpUploadBuyer, mTmpUploadItemsEINVOICE and
 * mTmpUploadItemsVatEINVOICE, renaming columns to each target format's field names. The three
 * request methods differ mainly in headers and default verb; each records the HTTP status in
 * lObj.mStatusCode and returns the response text. All methods share static state through lObj,
 * mGSTNo and the table-name fields.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.ServiceProcess;
using System.Text;
using System.Net;
namespace EInvoice
{
    using Newtonsoft.Json;
    using System.Data.OleDb;
    using System.IO;
    using System.Runtime.Serialization.Json;
    partial class EInvoiceService
    {
        /// <summary>
        /// Sends reqString as a UTF-8 JSON body to url, authenticating with lObj.gESuperTaxToken in
        /// a key header and the company GSTIN from mGSTNo. The status goes to lObj.mStatusCode, but
        /// the body is kept in the static mStrResponse field rather than lObj.mStrResponse, and
        /// that field is what gets returned.
        /// </summary>
        public static string methodRequestSuperTax(string url, string reqString, String lReqMethod = "POST", String lSaleType = "")
       {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = lReqMethod;
            // Headers are set before the body is written because HttpWebRequest rejects header
            // changes once GetRequestStream has been called.
            request.Headers.Add("key", lObj.gESuperTaxToken);
            request.ContentType = "application/json";
            request.Headers.Add("gstin", mGSTNo);
            request.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/43.0.2357.134 Safari/537.36";
                request.KeepAlive = true;
                // HttpWebRequest.Timeout is in milliseconds, so this allows up to 500 seconds for
                // the connection and the response.
                request.Timeout = 500000;
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(reqString);
            // ContentLength must be the UTF-8 byte count, not the character count, because
            // non-ASCII characters take several bytes; for example "₹10" is 3 characters but 5
            // bytes.
            request.ContentLength = bytes.Length;
                // The body is written before the try block, so an exception while opening or
                // writing the request stream, such as a refused connection, is not turned into a
                // 503 here and reaches the caller.
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }

                try
                {
                    // GetResponse throws a WebException for 4xx and 5xx replies, so this block
                    // only sees success codes; error replies are handled by the second
                    // WebException catch.
                    using (WebResponse response = request.GetResponse())
                    {
                        // Converting the HttpStatusCode enum gives its numeric code; for example
                        // OK becomes 200.
                        lObj.mStatusCode = Convert.ToInt32(((HttpWebResponse)response).StatusCode);
                        using (var reader = new StreamReader(response.GetResponseStream()))
                        {
                            try
                            {
                                // A failed read is swallowed, so mStrResponse keeps whatever text
                                // it held before this call and that text is returned.
                                mStrResponse = reader.ReadToEnd();
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                catch (WebException ex) when (ex.Response == null)
                {
                    // No HTTP answer (timeout, refused or dropped connection): 503 makes CheckStatusErr report it.
                    lObj.mStatusCode = (int)HttpStatusCode.ServiceUnavailable;
                    // The exception message takes the place of a response body, so the caller
                    // still has text to display.
                    mStrResponse = ex.Message;
                }
                catch (WebException ex)
                {
                    // ex.Response is non-null here because the filtered catch above handles the
                    // null case. The server's error body is read so the caller gets the API's own
                    // message together with the status code.
                    var httpResponse = (HttpWebResponse)ex.Response;
                    lObj.mStatusCode = (int)httpResponse.StatusCode;
                    using (var reader = new StreamReader(ex.Response.GetResponseStream()))
                    {
                        try
                        {
                            mStrResponse = reader.ReadToEnd();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
               catch (Exception)
                {
                  
                }

            return mStrResponse;
        }


        /// <summary>
        /// Turns null into an empty string, so a value can be concatenated or compared without a
        /// separate null check; any other object yields its ToString text.
        /// </summary>
        private static string NullToString(object Value)
        {
            return Value == null ? "" : Value.ToString();
        }

      
        /// <summary>
        /// Builds the staging tables in the long field-name layout (DocumentNumber, LegalName,
        /// ProductDescription, AssessableValue) for one voucher number. Returns true only when both
        /// ExecuteQuery calls finish; any exception gives false.
        /// </summary>
        public static bool EINVOICEJsonGSTCAFFE(String dtfrom, String dtto, String gstvno)
        {
            bool isdone = false;



            string sStr;
            string Userslist;
            string mdocType = "";
            Sqlf q = new Sqlf();
            // Chooses the document type from lObj.gType: B2B and VOUCHER give INV, CDNR gives CRN,
            // and any other value leaves it empty. The header query then replaces it with DBN for
            // rows whose vtyp is DN.
            if (lObj.gType== "B2B" || lObj.gType == "VOUCHER")
            {
                mdocType= "INV";
            }
            else  if (lObj.gType == "CDNR")
            {
                mdocType = "CRN";
            }

            try
            {
                // Header rows come one per distinct combination in the GROUP BY, filtered to this
                // machine's staging rows by Sysip. Date style 103 renders vdt as dd/mm/yyyy. The
                // EcmGstin value 'null' is a four-letter string, not SQL NULL.
                sStr = "select " +
                 "   Code," +
               " PartyName as LegalName," +
              " GSTvno as DocumentNumber," +
                    "convert(varchar,vdt,103) as DocumentDate," +
                   "case when vtyp ='DN' then 'DBN' else '" + mdocType + "' end as DocumentType,'B2B'  as SupplyType,'N' as RegRev,'null' as EcmGstin,'N' as IgstOnIntra," +
                      "BillToCode,convert(varchar,Trfac) as Trfac,sacno,contactperson2 " +
                   "   into "+ mTmpUploadEInv +
                    "  from zzTmpUploadEINVOICEService WHERE GSTvno in (@gstvno) and Sysip='" + lObj.gMachineName + "' " +
                    "  group by GSTvno,vdt,Amt,PartyName,code,BillToCode,convert(varchar,Trfac),sacno,contactperson2,vtyp";

                // PlaceOfSupply and State take the first two characters of ShipToState when it is
                // non-empty. Otherwise they take the first two characters of statecode and state
                // respectively. Address2 carries the party Code converted to text.
                Userslist = " select " +
                     "convert(varchar,Code) as Address2," +
                     "GSTNo as Gstin," +
                     "PartyName as LegalName," +
                     "address as Address1," +
                     "City as Location," +
                     "convert(varchar,Pin) as Pincode," +
                     "case when ShipToState ='' then convert(varchar,left(statecode,2)) else convert(varchar,left(ShipToState,2)) end as PlaceOfSupply, " +
                     "case when ShipToState ='' then left(state,2) else left(ShipToState,2)  end as State" +
                     " into "+ mTmpUploadBuyer +" from zzTmpUploadEINVOICEService WHERE GSTvno in (@gstvno) and Sysip='" + lObj.gMachineName + "' " +
                     "  group by Code,PartyName,GSTNo,address,state,statecode,pin,city,ShipToState";

                // The header, buyer and item statements are joined into one batch, so a single
                // ExecuteQuery runs all three and they share the one @gstvno parameter.
                sStr = sStr + Userslist;
                String itemList;
                // Produces one item row per staging row. ROW_NUMBER has no PARTITION BY and orders
                // by a constant, so it numbers rows 1..n across the whole result in no defined
                // order. HSN codes beginning 99 are flagged as services; for example 998314 gives
                // Y. A zero TotQty counts as 1 so the division cannot fail: gston 1000 with TotQty
                // 0 gives Quantity 1, UnitPrice 1000.00 and TotalAmount 1000.00, while TotQty 4
                // gives 250.00 and 1000.00.
                itemList = " select GSTvno," +
                                    " convert(varchar,ROW_NUMBER() OVER(ORDER BY (SELECT 1))) as SerialNumber," +
                                    "PrdDesc as ProductDescription, " +
                                    "case when hsncode like  '99%' then  'Y' else 'N' end as IsService, " +
                                    "hsncode as HSNCode, " +
                                    "case when TotQty=0 then 1 else TotQty end as Quantity,  " +
                                    "'BOX' as Unit, " +
                                    "convert(decimal(18,2),(gston/case when TotQty=0 then 1 else TotQty end)) as UnitPrice," +
                                    "convert(decimal(18,2),(gston/case when TotQty=0 then 1 else TotQty end)*(case when TotQty=0 then 1 else TotQty end)) as TotalAmount," +
                                    "0 as Discount,  cgstamt as CGSTAmount,sgstamt as SGSTAmount,igstamt as IGSTAmount,GSTOn as AssessableAmount,CGSTPer+SGSTPer+IGSTPer as GSTRate,gstcessPer  as CessRate," +
                                    "CGSTAmt+SGSTAmt+IGSTAmt+GSTOn+gstcessamt as TotItemVal" +
                                    "  into "+ mTmpUploadItemsEINVOICE + " from zzTmpUploadEINVOICEService " +
                                    "where GSTvno in (@gstvno) and Sysip='" + lObj.gMachineName + "'";

                

                sStr = sStr + itemList;


                // SELECT INTO creates each target table, so the names held in the table-name
                // fields must not already exist in the database; otherwise SQL Server raises an
                // error and the catch returns false.
                q.ExecuteQuery(sStr, new SqlParameter("@gstvno", gstvno));



                string itemVallist;
                // OtherCharge is the part of Amt not covered by Amt01 plus Taxamt, floored at
                // zero. For example, Amt 1190, Amt01 1000 and Taxamt 180 give 10, while Amt 1170
                // gives -10 and so 0.
                itemVallist = "select  GSTvno," +
                  "Amt01 as AssessableValue ," +
                  "convert(decimal(18,2),cgsttax) as CGSTValue," +
                  "convert(decimal(18,2),SGSTTax) as SGSTValue," +
                  "convert(decimal(18,2),igsttax) as IGSTValue," +
                  "convert(decimal(18,2),gstcessamt) as CessValue ," +
                  "Amt as TotalInvoiceValue," +
                  "case when Amt-(Amt01+Taxamt) < 0 then 0 else Amt-(Amt01+Taxamt) end  as OtherCharge" +
                  " into "+ mTmpUploadItemsVatEINVOICE + " from zzTmpUploadEINVOICEService " +
                  "where GSTvno in (@gstvno) and Sysip='" + lObj.gMachineName + "' group by GSTvno,Amt01,Amt,cgsttax,SGSTTax,igsttax,gstcessamt,taxamt";

                q.ExecuteQuery(itemVallist, new SqlParameter("@gstvno", gstvno));

                isdone = true;



            }
            catch(Exception)
            {
                // Every SQL error, including an already existing target table, ends here; the
                // exception detail is not kept, and the caller sees only false.
                isdone = false;
            }


            return isdone;
        }


        /// <summary>
        /// Same staging flow as EINVOICEJsonGSTCAFFE but with short field names (LglNm, AssVal,
        /// TotInvVal) and fixed header values: Version 1.01, TaxSch GST, SupTyp B2B, and a document
        /// type that is always INV. Returns true only when both query runs finish without an
        /// exception.
        /// </summary>
        public static bool EINVOICEJson(String dtfrom, String dtto, String gstvno)
        {
            bool isdone = false;


            string sStr;
            string Userslist;
                         Sqlf q = new Sqlf();
            try
            {
                // Style 23 renders the date as yyyy-mm-dd, unlike the dd/mm/yyyy form of the long
                // layout. Both transaction_id and No carry the voucher number.
                sStr = "select " +
                        "   Code," +
                        " GSTvno as transaction_id," +
                        " '1.01' as Version," +
                        "'GST' as TaxSch,'N' as RegRev,'B2B'  as SupTyp,'INV' as Typ," +
                        " PartyName as LglNm," +
                        " GSTvno as No," +
                        "convert(varchar,vdt,23) as Dt, " +
                        "BillToCode,convert(varchar,Trfac) as Trfac,sacno,contactperson2 " +
                        "   into " + mTmpUploadEInv +
                         "  from zzTmpUploadEINVOICEService WHERE GSTvno in (@gstvno) and Sysip='" + lObj.gMachineName + "' " +
                         "  group by GSTvno,vdt,Amt,PartyName,code,BillToCode,convert(varchar,Trfac),sacno,contactperson2";

                // Pos and Stcd hold the same two-character state code. State is the full state
                // column when ShipToState is empty; otherwise it is ShipToState from its fourth
                // character onward, up to 20 characters.
                Userslist = " select " +
                            "convert(varchar,Code) as Addr2," +
                            "PartyName as LglNm," +
                            "case when ShipToState ='' then convert(varchar,left(statecode,2)) else convert(varchar,left(ShipToState,2)) end as Pos," +
                            "GSTNo as Gstin," +
                            "address as Addr1," +
                            "City as Loc," +
                            "convert(varchar,Pin) as Pin, " +
                            "case when ShipToState ='' then state else substring(ShipToState,4,20) end as State," +
                            "case when ShipToState ='' then convert(varchar,left(statecode,2)) else convert(varchar,left(ShipToState,2)) end as Stcd " +
                            " into " + mTmpUploadBuyer + " from zzTmpUploadEINVOICEService  WHERE GSTvno in (@gstvno) and Sysip='" + lObj.gMachineName + "' " +
                            "  group by Code,PartyName,GSTNo,address,state,statecode,pin,city,ShipToState";

                


                sStr = sStr + Userslist;
                String itemList;
                // Item rows follow the same per-row rules as the long layout: zero quantity counts
                // as 1, HSN codes beginning 99 mark services, and serial numbers run across all
                // selected rows.
                itemList = " select GSTvno," +
                                    " convert(varchar,ROW_NUMBER() OVER(ORDER BY (SELECT 1))) as SlNo," +
                                    "PrdDesc as PrdDesc, " +
                                    "case when hsncode like  '99%' then  'Y' else 'N' end as IsServc, " +
                                    "hsncode as HsnCd, " +
                                    "case when TotQty=0 then 1 else TotQty end as Qty,  " +
                                    "'BOX' as Unit, " +
                                    "convert(decimal(18,2),(gston/case when TotQty=0 then 1 else TotQty end)) as UnitPrice," +
                                    "convert(decimal(18,2),(gston/case when TotQty=0 then 1 else TotQty end)*(case when TotQty=0 then 1 else TotQty end)) as TotAmt," +
                                    "0 as Discount,  CgstAmt,SgstAmt,IgstAmt,GSTOn as AssAmt,CGSTPer+SGSTPer+IGSTPer as GstRt,gstcessPer as CesRt," +
                                    "CGSTAmt+SGSTAmt+IGSTAmt+GSTOn+gstcessamt as TotItemVal" +
                                    "  into "+ mTmpUploadItemsEINVOICE + " from zzTmpUploadEINVOICEService " +
                                    "where GSTvno in (@gstvno) and Sysip='" + lObj.gMachineName + "'";

               

                sStr = sStr + itemList;


                q.ExecuteQuery(sStr, new SqlParameter("@gstvno", gstvno));



                string itemVallist;
                // The tax values are rounded to two decimals, while AssVal and TotInvVal come
                // through unconverted from Amt01 and Amt.
                itemVallist = "select  GSTvno," +
                  "Amt01 as AssVal ," +
                  "convert(decimal(18,2),cgsttax) as CgstVal," +
                  "convert(decimal(18,2),SGSTTax) as SgstVal," +
                  "convert(decimal(18,2),igsttax) as IgstVal," +
                  "convert(decimal(18,2),gstcessamt) as CesVal ," +
                  "Amt as TotInvVal," +
                  "case when Amt-(Amt01+Taxamt) < 0 then 0 else Amt-(Amt01+Taxamt) end  as OthChrg" +
                  " into "+ mTmpUploadItemsVatEINVOICE + " from zzTmpUploadEINVOICEService " +
                  "where GSTvno in (@gstvno) and Sysip='" + lObj.gMachineName + "' group by GSTvno,Amt01,Amt,cgsttax,SGSTTax,igsttax,gstcessamt,taxamt";

                q.ExecuteQuery(itemVallist, new SqlParameter("@gstvno", gstvno));

                isdone = true;



            }
            catch(Exception)
            {
                isdone = false;
            }
            return isdone;
        }



        /// <summary>
        /// Credit and debit note variant of EINVOICEJson. The type is DBN when vtyp is DN and CRN
        /// otherwise, and the header also carries RefGstVno and RefGstVdt, the latter formatted
        /// yyyy-mm-dd.
        /// </summary>
        public static bool EINVOICECDNJson(String dtfrom, String dtto, String gstvno)
        {
            bool isdone = false;


            string sStr;
            string Userslist;

            Sqlf q = new Sqlf();
            try
            {
                // RefGstVno, RefGstVdt and vtyp are part of the GROUP BY, so staging rows for one
                // voucher that differ in these columns produce separate header rows.
                sStr = "select " +
                        "   Code," +
                        " GSTvno as transaction_id," +
                        " '1.01' as Version," +
                        "'GST' as TaxSch,'N' as RegRev,'B2B'  as SupTyp,case when vtyp ='DN' then 'DBN' else 'CRN' end as Typ," +
                        " PartyName as LglNm," +
                        " GSTvno as No," +
                        "convert(varchar,vdt,23) as Dt, " +
                        "BillToCode,convert(varchar,Trfac) as Trfac,sacno,contactperson2,RefGstVno,convert(varchar,RefGstVdt,23) as RefGstVdt " +
                        "   into " + mTmpUploadEInv +
                         "  from zzTmpUploadEINVOICEService WHERE GSTvno in (@gstvno) and Sysip='" + lObj.gMachineName + "' " +
                         "  group by GSTvno,vdt,Amt,PartyName,code,BillToCode,convert(varchar,Trfac),sacno,contactperson2,RefGstVno,RefGstVdt,vtyp";

                Userslist = " select " +
                            "convert(varchar,Code) as Addr2," +
                            "PartyName as LglNm," +
                            "case when ShipToState ='' then convert(varchar,left(statecode,2)) else convert(varchar,left(ShipToState,2)) end as Pos," +
                            "GSTNo as Gstin," +
                            "address as Addr1," +
                            "City as Loc," +
                            "convert(varchar,Pin) as Pin, " +
                            "case when ShipToState ='' then state else substring(ShipToState,4,20) end as State," +
                            "case when ShipToState ='' then convert(varchar,left(statecode,2)) else convert(varchar,left(ShipToState,2)) end as Stcd " +
                            " into " + mTmpUploadBuyer + " from zzTmpUploadEINVOICEService  WHERE GSTvno in (@gstvno) and Sysip='" + lObj.gMachineName + "' " +
                            "  group by Code,PartyName,GSTNo,address,state,statecode,pin,city,ShipToState";

             

                sStr = sStr + Userslist;
                String itemList;
                itemList = " select GSTvno," +
                                    " convert(varchar,ROW_NUMBER() OVER(ORDER BY (SELECT 1))) as SlNo," +
                                    "PrdDesc as PrdDesc, " +
                                    "case when hsncode like  '99%' then  'Y' else 'N' end as IsServc, " +
                                    "hsncode as HsnCd, " +
                                    "case when TotQty=0 then 1 else TotQty end as Qty,  " +
                                    "'BOX' as Unit, " +
                                    "convert(decimal(18,2),(gston/case when TotQty=0 then 1 else TotQty end)) as UnitPrice," +
                                    "convert(decimal(18,2),(gston/case when TotQty=0 then 1 else TotQty end)*(case when TotQty=0 then 1 else TotQty end)) as TotAmt," +
                                    "0 as Discount,  CgstAmt,SgstAmt,IgstAmt,GSTOn as AssAmt,CGSTPer+SGSTPer+IGSTPer as GstRt,gstcessPer as CesRt," +
                                    "CGSTAmt+SGSTAmt+IGSTAmt+GSTOn+gstcessamt as TotItemVal" +
                                    "  into "+ mTmpUploadItemsEINVOICE + " from zzTmpUploadEINVOICEService " +
                                    "where GSTvno in (@gstvno) and Sysip='" + lObj.gMachineName + "'";



                sStr = sStr + itemList;

                q.ExecuteQuery(sStr, new SqlParameter("@gstvno", gstvno));

                string itemVallist;
                itemVallist = "select  GSTvno," +
                  "Amt01 as AssVal ," +
                  "convert(decimal(18,2),cgsttax) as CgstVal," +
                  "convert(decimal(18,2),SGSTTax) as SgstVal," +
                  "convert(decimal(18,2),igsttax) as IgstVal," +
                  "convert(decimal(18,2),gstcessamt) as CesVal ," +
                  "Amt as TotInvVal," +
                  "case when Amt-(Amt01+Taxamt) < 0 then 0 else Amt-(Amt01+Taxamt) end  as OthChrg" +
                  " into "+ mTmpUploadItemsVatEINVOICE + " from zzTmpUploadEINVOICEService " +
                  "where GSTvno in (@gstvno) and Sysip='" + lObj.gMachineName + "' group by GSTvno,Amt01,Amt,cgsttax,SGSTTax,igsttax,gstcessamt,taxamt";

                q.ExecuteQuery(itemVallist, new SqlParameter("@gstvno", gstvno));

                isdone = true;



            }
            catch(Exception)
            {
                isdone = false;
            }
            return isdone;
        }


        /// <summary>
        /// Transfer variant: the header and buyer statements match EINVOICEJson. The item rows are
        /// merged per product and rate, and the totals carry IGST only.
        /// </summary>
        public static bool EINVOICETRANSFERJson(String dtfrom, String dtto, String gstvno)
        {
            bool isdone = false;


            string sStr;
            string Userslist;

            Sqlf q = new Sqlf();
            try
            {
                sStr = "select " +
                        "   Code," +
                        " GSTvno as transaction_id," +
                        " '1.01' as Version," +
                        "'GST' as TaxSch,'N' as RegRev,'B2B'  as SupTyp,'INV' as Typ," +
                        " PartyName as LglNm," +
                        " GSTvno as No," +
                        "convert(varchar,vdt,23) as Dt, " +
                        "BillToCode,convert(varchar,Trfac) as Trfac,sacno,contactperson2 " +
                        "   into " + mTmpUploadEInv +
                         "  from zzTmpUploadEINVOICEService WHERE GSTvno in (@gstvno) and Sysip='" + lObj.gMachineName + "' " +
                         "  group by GSTvno,vdt,Amt,PartyName,code,BillToCode,convert(varchar,Trfac),sacno,contactperson2";

                Userslist = " select " +
                            "convert(varchar,Code) as Addr2," +
                            "PartyName as LglNm," +
                            "case when ShipToState ='' then convert(varchar,left(statecode,2)) else convert(varchar,left(ShipToState,2)) end as Pos," +
                            "GSTNo as Gstin," +
                            "address as Addr1," +
                            "City as Loc," +
                            "convert(varchar,Pin) as Pin, " +
                            "case when ShipToState ='' then state else substring(ShipToState,4,20) end as State," +
                            "case when ShipToState ='' then convert(varchar,left(statecode,2)) else convert(varchar,left(ShipToState,2)) end as Stcd " +
                            " into " + mTmpUploadBuyer + " from zzTmpUploadEINVOICEService  WHERE GSTvno in (@gstvno) and Sysip='" + lObj.gMachineName + "' " +
                            "  group by Code,PartyName,GSTNo,address,state,statecode,pin,city,ShipToState";

              

                sStr = sStr + Userslist;
                String itemList;
                // Rows sharing HSN code, voucher, description and all four rates merge into one
                // item, with quantities and amounts summed. For example, two rows of one product
                // with TotQty 2 and 0 become one item with Qty 3, because the zero counts as 1.
                // GstRt and CesRt are not summed because the rates are grouping keys.
                itemList = " select GSTvno," +
                                    " convert(varchar,ROW_NUMBER() OVER(ORDER BY (SELECT 1))) as SlNo," +
                                    "PrdDesc as PrdDesc, " +
                                    "case when hsncode like  '99%' then  'Y' else 'N' end as IsServc, " +
                                    "hsncode as HsnCd, " +
                                    "sum(case when TotQty=0 then 1 else TotQty end) as Qty,  " +
                                    "'BOX' as Unit, " +
                                    "sum(convert(decimal(18,2),(gston/case when TotQty=0 then 1 else TotQty end))) as UnitPrice," +
                                    "sum(convert(decimal(18,2)," +
                                    "(gston/case when TotQty=0 then 1 else TotQty end)*(case when TotQty=0 then 1 else TotQty end))) as TotAmt," +
                                    "0 as Discount,sum(CgstAmt) as CgstAmt,sum(SgstAmt) as SgstAmt," +
                                    "sum(IgstAmt) as IgstAmt,sum(GSTOn) as AssAmt,CGSTPer+SGSTPer+IGSTPer as GstRt,gstcessPer " +
                                    "as CesRt,sum(CGSTAmt+SGSTAmt+IGSTAmt+GSTOn+gstcessamt) as TotItemVal" +
                                    "  into "+ mTmpUploadItemsEINVOICE + " from zzTmpUploadEINVOICEService " +
                                    "where GSTvno in (@gstvno) and Sysip='" + lObj.gMachineName + "' " +
                                    "group by HsnCode,GSTvno,PrdDesc,cgstper,sgstper,igstper,gstcessper";



              

                sStr = sStr + itemList;
           

                q.ExecuteQuery(sStr, new SqlParameter("@gstvno", gstvno));



                string itemVallist;
                // Only IgstVal comes from the data; CgstVal, SgstVal and CesVal are the constant 0
                // whatever the staging values are.
                itemVallist = "select  GSTvno," +
                  "Amt01 as AssVal ," +
                  "0 as CgstVal," +
                  "0 as SgstVal," +
                  "convert(decimal(18,2),igsttax) as IgstVal," +
                  "0 as CesVal ," +
                  "Amt as TotInvVal," +
                  "case when Amt-(Amt01+Taxamt) < 0 then 0 else Amt-(Amt01+Taxamt) end  as OthChrg" +
                  " into "+ mTmpUploadItemsVatEINVOICE + " from zzTmpUploadEINVOICEService " +
                  "where GSTvno in (@gstvno) and Sysip='" + lObj.gMachineName + "'  " +
                  "group by GSTvno,Amt01,Amt,cgsttax,SGSTTax,igsttax,gstcessamt,taxamt";

                q.ExecuteQuery(itemVallist, new SqlParameter("@gstvno", gstvno));

                isdone = true;



            }
            catch
            {
                isdone = false;
            }
            return isdone;
        }



        /// <summary>
        /// Sends reqString with Gstin, Username, Password, APIId, APISecret, CustomerId,
        /// CustomerName and Branch headers taken from mGSTNo and lObj. Unlike
        /// methodRequestSuperTax, it stores the body in lObj.mStrResponse and returns that text
        /// trimmed.
        /// </summary>
        public static string methodRequestGSTCAFFE(String url, String reqString, String lReqMethod = "POST", String lSaleType = "")
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = lReqMethod;
            request.ContentType = "application/json";
            request.Headers.Add("Gstin", mGSTNo);
            request.Headers.Add("Password", lObj.gGSTCAFEPAAS);
            request.Headers.Add("Username", lObj.gGSTCAFEEUSERID);
            request.Headers.Add("APIId", lObj.gGSTCAFEEAPIID);
            request.Headers.Add("APISecret", lObj.gGSTCAFEEAPISEC);
            request.Headers.Add("CustomerId", lObj.gGSTCAFECUSTID);
            request.Headers.Add("Source", "API");
            request.Headers.Add("CustomerName", lObj.gCompName);
            request.Headers.Add("Branch", lObj.gBranch);
            request.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/43.0.2357.134 Safari/537.36";
            request.KeepAlive = true;
            request.Timeout = 500000;
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(reqString);
            request.ContentLength = bytes.Length;
            // ServicePointManager.SecurityProtocol is process-wide, so this forces TLS 1.2 for
            // every later connection in the service, not only this request. It is set before
            // GetRequestStream, which is where the connection is opened.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }


            try
            {
                // On a success reply the body is trimmed before it is stored, so lObj.mStrResponse
                // has no leading or trailing whitespace.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    lObj.mStatusCode = Convert.ToInt32(response.StatusCode);
                     
                    var reader = new StreamReader(response.GetResponseStream());
                    lObj.mStrResponse=  reader.ReadToEnd().Trim();
                    reader.Close();
                }
            }
            catch (WebException ex) when (ex.Response == null)
            {
                // No HTTP answer (timeout, refused or dropped connection): 503 makes CheckStatusErr report it.
                lObj.mStatusCode = (int)HttpStatusCode.ServiceUnavailable;
                lObj.mStrResponse = ex.Message;
            }
            catch (WebException ex)
            {
                // On an error reply the untrimmed body is stored, but the return statement trims
                // it, so callers receive the same form on both paths.
                var httpResponse = (HttpWebResponse)ex.Response;
                var reader = new StreamReader(ex.Response.GetResponseStream());
                lObj.mStrResponse= reader.ReadToEnd();
                lObj.mStatusCode = Convert.ToInt32(httpResponse.StatusCode);
                reader.Close();
            }
            return lObj.mStrResponse.Trim();
        }



        /// <summary>
        /// Defaults to PUT, unlike the POST default of the other two senders. It authenticates with
        /// lObj.gEInvoiceToken and lObj.gEInvoiceOwnerid plus a fixed product header. The status
        /// and body end up in lObj.mStatusCode and lObj.mStrResponse.
        /// </summary>
        public static string methodRequest(string url, string reqString, string lReqMethod = "PUT", string lSaleType = "")
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = lReqMethod;
            request.Headers.Add("x-cleartax-auth-token", lObj.gEInvoiceToken);
            request.Headers.Add("x-cleartax-product", "EInvoice");
            request.ContentType = "application/json";
            request.Headers.Add("owner_id", lObj.gEInvoiceOwnerid);
            request.Headers.Add("gstin", mGSTNo);
            request.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/43.0.2357.134 Safari/537.36";
            request.KeepAlive = true;
            request.Timeout = 500000;


            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(reqString);
          
            request.ContentLength = bytes.Length;
            // This sets the same process-wide TLS 1.2 choice as the other sender, before the
            // connection is opened by GetRequestStream.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }


            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    lObj.mStatusCode = Convert.ToInt32(response.StatusCode);
                    var reader = new StreamReader(response.GetResponseStream());

                    lObj.mStrResponse = reader.ReadToEnd().Trim();
                    reader.Close();
                }
            }
            catch (WebException ex) when (ex.Response == null)
            {
                // No HTTP answer (timeout, refused or dropped connection): 503 makes CheckStatusErr report it.
                lObj.mStatusCode = (int)HttpStatusCode.ServiceUnavailable;
                lObj.mStrResponse = ex.Message;
            }
            catch (WebException ex)
            {
                // A 4xx or 5xx reply arrives here with its body, so the caller gets the server's
                // error text together with the numeric status code.
                var httpResponse = (HttpWebResponse)ex.Response;
                var reader = new StreamReader(ex.Response.GetResponseStream());
                lObj.mStrResponse = reader.ReadToEnd();


                lObj.mStatusCode = Convert.ToInt32(httpResponse.StatusCode);
                reader.Close();
            }
            return lObj.mStrResponse.Trim();
        }


    }
}
