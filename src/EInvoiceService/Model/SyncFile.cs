/*
 * Plain data holder with no behaviour: cust_code is an int, vno a 64-bit integer, and the
 * remaining five fields are unchecked strings.
 */
using System;
using System.Data.SqlClient;

namespace EInvoiceService.Model
{
    public class SyncFile
    {
        public int cust_code { get; set; }
        public Int64 vno { get; set; }
        public string vdt { get; set; }
        public string vtype { get; set; }
        public string csv_file_name { get; set; }
        public string pdf_file_name { get; set; }
        public string email { get; set; }
    }



}
