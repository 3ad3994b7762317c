/*
 * Declares flat record types whose string properties carry invoice, item and document fields. It
 * also declares a static class, lObj, that keeps process-wide configuration, counters, flags and
 * one shared SqlConnection. None of the record types refers to another or to lObj, so each can be
 * filled and serialized on its own. Types marked DataContract expose only their DataMember
 * properties to DataContractJsonSerializer and to Newtonsoft.Json, which both honour those
 * attributes; unmarked types expose every public property under its own name. Values in lObj live
 * in static storage, so whatever one caller assigns is what every later reader in the application
 * domain sees.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Data.SqlClient;
using Newtonsoft.Json;
using System.Net.Mail;
using System.ServiceProcess;
using System.Management;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;


namespace EInvoice
{
    /// <summary>
    /// Every property is a string, so the serialized form is whatever text the caller assigned,
    /// with no parsing or format checking. Every member sets EmitDefaultValue to false, so a
    /// property left null is dropped from the output entirely, while an empty string is still
    /// written. A new member should get its own Order value so that its position in the output
    /// stays explicit rather than falling back to alphabetical placement.
    /// </summary>
    [DataContract]
    public class Items
    {
        /// <summary>
        /// Members are written in ascending Order, so SuppName is always the first member emitted
        /// and ChainUnit, at 66, the last.
        /// </summary>
        [DataMember(Order = 1, EmitDefaultValue = false)]
        public string SuppName { get; set; }

        [DataMember(Order = 2, EmitDefaultValue = false)]
        public string Code { get; set; }

        [DataMember(Order = 3, EmitDefaultValue = false)]
        public string Barcode { get; set; }

        [DataMember(Order = 4, EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember(Order = 5, EmitDefaultValue = false)]
        public string Compcode { get; set; }

        [DataMember(Order = 6, EmitDefaultValue = false)]
        public string Compname { get; set; }

        [DataMember(Order = 7, EmitDefaultValue = false)]
        public string Pack { get; set; }

        [DataMember(Order = 8, EmitDefaultValue = false)]
        public string Unit { get; set; }

        [DataMember(Order = 9, EmitDefaultValue = false)]
        public string Expiry { get; set; }

        [DataMember(Order = 10, EmitDefaultValue = false)]
        public string Generic { get; set; }

        [DataMember(Order = 11, EmitDefaultValue = false)]
        public string Saltcode { get; set; }

        [DataMember(Order = 12, EmitDefaultValue = false)]
        public string Scm1 { get; set; }

        [DataMember(Order = 13, EmitDefaultValue = false)]
        public string Scm2 { get; set; }

        [DataMember(Order = 14, EmitDefaultValue = false)]
        public string Saletype { get; set; }

        [DataMember(Order = 15, EmitDefaultValue = false)]
        public string Status { get; set; }

        [DataMember(Order = 16, EmitDefaultValue = false)]
        public string Vdt { get; set; }

        [DataMember(Order = 17, EmitDefaultValue = false)]
        public string Box { get; set; }

        [DataMember(Order = 18, EmitDefaultValue = false)]
        public string FDis { get; set; }

        [DataMember(Order = 19, EmitDefaultValue = false)]
        public string FDisP { get; set; }

        [DataMember(Order = 20, EmitDefaultValue = false)]
        public string TrimName { get; set; }

        [DataMember(Order = 21, EmitDefaultValue = false)]
        public string PresReq { get; set; }

        /// <summary>
        /// Only the relative Order values affect sequencing, so the jump from 21 to 23 leaves
        /// Margin directly after PresReq in the output.
        /// </summary>
        [DataMember(Order = 23, EmitDefaultValue = false)]
        public string Margin { get; set; }

        [DataMember(Order = 24, EmitDefaultValue = false)]
        public string MinQty { get; set; }

        [DataMember(Order = 25, EmitDefaultValue = false)]
        public string MaxQty { get; set; }

        [DataMember(Order = 26, EmitDefaultValue = false)]
        public string Pic { get; set; }

        [DataMember(Order = 27, EmitDefaultValue = false)]
        public string TaxonMrp { get; set; }

        [DataMember(Order = 28, EmitDefaultValue = false)]
        public string ScmPer { get; set; }

        [DataMember(Order = 29, EmitDefaultValue = false)]
        public string VATonSrate { get; set; }

        [DataMember(Order = 30, EmitDefaultValue = false)]
        public string UnitType { get; set; }

        [DataMember(Order = 31, EmitDefaultValue = false)]
        public string DisContinue { get; set; }

        [DataMember(Order = 32, EmitDefaultValue = false)]
        public string UPCCode { get; set; }

        [DataMember(Order = 33, EmitDefaultValue = false)]
        public string RackNo { get; set; }

        [DataMember(Order = 34, EmitDefaultValue = false)]
        public string SBU { get; set; }

        [DataMember(Order = 35, EmitDefaultValue = false)]
        public string LockBilling { get; set; }

        [DataMember(Order = 36, EmitDefaultValue = false)]
        public string CompUPC { get; set; }

        [DataMember(Order = 37, EmitDefaultValue = false)]
        public string ItemType { get; set; }

        [DataMember(Order = 38, EmitDefaultValue = false)]
        public string UserID { get; set; }

        [DataMember(Order = 39, EmitDefaultValue = false)]
        public string Name1 { get; set; }

        [DataMember(Order = 40, EmitDefaultValue = false)]
        public string Name2 { get; set; }

        [DataMember(Order = 41, EmitDefaultValue = false)]
        public string Name3 { get; set; }

        [DataMember(Order = 42, EmitDefaultValue = false)]
        public string Name4 { get; set; }

        [DataMember(Order = 43, EmitDefaultValue = false)]
        public string Name5 { get; set; }

        [DataMember(Order = 44, EmitDefaultValue = false)]
        public string Flag { get; set; }

        [DataMember(Order = 45, EmitDefaultValue = false)]
        public string ItemGroup { get; set; }

        [DataMember(Order = 46, EmitDefaultValue = false)]
        public string Substitute { get; set; }

        [DataMember(Order = 47, EmitDefaultValue = false)]
        public string HSNCode { get; set; }

        [DataMember(Order = 48, EmitDefaultValue = false)]
        public string IGST { get; set; }

        [DataMember(Order = 49, EmitDefaultValue = false)]
        public string CGST { get; set; }

        [DataMember(Order = 50, EmitDefaultValue = false)]
        public string SGST { get; set; }

        [DataMember(Order = 51, EmitDefaultValue = false)]
        public string Strength { get; set; }

        [DataMember(Order = 52, EmitDefaultValue = false)]
        public string Saltcode1 { get; set; }

        [DataMember(Order = 53, EmitDefaultValue = false)]
        public string Strength1 { get; set; }

        [DataMember(Order = 54, EmitDefaultValue = false)]
        public string Saltcode2 { get; set; }

        [DataMember(Order = 55, EmitDefaultValue = false)]
        public string Strength2 { get; set; }

        [DataMember(Order = 56, EmitDefaultValue = false)]
        public string Saltcode3 { get; set; }

        [DataMember(Order = 57, EmitDefaultValue = false)]
        public string Strength3 { get; set; }

        [DataMember(Order = 58, EmitDefaultValue = false)]
        public string Saltcode4 { get; set; }

        [DataMember(Order = 59, EmitDefaultValue = false)]
        public string Strength4 { get; set; }

        [DataMember(Order = 60, EmitDefaultValue = false)]
        public string Saltcode5 { get; set; }

        [DataMember(Order = 61, EmitDefaultValue = false)]
        public string Strength5 { get; set; }

        [DataMember(Order = 62, EmitDefaultValue = false)]
        public string MaxInvQty { get; set; }

        [DataMember(Order = 63, EmitDefaultValue = false)]
        public string ScmFrom { get; set; }

        [DataMember(Order = 64, EmitDefaultValue = false)]
        public string ScmTo { get; set; }

        [DataMember(Order = 65, EmitDefaultValue = false)]
        public string CurrentScm { get; set; }

        [DataMember(Order = 66, EmitDefaultValue = false)]
        public string ChainUnit { get; set; }
    }



    /// <summary>
    /// Has no DataContract attribute, so serializers fall back to all public properties under their
    /// own names. Whether a null property is written or skipped depends on the serializer's
    /// settings, not on anything declared per member here.
    /// </summary>
    public class TranDtlsGSTCAFFE
    {
        public string RegRev { get; set; }
        public string SupplyType { get; set; }
    }
    /// <summary>
    /// DataMember without Order sorts these members ordinally by name, giving Code then Slcd.
    /// EmitDefaultValue keeps its default of true, so a null value is written as an explicit null
    /// instead of being omitted.
    /// </summary>
    [DataContract]
    public class Acm
    {
        [DataMember]
        public string Code { get; set; }
        [DataMember]
        public string Slcd { get; set; }
    }


    [DataContract]
    public class SalePurchase
    {
        /// <summary>
        /// Only this member opts out of default values: when Trntype is null it vanishes from the
        /// output.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Trntype { get; set; }

        /// <summary>
        /// Vdt and Vno keep EmitDefaultValue true and are emitted even when null. With no Order
        /// values, the three members come out alphabetically as Trntype, Vdt, Vno.
        /// </summary>
        [DataMember]
        public string Vdt { get; set; }

        [DataMember]
        public string Vno { get; set; }

    }

    /// <summary>
    /// Like the other unattributed types here, its property names double as the serialized member
    /// names, so renaming a property changes the payload's keys.
    /// </summary>
    public class TranDtls
    {
        public string TaxSch { get; set; }
        public string RegRev { get; set; }
        public string SupTyp { get; set; }
    }

    public class TranDtlsSuper
    {
        public string SupTyp { get; set; }
    }

    public class DocDtls
    {
        public string Typ { get; set; }
        public string No { get; set; }
        public string Dt { get; set; }
    }

    public class PrecDocDtls
    {
        public string InvNo { get; set; }
        public string InvDt { get; set; }
    }



    /// <summary>
    /// Being static, this class cannot be instantiated, and its members exist once per application
    /// domain. String auto-properties start as null and int ones as 0 until assigned. The fields
    /// further down instead take their starting values from initializers that run before the class
    /// is first used.
    /// </summary>
    public static class lObj
    {
        /// <summary>
        /// Holds text only: con below is created without a connection string, and nothing in this
        /// class copies this value into it.
        /// </summary>
        public static string mConnString
        {
            get; set;
        }
        public static string mStrResponse
        {
            get; set;
        }
        public static string gAdminPanelType
        {
            get; set;
        }
        public static string gQRPath
        {
            get; set;
        }
        public static string gUserID
        {
            get; set;
        }
        public static string gPassword { get; set; }
        public static string gToken { get; set; }
        public static string gClientId { get; set; }
        public static string gServerDate { get; set; }

        public static string gESuperTaxToken { get; set; }
        public static string gESuperTaxUserID { get; set; }
        public static string gESuperPassword { get; set; }
        public static string gEsplCode { get; set; }



        public static string gOrgName
        {
            get; set;
        }
        public static string gClientSecret
        {
            get; set;
        }
        public static string gEInvoiceToken
        {
            get; set;
        }
        public static string gEInvoiceOwnerid
        {
            get; set;
        }
        public static string gGarrolinCode
        {
            get; set;
        }
        /// <summary>
        /// All three start at 0 and are set independently; none is computed from the others in this
        /// class.
        /// </summary>
        public static int gBalAPI { get; set; }
        public static int gUsedAPI { get; set; }
        public static int gAvailAPI { get; set; }


        public static string gGSTCAFEEAPISEC
        {
            get; set;
        }
        public static string gGSTCAFEEAPIID
        {
            get; set;
        }
        public static string gGSTCAFEEUSERID
        {
            get; set;
        }
        public static string gGSTCAFEPAAS
        {
            get; set;
        }
        public static string gGSTCAFECUSTID
        {
            get; set;
        }


        public static string gCompName
        {
            get; set;
        }
        public static string gCompAddress
        {
            get; set;
        }

        public static string gCompAddress1
        {
            get; set;
        }
        public static string gTelNo
        {
            get; set;
        }
        public static string gLstNo
        {
            get; set;
        }
        public static string gDLNo
        {
            get; set;
        }
        public static string gFyearFrom
        {
            get; set;
        }
        public static string gFyearTo
        {
            get; set;
        }
        public static string gEmail
        {
            get; set;
        }
        public static string gCstNo
        {
            get; set;
        }
        public static string gCinNo
        {
            get; set;
        }
        public static string gGdnAddress
        {
            get; set;
        }
        public static string gDlNo1
        {
            get; set;
        }
        public static string gStateCode
        {
            get; set;
        }
        public static string gGSTNo
        {
            get; set;
        }
        public static string gBankName
        {
            get; set;
        }
        public static string gBankAccount
        {
            get; set;
        }
        public static string gBankBranch
        {
            get; set;
        }
        public static string gIFSCCode
        {
            get; set;
        }
        public static string gCity
        {
            get; set;
        }
        public static string gPin
        {
            get; set;
        }
        public static string gCOMPPAN
        {
            get; set;
        }
        public static string gFoodLicNo
        {
            get; set;
        }

        public static string gEmailID { get; set; }
        public static string gEmailPassword { get; set; }
        public static string gSMTP { get; set; }

        public static string gFormat { get; set; }
        public static string gNickName { get; set; }

        public static string gSMTPUser { get; set; }
        public static string gSMTPPassword { get; set; }
        public static string gReportFormat { get; set; }
        public static string gServerName { get; set; }
        public static string gDBaseName { get; set; }
        public static string gServerUserID { get; set; }
        public static string gServerUserPWD { get; set; }
        public static string gType { get; set; }

        public static string gMachineName { get; set; }
        public static string gTradename { get; set; }
        public static string gHostName { get; set; }






        /// <summary>
        /// Unlike the properties above, these public fields carry explicit initial values, which
        /// hold until some caller overwrites them.
        /// </summary>
        public static int gInterval = 1;
        /// <summary>
        /// Evaluated once at type initialization by appending \ErrLog to the trimmed application
        /// base directory. Changing the base directory later does not update it, and nothing here
        /// creates the folder.
        /// </summary>
        public static String mDir = AppDomain.CurrentDomain.BaseDirectory.ToString().Trim() + @"\ErrLog";
        public static int mStatusCode = 0;


        public static int gBatch = 500;

        public static int gClearTaxBatch = 1;
        public static int gESuperTaxBatch = 2;
        /// <summary>
        /// These switches start false, so reading one before any configuration is applied yields
        /// false rather than an error.
        /// </summary>
        public static bool gSuperTaxEInvoice = false;
        public static bool gGSTCAFEEInvoice = false;
        public static int gGSTCAFFEBatch = 2;

        /// <summary>
        /// Kept as a string so the leading zeros survive; an int would reduce "010" to 10.
        /// </summary>
        public static string gBranch = "010";
        public static bool gCSquare = false;
        public static bool gExtraTrate = false;
        public static bool gFullExpiryDate = false;
        public static bool gInvoiceTracking = false;
        public static bool gEInvoice = false;
        public static bool gMail = false;

        /// <summary>
        /// A single connection object created at type initialization with an empty
        /// ConnectionString. SqlConnection.Open throws InvalidOperationException until
        /// ConnectionString is assigned. Every caller shares this one instance, so opening or
        /// closing it in one place changes its state for all others.
        /// </summary>
        public static SqlConnection con = new SqlConnection();

    }




}
