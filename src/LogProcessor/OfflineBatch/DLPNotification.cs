/*
 * Exports scheduled DLP incident summaries by calling the local web console once per recipient and
 * recording each outcome in the database. ScheduleTask drives a run: IsNeedToDoTsak asks a stored
 * procedure whether a run is due and fills in the period, format, template, range and user scope.
 * ReadWebConnectionData builds the URL template from the registry and the system configuration.
 * The export list comes from a table-valued function, each row becomes one HTTP request, and
 * UpdateStatusToDB records its result. The connection pool must be set through SetConnectionPool
 * first, and UpdateTimeRecord stamps the run time at the end.
 */
using System;
using System.Linq;
using System.IO;
using AlmeZo.CALLEDOR.Utilities;
using log4net;
using System.Data.SqlClient;
using System.Data;
using Microsoft.Win32;
using System.Net;
using AlmeZo.CALLEDOR.Utilities.DB;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
using System.Web;

namespace AlmeZo.CALLEDOR.LogProcessor.OfflineBatch
{
    /// <summary>
    /// All fields are static and shared by every instance while the task methods are instance
    /// methods; the web client and connection settings are overwritten on each ScheduleTask run.
    /// </summary>
    class DLPNotification
    {
        /// <summary>
        /// Prefix that a successful export response must start with; whatever follows it is taken
        /// as the exported file name.
        /// </summary>
        private const string EXPORT_SUCCESS_TOKEN = "__CALLEDOR_EXPORT_SUCCESS__";
        private static ILog m_log = LogManager.GetLogger(typeof(ADServiceScheduler));
        /// <summary>
        /// Null until SetConnectionPool runs; if ScheduleTask is called first, the null reference
        /// is thrown inside IsNeedToDoTsak, caught there, and the run ends as if nothing were due.
        /// </summary>
        private static IConnectionPool m_dbConnPool = null;
        private static WebClientExt m_webClient;
        /// <summary>
        /// Host read from the registry; the certificate callback in ScheduleTask compares request
        /// hosts against it.
        /// </summary>
        private static string m_strWebAddress = null;
        private static string m_strProtocol = null;
        private static string m_strPort = null;
        private static string m_strHTTPSPort = null;

        #region common function

        /// <summary>
        /// Stores the pool used by every database call in this class; since the field is static,
        /// one call covers all instances.
        /// </summary>
        public static void SetConnectionPool(TmConnectionPool connPool)
        {
            m_dbConnPool = connPool;
            m_log.Info("[DLPNotification]: Set connection pool.");
        }

        /// <summary>
        /// load a string value from tvcs registry
        /// </summary>
        /// <param name="strKey">Name of the value to retrieve</param>
        /// <param name="strDefaultValue">Default value to use instead of null if retrieved value is null</param>
        private string FindRegistryKeyValue(string strKey, string strDefaultValue)
        {
            // Registry.GetValue returns strDefaultValue when the value is missing under this key
            // and null when the key itself does not exist; a value that is not a string makes the
            // cast throw.
            string strPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\AlmeZo\TVCS\";
            return (string)(Registry.GetValue(strPath, strKey, strDefaultValue));
        }

        /// <summary>
        /// read Web connection info from registry and config file
        /// </summary>
        private string ReadWebConnectionData()
        {
            string strHttpHeader = string.Empty;
            
            // The {0}..{10} placeholders stay in the returned string and are filled by
            // String.Format in ScheduleTask, so the argument order there must match this list.
            string strAdHockQueryProcessPath = "/Webapp/AdHocQuery/AdHocQuery_Processor.aspx?Action={0}&UserGuid={1}&From={2}&To={3}&DomainAccount={4}&IsCompOfficer={5}&Format={6}&Template={7}&Range={8}&UserScope={9}&IsIncidentReviewer={10}";

            try
            {
                // Falls back to the loopback address when the value is absent; if this read
                // throws, m_strWebAddress keeps its previous value, which is null on the first
                // run.
                m_strWebAddress = FindRegistryKeyValue("WebAddress", "127.0.0.1");

                //read port and protocol from the system common configuration file
                SystemConfigurationXmlWrapper sysCommConfAcc = new SystemConfigurationXmlWrapper();
                sysCommConfAcc.LoadFromFile("");
                m_strProtocol = sysCommConfAcc.GetValueByParameterName("m_strProtocol");
                m_strPort = sysCommConfAcc.GetValueByParameterName("m_uiWebServer_Port");
                m_strHTTPSPort = sysCommConfAcc.GetValueByParameterName("m_uiWebServer_Https_Port");
            }
            catch
            {
                // Any failure while reading the configuration falls back to HTTPS on port 443,
                // with 80 kept as the plain port.
                m_log.Warn("Read web connection data failed, use default values");
                m_strProtocol = "https";
                m_strHTTPSPort = "443";
                m_strPort = "80";
            }

            // Holds a port, not a header: the HTTPS port when the protocol is exactly "https"
            // (case-sensitive), otherwise the plain port.
            strHttpHeader =
                m_strProtocol == "https" ?
                    m_strHTTPSPort :
                    m_strPort;

            string strBaseURL =
                m_strProtocol +
                @"://" +
                m_strWebAddress +
                @":" +
                strHttpHeader +
                strAdHockQueryProcessPath;

            return strBaseURL;
        }
        #endregion

        #region task

        /// <summary>
        /// Update DB saving last time to execute ScheduledTask()
        /// </summary>
        private void UpdateTimeRecord()
        {
            try
            {
                using (IAutoConn conn = m_dbConnPool.GetConnection())
                {
                    // Writes the database server's current time as text in style 120 (yyyy-mm-dd
                    // hh:mi:ss) into the one setting row that holds the last notification time.
                    string strSql = "UPDATE tb_EventCenterSetting SET SettingValue = CONVERT(VARCHAR(36), GETDATE(), 120) " +
                                    "WHERE Event_ID = 'DLP_INCIDENT_SCHEDULED_SUMMARY' AND SettingField = 'IDCB_LastNotification'";

                    SqlCommand cmd = new SqlCommand();
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = strSql;
                    cmd.Connection = conn.SqlConn;
                    int iRowCount = cmd.ExecuteNonQuery();

                    // Zero rows means the setting row is missing; any count other than exactly one
                    // is logged as an error but not thrown.
                    if (iRowCount != 1)
                    {
                        m_log.ErrorFormat("[DLPNotification]: Update time record (tb_EventCenterSetting) failed !, iRowCount = {0}", iRowCount);
                    }
                    cmd.Dispose();
                }
            } 
            catch (Exception ex)
            {
                // Failures are only logged, so ScheduleTask finishes normally even when the
                // timestamp is not saved.
                m_log.Error("[DLPNotification]: Update time record (tb_EventCenterSetting) failed !", ex);
            }
        }

        /// <summary>
        /// Calaulate time duration and execute sp_DLP_ScheduledIncidentNotification
        /// to record to db accordingly.
        /// </summary>
        /// <param name="strDateFrom">return Start time</param>
        /// <param name="strDateTo">return end time</param>
        /// <param name="strFormat">return export format</param>
        private bool IsNeedToDoTsak(ref string strDateFrom, ref string strDateTo, ref string strFormat, ref string strTemplate, ref string strRange, ref string strUserScope)
        {
            DataTable dtTaskList = new DataTable();
            SqlDataAdapter da = null;
            SqlCommand cmd = null;
            bool bResult = false;
            // Command timeout for the stored procedure in seconds; the code below never lets it
            // drop below 180.
            int iThresholdInSec = 180;
            

            // read m_iADNotificationDBCommandTimeoutInSec in 180(default) seconds
            try
            {
                SystemConfigurationXmlWrapper sysCommConfAcc = new SystemConfigurationXmlWrapper();
                sysCommConfAcc.LoadFromFile("");
                string strThresholdInSec = sysCommConfAcc.GetValueByParameterName("m_iADNotificationDBCommandTimeoutInSec");

                if (strThresholdInSec != null || strThresholdInSec != "")
                {
                    // Example: "60" parses and is raised to 180, "600" stays 600, and text that
                    // does not parse falls back to 180.
                    if (Int32.TryParse(strThresholdInSec, out iThresholdInSec))
                    {
                        // min value can be set is 180 seconds else to 180 seconds
                        iThresholdInSec = iThresholdInSec < 180 ? 180 : iThresholdInSec;
                    }
                    else {
                        iThresholdInSec = 180;
                    }
                }
            }
            catch (Exception ex) {
                // Any configuration error keeps the 180-second default instead of aborting the
                // check.
                iThresholdInSec = 180;
                m_log.Error("[DLPNotification]: Read m_iADNotificationDBCommandTimeoutInSec failed, use default value:" + iThresholdInSec, ex);
            }

            try
            {
                using (IAutoConn conn = m_dbConnPool.GetConnection())
                {
                    cmd = new SqlCommand();
                    cmd.Connection = conn.SqlConn;
                    cmd.CommandText = "sp_DLP_ScheduledIncidentNotification";
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.CommandTimeout = iThresholdInSec;
                    m_log.InfoFormat("[DLPNotification]: cmd.CommandTimeout = {0} sec", cmd.CommandTimeout);

                    da = new SqlDataAdapter(cmd);
                    // Fill loads the procedure's first result set into the table.
                    da.Fill(dtTaskList);
                    
                    // Exactly one row is required; zero or several rows leave every ref argument
                    // unchanged and return false.
                    if (dtTaskList.Rows.Count == 1)
                    {
                        // TriggerAttachmentProcess "1" selects a CSV export; template and range
                        // keep the caller's values, which are empty strings when called from
                        // ScheduleTask.
                        if (dtTaskList.Rows[0]["TriggerAttachmentProcess"].ToString().CompareTo("1") == 0)
                        {
                            strFormat = "csv";
                            strDateFrom = dtTaskList.Rows[0]["DurationStart"].ToString();
                            strDateTo = dtTaskList.Rows[0]["DurationEnd"].ToString();
                            strUserScope = dtTaskList.Rows[0]["DLPUserScope"].ToString();
                            bResult = true;
                        }
                        else if (dtTaskList.Rows[0]["TriggerAttachmentProcess"].ToString().CompareTo("2") == 0)
                        {
                            strFormat = "xls";
                            strRange = "RawLog";
                            strTemplate = dtTaskList.Rows[0]["XLSTemplateFile"].ToString();
                            strDateFrom = dtTaskList.Rows[0]["DurationStart"].ToString();
                            strDateTo = dtTaskList.Rows[0]["DurationEnd"].ToString();
                            strUserScope = dtTaskList.Rows[0]["DLPUserScope"].ToString();
                            bResult = true;
                        }
                    }
                    else
                    {
                        m_log.Error("[DLPNotification]: sp_DLP_ScheduledIncidentNotification returns wrong table");
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed connection, a timeout or a missing column is logged and reported as no
                // run due.
                m_log.Error("[DLPNotification]: IsNeedToDoTsak() Failed", ex);
            }
            finally
            {

                // Runs on success and failure alike, so the table and adapter are released even
                // when Fill throws.
                dtTaskList.Clear();
                dtTaskList.Dispose();

                if (da != null)
                {
                    da.Dispose();
                }
            }

            m_log.InfoFormat("[DLPNotification]: userScope = {0} ", strUserScope);

            return bResult;
        }

        /// <summary>
        /// Empty folder %system%\..\PCUFST\ExportTMP\
        /// </summary>
        private void EmptyFolder()
        {
            m_log.Warn("[DLPNotification]: call EmptyFolder()");

            try
            {
                SystemConfigurationXmlWrapper sysCommConfAcc = new SystemConfigurationXmlWrapper();
                sysCommConfAcc.LoadFromFile("");
                string strPCUFSTInstallPath = sysCommConfAcc.GetValueByParameterName("m_strTMS_InstallPath");

                // The install path is concatenated as is, so it must end with a path separator;
                // for example "X:\Install\" gives "X:\Install\ExportTmp\". Only files directly in
                // the folder are listed, and subfolders are left alone.
                string[] filePaths = Directory.GetFiles(strPCUFSTInstallPath + @"ExportTmp\");

                foreach (string strFileName in filePaths)
                {
                    // Each file is deleted on its own, so one locked file does not stop the rest
                    // from being removed.
                    try
                    {
                        File.Delete(strFileName);
                    }
                    catch (Exception ex)
                    {
                        m_log.WarnFormat("[DLPNotification]: Delete file \"{0}\" failed", strFileName);
                        m_log.Warn(ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // A missing folder or unreadable configuration is logged as a warning and the
                // export run continues.
                m_log.Warn("[DLPNotification]: EmptyFolder folder failed!", ex);
            }
        }


        /// <summary>
        /// update after finish the exprting for JobID2
        /// </summary>
        /// <param name="strFileName">full file path</param>
        private bool UpdateStatusToDB(SqlConnection conn, string strJobID2, string strFileName, bool bResult)
        {
            bool bNoError = true;
            SqlCommand cmd;

            try
            {
                // Status 1 records a successful export and 0 a failed one.
                int iStatus = bResult ? 1 : 0;

                cmd = new SqlCommand();
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "sp_DLP_UpdateNotificationStatus";
                cmd.Connection = conn;

                cmd.Parameters.Add("@JobID2", SqlDbType.VarChar).Value = strJobID2;
                // A failed export passes a null file name, which is sent as SQL NULL rather than
                // as an empty string.
                if (strFileName == null)
                {
                    cmd.Parameters.Add("@FileName", SqlDbType.VarChar).Value = DBNull.Value;
                }
                else
                {
                    cmd.Parameters.Add("@FileName", SqlDbType.VarChar).Value = strFileName;
                }
                cmd.Parameters.Add("@Status", SqlDbType.Int).Value = iStatus;

                m_log.InfoFormat("[DLPNotification]: Update state to {0} on JobID2({1})", iStatus, strJobID2);

                // Runs on the caller's open connection, which stays open afterwards.
                cmd.ExecuteNonQuery();
                cmd.Dispose(); cmd = null;
            }
            catch (Exception e)
            {
                // Errors are logged and reported through the return value instead of being thrown,
                // so one failed update does not end the export loop.
                m_log.Error("[DLPNotification]: UpdateStatusToDB() failed!", e);
                bNoError = false;
            }

            return bNoError;
        }

        /// <summary>
        /// main function to export data for DLP incident notification
        /// </summary>
        public bool ScheduleTask()
        {
            // Never changed below, so every normal return reports true, including when no run is
            // due or the export list is empty.
            bool result = true;
            string strDateFrom = string.Empty;
            string strDateTo = string.Empty;
            string strFormat = string.Empty;
            string strTemplate = string.Empty;
            string strRange = string.Empty;
            string strJobID2 = string.Empty;
            string strBaseURL = string.Empty;
            string strUserGuid = string.Empty;
            string strDomainAccount = string.Empty;
            string strIsCompOfficer = string.Empty;
            string strIsIncidentReviewer = string.Empty;
            string strHttpHeader = string.Empty;
            string strExportedFile = string.Empty;
            string strExportFilePath = string.Empty;
            SqlDataReader rdrTaskList = null;
            DataTable dtTaskList = null;
            string strUserScope = string.Empty;

            // When no run is due, nothing else happens: no web client is created and the last-run
            // timestamp is not updated.
            if (IsNeedToDoTsak(ref strDateFrom, ref strDateTo, ref strFormat, ref strTemplate, ref strRange, ref strUserScope) == false)
            {
                m_log.Info("[DLPNotification]: Do not need to do exporting job");
                return true;
            }

            // The URL template is rebuilt on every run, so configuration changes are picked up by
            // the next run.
            strBaseURL = ReadWebConnectionData();

            // Created per run and disposed on both normal exits below; the static field is
            // replaced each time.
            m_webClient = new WebClientExt(600000); // timeout 10 min

            //trust the certificate of the local web console (on this machine) only
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(
                    delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                    {
                        // The callback is assigned to ServicePointManager, so from here on it
                        // applies to every HTTPS request in the process, not only this client's.
                        if (sslPolicyErrors == SslPolicyErrors.None)
                        {
                            return true;
                        }
                        HttpWebRequest request = sender as HttpWebRequest;
                        return request != null && request.RequestUri.IsLoopback && string.Equals(request.RequestUri.Host, m_strWebAddress, StringComparison.OrdinalIgnoreCase);
                    }
            );

            m_log.Info("[DLPNotification]: ============== START TO EXPORTING ==============");

            try
            {
                using (IAutoConn conn = m_dbConnPool.GetConnection())
                {
                    //read Job and Guids that we have to export
                    string strSqlCommand = "SELECT * FROM dbo.fn_DLP_GetLogExportingList()";

                    SqlCommand queryCmd = new SqlCommand(strSqlCommand, conn.SqlConn);

                    queryCmd.CommandType = CommandType.Text;

                    // Loading the rows into a DataTable lets this connection be released at the
                    // end of the using block, before the exports begin.
                    rdrTaskList = queryCmd.ExecuteReader();
                    if (rdrTaskList != null)
                    {
                        // An empty result leaves dtTaskList null, which the check below handles
                        // the same way as a failed query.
                        if (rdrTaskList.HasRows)
                        {
                            dtTaskList = new DataTable();
                            dtTaskList.Load(rdrTaskList);
                        }
                    }
                } 
            }
            catch (Exception ex)
            {
                m_log.Error("[DLPNotification]: Exporting failed with exception.", ex);
            }
            finally
            {
                if (rdrTaskList != null)
                {
                    rdrTaskList.Close();
                }
            }

            // nothing to excute
            if (dtTaskList == null)
            {
                m_log.Warn("[DLPNotification]: no Guid in dtTaskList");
                m_webClient.Dispose();
                return result;
            }

            // Becomes true once the first compliance officer's export succeeds; after that, other
            // compliance officers are skipped with no export and no status update.
            bool adminorManagerExportedFlag = false;
            using (IAutoConn conn = m_dbConnPool.GetConnection())
            {
                // Clears the export folder once per run, before the first export request.
                EmptyFolder();
                for (int i = 0; i < dtTaskList.Rows.Count; i++)
                {
                    m_log.InfoFormat("[DLPNotification]: =====> [EXPORT][{0}]", i);

                    strExportedFile = string.Empty;
                    //read out Guid and Status
                    strUserGuid = dtTaskList.Rows[i]["UserGuid"].ToString();
                    strJobID2 = dtTaskList.Rows[i]["JobID2"].ToString();
                    strDomainAccount = dtTaskList.Rows[i]["DomainAccount"].ToString();
                    strIsCompOfficer = dtTaskList.Rows[i]["IsComplianceOfficer"].ToString();
                    strIsIncidentReviewer = dtTaskList.Rows[i]["IsIncidentReviewer"].ToString();
                    m_log.InfoFormat("[DLPNotification]: strUserGuid = {0}, strJobID2 = {1}, strDomainAccount = {2}, strIsCompOfficer = {3}, strIsIncidentReviewer = {4} ", strUserGuid, strJobID2, strDomainAccount, strIsCompOfficer,strIsIncidentReviewer);

                    // combine export URL
                    string strExportURL = String.Format(strBaseURL,
                                                                "SummarytoExportDLP",
                                                                strUserGuid,
                                                                HttpUtility.UrlEncode(strDateFrom),             //startTime
                                                                HttpUtility.UrlEncode(strDateTo),               //endTime
                                                                HttpUtility.UrlEncode(strDomainAccount),
                                                                strIsCompOfficer,
                                                                HttpUtility.UrlEncode(strFormat),
                                                                HttpUtility.UrlEncode(strTemplate),
                                                                HttpUtility.UrlEncode(strRange),
                                                                HttpUtility.UrlEncode(strUserScope),
                                                                strIsIncidentReviewer);

                    m_log.Info("[DLPNotification]: strExportURL = " + strExportURL);

                    try
                    {
                        //Only the first compliance officer and the incident reviewers need to export
                        if (adminorManagerExportedFlag == true && strIsCompOfficer == "1" || (strIsCompOfficer == "0" && strIsIncidentReviewer == "0"))
                        {
                            strExportedFile = strExportFilePath;

                            if (strIsCompOfficer == "0" && strIsIncidentReviewer == "0")
                                m_log.InfoFormat("[DLPNotification]: skip exporting and updating DB for Non Compliance Officer and Non Incident Reviewer");
                            else
                                m_log.InfoFormat("[DLPNotification]: skip exporting and updating DB for Compliance Officer");

                            continue;
                        }

                        DateTime beginTime;
                        beginTime = DateTime.Now;
                        m_log.InfoFormat("[DLPNotification]:[{0}] Start to export for {1}", i, strDomainAccount);

                        //start export, download the corresponding file.                        
                        strExportedFile = m_webClient.DownloadString(strExportURL);
                        
                        TimeSpan ts;
                        DateTime endTime;
                        endTime = DateTime.Now;
                        ts = endTime.Subtract(beginTime);
                        m_log.InfoFormat("[DLPNotification]:[{0}] End of exporting for {1}. TimeSpan: ({2}:{3}:{4}.{5})",
                            i, strDomainAccount, ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds);

                        // A body that does not start with the token counts as a failure and sets
                        // the file name to null, so the status update records 0 and NULL.
                        if (!strExportedFile.StartsWith(EXPORT_SUCCESS_TOKEN))
                        {
                            strExportedFile = null;
                            m_log.ErrorFormat("[DLPNotification]: Exporting failed ({0})", strDomainAccount);
                        }
                        else
                        {
                            // Strips the token and keeps the rest: a body made of the token
                            // followed by report.csv yields report.csv.
                            strExportedFile = strExportedFile.Substring(
                                    EXPORT_SUCCESS_TOKEN.Length,
                                    strExportedFile.Length - EXPORT_SUCCESS_TOKEN.Length);
                            m_log.InfoFormat("[DLPNotification]: Exported file: {0}", strExportedFile);

                            // Only a successful officer row with a non-empty UserGuid sets the
                            // flag, so an officer with an empty UserGuid does not stop the next
                            // officer from being exported.
                            if (adminorManagerExportedFlag == false && strIsCompOfficer == "1" && strUserGuid != "")
                            {
                                adminorManagerExportedFlag = true;
                                strExportFilePath = strExportedFile;
                            }
                        }

                        //finish exporting, update Status
                        UpdateStatusToDB(conn.SqlConn, strJobID2, strExportedFile, strExportedFile != null);
                    }
                    catch (Exception ex)
                    {
                        // A timeout or HTTP error skips the status update for this row only, and
                        // the loop moves on to the next row.
                        m_log.Error("[DLPNotification]: Exporting failed with exception.", ex);
                        continue;
                    }
                }
            }
            // Stamped after the loop whether or not individual exports succeeded; only the early
            // returns above skip it.
            UpdateTimeRecord();

            //Dispose
            m_webClient.Dispose();

            if (dtTaskList != null)
            {
                dtTaskList.Clear();
                dtTaskList.Dispose();
            }
            m_log.Info("[DLPNotification]: ============== END OF EXPORTING ==============");

            return result;
        }
        #endregion
    }
}
