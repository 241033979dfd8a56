/*
 * Runs one scheduled pass that reads the due AD, OSCE and DSM server settings from
 * tb_ADServiceSetting, pulls data from each server and writes that data and a status for each
 * server back to the database. ScheduleDataSync drives the pass: GetServerListFromDatabase and
 * GetServerLists split the rows by ServerType. CheckADServer, CheckOsceServer and CheckDsmServer
 * then each fill a result dictionary, which UpdateServerSettingToDatabase turns into UPDATE
 * statements before the next type starts. Every database step borrows a connection from the static
 * pool, so SetConnectionPool must be called before any pass. The AD path also cleans tables, picks
 * table A or B to fill through m_tableToSync and brackets its work with journal rows.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices;
using log4net;

namespace AlmeZo.CALLEDOR.LogProcessor.OfflineBatch
{
    public class ADServiceScheduler
    {
        static private ILog m_log = LogManager.GetLogger(typeof(ADServiceScheduler));

        /// <summary>
        /// Stores the pool in a static field shared by all instances; every method that touches the
        /// database depends on this having been called first.
        /// </summary>
        public static void SetConnectionPool(TmConnectionPool connPool)
        {
            m_dbConnPool = connPool;
            m_log.Info("ADServiceScheduler: Set connection pool.");
        }

        /// <summary>
        /// Returns the AD outcome only. It is false when no rows are due, when the query fails,
        /// when no AD server is due, when AD preparation fails or when the AD sync fails, even if
        /// OSCE and DSM succeed.
        /// </summary>
        public bool ScheduleDataSync()
        {
            m_log.Info("ADServiceScheduler: Start to run ScheduleDataSync for AD/OSCE/DSM Server.");
                        
            DataTable dtServerList = new DataTable();
            
            if (!GetServerListFromDatabase(ref dtServerList))
            {
                return false;
            }
            // Collects failures from all three server types. CheckADServer adds at most one, while
            // the OSCE and DSM checks add one per failed server.
            int nErrorCountOfServer = 0;
            //Get Server list  - Do health check!!

            //get AD server table.
            Dictionary<string, Dictionary<string, string>> dictADServerList = new Dictionary<string, Dictionary<string, string>>();
            Dictionary<string, Dictionary<string, string>> dictOSCEServerList = new Dictionary<string, Dictionary<string, string>>();
            Dictionary<string, Dictionary<string, string>> dictDSMServerList = new Dictionary<string, Dictionary<string, string>>(); 

            // Each dictionary is keyed by server ID, and each value maps upper-case column names
            // to text; a row with an unknown ServerType lands in none of them.
            GetServerLists(dtServerList, ref dictADServerList, ref dictOSCEServerList, ref dictDSMServerList);


            // Each type gets a fresh result dictionary and is flushed to the database right after
            // its check, so each type's status is written before the next type is contacted.
            Dictionary<string, Dictionary<string, string>> dictUpdateServerList = new Dictionary<string, Dictionary<string, string>>();
            bool bReturn = CheckADServer(dictADServerList, ref dictUpdateServerList, ref nErrorCountOfServer);
            UpdateServerSettingToDatabase(dictUpdateServerList);

            dictUpdateServerList = new Dictionary<string, Dictionary<string, string>>();
            CheckOsceServer(dictOSCEServerList, ref dictUpdateServerList, ref nErrorCountOfServer);
            UpdateServerSettingToDatabase(dictUpdateServerList);

            dictUpdateServerList = new Dictionary<string, Dictionary<string, string>>();
            CheckDsmServer(dictDSMServerList, ref dictUpdateServerList, ref nErrorCountOfServer);
            UpdateServerSettingToDatabase(dictUpdateServerList);

            if (nErrorCountOfServer > 0)
            {
                //write criticl log to find log at CALLEDOR product UI.
                m_log.ErrorFormat("ADServiceScheduler: Fail connection count = {0}. Please check all server setting or enable log level = DEBUG.", nErrorCountOfServer);   
            }
        
            // This is also logged when nothing failed but no AD server was due, because
            // CheckADServer returns false for an empty list.
            if (!bReturn)
            {
                m_log.ErrorFormat("ADServiceScheduler: AD OU and Computer sync failed, the AD user sync will not start");
            }

            m_log.Info("ADServiceScheduler: End to run ScheduleDataSync for AD/OSCE/DSM Server.");
            return bReturn;
        }

        /// <summary>
        /// Syncs one configured AD entry either as a single server or as a whole forest, then
        /// records RESULT 0 or 1 for that ID through SetUpdateServerList; nestedSetIndex restarts
        /// at 1 on every call.
        /// </summary>
        bool SyncADServer(bool isSyncForest, string serverID, Dictionary<string, string> dictAdRec, ref Dictionary<string, Dictionary<string, string>> dictUpdateServerList)
        {       
            int nestedSetIndex = 1;  //initial
            
            bool isSuccess = true;
            if (!isSyncForest)
            {
                //sync AD Server
                isSuccess = SyncOneADServer(serverID, dictAdRec, ref nestedSetIndex);
         
            }
            else
            {
                //sync AD Forest
                isSuccess = SyncAllADServer(serverID, dictAdRec, ref nestedSetIndex);
            }

            SetUpdateServerList(isSuccess, serverID, ref dictUpdateServerList);
           
            return isSuccess;
        }


        /// <summary>
        /// Asks ADForestAdapter for every server in the forest and syncs each one under the same
        /// configured serverID, so all their data is stored against that one setting ID.
        /// </summary>
        bool SyncAllADServer(string serverID, Dictionary<string, string> dictAdRec, ref int nestedSetIndex)
        {
            //sync AD Forest
            int nSuccessADServer = 0;
            ADForestAdapter forestAdapter = new ADForestAdapter(dictAdRec);

            List<Dictionary<string, string>> allADServerList = forestAdapter.GetAllServersInForest();

            m_log.InfoFormat("ADServiceScheduler: Active AD server count: {0}", allADServerList.Count);

            foreach (Dictionary<string, string> dictADServer in allADServerList)
            {                
                bool isSuccess = SyncOneADServer(serverID, dictADServer, ref nestedSetIndex);
                //Check connect result.
                if (isSuccess)
                {
                    nSuccessADServer++;
                }
                else
                {
                    m_log.WarnFormat("ADServiceScheduler: Sync with AD server failed, path = {0}", dictADServer["SERVERURL"]);
                }
                // nestedSetIndex is passed by ref, so the next server starts from whatever value
                // EnumerateOUAndMachineByADPath left, plus one. For example, if the first server
                // leaves it at 40, the second starts at 41.
                nestedSetIndex++;
            }
            
            m_log.WarnFormat("{0} AD servers are synced successfully.", nSuccessADServer);
            
            // Succeeds if at least one server synced: three servers with one success give true,
            // and an empty forest list gives false.
            return nSuccessADServer == 0 ? false : true;
        }

        bool SyncOneADServer(string strServerID, Dictionary<string, string> dictAdRec, ref int nestedSetIndex)
        {
            ADServerWrapper adServer = null;
            bool isSuccess = true;
            // A missing SERVERURL, USERNAME or PASSWORD key becomes an empty string instead of
            // failing here.
            string strServerURL = dictAdRec.ContainsKey("SERVERURL") ? dictAdRec["SERVERURL"] : string.Empty;
            string strUsername = dictAdRec.ContainsKey("USERNAME") ? dictAdRec["USERNAME"] : string.Empty;
            string strPassword = dictAdRec.ContainsKey("PASSWORD") ? dictAdRec["PASSWORD"] : string.Empty;


            try
            {                    
                m_log.InfoFormat("ADServiceScheduler: Target AD Server (ID = {0}, PATH = {1})", strServerID, strServerURL);

                adServer = new ADServerWrapper(strServerURL, strUsername, strPassword);

                m_log.Debug("ADServiceScheduler: Start to EnumerateOUAndMachineByADPath");
                // Enumeration fills OuComputerList and OuTree, which are written only after it
                // returns; an exception here skips the database write.
                adServer.EnumerateOUAndMachineByADPath(ref nestedSetIndex);
                m_log.Debug("ADServiceScheduler: End to EnumerateOUAndMachineByADPath");
                
                using (IAutoConn dbConn = m_dbConnPool.GetConnection())
                {
                    // A non-numeric server ID throws here and is handled like any other sync
                    // failure.
                    int nID = Convert.ToInt32(strServerID);
                    // m_tableToSync must already be set by SetTableToSyncFromDatabase, which
                    // CheckADServer runs before any sync.
                    ADServerDataWrapper.UpdateDatabases(dbConn, nID, m_tableToSync, adServer.OuComputerList, adServer.OuTree);

                    m_log.DebugFormat("ADServiceScheduler: Update AD Server data to database over (Server ID = {0}).", nID);
                }
                
                isSuccess = true;
            }
            catch (Exception e)
            {
                // Any failure in connecting, enumerating or writing is logged and turned into a
                // false result instead of propagating.
                m_log.WarnFormat("ADServiceScheduler: Sync AD Server (ID = {0}, PATH = {1}, Username = {2}). Exception = {3}.", 
                    strServerID, 
                    strServerURL, 
                    strUsername,
                    e.ToString());

                isSuccess = false;
            }
            finally
            {
                // The wrapper is disposed on both success and failure; it stays null if its
                // constructor threw.
                if (adServer != null)
                    adServer.Dispose();
            }

            return isSuccess;
        }

        /// <summary>
        /// Logs on to one OSCE server, rejects versions below 10.5, pulls the domains and their
        /// clients and saves them. Every return path first adds one status entry to
        /// dictUpdateServerList: RESULT 0 on success, 1 on a logon or fetch failure, 2 for an
        /// unsupported version.
        /// </summary>
        bool SyncWithOSCEServer(string strServerID, Dictionary<string, string> dictOSCERec, ref Dictionary<string, Dictionary<string, string>> dictUpdateServerList)
        {
            OSCEServerWrapper osceWrapper = null;

            string strServerURL = string.Empty;
            string strUsername = string.Empty;
            string strPassword = string.Empty;
            string strDomain = string.Empty;
            // These are the defaults when a key is absent or empty: port "0" and HTTPS on.
            string strPort = "0";
            bool bIsHttps = true;
            int nPort = 0;

            Dictionary<string, string> record = dictOSCERec;
            if (record.ContainsKey("SERVERURL"))
                strServerURL = record["SERVERURL"];

            if (record.ContainsKey("USERNAME"))
                strUsername = record["USERNAME"];

            if (record.ContainsKey("PASSWORD"))
                strPassword = record["PASSWORD"];

            if (record.ContainsKey("PORT") && record["PORT"].Length > 0)
                strPort = record["PORT"];

            if (record.ContainsKey("ISHTTPS") && record["ISHTTPS"].Length > 0)
                bIsHttps = Convert.ToBoolean(record["ISHTTPS"]);
            
            m_log.DebugFormat("ADServiceScheduler: Target OSCE Server (PATH = {0}, PORT = {1})", strServerURL, strPort);

            nPort = Convert.ToInt32(strPort);

            osceWrapper = new OSCEServerWrapper(strUsername, strPassword, bIsHttps, strServerURL, nPort);

            try
            {
                if (osceWrapper.Logon())
                {
                    OSCEVersion version = osceWrapper.GetVersion();
                    m_log.DebugFormat("ADServiceScheduler: Login the OSCE Server successfully - Check support OSCE version. URL = {0}, PORT = {1}, OSCEVersion = {2}.", strServerURL, nPort, version.ToString());

                    Dictionary<string,string> paramOSCE = new Dictionary<string,string>();

                    // CompareTo(10, 5) below zero means the server reports a version older than
                    // 10.5; the version is still stored, so the status row shows it.
                    if (version.CompareTo(10, 5) < 0)
                    {   
                        paramOSCE.Add("RESULT","2");
                        paramOSCE.Add("PORT",strPort);
                        paramOSCE.Add("VERSION", version.ToString());

                        dictUpdateServerList.Add(strServerID, paramOSCE);

                        // Returning here skips data retrieval entirely, and the caller counts it
                        // as an error.
                        return false;
                    }
                }
                else
                {
                    m_log.DebugFormat("ADServiceScheduler: Login the OSCE Server fail. URL = {0}, PORT = {1}.", strServerURL, nPort);

                    Dictionary<string, string> paramOSCE = new Dictionary<string, string>();
                    paramOSCE.Add("RESULT", "1");
                    paramOSCE.Add("PORT", strPort);

                    dictUpdateServerList.Add(strServerID, paramOSCE);                 

                    return false;
                }
            }
            catch (Exception e)
            {
                // An exception from Logon or GetVersion is treated like a failed logon, with
                // RESULT 1.
                m_log.DebugFormat("ADServiceScheduler: Login OSCE server fail.  Exception = {0}", e.ToString());

                Dictionary<string, string> paramOSCE = new Dictionary<string, string>();
                paramOSCE.Add("RESULT", "1");
                paramOSCE.Add("PORT", strPort);

                dictUpdateServerList.Add(strServerID, paramOSCE);
                
                return false;
            }

            m_log.DebugFormat("ADServiceScheduler: Login OSCE Server successfully - OSCE version is supportted (version = {0}). ", osceWrapper.Version.ToString());

            try
            {
                // Display information about domains.                 
                m_log.Debug("ADServiceScheduler: Prepare to get OSCE Domain ");
                // The protocol saved as ISHTTPS is the one the wrapper reports after logon, not
                // the configured value.
                bIsHttps = osceWrapper.IsHTTPS;

                osceWrapper.GetDomain();

                // Display information about users in each domain.
                m_log.Debug("ADServiceScheduler: Prepare to get OSCE Client ");

                // GetDomain runs first; this loop then fetches clients for each entry in
                // DomainEntities.
                foreach (string domainEntity in osceWrapper.DomainEntities)
                {

                    osceWrapper.GetClients(domainEntity);
                }

                // Save to Database
                using (IAutoConn dbConn = m_dbConnPool.GetConnection())
                {
                    int nSettingID = Convert.ToInt32(strServerID);
                    // The whole wrapper is handed over, so the clients gathered above are written
                    // in one call under the setting ID.
                    OSCEServerDataWrapper.UpdateDatabase(dbConn, nSettingID, osceWrapper);
                    m_log.DebugFormat("ADServiceScheduler: Update OSCE Server data to database over (Server ID = {0}).", nSettingID);
                }
            }
            catch (Exception e)
            {
                m_log.DebugFormat("ADServiceScheduler: GetDmain or GetClient fail. Exception = {0}.", e.ToString());

                Dictionary<string, string> paramOSCE = new Dictionary<string, string>();
                paramOSCE.Add("RESULT", "1");
                paramOSCE.Add("PORT", strPort);
                dictUpdateServerList.Add(strServerID, paramOSCE);


                return false;
            }


            // Only this success entry carries ISHTTPS, and its RESULT 0 is what makes
            // UpdateServerSettingToDatabase also set LastUpdateTime.
            Dictionary<string, string> paramOSCEresult = new Dictionary<string, string>();
            paramOSCEresult.Add("RESULT", "0");
            paramOSCEresult.Add("VERSION", osceWrapper.Version.ToString());
            paramOSCEresult.Add("PORT", strPort);            
            paramOSCEresult.Add("ISHTTPS", bIsHttps == true ? "1" : "0");

            dictUpdateServerList.Add(strServerID,paramOSCEresult);

            return true;
        }

        /// <summary>
        /// Connects to one DSM server, retrieves all host data and saves it. It follows the same
        /// RESULT 0/1 status pattern as the OSCE method, with no version check.
        /// </summary>
        bool SyncWithDSMServer(string strServerID, Dictionary<string, string> dictDsmRec,  ref Dictionary<string, Dictionary<string, string>> dictUpdateServerList)
        {            
            string strServerURL = string.Empty;
            string strUser = string.Empty;
            string strPwd = string.Empty;
            int nPort = 0;
            string strPort = "0";
            bool bIsHttps = true;


            Dictionary<string, string> record = dictDsmRec;
            if (record.ContainsKey("SERVERURL"))
                strServerURL = record["SERVERURL"];

            if (record.ContainsKey("USERNAME"))
                strUser = record["USERNAME"];

            if (record.ContainsKey("PASSWORD"))
                strPwd = record["PASSWORD"];

            if (record.ContainsKey("PORT") && record["PORT"].Length > 0)
                strPort = record["PORT"];

            if (record.ContainsKey("ISHTTPS") && record["ISHTTPS"].Length > 0)
                bIsHttps = Convert.ToBoolean(record["ISHTTPS"]);

            // Parsing happens before the try below, so a bad port or ISHTTPS value escapes to
            // CheckDsmServer, which counts the failure without a status entry.
            nPort = Convert.ToInt32(strPort);

            m_log.DebugFormat("ADServiceScheduler: Target DSM Server (PATH = {0}, PORT = {1})", strServerURL, strPort);

            DSMServerWrapper dsmWrapper;


            // The constructor and Connect share one try, so an exception from either is recorded
            // as RESULT 1.
            try
            {
                dsmWrapper = new DSMServerWrapper(strUser, strPwd, strServerURL, nPort, bIsHttps);
                dsmWrapper.Connect();
            }
            catch (Exception e)
            {
                m_log.DebugFormat("ADServiceScheduler: Login the DSM Server fail. URL = {0}, PORT = {1}. Exception: {2}", strServerURL, nPort,e.ToString());

                Dictionary<string, string> paramDSM = new Dictionary<string, string>();
                paramDSM.Add("RESULT", "1");
                paramDSM.Add("PORT", strPort);

                dictUpdateServerList.Add(strServerID, paramDSM);
                return false;
            }

            // Connect can return without throwing and still leave the wrapper unconnected; that
            // case is also RESULT 1.
            if (dsmWrapper.Connected == false)
            {                
                Dictionary<string, string> paramDSM = new Dictionary<string, string>();
                paramDSM.Add("RESULT", "1");

                dictUpdateServerList.Add(strServerID, paramDSM);

                m_log.DebugFormat("ADServiceScheduler: Havn't connected to DSM server because unexpected error.");
                return false;
            }

            try
            {
                // As with OSCE, the protocol the wrapper reports after connecting is the one
                // saved.
                bIsHttps = dsmWrapper.IsHTTPS;
                m_log.Debug("ADServiceScheduler: Prepare to RetriveAll from DSM Server.");
                // RetriveAll must finish before HostData is saved; an exception from either lands
                // in the catch below.
                dsmWrapper.RetriveAll(true);
                //Save DB.


                //Save to Database
                using (IAutoConn dbConn = m_dbConnPool.GetConnection())
                {
                    int nSettingID = Convert.ToInt32(strServerID);
                    DSMServerDataWrapper.UpdateDatabase(dbConn, nSettingID,dsmWrapper.HostData);
                    m_log.DebugFormat("ADServiceScheduler: Update DSM  Server data to database over (Server ID = {0}).", nSettingID);
                }
            }
            catch (Exception e)
            {
                m_log.DebugFormat("ADServiceScheduler: Exception = {0}.", e.ToString());

                Dictionary<string, string> paramDSM = new Dictionary<string, string>();
                paramDSM.Add("RESULT", "1");
                paramDSM.Add("PORT", strPort);

                dictUpdateServerList.Add(strServerID, paramDSM);

                return false;
            }  

            Dictionary<string, string> paramDSMresult = new Dictionary<string, string>();
            paramDSMresult.Add("RESULT", "0");
            paramDSMresult.Add("PORT", strPort);
            paramDSMresult.Add("ISHTTPS", bIsHttps == true ? "1" : "0");

            dictUpdateServerList.Add(strServerID, paramDSMresult);

            return true;    
        }

        /// <summary>
        /// Turns each status entry into one UPDATE of tb_ADServiceSetting; an empty dictionary
        /// still opens a connection but runs nothing.
        /// </summary>
        void UpdateServerSettingToDatabase(Dictionary<string, Dictionary<string, string>> dictResult)
        {
            //Save dictResult to db
            using (IAutoConn dbConn = m_dbConnPool.GetConnection())
            {
                m_log.Debug("ADServiceScheduler: Start to update server setting table.");

                foreach (KeyValuePair<string, Dictionary<string, string>> kv in dictResult)
                {
                    string strServerID = string.Empty;
                    string strResult = "0";
                    string strVersion = string.Empty;
                    string strIsHttps = string.Empty;
                    string strResultCondition = string.Empty;

                    Dictionary<string, string> record = dictResult[kv.Key];
                    strServerID = kv.Key;

                    // A missing RESULT counts as success ("0").
                    if (record.ContainsKey("RESULT"))
                        strResult = record["RESULT"];

                    if(record.ContainsKey("VERSION"))
                        strVersion = ", ServerVersion = @ServerVersion";

                    if (record.ContainsKey("ISHTTPS"))
                        strIsHttps = string.Format(", ISHTTPS = {0}", record["ISHTTPS"] == "1" ? 1 : 0);

                    // FailType takes the RESULT code, so any non-zero code makes the row due again
                    // on the next GetServerListFromDatabase query.
                    strResultCondition = string.Format("FailType = {0}", strResult);
                    
                    // For example, RESULT 0 with VERSION present and ISHTTPS "1" gives SET
                    // FailType = 0 , LastUpdateTime = GETDATE() , ServerVersion = @ServerVersion ,
                    // ISHTTPS = 1. RESULT 1 alone gives just SET FailType = 1 and leaves
                    // LastUpdateTime unchanged.
                    string strADLog = string.Format(
                         "UPDATE tb_ADServiceSetting SET {0} {1} {2} {3} WHERE ID = @ID",
                           strResultCondition,
                           strResult == "0" ? ", LastUpdateTime = GETDATE()" : string.Empty,
                           strVersion,
                           strIsHttps);

                    SqlCommand dbCommand = new SqlCommand();
                    dbCommand.CommandText = strADLog;
                    // @ServerVersion is added only when the command text refers to it.
                    if (strVersion.Length > 0)
                        dbCommand.Parameters.AddWithValue("@ServerVersion", record["VERSION"]);
                    dbCommand.Parameters.AddWithValue("@ID", strServerID);

                    m_log.DebugFormat("ADServiceScheduler: SQL Cmd = {0}.", dbCommand.CommandText.ToString());

                    dbCommand.Connection = dbConn.SqlConn;
                    dbCommand.CommandType = CommandType.Text;
                    dbCommand.ExecuteNonQuery();
                }

                m_log.Debug("ADServiceScheduler: End to update server setting table.");
            }
        }

        /// <summary>
        /// Deletes OSCE and DSM computer rows whose SettingID no longer belongs to a setting of
        /// type 2 or 3 respectively. It runs only from CheckADServer, so only in passes where an AD
        /// server is due and AD preparation succeeded.
        /// </summary>
        void ClearUnexistServerInfo()
        {

            //Clear computers of OSCE/DSM servers that no longer exist
            using (IAutoConn dbConn = m_dbConnPool.GetConnection())
            {
                m_log.Debug("ADServiceScheduler: Start to clear un-existed computer list from OSCE/DSM.");

                SqlCommand dbCommand = new SqlCommand();
                dbCommand.CommandText = "DELETE tb_ADComputerOfOSCE WHERE SettingID NOT IN (SELECT ID FROM tb_ADServiceSetting WHERE ServerType = 2)";

                m_log.DebugFormat("ADServiceScheduler: SQL Cmd = {0}.", dbCommand.CommandText.ToString());

                dbCommand.Connection = dbConn.SqlConn;
                dbCommand.CommandType = CommandType.Text;
                dbCommand.ExecuteNonQuery();

                dbCommand = new SqlCommand();
                dbCommand.CommandText = "DELETE tb_ADComputerOfDSM WHERE SettingID NOT IN (SELECT ID FROM tb_ADServiceSetting WHERE ServerType = 3)";

                m_log.DebugFormat("ADServiceScheduler: SQL Cmd = {0}.", dbCommand.CommandText.ToString());

                dbCommand.Connection = dbConn.SqlConn;
                dbCommand.CommandType = CommandType.Text;
                dbCommand.ExecuteNonQuery();

                m_log.Debug("ADServiceScheduler: End to clear un-existed computer list from OSCE/DSM.");
            }
        }
        
        /// <summary>
        /// Fills dtServerList with the enabled settings that are due and returns true only when at
        /// least one row came back; a query error is logged and also gives false.
        /// </summary>
        bool GetServerListFromDatabase(ref DataTable dtServerList)
        { 
            try
            {

                using (IAutoConn dbConn = m_dbConnPool.GetConnection())
                {
                    m_log.Debug("ADServiceScheduler: Get a connection.");
                    SqlCommand cmd = new SqlCommand();
                    // A row is due if its last run failed (FailType > 0), it never ran, or its
                    // IntervalInHours has passed since LastUpdateTime. A row with a 24-hour
                    // interval is also due once the date has changed and the time of day (style
                    // 108) has reached m_timeADSyncStart. For example, interval 6 and a last
                    // update at 08:00 make the row due after 14:00. Rows with no failure sort
                    // first, then by ServerType.
                    cmd.CommandText = "SELECT ID, ServerURL, Port, Username, Password, IsHTTPS, ServerType, ServerVersion FROM tb_ADServiceSetting WHERE IsEnable = 1 AND (FailType > 0 OR LastUpdateTime IS NULL OR (DATEADD(hh, IntervalInHours, LastUpdateTime) < GETDATE()) OR (IntervalInHours = 24 AND CONVERT(VARCHAR(10),GETDATE(),120) > CONVERT(VARCHAR(10),LastUpdateTime,120) AND CONVERT(VARCHAR(8),GETDATE(),108) >= (SELECT Value FROM tb_SystemConfiguration WHERE Name = 'm_timeADSyncStart')))  ORDER BY FailType asc, ServerType asc;";
                    cmd.Connection = dbConn.SqlConn;
                    cmd.CommandType = CommandType.Text;

                    SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                    adapter.Fill(dtServerList);

                    m_log.DebugFormat("ADServiceScheduler: Query server list for process. Get server Count = {0}, Column = {1}.", dtServerList.Rows.Count, dtServerList.Columns.Count);
                }
                return dtServerList.Rows.Count > 0 ? true : false;               
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("ADServiceScheduler: Query server list fail.  Exception = {0}.", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Prepares and runs the AD sync. It returns false at once if the list is empty, or if
        /// cleaning tables, choosing the target table or writing the start journal row fails; none
        /// of these increments nErrorCountOfServer.
        /// </summary>
        bool CheckADServer(Dictionary<string, Dictionary<string, string>> dictADServerList, ref Dictionary<string, Dictionary<string, string>> dictUpdateServerList, ref int nErrorCountOfServer)
        {
              
            if (dictADServerList.Count <= 0)
            {
                return false;
            }
            if (!CleanDatabaseTables())
            {
                return false;
            }
            if (!SetTableToSyncFromDatabase())
            {
                return false;
            }
            if (!WriteToADSyncJournal(0))
            {
                return false;
            }

            m_log.Info("ADServiceScheduler: >> Start to sync AD Server data.");
            bool bResult = false;
            try
            {
                // Stale OSCE/DSM computers are cleared inside the AD try, so an exception from it
                // skips the AD sync and counts as one error.
                ClearUnexistServerInfo();
                // isSyncForest is fixed to true, so the entry is always synced as a forest through
                // SyncAllADServer.
                bool isSyncForest = true;
               
                foreach (KeyValuePair<string, Dictionary<string, string>> kv in dictADServerList)
                {
                    bResult = SyncADServer(isSyncForest, kv.Key, dictADServerList[kv.Key], ref dictUpdateServerList);
                    // The loop exits after the first entry, so only one AD setting is synced per
                    // pass; the other AD rows get no update in tb_ADServiceSetting this pass.
                    break;
                }

            m_log.Info("ADServiceScheduler: << End to sync AD Server data.");
            }
            catch (Exception e)
            {
                bResult = false;
                m_log.DebugFormat("ADServiceScheduler: Sync with AD server. Exception = {0}.",e.ToString());
            }
            finally
            {   
                // The end journal row is written whenever the start row was written, whatever the
                // sync outcome; a failure to write it is only logged.
                WriteToADSyncJournal(1);
                if (!bResult)
                {
                    nErrorCountOfServer++;
                }
            }

            return bResult;
        }

        /// <summary>
        /// Tries every OSCE entry on its own. A false result or an escaping exception counts one
        /// error for that server, and the loop goes on.
        /// </summary>
        void CheckOsceServer(Dictionary<string, Dictionary<string, string>> dictOSCEServerList, ref Dictionary<string, Dictionary<string, string>> dictUpdateServerList, ref int nErrorCountOfServer)
        {
            if (dictOSCEServerList.Count <= 0)
            {
                return;
            }
            m_log.Info("ADServiceScheduler: >> Start to sync OSCE Server data.");

        
            foreach (KeyValuePair<string, Dictionary<string, string>> kv in dictOSCEServerList)
            {
                bool bOsceResult = false;
                try
                {
                    bOsceResult = SyncWithOSCEServer(kv.Key, dictOSCEServerList[kv.Key],ref dictUpdateServerList);
                }
                catch (Exception e)
                {
                    bOsceResult = false;
                    m_log.DebugFormat("ADServiceScheduler: Exception = {0}.",e.ToString());
                }
                finally
                {
                    if (!bOsceResult)
                    {
                        nErrorCountOfServer++;
                    }
                }
            }
            
            m_log.Info("ADServiceScheduler: << End to sync OSCE Server  data.");
        }

        /// <summary>
        /// Handles DSM entries the same way as CheckOsceServer: each failure counts one error, and
        /// the loop continues.
        /// </summary>
        void CheckDsmServer(Dictionary<string, Dictionary<string, string>> dictDSMServerList, ref Dictionary<string, Dictionary<string, string>> dictUpdateServerList, ref int nErrorCountOfServer)
        {
            if (dictDSMServerList.Count <= 0)
            {
                return;
            }
            m_log.Info("ADServiceScheduler: >> Start to sync DSM Server data.");

            foreach (KeyValuePair<string, Dictionary<string, string>> kv in dictDSMServerList)
            {
                bool bDsmResult = false;
                try
                {
                    bDsmResult = SyncWithDSMServer(kv.Key, dictDSMServerList[kv.Key], ref dictUpdateServerList);
                }
                catch (Exception e)
                {
                    bDsmResult = false;
                    m_log.DebugFormat("ADServiceScheduler: Exception = {0}.",e.ToString());
                }
                finally
                {
                    if (!bDsmResult)
                    {
                        nErrorCountOfServer++;
                    }
                }
                
            }
            m_log.Info("ADServiceScheduler: >> End to sync DSM Server data.");
        }

        /// <summary>
        /// Copies each row into a map keyed by upper-case column name, leaving out ID and
        /// ServerType. It then files the map under its ID in the AD, OSCE or DSM dictionary for
        /// ServerType 1, 2 or 3.
        /// </summary>
        void GetServerLists(DataTable dtServerList, 
            ref Dictionary<string, Dictionary<string, string>> dictADServerList, 
            ref Dictionary<string, Dictionary<string, string>> dictOSCEServerList, 
            ref Dictionary<string, Dictionary<string, string>> dictDSMServerList)
        {
            string logMsg = string.Empty;
            string strColumnName = string.Empty;
            string strServerType = string.Empty;
            // strServerID and strServerType are declared outside the row loop and overwritten for
            // each row; ID is the first selected column, so it is already set when a password
            // error is logged.
            string strServerID = string.Empty;

            for (int iRowIndex = 0; iRowIndex < dtServerList.Rows.Count; iRowIndex++)
            {
                bool bNext = true;

                logMsg = "ADServiceScheduler: Server info: ";
                Dictionary<string, string> record = new Dictionary<string, string>();
                for (int iColIndex = 0; iColIndex < dtServerList.Columns.Count; iColIndex++)
                {
                    //check ServerType
                    if (dtServerList.Columns[iColIndex].ColumnName == "ID")
                        strServerID = dtServerList.Rows[iRowIndex][iColIndex].ToString();
                    else if (dtServerList.Columns[iColIndex].ColumnName == "ServerType")
                        strServerType = dtServerList.Rows[iRowIndex][iColIndex].ToString();
                    //decrypt password please.
                    else if (dtServerList.Columns[iColIndex].ColumnName == "Password")
                    {
                        // The stored password is decrypted with NewDecryptStr; if that throws, the
                        // rest of the row is skipped and the server is left out of every list.
                        try
                        {
                            EncryptDecrypt encryptDecrypt = new EncryptDecrypt();

                            string strPwd = encryptDecrypt.NewDecryptStr(dtServerList.Rows[iRowIndex][iColIndex].ToString());
                            record[dtServerList.Columns[iColIndex].ColumnName.ToUpper()] = strPwd;
                        }
                        catch (Exception ex)
                        {

                            m_log.ErrorFormat("ADServiceScheduler: Can't decrypt the password of server (Server ID = {0}). Skip the server.", strServerID);
                            m_log.ErrorFormat("ADServiceScheduler: Exception = {0}.", ex);
                            bNext = false;
                            break;
                        }

                    }
                    else    //for normal colunm.
                        record[dtServerList.Columns[iColIndex].ColumnName.ToUpper()] = dtServerList.Rows[iRowIndex][iColIndex].ToString();


                    //for log info.
                    if (dtServerList.Columns[iColIndex].ColumnName != "Password")
                    {
                        // The password column is kept out of the debug log; every other column is
                        // logged as (Name=value).
                        logMsg = logMsg + "(" + dtServerList.Columns[iColIndex].ColumnName + "=" + dtServerList.Rows[iRowIndex][iColIndex].ToString() + ")";
                        
                        if (iColIndex < dtServerList.Columns.Count - 1)
                            logMsg = logMsg + ",";
                    }
                }
                if (bNext)
                {
                    m_log.Debug(logMsg);

                    try
                    {
                        switch (strServerType)
                        {
                            case "1":
                                dictADServerList.Add(strServerID, record);
                                break;
                            case "2":

                                dictOSCEServerList.Add(strServerID, record);
                                break;
                            case "3":
                                dictDSMServerList.Add(strServerID, record);
                                break;
                            // Any other ServerType value is logged but not synced.
                            default:
                                break;
                        }
                    }
                    catch(Exception e)
                    {
                       // Dictionary.Add throws on a second row with the same ID; that row is
                       // dropped and the first one is kept.
                       m_log.DebugFormat("ADServiceScheduler: There is a duplicate key (ID = {0}). Skip it. Exception = {1}.",strServerID,e);
                       continue;
                    }
                }
            }
        }

       
        /// <summary>
        /// Builds the AD status entry: RESULT 0 with PORT 0 on success, or RESULT 1 on failure. It
        /// replaces any earlier entry for the same ID instead of throwing like Add.
        /// </summary>
        private void SetUpdateServerList(bool isSuccess, string strServerID, ref Dictionary<string, Dictionary<string, string>> dictUpdateServerList)
        {
            Dictionary<string, string> record = new Dictionary<string, string>();
            if (isSuccess)
            {
                record.Add("RESULT", "0");
                record.Add("PORT", "0");
            }
            else
            {
                record.Add("RESULT", "1");
            }
            if (dictUpdateServerList.ContainsKey(strServerID))
            {
                dictUpdateServerList[strServerID] = record;
            }
            else
            {
                dictUpdateServerList.Add(strServerID, record);
            }
        }

        /// <summary>
        /// Runs sp_AD_CleanTables before each AD sync; a failure makes CheckADServer skip the sync.
        /// </summary>
        bool CleanDatabaseTables()
        {
            m_log.Info("ADServiceScheduler: Start to clean tables");

            try
            {
                using (IAutoConn dbConn = m_dbConnPool.GetConnection())
                {
                    new SqlCommand("sp_AD_CleanTables", dbConn.SqlConn)
                    {
                        CommandType = CommandType.StoredProcedure
                    }.ExecuteNonQuery();
                }

                return true;
            }
            catch (Exception e)
            {
                m_log.Error("ADServiceScheduler: Clean tables failed !!\n" + e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Reads the table now in use from the one-character output parameter of
        /// sp_AD_CheckTableInUse and points m_tableToSync at the other table.
        /// </summary>
        bool SetTableToSyncFromDatabase()
        {
            m_log.Info("ADServiceScheduler: Start to get table in use");

            try
            {
                using (IAutoConn dbConn = m_dbConnPool.GetConnection())
                {
                    SqlCommand cmd = new SqlCommand("sp_AD_CheckTableInUse", dbConn.SqlConn);

                    cmd.CommandType = CommandType.StoredProcedure;
                    SqlParameter returnValue = new SqlParameter("@OUT_TABLE_IN_USE", SqlDbType.Char, 1);
                    returnValue.Direction = ParameterDirection.Output;

                    cmd.Parameters.Add(returnValue);
                    cmd.ExecuteNonQuery();

                    string tableInUse = returnValue.Value.ToString();

                    SetTableToSync(tableInUse);

                    //======use to trace table in use and table to sync======
                    m_log.InfoFormat("{0}{1}{2}{3}", "ADServiceScheduler: Table In Use:", tableInUse, ", Table To Sync:", m_tableToSync);
                    //=============end======================================
                }
                return true;
            }
            catch (Exception e)
            {
                m_log.Error("ADServiceScheduler: Get table in use failed !!\n" + e.ToString());
                return false;
            }
        }

        /// <summary>
        /// iMsgType 0 writes the start row, and any other value writes the end row. The insert
        /// gives no column list, so it depends on the table's column order.
        /// </summary>
        bool WriteToADSyncJournal(int iMsgType)
        {
            m_log.Info("ADServiceScheduler: Write into journal");

            try
            {
                using (IAutoConn dbConn = m_dbConnPool.GetConnection())
                {
                    string sqlCmd = string.Empty;
                    if (iMsgType == 0) //DB start
                    {
                        sqlCmd = "INSERT INTO tb_AD_UserSyncJournal VALUES (GETDATE(), 1, '>> Sync OU/Computer from AD to CALLEDOR DB')";
                    }
                    else
                    {                        
                        sqlCmd = "INSERT INTO tb_AD_UserSyncJournal VALUES (GETDATE(), 1, '<< Sync OU/Computer from AD to CALLEDOR DB')";
                    }                   
                    using (SqlCommand cmd = new SqlCommand(sqlCmd, dbConn.SqlConn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                m_log.Error("ADServiceScheduler: Write into journal failed !!\n" + e.ToString());
                return false;
            }
        }

        /// <summary>
        /// For example, "A" gives "B", while "B", an empty value or anything else gives "A".
        /// </summary>
        void SetTableToSync(string tableInUse)
        {
            if (tableInUse == "A")
            {
                m_tableToSync = "B";
            }
            else
            {
                m_tableToSync = "A";
            }
        }

        /// <summary>
        /// Set each pass by SetTableToSyncFromDatabase and read by SyncOneADServer. It is an
        /// instance field, so it must be set on the same instance that syncs.
        /// </summary>
        string m_tableToSync = string.Empty; // A or B, this time sync to table A or B      

         /// <summary>
         /// Static, so one pool serves every instance; it stays null until SetConnectionPool runs.
         /// </summary>
         private static IConnectionPool m_dbConnPool = null;
    }; // end of class
} // end namespace AlmeZo.CALLEDOR.LogProcessor.OfflineBatch
