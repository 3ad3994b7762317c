/*
 * Loads service settings from text files in the application base directory into lObj. It also
 * provides the helpers the service works with: log writers, deflate compression of strings and
 * streams, JSON HTTP POST and GET calls, connectivity checks, DataTable conversion and a few SQL
 * maintenance statements. CheckServerName fills the lObj fields that GetSqlConnectionString,
 * updateConfigFile and the log writers read, so it has to run before them for the file values to
 * apply. PostRequest and GetRequest leave the HTTP status and body in lObj.mStatusCode and
 * lObj.mStrResponse, and CheckStatusErr reads that status afterwards to decide whether the last
 * call failed. The log writers discard exceptions raised while writing, so logging does not stop
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.IO.Compression;
using System.Data;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace EInvoice
{
    /// <summary>
    /// What the service calls through lib.
    /// </summary>
    public interface ILib
    {
        void CheckServerName();
        void WriteErroLog(Exception ex);
        void WriteErroLog(string message, string lFileName = "");
        void CreateErroLog(string message, string lFileName = "");
        void CreateEventLog(string ServiceName, string message, EventLogEntryType EvtType = EventLogEntryType.Error);
        bool CheckForInternetConnection();
        void DeleteOldLogFiles();
        bool CheckStatusErr();
        DataTable ConvertOfString(DataTable dt);
    }

    public class Lib : Sqlf, ILib
    {

        /// <summary>
        /// Chunk size, in bytes, for the copy loops in Compress and Decompress; 16384 bytes is 16
        /// KB per read.
        /// </summary>
        const int BufferSize = 16384;
        /// <summary>
        /// Filled at the end of CheckServerName with the DNS entry of this host's name.
        /// </summary>
        private System.Net.IPHostEntry myIPs;

        /// <summary>
        /// Each settings file is read line by line, and a line's position decides which lObj field
        /// it fills. An optional file that is missing, or too short, leaves the matching fields at
        /// their earlier values.
        /// </summary>
        public void CheckServerName()
        {
            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\ServerName.txt"))
            {
                string[] lArr = File.ReadAllLines(AppDomain.CurrentDomain.BaseDirectory + "\\ServerName.txt");
                // Server and database names are taken only when the file has at least two lines; a
                // one-line file sets neither.
                if(lArr.Count() > 1 )
                {
                    lObj.gServerName = lArr[0].ToString();
                   
                    lObj.gDBaseName = lArr[1].ToString();
                }
            }
            // Missing names are logged but do not stop the method, so later connection attempts
            // use whatever lObj already holds.
            if(lObj.gServerName == "" || lObj.gDBaseName == "")
            {
                WriteErroLog("Database Server Name not specified.");
            }
            // Database Details 
            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\ServerDetail.txt"))
            {
                string[] lArr = File.ReadAllLines(AppDomain.CurrentDomain.BaseDirectory + "\\ServerDetail.txt");
                // Line one is the SQL login and line two its password; the password line is
                // optional.
                if (lArr.Count() > 0)
                {
                    lObj.gServerUserID = lArr[0].ToString();                    
                    if(lArr.Count() > 1) lObj.gServerUserPWD = lArr[1].ToString();
                }
            }

            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\Path.txt"))
            {
                string[] lArr = File.ReadAllLines(AppDomain.CurrentDomain.BaseDirectory + "\\Path.txt");
                if (lArr.Count() > 0)
                {
                    lObj.gQRPath = lArr[0].ToString();
                }
            }

            // SERVER EMAIL ID
            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\Email_Ids.txt"))
            {
                string[] lArr = File.ReadAllLines(AppDomain.CurrentDomain.BaseDirectory + "\\Email_Ids.txt");
                // Up to seven lines map in order to sender address, its password, SMTP host, SMTP
                // user, SMTP password, format and nick name. A line is applied only if the file
                // reaches it, so for example a three-line file sets just the first three.
                if (lArr.Count() > 0)
                {
                    lObj.gEmailID = lArr[0].ToString();
                    if (lArr.Count() > 1)
                    {
                        lObj.gEmailPassword = lArr[1].ToString();
                    }
                    if (lArr.Count() > 2)
                    {
                        lObj.gSMTP = lArr[2].ToString();
                    }
                    if (lArr.Count() > 3)
                    {
                        lObj.gSMTPUser = lArr[3].ToString();
                    }
                    if (lArr.Count() > 4)
                    {
                        lObj.gSMTPPassword = lArr[4].ToString();
                    }
                    if (lArr.Count() > 5)
                    {
                        lObj.gFormat = lArr[5].ToString();
                    }
                    if (lArr.Count() > 6)
                    {
                        lObj.gNickName = lArr[6].ToString();
                    }


                }
            }

            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\ReportsFormat.txt"))
            {
                string[] lArr = File.ReadAllLines(AppDomain.CurrentDomain.BaseDirectory + "\\ReportsFormat.txt");
                if (lArr.Count() > 0)
                {
                    lObj.gReportFormat = lArr[0].ToString();
                }
            }

            // Database Details 
            if (lObj.gServerUserID.Trim() == "")
            {
                WriteErroLog("Database Server Details not specified.");
            }
            // INVOICE TYPE 
            string[] lRes = File.ReadAllLines(AppDomain.CurrentDomain.BaseDirectory + "\\EinvoiceInfo.txt");
            // EinvoiceInfo.txt has no existence check before it, so ReadAllLines throws
            // FileNotFoundException out of the method if it is absent; an empty file leaves the
            // type at B2B.
            if (lRes.Count() > 0 )
            {
                lObj.gType = lRes[0].ToString();
            }
            else
            {
                lObj.gType = "B2B";
            }

           // TransType.txt must exist for the same reason. Each of its first two lines may switch
           // on one mode, compared case-insensitively: EINVOICE sets gEInvoice and MAIL sets
           // gMail, so a file holding both lines enables both. Other text and later lines are
           // ignored, and neither flag is set back to false here.
           string[] lResTran = File.ReadAllLines(AppDomain.CurrentDomain.BaseDirectory + "\\TransType.txt");
            if (lResTran.Count() > 0)
            {
                if (lResTran[0].ToString().ToUpper() == "EINVOICE")
                {
                    lObj.gEInvoice = true;
                }
                else if (lResTran[0].ToString().ToUpper() == "MAIL")
                {
                    lObj.gMail = true;
                }
                if (lResTran.Count() > 1 )
                {
                    if (lResTran[1].ToString().ToUpper() == "EINVOICE")
                    {
                        lObj.gEInvoice = true;
                    }
                    else if (lResTran[1].ToString().ToUpper() == "MAIL")
                    {
                        lObj.gMail = true;
                    }
                }
            }
            // The host name resolved here is looked up again in DNS to fill myIPs.
            lObj.gHostName = Dns.GetHostName();
            // Then using host name, get the IP address list..
            myIPs = Dns.GetHostEntry(lObj.gHostName);

            // The machine name stripped to letters and digits, for example "PC-01_A" becomes "PC01A".
            lObj.gMachineName = Regex.Replace(Environment.MachineName, "[^0-9a-zA-Z]+", "");
        }
        /// <summary>
        /// Builds an Entity Framework connection string. The SQL Server part uses SQL
        /// authentication with the login from ServerDetail.txt and enables multiple active result
        /// sets. It is then wrapped with the SqlClient provider and the DataAccesModel metadata
        /// resources. Every value comes from lObj, so CheckServerName must have run first.
        /// </summary>
        public string GetSqlConnectionString()
        {

            

            System.Data.SqlClient.SqlConnectionStringBuilder sqlBuilder = new SqlConnectionStringBuilder();

            sqlBuilder.DataSource = lObj.gServerName;
            sqlBuilder.InitialCatalog = lObj.gDBaseName;
            sqlBuilder.UserID = lObj.gServerUserID;
            sqlBuilder.Password = lObj.gServerUserPWD;
            sqlBuilder.IntegratedSecurity = false;
            sqlBuilder.MultipleActiveResultSets = true;

            System.Data.EntityClient.EntityConnectionStringBuilder entityBuilder = new System.Data.EntityClient.EntityConnectionStringBuilder();
            entityBuilder.Provider = "System.Data.SqlClient";
            // App is the SqlClient keyword for the application name, so the connection reports
            // itself as EntityFramework.
            entityBuilder.ProviderConnectionString = sqlBuilder.ToString() + ";App=EntityFramework;";
            entityBuilder.Metadata = @"res://*/DataAccesModel.csdl|res://*/DataAccesModel.ssdl|res://*/DataAccesModel.msl";

            return entityBuilder.ToString();
        }

        /// <summary>
        /// Appends to ErrLogFileEx.txt in lObj.mDir and creates the folder if needed. Each entry
        /// holds the calling method's name, the local time and only the exception message, without
        /// its stack trace.
        /// </summary>
        public void WriteErroLog(Exception ex)
        {
            StreamWriter lFile;
            StackTrace st = new StackTrace();
            try
            {
                if (!Directory.Exists(lObj.mDir))
                {
                    Directory.CreateDirectory(lObj.mDir);
                }
                lFile = new StreamWriter(lObj.mDir + "\\ErrLogFileEx.txt", true);

                // Frame 0 is this method, so GetFrame(1) names its caller; for example, a call
                // made from DeleteOldLogFiles would log DeleteOldLogFiles.
                lFile.WriteLine(st.GetFrame(1).GetMethod().Name + " \n\t " + System.DateTime.Now.ToString() + " : \n\t" + ex.Message.ToString().Trim() + Environment.NewLine + "\n-------------------------------------------------------------------------------\n");
                lFile.Flush();
                lFile.Close();
            }
            catch { }
        }

        /// <summary>
        /// Uses the same entry layout as the exception overload. A non-blank lFileName names a file
        /// inside lObj.mDir; a blank one selects ErrLogFile.txt.
        /// </summary>
        public void WriteErroLog(string message, string lFileName = "")
        {
            StreamWriter lFile;
            StackTrace st = new StackTrace();
            try
            {
                if (!Directory.Exists(lObj.mDir))
                {
                    Directory.CreateDirectory(lObj.mDir);
                }
                if (lFileName.Trim() == "") lFileName = "ErrLogFile.txt";

                // The true argument opens the file for appending, so entries build up until
                // DeleteOldLogFiles removes the file.
                lFile = new StreamWriter(lObj.mDir + "\\" + lFileName, true);
                lFile.WriteLine(st.GetFrame(1).GetMethod().Name + " \n\t " + System.DateTime.Now.ToString() + " : \n\t" + message.ToString().Trim() + Environment.NewLine + "\n--------------------------------------------------------------------------------\n");
                lFile.Flush();
                lFile.Close();
            }
            catch { }
        }
        /// <summary>
        /// Appends a timestamped entry to TransLogFile.txt in a TransPeriodLog folder under the
        /// base directory, not under lObj.mDir, and records no caller name.
        /// </summary>
        public void CreateTransLog(string message, string lFileName = "")
        {
                  string lPath = AppDomain.CurrentDomain.BaseDirectory.ToString().Trim() + "\\TransPeriodLog";
                  try
                  {
                      if (!Directory.Exists(lPath))
                      {
                          Directory.CreateDirectory(lPath);
                      }

                      StreamWriter lFile;
                      lFile = new StreamWriter(lPath + "\\TransLogFile.txt", true);
                      lFile.WriteLine(System.DateTime.Now.ToString()  + " : \n\t" + message + Environment.NewLine + "\n-------------------------------------------------------------------------------\n");
                      lFile.Flush();
                      lFile.Close();
                  }
                  catch { }
              }

        /// <summary>
        /// Unlike WriteErroLog, this replaces the file rather than appending to it. Any existing
        /// file is deleted and the caller's name and message are written fresh, with no timestamp,
        /// so only the latest message remains.
        /// </summary>
        public void CreateErroLog(string message, string lFileName = "")
        {
            StackTrace st = new StackTrace();
            try
            {
                if (!Directory.Exists(lObj.mDir))
                {
                    Directory.CreateDirectory(lObj.mDir);
                }
                // A blank name picks ErrLogFile.txt, the same file WriteErroLog appends to by
                // default, so a call here discards that file's earlier entries.
                if (lFileName.Trim() == "") lFileName = lObj.mDir + "\\ErrLogFile.txt";
                else lFileName = lObj.mDir + "\\" + lFileName;

                if (File.Exists(lFileName))
                {
                    File.Delete(lFileName);
                }

                File.WriteAllText(lFileName, st.GetFrame(1).GetMethod().Name + " \n\t " + message);
            }
                catch { }
        }

        /// <summary>
        /// Encodes the text as UTF-8, deflates it, and prepends the uncompressed byte count as a
        /// 4-byte integer in the machine's byte order; the whole buffer is returned as Base64. For
        /// example, "abc" is 3 bytes, so the first four bytes hold 3 and the deflate data follows.
        /// </summary>
        public string CompressString(string text)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(text);
            var ms = new MemoryStream();
            // leaveOpen is true so that ms stays usable after the DeflateStream is disposed. The
            // disposal must come before reading, because it writes out the final compressed block.
            using (var zip = new DeflateStream(ms, CompressionMode.Compress, true))
            {
                zip.Write(buffer, 0, buffer.Length);
            }
            ms.Position = 0;

            byte[] compressed = new byte[ms.Length];
            ms.Read(compressed, 0, compressed.Length);

            // Layout: bytes 0 to 3 hold the original length and the compressed data starts at
            // offset 4.
            byte[] gzBuffer = new byte[compressed.Length + 4];
            System.Buffer.BlockCopy(compressed, 0, gzBuffer, 4, compressed.Length);
            System.Buffer.BlockCopy(BitConverter.GetBytes(buffer.Length), 0, gzBuffer, 0, 4);
            return Convert.ToBase64String(gzBuffer);
        }
        /// <summary>
        /// Reverses CompressString. It decodes the Base64, reads the 4-byte length prefix, inflates
        /// the remaining bytes into a buffer of exactly that size and decodes the result as UTF-8.
        /// Text that did not come from CompressString can throw while decoding or inflating.
        /// </summary>
        public string DecompressString(string compressedText)
        {
            byte[] gzBuffer = Convert.FromBase64String(compressedText);
            using (var ms = new MemoryStream())
            {
                int msgLength = BitConverter.ToInt32(gzBuffer, 0);
                ms.Write(gzBuffer, 4, gzBuffer.Length - 4);

                byte[] buffer = new byte[msgLength];

                // Writing left the position at the end, so the stream is rewound before the
                // DeflateStream reads from it.
                ms.Position = 0;
                using (var zip = new DeflateStream(ms, CompressionMode.Decompress))
                {
                    zip.Read(buffer, 0, buffer.Length);
                }

                return Encoding.UTF8.GetString(buffer);
            }
        }

        /// <summary>
        /// Copies the input, from its current position to its end, through a DeflateStream in 16 KB
        /// chunks. The input stream is left open. Unlike CompressString, the result has no length
        /// prefix and no Base64; Decompress is its counterpart.
        /// </summary>
        public Stream Compress(Stream inputStream)
        {

            MemoryStream outputStream = new MemoryStream();
            using (DeflateStream compressionStream = new DeflateStream(outputStream, CompressionMode.Compress, true))
            {
                int bytesRead;
                var buffer = new byte[BufferSize];
                while ((bytesRead = inputStream.Read(buffer, 0, BufferSize)) > 0)
                {
                    compressionStream.Write(buffer, 0, bytesRead);
                }
            }

            // Rewinding lets the caller read the compressed bytes from the start.
            outputStream.Seek(0, SeekOrigin.Begin);
            return outputStream;
        }

        /// <summary>
        /// Inflates raw deflate data, such as the output of Compress, into a new MemoryStream
        /// rewound to position 0. leaveOpen true keeps inputStream open, so the caller still owns
        /// and disposes it.
        /// </summary>
        public Stream Decompress(Stream inputStream)
        {
            MemoryStream outputStream = new MemoryStream();
            using (DeflateStream compressionStream = new DeflateStream(inputStream, CompressionMode.Decompress, true))
            {
                int bytesRead;
                var buffer = new byte[BufferSize];
                while ((bytesRead = compressionStream.Read(buffer, 0, BufferSize)) > 0)
                {
                    outputStream.Write(buffer, 0, bytesRead);
                }
            }

            outputStream.Seek(0, SeekOrigin.Begin);

            return outputStream;
        }
        /// <summary>
        /// Sends ReqString as a UTF-8 JSON body to ReqURL and returns the response body. It also
        /// stores the status code and body in lObj for CheckStatusErr. Error replies from the
        /// server, such as 4xx and 5xx, arrive as a WebException that carries a response; their
        /// body and code are stored and returned in the same way.
        /// </summary>
        public string PostRequest(string ReqURL, string ReqString, string lUtype = "")
        {
            try
            {
               
                // The timeout set below is in milliseconds, so 5,000,000 allows about 83 minutes
                // for GetRequestStream and GetResponse.
                var lHttpWebRequest = (HttpWebRequest)WebRequest.Create(new Uri(ReqURL));
                //Set HttpWebRequest properties
                lHttpWebRequest.Timeout = 5000000;
                lHttpWebRequest.ContentType = "application/json;charset=utf-8";
                lHttpWebRequest.Method = "POST";

                //Serialization of string to json data format.
                byte[] bytes = Encoding.UTF8.GetBytes(ReqString);
                using (Stream stream = lHttpWebRequest.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Close();
                }
                // Receive response
                using (HttpWebResponse lHttpResponse = (HttpWebResponse)lHttpWebRequest.GetResponse())
                {
                    lObj.mStatusCode = Convert.ToInt32(lHttpResponse.StatusCode);
                    var _Reader = new StreamReader(lHttpResponse.GetResponseStream());
                    lObj.mStrResponse = _Reader.ReadToEnd().Trim();
                    _Reader.Close();

                }
                // The body is trimmed on the success path; the error path below returns it exactly
                // as read.
                return lObj.mStrResponse.Trim();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                     // Failures that get no HTTP response, such as DNS errors or timeouts, go to
                     // the catch below.
                     HttpWebResponse ErrorResponse = ex.Response as HttpWebResponse;
                     StreamReader ErrReader = new StreamReader(ex.Response.GetResponseStream());
                     lObj.mStrResponse = ErrReader.ReadToEnd();
                    // This is the server's real status, for example 400 or 500, which
                    // CheckStatusErr counts as a failure.
                    lObj.mStatusCode = Convert.ToInt32(ErrorResponse.StatusCode);
                    ErrReader.Close();

                return lObj.mStrResponse;
            }
            catch (System.Exception ex)
            {
                // Without an HTTP response, 503 makes CheckStatusErr report the failure, and the
                // body is the message alone.
                lObj.mStatusCode = (int)HttpStatusCode.ServiceUnavailable;
                lObj.mStrResponse = "";
                // mStrResponse is empty here, so a timeout returns " Message :" followed by the
                // exception text, with a leading space.
                return lObj.mStrResponse + " Message :" + ex.Message;
            }
        }
        
        /// <summary>
        /// GET counterpart of PostRequest with the same result handling. Status and body go to
        /// lObj, error replies are returned like successes, and failures without a response record
        /// 503. It sets no timeout of its own, so WebRequest's default applies.
        /// </summary>
        public string GetRequest(string URI)
        {
            try
            {
                WebRequest req = System.Net.WebRequest.Create(URI);
                req.ContentType = "application/json";
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    lObj.mStatusCode = (int)resp.StatusCode;
                    var _Reader = new StreamReader(resp.GetResponseStream());
                    lObj.mStrResponse = _Reader.ReadToEnd().Trim();
                    _Reader.Close();

                }
                return lObj.mStrResponse.Trim();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                HttpWebResponse ErrorResponse = ex.Response as HttpWebResponse;
                StreamReader ErrReader = new StreamReader(ex.Response.GetResponseStream());
                lObj.mStrResponse = ErrReader.ReadToEnd();
                lObj.mStatusCode = (int)ErrorResponse.StatusCode;
                ErrReader.Close();

                return lObj.mStrResponse;
            }
            catch (System.Exception ex)
            {
                // No HTTP response: as in PostRequest.
                lObj.mStatusCode = (int)HttpStatusCode.ServiceUnavailable;
                lObj.mStrResponse = "";
                return lObj.mStrResponse + " Message :" + ex.Message;
            }
        }
        /// <summary>
        /// Certificate validation callback with the RemoteCertificateValidationCallback signature.
        /// It accepts a server certificate only when the platform reported no SSL policy errors.
        /// </summary>
        public bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Reads the status left by the last PostRequest or GetRequest. Codes of 400 and above
        /// count as errors, including the 503 those methods record when no response came back;
        /// codes below 400 return false.
        /// </summary>
        public bool CheckStatusErr()
        {
            bool lStat = false;
            switch(lObj.mStatusCode)
            {
                case 400:
                    lStat = true;
                    break;
                case 401:
                    lStat = true;
                    break;
                case 403:
                    lStat = true;
                    break;
                case 404:
                    lStat = true;
                    break;
                case 405:
                    lStat = true;
                    break;
                case 412:
                    lStat = true;
                    break;
                case 402:
                    lStat = false;
                    break;
            }
            // This runs after the switch, so codes with no case above, for example 500 or 503,
            // still return true here.
            if(lObj.mStatusCode > 400)  { lStat = true; }

            return lStat;
        }

        /// <summary>
        /// Tries an HTTP read of a fixed public web page. If that throws for any reason, it falls
        /// back to an ICMP ping; true means either check succeeded.
        /// </summary>
        public bool CheckForInternetConnection()
        {
            try
            {
                using (var client = new WebClient())
                {
                    using (client.OpenRead("http://www.google.com"))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                return CheckForInternetPing();
            }
        }
       /// <summary>
       /// Pings with a 32-byte zero payload and a one-second timeout. Any exception, such as a
       /// failed name lookup, returns false instead of propagating.
       /// </summary>
       public bool CheckForInternetPing()
        {
            try
            {
                Ping pingSender = new Ping();
                string host = "google.com";
                byte[] buffer = new byte[32];
                int timeout = 1000;
                PingOptions pingOptions = new PingOptions();
                PingReply reply = pingSender.Send(host, timeout, buffer, pingOptions);
                return (reply.Status == IPStatus.Success);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Returns a copy of dt in which every column is typed as string. Clone copies the schema
        /// without rows, and the types are changed while the clone is still empty, because DataType
        /// cannot be changed once a column holds data. ImportRow then copies each row, and the
        /// values take their string form.
        /// </summary>
        public DataTable ConvertOfString(DataTable dt)
        {
            DataTable newDt = dt.Clone();
            for (int i=0; i< newDt.Columns.Count;i++ )
            {
                if (newDt.Columns[i].DataType != typeof(string)) newDt.Columns[i].DataType = typeof(string);
            }
            foreach (DataRow row in dt.Rows)
            {
                newDt.ImportRow(row);
            }
            return newDt;
        }
        /// <summary>
        /// Sets the database name of the connection string named conn in App.Config, in the base
        /// directory, to lObj.gDBaseName, and then saves the file. If that entry does not exist, it
        /// is first created with an empty string and the SqlClient provider. Only InitialCatalog
        /// changes; other keywords in an existing string are kept.
        /// </summary>
        public void updateConfigFile(string con)
        {
            string appPath = System.AppDomain.CurrentDomain.BaseDirectory + "\\App.Config";
            var xmlFile = appPath;
            var xmlDoc = new System.Xml.XmlDocument();
            // A null XmlResolver stops Load from fetching external DTDs or entities that the file
            // refers to.
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(xmlFile);

            var nodeRef = xmlDoc.DocumentElement.SelectNodes(string.Format("connectionStrings/add[@name='{0}']", "conn"));

            System.Xml.XmlNode lChildNode;
            bool lIsNew = false;

            lIsNew = nodeRef.Count == 0;
            if (lIsNew)
            {
                lChildNode = xmlDoc.CreateNode(System.Xml.XmlNodeType.Element, "add", null);
                System.Xml.XmlAttribute lxmlAttr = xmlDoc.CreateAttribute("name");
                lxmlAttr.Value = "conn";                
                lChildNode.Attributes.Append(lxmlAttr);
                

                lxmlAttr = xmlDoc.CreateAttribute("connectionString");
                lxmlAttr.Value = "";
                lChildNode.Attributes.Append(lxmlAttr);

                lxmlAttr = xmlDoc.CreateAttribute("providerName");
                lxmlAttr.Value = "System.Data.SqlClient";
                lChildNode.Attributes.Append(lxmlAttr);

            }
            else
            {
                lChildNode = nodeRef[0];
            }

            // For a new entry, the empty string gives a builder with no keywords, so the saved
            // value is just the catalog, for example "Initial Catalog=MyDb".
            var lconstring = lChildNode.Attributes["connectionString"].Value;

            System.Data.SqlClient.SqlConnectionStringBuilder lBuilder = new SqlConnectionStringBuilder(lconstring);
            lBuilder.InitialCatalog = lObj.gDBaseName;

            lChildNode.Attributes["connectionString"].Value = lBuilder.ConnectionString;

            if (lIsNew)
            {
                 // The new node is attached only after its string is set. It goes under the first
                 // connectionStrings element below the root, which the file therefore has to
                 // contain.
                 xmlDoc.DocumentElement.SelectNodes("connectionStrings")[0].AppendChild(lChildNode);
            }
            xmlDoc.Save(xmlFile);
        }

        /// <summary>
        /// Builds one T-SQL batch holding an ALTER TABLE ... ALTER COLUMN statement for each column
        /// of lTable whose system type is named oldType. Each column is retyped to newType and
        /// keeps its NULL or NOT NULL setting, and the batch is printed and then run through
        /// sp_executesql. For example, oldType varchar and newType nvarchar(200) turn a nullable
        /// column Name on table Inv into "ALTER TABLE Inv ALTER COLUMN Name nvarchar(200) NULL;".
        /// </summary>
        public void AlterDataType(string lTable, string oldType, string newType)
        {
            // newType goes into the SQL text as it is, so it is limited to letters, digits,
            // underscores, parentheses, commas and spaces; any other character returns without
            // running a query.
            if (!Regex.IsMatch(newType ?? "", @"^[A-Za-z0-9_(), ]+$")) return;
            // Doubling single quotes keeps lTable and oldType inside the string literals they are
            // placed in.
            lTable = (lTable ?? "").Replace("'", "''");
            oldType = (oldType ?? "").Replace("'", "''");
            string lquery = "declare @Sql nvarchar(max)=N'';\r\n                            select @Sql+='ALTER TABLE ' + OBJECT_NAME(o.object_id) +\r\n                            ' ALTER COLUMN ' + c.name + ' " + newType + " ' + CASE WHEN c.is_nullable = 0 THEN 'NOT NULL;' ELSE 'NULL;' END\r\n                            from sys.objects o inner join sys.columns c on o.object_id = c.object_id                            \r\n                            inner join sys.types t on c.system_type_id = t.system_type_id\r\n                            where o.object_id=object_id('" + lTable + "')  and t.name='" + oldType + "';\r\n                            Print @Sql; Exec Sp_executesql @Sql;\r\n                            ";
                            ExecuteQuery(lquery);
        }
        /// <summary>
        /// Reports whether sys.objects holds a user table (T, the default) or a stored procedure
        /// (P) with exactly that name, in any schema. The type letter is compared
        /// case-insensitively.
        /// </summary>
        public bool CheckTableExist(string lTableName,string lTableType ="T")
        {
            string lQuery = "";
            string lSafeName = (lTableName ?? "").Replace("'", "''");
            if(lTableType.ToUpper() == "T")
            {
                lQuery = string.Format("select * from sys.objects where type = 'U' and name ='{0}'", lSafeName);
            }
            else if(lTableType.ToUpper() == "P")
            lQuery =string.Format("select * from sys.objects where type = 'P' and name ='{0}'",lSafeName);
            SqlDataReader lRes = ExecuteDataReader(lQuery);
            // The reader is closed on both paths before returning, since HasRows alone answers the
            // question.
            if (lRes.HasRows) { lRes.Close(); return true; }
            else { lRes.Close(); return false; }
        }

        /// <summary>
        /// Deletes .json, .txt and .csv files anywhere under lObj.mDir, subfolders included, when
        /// either their creation time or their last write time is before midnight today. For
        /// example, a log created yesterday and appended today is still removed, because its
        /// creation time is before today. A failure on one file skips only that file; any other
        /// failure ends the method silently.
        /// </summary>
        public void DeleteOldLogFiles()
        {
            try
            {
                    string lDir = lObj.mDir;
                    List<string> lFile = new List<string>();
                    DateTime lCraTime, lModTime;
                    // Formatting and then parsing the date drops the time of day, which gives
                    // today at 00:00 local time.
                    DateTime lCurDate = Convert.ToDateTime(DateTime.Now.ToString("dd-MMM-yyyy"));
                    string[] lExtensions = new string[] { "*.json", "*.txt", "*.csv" };
                    foreach (string lpExt in lExtensions)
                        lFile.AddRange(Directory.GetFiles(lDir, "*" + lpExt, SearchOption.AllDirectories).ToList());
                    foreach (var LpFile in lFile)
                    {
                        lCraTime = File.GetCreationTime(LpFile);
                        lModTime = File.GetLastWriteTime(LpFile);
                        try
                        {
                            if (lCraTime < lCurDate | lModTime < lCurDate)
                                File.Delete(LpFile);

                        }
                        catch (Exception)
                        {
                        }
                    }
               
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Drops the named table, and errors are discarded. The name is concatenated into the
        /// statement, so it is accepted only if it contains nothing but letters, digits,
        /// underscore, dot, square brackets or #. That set still allows schema-qualified, bracketed
        /// and temporary names such as dbo.[Inv_Tmp] or #Work.
        /// </summary>
        public void DropTable(string ltableName)
        {
            try
            {
                if (!Regex.IsMatch(ltableName ?? "", @"^[A-Za-z0-9_.\[\]#]+$")) return;
                ExecuteQuery(@"SET NOCOUNT ON  drop table " + ltableName);
            }
            catch { }
        }

        /// <summary>
        /// Writes message to the Windows event log under a source named after the service,
        /// registering that source in the Application log on first use. Registering needs
        /// administrative rights, and any failure is discarded, so the caller sees no error.
        /// </summary>
        public void CreateEventLog(string ServiceName,string message, EventLogEntryType EvtType = EventLogEntryType.Error)
        {
            try
            {
                 // Set source name
                 if (!EventLog.SourceExists(ServiceName))
                EventLog.CreateEventSource(ServiceName, "Application");


                // code to log an error to the Event log
                    EventLog.WriteEntry(ServiceName, message, EvtType);
            }
            catch { }
        }
    }
}
