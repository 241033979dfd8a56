/*
 * Runs export notifications for two events. Each public entry point passes an event key to
 * GenericEventNotification, which asks the database which jobs need exporting, calls a local web
 * page once per job to produce the export, and records each outcome back in the database. The
 * event key selects a stored procedure in m_EventSPDict; its result rows become the job list, and
 * every column of a row is sent in the request as URL-encoded JSON. The web address, protocol and
 * port come from the registry and the system configuration and are kept in static fields, which
 * the certificate check also reads. SetConnectionPool must be called first, because m_dbConnPool
 * starts as null and every database step draws connections from it.
 */
using System;
using log4net;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.IO.Compression;
using Microsoft.Win32;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace AlmeZo.CALLEDOR.LogProcessor.OfflineBatch
{
    class DDEINotification
    {
        //Added to inform "Exporting and downloading files" module that the exported file is downloadable.
        private const string EXPORT_SUCCESS_TOKEN = "__CALLEDOR_EXPORT_SUCCESS__";

        /// <summary>
        /// Maps event keys to the stored procedures that list pending jobs; filled by
        /// initEventSPDict.
        /// </summary>
        private Dictionary<string, string> m_EventSPDict = new Dictionary<string, string>();

        private static ILog m_log = LogManager.GetLogger(typeof(ADServiceScheduler));

		/// <summary>
		/// Static, so one pool is shared by all instances once SetConnectionPool has set it.
		/// </summary>
		private static IConnectionPool m_dbConnPool = null;

		//////////////////////////////////////////
        // webClient properties
        private static WebClientExt m_webClient = null;
        /// <summary>
        /// Written by ReadWebConnectionData on each run; m_strWebAddress is also read by the
        /// certificate callback during later requests.
        /// </summary>
        private static string m_strWebAddress = "";
        private static string m_strProtocol = "";
        private static string m_strPort = "";
        private static string m_strHTTPSPort = "";
        //////////////////////////////////////////

		public static void SetConnectionPool(TmConnectionPool connPool)
		{
			m_dbConnPool = connPool;
			m_log.Info("[DDEINotification]: Set connection pool.");
		}

		private void initEventSPDict()
		{
			// Indexer assignment, so refilling on every IsNeedToDoTask call overwrites entries
			// instead of throwing on duplicate keys.
			m_EventSPDict["EMAIL_MESSAGES_WITH_THREATS"] = "sp_DDEI_ThreatEmailMessageNotification";
			m_EventSPDict["THREAT_SENT_TO_WATCHLIST"] = "sp_DDEI_ThreatSentToWatchlistNotification";
		}
        //////////////////////////////////////////////////////////////////////////////////
        // This part is to deal with the registry data and file read  (WT_Beaver Ad-Hoc task)
        //////////////////////////////////////////////////////////////////////////////////
        private string FindRegistryKeyValue(string strKey, string strDefaultValue)
        {
            string regPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\AlmeZo\TVCS\";
            // Registry.GetValue returns strDefaultValue when the named value is missing under the
            // key.
            return (string)Registry.GetValue(regPath, strKey, strDefaultValue);
        }
        // prepare web info, for webclient
        private string ReadWebConnectionData()
        {
            string strPort = string.Empty;
            try
            {
                m_strWebAddress = FindRegistryKeyValue("WebAddress", @"127.0.0.1");

                SystemConfigurationXmlWrapper SysConfig = new SystemConfigurationXmlWrapper();
                SysConfig.LoadFromFile("");
                m_strProtocol = SysConfig.GetValueByParameterName("m_strProtocol");
                m_strPort = SysConfig.GetValueByParameterName("m_uiWebServer_Port");
                m_strHTTPSPort = SysConfig.GetValueByParameterName("m_uiWebServer_Https_Port");
                
            }
            catch
            {
                // Any failure while reading falls back to https on port 443 (80 for plain http); a
                // host already read from the registry is kept.
                m_log.Warn("Read web connection data failed, use default values");
                m_strProtocol = "https";
                m_strHTTPSPort = "443";
                m_strPort = "80";
            }

            strPort = m_strProtocol == "https" ? m_strHTTPSPort : m_strPort;

            // Export url: "http(s)://[address]:[portnumber]/Webapp/AdHocQuery/AdHocQuery_Processor.aspx?Action={0}&EventID={1}&data={2}"
            string strWebConnectionString = m_strProtocol + "://" + m_strWebAddress + ":" + strPort + "/Webapp/AdHocQuery/AdHocQuery_Processor.aspx?Action={0}&EventID={1}&data={2}";
            return strWebConnectionString;
        }

        /// <summary>
        /// Runs the stored procedure mapped to strEvent and returns its rows in result; true means
        /// at least one job row came back. Any database failure, including an event key with no
        /// procedure, which throws KeyNotFoundException, is logged and rethrown.
        /// </summary>
        private bool IsNeedToDoTask(string strEvent, out DataTable result)
		{
			initEventSPDict();

            DataTable dt = new DataTable();
            SqlDataAdapter da = null;
            SqlCommand cmd = null;
            bool bResult = false;
            int cTimeout = 180;

            result = new DataTable();

            // Get timeout value from system configuration for dealing with large amount of data.
            try
            {
                SystemConfigurationXmlWrapper SysConfig = new SystemConfigurationXmlWrapper();
                SysConfig.LoadFromFile("");
                string strCmdTimeout = SysConfig.GetValueByParameterName("m_iADNotificationDBCommandTimeoutInSec");
                if (strCmdTimeout != null || strCmdTimeout != "")
                {
                    // TryParse sets cTimeout to 0 on failure, so the else branch must restore 180.
                    // Example: 60 becomes 180, 600 stays 600, and "abc" gives 180.
                    if (int.TryParse(strCmdTimeout, out cTimeout))
                    {
                        // minimum value is 180 (3*60 sec)
                        cTimeout = cTimeout < 180 ? 180 : cTimeout;
                    }
                    else
                        cTimeout = 180;
                }
                    
            }
            catch (Exception ex)
            {
                cTimeout = 180;
                m_log.Error("[DDEINotification]: Read m_iADNotificationDBCommandTimeoutInSec failed, use default value:" + cTimeout, ex);
            }

            // Check if there is a task needed to do exporting
            try
            {
                // The connection is released by the using block; the adapter is disposed in
                // finally.
                using (IAutoConn conn = m_dbConnPool.GetConnection())
                {
                    m_log.DebugFormat("[DDEINotification]: strEvent={0}, sp={1}", strEvent, m_EventSPDict[strEvent].ToString());
                    cmd = new SqlCommand();
                    cmd.Connection = conn.SqlConn;
                    cmd.CommandText = m_EventSPDict[strEvent].ToString();
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandTimeout = cTimeout;
                    m_log.DebugFormat("[DDEINotification]: cmd.CommandTimeout = {0} sec", cmd.CommandTimeout);

                    da = new SqlDataAdapter(cmd);

                    // result is a new table on every call, so rows from an earlier call never mix
                    // in.
                    da.Fill(result);
                    if (result.Rows.Count > 0)
                    {
                        bResult = true;
                        m_log.Debug("[DDEINotification]: get notification list success");
                    }
                    else
                    {
                        m_log.DebugFormat("[DDEINotification]: {0} returns wrong table", m_EventSPDict[strEvent].ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                m_log.Error("[DDEINotification]: IsNeedToDoTsak() Failed", ex);
                throw;
            }
            finally
            {
                dt.Clear();
                dt.Dispose();

                if (da != null)
                {
                    da.Dispose();
                }
            }

            return bResult;
        }

        private bool GenericEventNotification(string strEvent)
        {
			m_log.Debug("================== DDEI Notification start ===================");

			bool bResult = true;
            string strJobID2 = string.Empty;
            string strBCFilterFile = string.Empty;
            string strExportResultPath = string.Empty;
            string strURL = string.Empty;
            string strStatus = string.Empty;
            DataTable JobIDList = null;
            m_log.DebugFormat("[DDEINotification] strEvent={0}", strEvent);

            // Called outside any try, so an exception from the job query leaves this method before
            // the web client or the status table are touched.
            bool bIsNotif = IsNeedToDoTask(strEvent, out JobIDList);
			if (!bIsNotif)
			{
				m_log.Debug("[DDEINotification]: Do not need to do exporting job");
				// Having no pending jobs counts as success.
				return true;
			}

			string strExportPath = String.Empty;

			strURL = ReadWebConnectionData();

            //use 10 minutes timeout
            m_webClient = new WebClientExt(600000);
			//webclient, in case export processor is using https, in case the local web server cert. is self-signed, this callback allows webclient to download the file from that server (on this machine) only
			ServicePointManager.ServerCertificateValidationCallback = (object s, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) =>
			{
				// ServicePointManager's callback is process-wide and replaced on every run. A
				// certificate without policy errors passes; otherwise it passes only for an
				// HttpWebRequest to a loopback address whose host equals m_strWebAddress, compared
				// without case, so a non-loopback host with certificate errors is rejected.
				if (sslPolicyErrors == SslPolicyErrors.None)
				{
					return true;
				}
				HttpWebRequest request = s as HttpWebRequest;
				return request != null && request.RequestUri.IsLoopback && string.Equals(request.RequestUri.Host, m_strWebAddress, StringComparison.OrdinalIgnoreCase);
			};

			m_log.Debug("[DDEINotification]: *********************** START TO EXPORTING ***********************");
            // m_webClient was created above with a 600000 ms (10 minute) timeout per request;
            // disposing it here means each run builds a fresh client.
            using (m_webClient)
            using (IAutoConn conn = m_dbConnPool.GetConnection())
            {
                string strErrString = "";
				// Each row is one job; the single connection opened above serves every status
				// update in this loop.
				foreach (DataRow dr in JobIDList.Rows)
				{
                    Dictionary<string, string> param = new Dictionary<string, string>();

					// The result set must include a JobID2 column; this lookup sits outside the
					// per-row try, so a missing column ends the whole run with an exception.
					strJobID2 = dr["JobID2"].ToString();
                    foreach (DataColumn dc in JobIDList.Columns) {
                        // Every column is added as text, with DBNull becoming an empty string;
                        // column names are unique within a DataTable, so Add cannot meet a
                        // duplicate key.
                        param.Add(dc.ColumnName, dr[dc].ToString());
                    }
                    string json = JsonConvert.SerializeObject(param);

					// Fills the action, the event key and the URL-encoded JSON into the template
					// from ReadWebConnectionData.
					string strMyURL = string.Format(strURL, "SummaryToExportDDEI", strEvent, System.Web.HttpUtility.UrlEncode(json));
                    
					m_log.DebugFormat("[DDEINotification]: strExportURL = " + strMyURL);
					try
					{
						
						DateTime now = DateTime.Now;
						// DownloadString blocks until the page finishes the export or the client
						// timeout expires.
						strErrString = m_webClient.DownloadString(strMyURL);
						TimeSpan tp = DateTime.Now.Subtract(now);
						m_log.DebugFormat("[DDEINotification]: End of exporting, {0}", strErrString);
                        
						// Example: a response made of the token followed by report.zip stores
						// report.zip with status 1; any other response stores a null file name
						// with status 0.
						if (!strErrString.StartsWith(EXPORT_SUCCESS_TOKEN))
                        {
                            strErrString = null;
                            m_log.ErrorFormat("[DDEINotification]: Exporting failed.");
                        }
                        else
                        {
                            strErrString = strErrString.Substring(EXPORT_SUCCESS_TOKEN.Length, strErrString.Length - EXPORT_SUCCESS_TOKEN.Length);
                            m_log.DebugFormat("[DDEINotification]: Exported file: {0}", strErrString);
                        }

						// The return value is not checked, so a failed status update is only
						// logged and does not change bResult.
						UpdateStatusToDB(conn.SqlConn, strJobID2, strErrString, strErrString != null, strEvent);
						
					}
					catch (Exception ex)
					{
						// A request failure marks the run as failed but the loop goes on with the
						// next job; no status is written for this one.
						m_log.Error("[DDEINotification]: Exporting failed with exception.", ex);
						bResult = false;
					}
				}
			}
			m_log.Debug("[DDEINotification]: ********************** END OF EXPORTING ***************************");
			
			m_log.Debug("================== DDEI Notification end ===================");
			return bResult;
		}

		public bool ThreatEmailMessage()
		{
			return this.GenericEventNotification("EMAIL_MESSAGES_WITH_THREATS");
		}

		public bool ThreatSentToWatchList(){
			return this.GenericEventNotification("THREAT_SENT_TO_WATCHLIST");
		}

        /// <summary>
        /// Writes one job's outcome on the caller's open connection, which it leaves open: status 1
        /// with the file name, or 0 with DBNull. Errors are logged and reported as false rather
        /// than thrown.
        /// </summary>
        private bool UpdateStatusToDB(SqlConnection conn, string strJobID2, string strFileName, bool bResult, string strEvent)
        {
            bool RetVal = true;
            try
            {
                int iResult = bResult == true ? 1 : 0;

                SqlCommand cmd = new SqlCommand();
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "sp_DDEI_UpdateNotificationStatus";
                cmd.Connection = conn;

                cmd.Parameters.Add("@JobID2", SqlDbType.VarChar).Value = strJobID2;
                if (strFileName == null)
                    cmd.Parameters.Add("@FileName", SqlDbType.VarChar).Value = DBNull.Value;
                else
                    cmd.Parameters.Add("@FileName", SqlDbType.VarChar).Value = strFileName;
                cmd.Parameters.Add("@Status", SqlDbType.Int).Value = iResult;
				cmd.Parameters.Add("@EventID", SqlDbType.NVarChar, 256).Value = strEvent;
                m_log.InfoFormat("[DDEINotification]: Update state to {0} on JobID2({1})", iResult, strJobID2);
                cmd.ExecuteNonQuery();

                cmd.Dispose();
                cmd = null;
            }
            catch (Exception exc)
            {
                m_log.Error("[DDEINotification]: UpdateStatusToDB() failed!", exc);
                RetVal = false;
            }
            return RetVal;
        }
    }
}
