/*
 * Gathers usage and environment statistics from the database and the local machine, builds them
 * into one XML report, and posts it with libcurl to the URL the caller passes in. Send drives the
 * sequence: it fetches a base seat-count document, has QueryBifData append fragments from several
 * stored procedures plus critical-event and system-info sections under the pr element, saves a
 * copy to DebugLog\BifInfo.xml, logs a copy with AC keys encrypted, loads proxy settings and
 * posts. Proxy settings pass from GetProxySetting to SendFeedbackByCurl through static fields, so
 * they must be loaded before posting. After a 200 response, or when sending is disabled, the saved
 * file is deleted and the weekly statistics are purged.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using log4net;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using AlmeZo.CALLEDOR.Utilities;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.PolicyDatabaseCommonUtility;
using System.Collections.Generic;
using System.Reflection;
using CurlSharp;
using System.Management;


namespace AlmeZo.CALLEDOR.LogProcessor.ScheduleJobs
{
    /// <summary>
    /// Scheduled job that collects the report data and sends it; each helper opens its own pooled
    /// connection rather than sharing one.
    /// </summary>
    class BIFConnect
    {
        /// <summary>
        /// Shared by every method, including the static curl helpers and the static constructor's
        /// class.
        /// </summary>
        private static ILog m_log = LogManager.GetLogger(typeof(BIFConnect));

        /// <summary>
        /// Collects SQL Server and hardware details, filled in two passes by reference before
        /// BuildSystemInfoXml serializes them; fields left unset stay null and are written as empty
        /// attributes.
        /// </summary>
        struct SystemInfoStruct
        {
            internal string SQLVersion;
            internal string SQLEdition;
            /// <summary>
            /// Holds "1" or "0" as text, not a bool, because it is written straight into an XML
            /// attribute.
            /// </summary>
            internal string IfCMDBintheSameMachine;
            internal string CPUName;
            /// <summary>
            /// Already human-readable, e.g. "16GB", as produced by checkSize.
            /// </summary>
            internal string RAMSize;
        }

        /// <summary>
        /// One summary row parsed from the critical-events procedure output; counts stay as the
        /// strings the procedure returned.
        /// </summary>
        struct CriticalEventsInfoStruct
        {
            internal string EventName;
            internal string CriticalUserCount;
            internal string OtherUserCount;
        }

        // Send: to control the workflow
        public bool Send(TmConnectionPool connPool, String BIFConnectURL, string bEnableBif)
        {
            // Returns true when sending succeeded or was disabled and cleanup ran; false when the
            // post did not return 200 or any exception reached the outer catches, which only log.
            m_log.InfoFormat("{0}: URL: {1}", MethodBase.GetCurrentMethod().Name, BIFConnectURL);
            bool result = false;
                       
            try
            {
                    using (IAutoConn conn = connPool.GetConnection())
                    {                        
                        try
                        {
                            // Only the exact string "1" enables sending; any other value,
                            // including null, skips straight to the cleanup below and still
                            // reports success.
                            if ("1" == bEnableBif)
                            {
                                // The scalar function receives the comma-joined AC values from
                                // PRRecord.xml and returns the base XML document as a single
                                // string.
                                SqlCommand cmd = new SqlCommand("SELECT dbo.fn_QuerySeatCountXml(@cmACs)", conn.SqlConn);
                                cmd.Parameters.AddWithValue("@cmACs",GetCALLEDORAc());
                                cmd.CommandType = CommandType.Text;
                                string sBase = (string)cmd.ExecuteScalar();
                                // The declaration matters later: XmlDocument.Save in
                                // InsertBifDataToResult writes BifInfo.xml in the encoding the
                                // declaration names.
                                sBase = AddXmlDeclation(sBase, "UTF-8");
                                // Appends all statistics fragments under the pr element and saves
                                // BifInfo.xml as a side effect; exceptions from the critical-event
                                // or system-info queries surface here and abort the send.
                                string stream = QueryBifData(connPool, sBase);
                                // Logging works on its own parsed copy, so the stream posted below
                                // keeps the AC keys unencrypted.
                                LogACKeyInfo(stream);
                                // Must run before posting, since SendFeedbackByCurl reads the
                                // static proxy fields this fills.
                                GetProxySetting(connPool);
                                // Any status other than 200, including 0 when curl never got a
                                // response, returns false before the cleanup, so BifInfo.xml stays
                                // on disk and the weekly data is not purged.
                                if (PostToBIFConnect(BIFConnectURL, PrepareData("CALLEDOR", "2.0", stream)) != (int)HttpStatusCode.OK)
                                {
                                    return result;
                                }
                            }
                            // Same path InsertBifDataToResult saves to; deleting it marks the
                            // report as delivered.
                            String bifInfoXml = CommonRegistry.GetCalledorInstallPath();
                            bifInfoXml += "\\DebugLog\\BifInfo.xml";
                            if (File.Exists(bifInfoXml))
                            {
                                m_log.InfoFormat("Delete the BifInfo.xml");
                                File.Delete(bifInfoXml);
                            }
                            // Purging happens only after a successful post or when sending is
                            // disabled; its own errors are logged and do not change the result.
                            ResetBifInfo(connPool);
                            result = true;
                        }
                        catch (System.Data.SqlClient.SqlException sqlEx)
                        {
                            m_log.ErrorFormat("{0}: SqlException: {1}", MethodBase.GetCurrentMethod().Name, sqlEx.Message);
                        }
                        catch (Exception ex)
                        {
                            m_log.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, ex.Message);
                        }
                    }                               
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
            }

            return result;
            
        }

        /// <summary>
        /// Parses the outgoing report, replaces every AC Key attribute with its encrypted form and
        /// logs the whole document; a missing Key attribute or bad XML is logged and the report is
        /// simply not logged.
        /// </summary>
        private void LogACKeyInfo(string xmlResult)
        {
            try
            {
                // log encrypted AC key here
                EncryptDecrypt encryptDecrypt = new EncryptDecrypt();
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xmlResult);
                // Absolute path, so AC elements elsewhere in the document are left as they are.
                XmlNodeList acNodeLst = doc.SelectNodes("/pr/products/product/ACs/AC");
                foreach (XmlNode node in acNodeLst)
                {
                    node.Attributes["Key"].InnerText = encryptDecrypt.NewEncryptStr(node.Attributes["Key"].Value);
                }
                m_log.InfoFormat("BIFXml Info :{0}", doc.OuterXml);
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
            }
            
        }

        /// <summary>
        /// Concatenates the fragments in this order, then grafts them under pr in the base
        /// document; that order is the order of the children in the final report.
        /// </summary>
        private string QueryBifData(TmConnectionPool connPool, string strBase)
        {
            // 4096 is only an initial capacity; the builder grows as needed.
            StringBuilder sbFeedbackData = new StringBuilder(4096);            
            // QueryBifInfo returns an empty string when its procedure fails, so a failing
            // procedure just drops its fragment instead of stopping the report.
            sbFeedbackData.Append(QueryBifInfo(connPool, "sp_QueryBifAdhocQueryInfo"));
            sbFeedbackData.Append(QueryBifInfo(connPool, "sp_QueryBifSOInfo"));
            sbFeedbackData.Append(QueryBifInfo(connPool, "sp_QueryBifAdminInfo"));
            sbFeedbackData.Append(QueryBifInfo(connPool, "sp_QueryBifDirectoryInfo"));
            sbFeedbackData.Append(QueryBifInfo(connPool, "sp_QueryBifLogInfo"));
            sbFeedbackData.Append(QueryBifInfo(connPool, "sp_QueryBifPolicyInfo"));
            sbFeedbackData.Append(QueryBifInfo(connPool, "sp_QueryBifReportInfo"));
            sbFeedbackData.Append(QueryBifInfo(connPool, "sp_QueryBifWidgetInfo"));
            sbFeedbackData.Append(QueryBifInfo(connPool, "sp_QueryBifAccountInfo"));
            // Unlike the procedure fragments above, these two rethrow their errors, so a failure
            // here propagates out of QueryBifData to Send.
            sbFeedbackData.Append(QueryCriticalEventsForBIF(connPool));            
            sbFeedbackData.Append(QuerySystemInfoForBIF(connPool));  
            return (InsertBifDataToResult(sbFeedbackData.ToString(), strBase));
        }

        // QuerySystemInfoForBIF: to query test data for sql server, client machine hardware info
        private String QuerySystemInfoForBIF(TmConnectionPool connPool)
        {
            // Returns a SystemInfo XML fragment built from SQL Server details and WMI hardware
            // data; every error is logged at each level and rethrown, so one failure is logged
            // three times before reaching the caller.
            m_log.Debug("Enter QuerySystemInfoForBIF() >>> ");

            String systemInfoXml = String.Empty;

            try
            {
                using (IAutoConn conn = connPool.GetConnection())
                {
                    try
                    {
                        SystemInfoStruct si = new SystemInfoStruct();

                        // Order does not matter between these two: each fills different fields of
                        // the same struct passed by reference.
                        Query_sp_GetSQLSystemInfo(connPool,ref si);
                        Query_sp_GetHardwareInfo(connPool,ref si);
                        systemInfoXml = BuildSystemInfoXml(si);    
                    }
                    catch (System.Data.SqlClient.SqlException sqlEx)
                    {
                        m_log.ErrorFormat("{0}: SqlException: {1}", MethodBase.GetCurrentMethod().Name, sqlEx.Message);
                        throw sqlEx;
                    }
                    catch (Exception ex)
                    {
                        m_log.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, ex.Message);
                        throw ex;
                    }
                }
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
                throw e;
            }
            m_log.Debug("Leave QuerySystemInfoForBIF() <<< ");

            return systemInfoXml;
        }

        /// <summary>
        /// Reads the processor name from WMI and totals installed memory across all physical memory
        /// modules, storing both as text in the struct.
        /// </summary>
        private void Query_sp_GetHardwareInfo(TmConnectionPool connPool, ref SystemInfoStruct info)
        {
            m_log.Debug("Enter Query_sp_GetHardwareInfo() >>> ");


            try
            {
                // get cpu information
                ManagementObjectSearcher mosCPU = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor");

                // Only the first processor is used; the loop exits after one item whether or not
                // it has a name, and a null name leaves CPUName null.
                foreach (ManagementObject moCPU in mosCPU.Get())
                {
                    if (null == moCPU["Name"])
                        break;

                    info.CPUName = (moCPU["Name"]).ToString();
                    break;
                }
                // get ram information
                ManagementObjectSearcher mosRAM = new ManagementObjectSearcher("SELECT Capacity FROM Win32_PhysicalMemory");
                // Summed as UInt64 so multi-module totals in bytes fit; Convert.ToUInt64 turns a
                // null Capacity into 0, so such a module adds nothing.
                UInt64 Capacity = 0;
                foreach (ManagementObject moRAM in mosRAM.Get())
                {
                    // Example: two modules of 8589934592 bytes each give 17179869184, which
                    // checkSize renders as "16GB".
                    Capacity += Convert.ToUInt64(moRAM["Capacity"]);
                }
                info.RAMSize = checkSize(Capacity);
            }
            catch (Exception ex)
            {
                m_log.ErrorFormat("{0}: Exception: {1}", "Query_sp_GetHardwareInfo", ex.Message);
                throw ex;
            }
            m_log.DebugFormat("Leave Query_sp_GetHardwareInfo() <<< cpu={0} ; ram = {1}", info.CPUName, info.RAMSize);
        }

        /// <summary>
        /// Chooses the largest binary unit (1024-based) the size reaches and divides by it, keeping
        /// decimal fractions: 1536 gives "1.5KB", 8589934592 gives "8GB", 512 gives "512Bytes". The
        /// UInt64 argument converts implicitly to decimal.
        /// </summary>
        private static string checkSize(decimal size)
        {
            decimal KB = (decimal)1024;
            decimal MB = (decimal)1024 * KB;
            decimal GB = (decimal)1024 * MB;
            decimal TB = (decimal)1024 * GB;
            string names = string.Empty;
            decimal countSize = 0;
            // The ranges are contiguous and exhaustive for non-negative input, so exactly one
            // branch sets names.
            if (size < KB)
            {
                countSize = size;
                names = countSize.ToString() + "Bytes";
            }
            else if (size >= KB && size < MB)
            {
                countSize = size / KB;
                names = countSize.ToString() + "KB";
            }
            else if (size >= MB && size < GB)
            {
                countSize = size / MB;
                names = countSize.ToString() + "MB";
            }
            else if (size >= GB && size < TB)
            {
                countSize = size / GB;
                names = countSize.ToString() + "GB";
            }
            else if (size >= TB)
            {
                countSize = size / TB;
                names = countSize.ToString() + "TB";
            }

            return names;

        }

        /// <summary>
        /// Runs the SQL system-info procedure and reads only its first row: version, edition and
        /// whether the database shares a machine with this service.
        /// </summary>
        private void Query_sp_GetSQLSystemInfo(TmConnectionPool connPool, ref SystemInfoStruct info)
        {
            m_log.Debug("Enter Query_sp_GetSQLSystemInfo() >>> ");

            try
            {
                using (IAutoConn conn = connPool.GetConnection())
                {
                    try
                    {
                        String spName = "sp_GetSQLSystemInfo";
                        SqlCommand cmd = new SqlCommand(spName, conn.SqlConn);
                        cmd.CommandType = CommandType.StoredProcedure;

                        // The reader is positioned before the first row; an empty result leaves
                        // all three fields null.
                        SqlDataReader reader = cmd.ExecuteReader();

                        // and process the resulting rows of data
                        while (reader.Read())
                        {
                            // ProductVersion
                            String ProductVersion = reader.GetString(0);
                            // Expects a hyphen in the version text; Substring(0, i - 1) also drops
                            // the character just before it. Example: "1.2.3 - x" has the hyphen at
                            // index 6, giving "1.2.3".
                            int i = ProductVersion.IndexOf('-');
                            info.SQLVersion = ProductVersion.Substring(0, i - 1); 

                            // Edition
                            info.SQLEdition = reader.GetString(1);

                            // IsCMandDBinthesameMachine
                            bool bTheSame = reader.GetBoolean(2);
                            // Stored as "1" or "0" so the XML attribute carries a flag, not
                            // "True"/"False".
                            if (bTheSame == true)
                            {
                                info.IfCMDBintheSameMachine = "1";
                            }
                            else
                            {
                                info.IfCMDBintheSameMachine = "0";
                            }
                            // job done, now do break
                            break;
                        }                        
                    }
                    catch (System.Data.SqlClient.SqlException sqlEx)
                    {
                        m_log.ErrorFormat("{0}: SqlException: {1}", "Query_sp_GetSQLSystemInfo", sqlEx.Message);
                        throw sqlEx;
                    }
                    catch (Exception ex)
                    {
                        m_log.ErrorFormat("{0}: Exception: {1}", "Query_sp_GetSQLSystemInfo", ex.Message);
                        throw ex;
                    }
                }
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("{0}: Exception: {1}", "Query_sp_GetSQLSystemInfo", e.Message);
                throw e;
            }
            m_log.DebugFormat("Leave Query_sp_GetSQLSystemInfo() <<< version = {0} ; edition = {1} ; bTheSame = {2}",
                info.SQLVersion, info.SQLEdition, info.IfCMDBintheSameMachine);
        }

        /// <summary>
        /// Builds the CriticalEventsInfo fragment from the widget procedure's summary, covering the
        /// configured number of days up to today; errors are logged and rethrown.
        /// </summary>
        private string QueryCriticalEventsForBIF(TmConnectionPool connPool)
        {
            m_log.Debug("Enter QueryCriticalEventsForBIF() >>> ");

            string strCriticalEventsXml = string.Empty;

            try
            {
                using (IAutoConn conn = connPool.GetConnection())
                {
                    try
                    {
                        // 1. Query GUID of non pre-defined admin
                        String UserGUID = QueryUserGUID(connPool);

                        // 2. Reapeat query interval 
                        string repeatInterval = QuerySystemConfiguration(connPool, "m_BIFConnectRepeatIntervalInDays");
                        // An empty configuration value, returned when the key is missing or its
                        // lookup failed, makes Convert.ToInt32 throw, and the rethrow then fails
                        // the whole report.
                        int DayRange = Convert.ToInt32(repeatInterval);

                        // 3. End time : 
                        string EndTime = DateTime.Now.ToShortDateString();

                        // The account GUID, end date and day range above are passed as inputs; the
                        // summary comes back only through the output parameter, not a result set.
                        SqlCommand cmd = new SqlCommand("sp_UI_CriticalEvents_widget", conn.SqlConn);
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.Add("@UserGuid", SqlDbType.Char, 36).Value = UserGUID;
                        // ToShortDateString keeps only today's date, so SqlClient converts the
                        // string back to a DateTime at midnight.
                        cmd.Parameters.Add("@EndTime", SqlDbType.DateTime).Value = EndTime;
                        cmd.Parameters.Add("@DayRange", SqlDbType.Int).Value = DayRange;
                        SqlParameter paramOutSummaryResult =
                            cmd.Parameters.Add("@SummaryResult", SqlDbType.VarChar, -1);
                        paramOutSummaryResult.Direction = ParameterDirection.Output;

                        // query data
                        cmd.CommandTimeout = 300;
                        cmd.ExecuteNonQuery();

                        // Parse point data: SummaryResult
                        List<CriticalEventsInfoStruct> ceInfos = new List<CriticalEventsInfoStruct>();
                        // Returns an empty list when the output parameter is DBNull, giving an
                        // empty CriticalEventsInfo element.
                        ceInfos = Parse_sp_UI_CriticalEvents_widget_SummaryResult(paramOutSummaryResult);
                        strCriticalEventsXml = BuildCriticalEventsXml(ceInfos);
                    }
                    catch (System.Data.SqlClient.SqlException sqlEx)
                    {
                        m_log.ErrorFormat("{0}: SqlException: {1}", "QueryCriticalEventsForBIF", sqlEx.Message);
                        throw sqlEx;
                    }
                    catch (Exception ex)
                    {
                        m_log.ErrorFormat("{0}: Exception: {1}", "QueryCriticalEventsForBIF", ex.Message);
                        throw ex;
                    }
                }
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("{0}: Exception: {1}", "QueryCriticalEventsForBIF", e.Message);
                throw e;
            }
            m_log.Debug("Leave QueryCriticalEventsForBIF() <<< ");
            // Decodes HTML entities in the whole fragment before it is spliced into the report.
            string strResult = HttpUtility.HtmlDecode(strCriticalEventsXml);
            return strResult;
        }

        /// <summary>
        /// Turns each child of the summary XML's root into one struct, taking attributes by name
        /// and ignoring unknown ones; a missing attribute leaves its field null. Parse errors are
        /// logged and rethrown.
        /// </summary>
        private List<CriticalEventsInfoStruct> Parse_sp_UI_CriticalEvents_widget_SummaryResult(SqlParameter paramOutSummaryResult)
        {
            List<CriticalEventsInfoStruct> Infos = new List<CriticalEventsInfoStruct>();

            if (paramOutSummaryResult.Value != DBNull.Value)
            {
                try
                {
                    // Parse point data: SummaryResult
                    XmlDocument xmlDoc = new XmlDocument();
                    string sOutSummaryResultDataSet = paramOutSummaryResult.Value.ToString();
                    xmlDoc.LoadXml(sOutSummaryResultDataSet);

                    XmlNode node = xmlDoc.DocumentElement;

                    foreach (XmlNode subNode in node.ChildNodes)
                    {
                        CriticalEventsInfoStruct info = new CriticalEventsInfoStruct();
                        int Count = subNode.Attributes.Count;
                        for (int i = 0; i < Count; i++)
                        {
                            String attribute = subNode.Attributes[i].Name;
                            switch(attribute){
                                case "EventName":
                                    info.EventName = subNode.Attributes[i].Value; 
                                    //Remove '&' for BIF, the 'command' such as "wormscant&criticalvirus" isn't supported in codec 1.0 
                                    info.EventName = info.EventName.Replace('&', 'n');
                                    break;
                                case "CriticalUserCount":
                                    info.CriticalUserCount = subNode.Attributes[i].Value;
                                    break;
                                case "OtherUserCount":
                                    info.OtherUserCount = subNode.Attributes[i].Value;
                                    break;
                                default:
                                    break;
                            }
                        }
                        Infos.Add(info);
                    }
                }
                catch (Exception ex)
                {
                    m_log.ErrorFormat("{0}: Exception: {1}", "Parse_sp_UI_CriticalEvents_widget_SummaryResult", ex.Message);
                    throw ex;
                }
            }
            return Infos;
        }

        /// <summary>
        /// Looks up the GUID of the account with TYPE 1 and CATEGORY 1; only connection-pool errors
        /// are rethrown. Query errors are logged and give an empty string, and no matching row
        /// makes ExecuteScalar return null, which is returned as null.
        /// </summary>
        private String QueryUserGUID(TmConnectionPool connPool)
        {
            String GUID = string.Empty;

            try
            {
                using (IAutoConn conn = connPool.GetConnection())
                {
                    try
                    {
                        string strQueryGUID = "SELECT GUID FROM [dbo].[tb_Account] WHERE TYPE=1 and CATEGORY=1";
                        SqlCommand cmdQueryGUID = new SqlCommand(strQueryGUID, conn.SqlConn);
                        object objGUID = cmdQueryGUID.ExecuteScalar();

                        if (objGUID != DBNull.Value)
                        {
                            GUID = (String)objGUID;
                        }
                    }
                    catch (SqlException sqlEx)
                    {
                        m_log.ErrorFormat("{0}: SqlException: {1}", "QueryUserGUID", sqlEx.Message);
                    }
                    catch (Exception ex)
                    {
                        m_log.ErrorFormat("{0}: Exception: {1}", "QueryUserGUID", ex.Message);
                    }
                }
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("{0}: Exception: {1}", "QueryUserGUID", e.Message);
                throw e;
            }
            
            return GUID;
        }

        /// <summary>
        /// Reads one configuration value by name through a stored procedure; a failed query or a
        /// DBNull value yields an empty string, and only connection-pool errors are rethrown.
        /// </summary>
        private String QuerySystemConfiguration(TmConnectionPool connPool, string key)
        {
            String sValue = string.Empty;

            try
            {
                using (IAutoConn conn = connPool.GetConnection())
                {
                    try
                    {
                        SqlCommand cmd = new SqlCommand("sp_QuerySystemConfiguration", conn.SqlConn);
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.Add("@Name", SqlDbType.NVarChar, 256).Value = key;
                        object objValue = cmd.ExecuteScalar();
                        if (objValue != DBNull.Value)
                        {
                            sValue = (String)objValue;
                        }
                    }
                    catch (SqlException sqlEx)
                    {
                        m_log.ErrorFormat("{0}: SqlException: {1}", "QuerySystemConfiguration", sqlEx.Message);
                    }
                    catch (Exception ex)
                    {
                        m_log.ErrorFormat("{0}: Exception: {1}", "QuerySystemConfiguration", ex.Message);
                    }
                }
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("{0}: Exception: {1}", "QuerySystemConfiguration", e.Message);
                throw e;
            }
            return sValue;
        }

        /// <summary>
        /// Writes one Summary element per entry, renaming the fields to ThreatType,
        /// HighPriorityUsers and OtherUsers; no XML declaration is written because
        /// WriteStartDocument is never called.
        /// </summary>
        private String BuildCriticalEventsXml(List<CriticalEventsInfoStruct> infos)
        {
            string retString = string.Empty;

            try
            {
                // build XML with XmlTextWriter
                MemoryStream ms = new MemoryStream();
                using (XmlTextWriter w = new XmlTextWriter(ms, Encoding.UTF8))
                {
                    w.WriteStartElement("CriticalEventsInfo");

                    for (int i = 0; i < infos.Count; i++)
                    {
                        w.WriteStartElement("Summary");

                        w.WriteAttributeString("ThreatType", infos[i].EventName);
                        w.WriteAttributeString("HighPriorityUsers", infos[i].CriticalUserCount);
                        w.WriteAttributeString("OtherUsers", infos[i].OtherUserCount);

                        w.WriteEndElement(); // Summary
                    }

                    w.WriteEndElement(); // CriticalEventsInfo

                    // Flush is required before reading, since the writer buffers output that would
                    // otherwise not yet be in the memory stream.
                    w.Flush();
                    // read out
                    StreamReader sr = new StreamReader(ms, Encoding.UTF8, true);
                    // Rewinds to the start, because writing left the stream position at the end;
                    // the reader has not read yet, so seeking after creating it is fine.
                    ms.Seek(0, SeekOrigin.Begin);
                    retString = sr.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("{0}: Exception: {1}", "BuildCriticalEventsXml", e.Message);
                throw e;
            }

            return retString;
        }

        /// <summary>
        /// Serializes the struct as a SystemInfo element with SQLServer, CPU and Memory children,
        /// using the same write, flush, rewind and read sequence as BuildCriticalEventsXml.
        /// </summary>
        private String BuildSystemInfoXml(SystemInfoStruct info)
        {
            string retString = string.Empty;

            try
            {
                // build XML with XmlTextWriter
                MemoryStream ms = new MemoryStream();
                using (XmlTextWriter w = new XmlTextWriter(ms, Encoding.UTF8))
                {
                    w.WriteStartElement("SystemInfo");

                    w.WriteStartElement("SQLServer");
                    w.WriteAttributeString("Version", info.SQLVersion);
                    w.WriteAttributeString("Edition", info.SQLEdition);
                    w.WriteAttributeString("CheckIfCMandDBinthesameMachine", info.IfCMDBintheSameMachine);
                    w.WriteEndElement(); //  SQLServer

                    w.WriteStartElement("CPU");
                    w.WriteAttributeString("Processor", info.CPUName);
                    w.WriteEndElement(); // CPU

                    w.WriteStartElement("Memory");
                    w.WriteAttributeString("InstalledSize", info.RAMSize);
                    w.WriteEndElement(); // Memory

                    w.WriteEndElement(); // SystemInfo

                    w.Flush();
                    // read out
                    StreamReader sr = new StreamReader(ms, Encoding.UTF8, true);
                    ms.Seek(0, SeekOrigin.Begin);
                    retString = sr.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("{0}: Exception: {1}", "BuildSystemInfoXml", e.Message);
                throw e;
            }

            return retString;
        }

        // QueryBifInfo: execute sp to get statistics info into bif feedback xml 
        private String QueryBifInfo(TmConnectionPool connPool, string strSpName)
        {
            // Runs the named procedure, takes its scalar result as an XML fragment and
            // HTML-decodes it; every error is logged and swallowed, so the caller always gets a
            // string, empty on failure or DBNull.
            string sValue = string.Empty;

            try
            {
                using (IAutoConn conn = connPool.GetConnection())
                {
                    try
                    {
                        String spName = strSpName;
                        SqlCommand cmd = new SqlCommand(spName, conn.SqlConn);
                        cmd.CommandType = CommandType.StoredProcedure;
                        object objValue = cmd.ExecuteScalar();

                        if (objValue != DBNull.Value)
                        {
                            sValue = (String)objValue;
                        }
                    }
                    catch (System.Data.SqlClient.SqlException sqlEx)
                    {
                        m_log.ErrorFormat("{0}: SqlException: {1}", MethodBase.GetCurrentMethod().Name, sqlEx.Message);
                    }
                    catch (Exception ex)
                    {
                        m_log.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, ex.Message);
                    }
                }
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
            }

            return HttpUtility.HtmlDecode(sValue);
        }
       
        /// <summary>
        /// Parses the base report, parses the concatenated fragments as one document fragment,
        /// which may hold several top-level elements, and appends them to the first pr element. It
        /// saves the result to DebugLog\BifInfo.xml and returns it as a string.
        /// </summary>
        private String InsertBifDataToResult(string strInfoXml, string strBaseXml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(strBaseXml);            
            XmlDocumentFragment nodeBifInfo = doc.CreateDocumentFragment();
            nodeBifInfo.InnerXml = strInfoXml;
            // The descendant search finds pr at any depth, not only as the root.
            XmlNode nodeProduct = doc.SelectSingleNode("//pr");
            nodeProduct.AppendChild(nodeBifInfo);
            String bifInfoXml = CommonRegistry.GetCalledorInstallPath();
            bifInfoXml += "\\DebugLog\\BifInfo.xml";
            doc.Save(bifInfoXml);
            return doc.OuterXml.ToString();
        }

        /// <summary>
        /// Joins the form fields with '&amp;' into a URL-encoded body and returns the HTTP status
        /// from curl, which is 0 when no response was obtained.
        /// </summary>
        private int PostToBIFConnect(String BIFConnectUrl, List<string> values)
        {
            m_log.InfoFormat("{0}", MethodBase.GetCurrentMethod().Name);

            // Build the content
            string sendContent = string.Join("&", values.ToArray()); ;

            m_log.InfoFormat("URL({0}), Content length({1})", BIFConnectUrl, sendContent.Length);

            int iSendFeedbackStatus = 0;        
            iSendFeedbackStatus=SendFeedbackByCurl(sendContent,BIFConnectUrl);          
            m_log.InfoFormat("{0}, Result({1})", MethodBase.GetCurrentMethod().Name, iSendFeedbackStatus);

            return iSendFeedbackStatus;
        }

        /// <summary>
        /// Curl write callback: it places each received chunk at the first zero byte of the
        /// response buffer, so chunks line up one after another in a zero-filled buffer. Returning
        /// size * nmemb tells curl the whole chunk was consumed.
        /// </summary>
        static int OnWriteData(Byte[] buf, int size, int nmemb, Object extraData)
        {
            byte[] byt = (byte[])extraData;
            Int32 i = GetFirstOccurance(byt);
            buf.CopyTo((Byte[])extraData, i);
            return size * nmemb;
        }

        /// <summary>
        /// Returns the index of the first matching byte, zero by default, or -1 when none is
        /// present.
        /// </summary>
        static int GetFirstOccurance(byte[] byteArray, byte byteToFind = (byte)0)
        {
            int index = System.Array.IndexOf(byteArray, byteToFind);
            return index;
        }
        /// <summary>
        /// Performs one form POST with libcurl, initializing and cleaning up curl's global state
        /// around each call, and reads the response status code. Exceptions are logged and leave
        /// the code at 0.
        /// </summary>
        private static int SendFeedbackByCurl(string strFeedbackContent,String strBifUrl)
        {
            int iStatusCode = 0;
            // Zero-filled 50000-byte buffer for the response body; OnWriteData relies on the zeros
            // to find where the next chunk goes.
            Byte[] raw_cdatalen = new Byte[50000];
            CurlEasy easy = null;
            try
            {
                Curl.GlobalInit(CurlInitFlag.All);

                m_log.InfoFormat("{0}: CURL initialized successfully", MethodBase.GetCurrentMethod().Name);                


                easy = new CurlEasy();
                easy.SetOpt(CurlOption.Url, strBifUrl.ToString()); 
                easy.SetOpt(CurlOption.Post, 1);                
                // Peer verification plus host level 2 make curl check the certificate chain and
                // that the certificate's name matches the host.
                easy.SetOpt(CurlOption.SslVerifyPeer, 1);
                easy.SetOpt(CurlOption.SslVerifyHost, 2);
                easy.WriteFunction = OnWriteData;
                easy.WriteData = raw_cdatalen;

                // Post Data
                easy.SetOpt(CurlOption.PostFields, strFeedbackContent.ToString());
                // Length counts characters, which equals bytes here because the URL-encoded body
                // contains only ASCII.
                easy.SetOpt(CurlOption.PostFieldSize, strFeedbackContent.Length);

                // Set Proxy Info
                if (ProxyEnable == "1")
                {
                    m_log.InfoFormat("Send feedback using Proxy");

                    // Set Proxy Type
                    if (ProxyProtocol.Equals("http", StringComparison.OrdinalIgnoreCase))
                    {
                        easy.SetOpt(CurlOption.ProxyType, CurlProxyType.Http);
                    }
                    if (ProxyProtocol.Equals("socks4", StringComparison.OrdinalIgnoreCase))
                    {
                        easy.SetOpt(CurlOption.ProxyType, CurlProxyType.Socks4);
                    }
                    if (ProxyProtocol.Equals("socks5", StringComparison.OrdinalIgnoreCase))
                    {
                        easy.SetOpt(CurlOption.ProxyType, CurlProxyType.Socks5);
                    }

                    easy.SetOpt(CurlOption.Proxy, ProxyHost);
                    easy.SetOpt(CurlOption.ProxyPort, ProxyPort);

                    // Credentials are sent only when a user name exists, and the password only
                    // along with it.
                    if (ProxyUserName.Length > 0)
                    {
                        easy.SetOpt(CurlOption.ProxyUserName, ProxyUserName);
                        if (ProxyPassword.Length > 0)
                        {
                            easy.SetOpt(CurlOption.ProxyPassword, ProxyPassword);
                        }
                    }
                }

                CurlCode result = easy.Perform();
                m_log.InfoFormat("CURL perform return code {0}", (int)result);

                // Read even when Perform failed; the code then stays 0 unless curl recorded a
                // response.
                easy.GetInfo(CurlInfo.ResponseCode, ref iStatusCode);
            }
            catch (Exception ex)
            {
                m_log.InfoFormat("{0}: CURL failed to initialize, exception ({1})", MethodBase.GetCurrentMethod().Name, ex.Message);
            }
            finally
            {
                if (easy != null)
                {
                    easy.Dispose();
                }
                // Pairs with GlobalInit above on every path, including exceptions.
                Curl.GlobalCleanup();
            }

            return iStatusCode;
        }

        /// <summary>
        /// Builds the three form fields in product, version, data order, URL-encoding each value so
        /// the XML survives in a form body.
        /// </summary>
        private List<string> PrepareData(String product, String version, String stream)
        {
            List<string> values = new List<string>()
            {
                string.Format("{0}={1}","product",HttpUtility.UrlEncode(product)),  
                string.Format("{0}={1}","version",HttpUtility.UrlEncode(version)),
                string.Format("{0}={1}","data",   HttpUtility.UrlEncode(stream))
            };

            return values;
        }

        /// <summary>
        /// Reparses the XML and inserts a version 1.0 declaration with the given encoding before
        /// the root; the empty standalone value leaves the standalone attribute out.
        /// </summary>
        private static string AddXmlDeclation(string xml, string encoding)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            var dec = doc.CreateXmlDeclaration("1.0", encoding, string.Empty);
            doc.InsertBefore(dec, doc.DocumentElement);
            return doc.OuterXml;
        }

        /// <summary>
        /// Loads PRRecord.xml from a relative path, so it resolves against the process's current
        /// directory, and joins every AC Value attribute with commas, e.g. two entries give "A,B".
        /// No matches give an empty string.
        /// </summary>
        private string GetCALLEDORAc()
        {
            string ks = "/Document/MSG/P[@Name='AC']/@Value";
            XmlDocument prRecord = new XmlDocument();
            prRecord.Load("PRRecord.xml");            
            
            XmlNodeList ndlst = prRecord.SelectNodes(ks);
            List<string> acList = new List<string>();
            foreach (XmlNode node in ndlst)
            {
                acList.Add(node.InnerText);
            }
            
            return string.Join(",", acList.ToArray());
        }

        /// <summary>
        /// Copies the first row of the proxy table into the static fields; an empty table throws on
        /// Rows[0], which Send's catch turns into a false result.
        /// </summary>
        private void GetProxySetting(TmConnectionPool connPool)
        {
            DataTable productsInfo = new DataTable("Server");
            productsInfo = ProxyList.GetSCOProxy(connPool.EffectiveConnectionString.ToString(), 1);
            ProxyEnable = productsInfo.Rows[0]["ProxyEnable"].ToString();
            ProxyHost = productsInfo.Rows[0]["Host"].ToString();
            ProxyUserName = productsInfo.Rows[0]["UserName"].ToString();
            ProxyPassword = productsInfo.Rows[0]["Password"].ToString();
            ProxyProtocol = productsInfo.Rows[0]["Protocol"].ToString();
            ProxyPort = productsInfo.Rows[0]["Port"].ToString();
            m_log.InfoFormat("Proxy Setting Enable:{0}, Protocol:{1}",ProxyEnable,ProxyProtocol);
            m_log.InfoFormat("Proxy Setting Host:{0},Port:{1}", ProxyHost,ProxyPort);
        }


        /// <summary>
        /// Static, so the values are shared by all instances and persist between runs in the same
        /// process until GetProxySetting overwrites them.
        /// </summary>
        static string ProxyEnable, ProxyHost, ProxyPort, ProxyProtocol, ProxyUserName, ProxyPassword;
        /// <summary>
        /// Runs the weekly purge procedure after a successful or disabled send; all errors are
        /// logged and swallowed.
        /// </summary>
        private void ResetBifInfo(TmConnectionPool connPool)
        {
            try
            {
                using (IAutoConn conn = connPool.GetConnection())
                {
                    try
                    {
                        SqlCommand cmd = new SqlCommand("sp_PurgeBifWeeklyInfo", conn.SqlConn);
                        cmd.CommandType = CommandType.StoredProcedure;                        
                        cmd.ExecuteNonQuery();
                    }
                    catch (System.Data.SqlClient.SqlException sqlEx)
                    {
                        m_log.ErrorFormat("{0}: SqlException: {1}", MethodBase.GetCurrentMethod().Name, sqlEx.Message);
                    }
                    catch (Exception ex)
                    {
                        m_log.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, ex.Message);
                    }
                }
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("{0}: Exception: {1}", MethodBase.GetCurrentMethod().Name, e.Message);
            }

        }

        /// <summary>
        /// Runs once before the class is first used and replaces the process-wide .NET certificate
        /// callback, accepting a server certificate only when there are no SSL policy errors; this
        /// affects .NET's own HTTP stack, while curl applies its own verification options.
        /// </summary>
        static BIFConnect()
        {

            System.Net.ServicePointManager.ServerCertificateValidationCallback =
                    (sender, certificate, chain, sslPolicyErrors) =>
                    {
                        return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                    };            
        }
    }
}
