/*
 * Copies user accounts from Active Directory into SQL Server, writing into whichever of two table
 * sets (A or B) the database does not report in use. ScheduleDataSync drives a run: it blocks
 * re-entry with a static flag, asks the settings table whether a run is due and which server to
 * use, journals the start, learns the in-use table, loads the LDAP filter and calls ADSyncWorker.
 * The worker turns each search result into rows of three DataTables, drops over-long rows and
 * bulk-copies them in batches. SetConnectionPool must run first, since every database step draws
 * from its pool.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices;
using System.Data;
using System.Data.SqlClient;

namespace AlmeZo.CALLEDOR.LogProcessor.OfflineBatch
{
    /// <summary>
    /// Instance fields hold the state of one run and are overwritten by the next. Only the sync
    /// flag and the connection pool are static, so those two are shared by all instances.
    /// </summary>
    class ADUserSyncScheduler
    {
        #region private variables

        private static readonly ILog m_log = LogManager.GetLogger(typeof(ADServiceScheduler));

        /// <summary>
        /// These are values that GetTableInUse may read back. BulkInsert compares only against "A",
        /// so "B" or any other value sends the copy into the _A tables.
        /// </summary>
        private const string CALLEDOR_AD_TABLE_IN_A = "A";
        private const string CALLEDOR_AD_TABLE_IN_B = "B";

        /// <summary>
        /// Used only when the filter file does not exist. A file that exists but holds no usable
        /// line yields an empty filter instead of this default.
        /// </summary>
        private const string DEFAULT_AD_QUERY_STRING = "(&(objectClass=user)(objectCategory=person)(samAccountType=805306368)(!(UserAccountControl:1.2.840.113556.1.4.803:=2)))";
        /// <summary>
        /// A relative name, so it is resolved against the process's current working directory.
        /// </summary>
        private const string AD_QUERY_STRING_FILENAME = "ADUserSyncFilter.config";

        /// <summary>
        /// Null until SetConnectionPool runs. Each database method takes a connection from it and
        /// disposes that connection in a using block.
        /// </summary>
        private static IConnectionPool m_dbConnPool = null;

        /// <summary>
        /// Maps dotted DNS domain names to the values stored in the Domain column. It is replaced
        /// from the AD server at the start of each ADSyncWorker run and read by GetDomainByDN.
        /// </summary>
        private Dictionary<string, string> m_dicDomainMap = null;

        //ReadOnly in SysConf
        int m_iBulkInsert_BatchSize = -1;
        /// <summary>
        /// Bulk copy timeout in seconds. Like the batch size above and the page size below, it
        /// stays -1 until ScheduleDataSync sets fixed values.
        /// </summary>
        int m_iBulkInsert_Timeout = -1;
        int m_iAD_PageSize = -1;

        //DB
        string m_ADTableInUse = string.Empty;

        //FromSysConf
        string m_strADFilter = string.Empty;

        /// <summary>
        /// Static, so a run in progress blocks ScheduleDataSync on every instance. It is set only
        /// after the start journal entry is written and cleared after the end entry.
        /// </summary>
        static private bool m_bSyncInProgress = false;

        /// <summary>
        /// Filled by IsTimeToRun with the server address, login and decrypted password that
        /// ADSyncWorker connects with.
        /// </summary>
        ADConnectInfo m_adConnectInfo = null;

        private static bool m_bHasReadFromSysConf = false;



        #endregion

        #region public functions

        /// <summary>
        /// Stores the pool for all instances. A later call replaces it for runs that start
        /// afterwards.
        /// </summary>
        public static void SetConnectionPool(TmConnectionPool connPool)
        {
            m_dbConnPool = connPool;
            m_log.Info(@"[ADUserSync]: Set connection pool.");
        }
        
        #endregion
        
        #region Get Variables from System Configuration(DB) for Schedule
        /// <summary>
        /// Returns the first line of the filter file that is not blank and does not start with ';',
        /// trimmed. When the file is absent it returns the default filter. A file with only blank
        /// or ';' lines, or any read failure, returns an empty string, which ScheduleDataSync
        /// treats as an error and so skips the sync.
        /// </summary>
        private string GetADFilterString()
        {
            string adFilterstring = string.Empty;
            StreamReader sr = null;
            string strline = string.Empty;

            try
            {
                if (File.Exists(AD_QUERY_STRING_FILENAME))
                {
                    sr = new StreamReader(AD_QUERY_STRING_FILENAME);

                    while ((strline = sr.ReadLine()) != null)
                    {
                        strline = strline.Trim();
                        // The line is trimmed first, so an indented ';' line also counts as a
                        // comment.
                        if (strline.Length == 0 || strline.StartsWith(@";"))
                            continue;
                        adFilterstring = strline;
                        break;
                    }                   
                }
                else
                {
                    m_log.InfoFormat("[ADUserSync]: AD search filter does not in {0}!!", AD_QUERY_STRING_FILENAME);
                    adFilterstring = DEFAULT_AD_QUERY_STRING;
                }
            }
            catch (System.Exception ex)
            {
                m_log.Error(@"[ADUserSync]: Access ADUserSyncFilter.config failed");
                m_log.Error(ex.ToString());
            }
            finally
            {
                // Closes the reader on both the success and the exception paths.
                if (sr != null)
                {
                    sr.Close();
                }               
            }

            return adFilterstring;
        }
               
        #endregion

       
        #region Collect AD and DB data

        /// <summary>
        /// Takes everything from the first "DC=" onward, turns it into a dotted name and looks that
        /// name up in m_dicDomainMap, which must already be loaded. Example:
        /// "CN=user1,OU=Sales,DC=corp,DC=local" gives "DC=corp,DC=local", then "DC=corp.local",
        /// then "corp.local". An unmapped name, or one mapped to an empty string, yields
        /// string.Empty.
        /// </summary>
        private string GetDomainByDN(string strDN)
        {
            int subIndex = strDN.IndexOf(@"DC=");

            string strDomain = strDN.Substring(subIndex, strDN.Length - subIndex);
            strDomain = strDomain.Replace(@",DC=", @".");
            strDomain = strDomain.Replace(@"DC=", string.Empty);

            if (m_dicDomainMap.ContainsKey(strDomain) && m_dicDomainMap[strDomain] != string.Empty) 
            {
                //Get netbios name after done
                return m_dicDomainMap[strDomain];
            }

            return string.Empty;
        }

        /// <summary>
        /// Strips the first RDN and the comma after it, leaving the parent container's DN. Example:
        /// for "CN=user1,OU=Sales,DC=corp,DC=local", FindOuIndex returns 8 and Substring(9) returns
        /// "OU=Sales,DC=corp,DC=local". When FindOuIndex returns -1, Substring(0) returns the whole
        /// DN.
        /// </summary>
        private string GetOuDN(string userDN)
        {
            int ouIndex = FindOuIndex(userDN);
            string ouDN = userDN.Substring(ouIndex + 1);

            return ouDN;
        }

        /// <summary>
        /// Returns the smallest position among the ",CN=", ",OU=" and ",DC=" separators that occur
        /// in the DN. When the second RDN has one of these types, that position is the comma ending
        /// the first RDN. The matches are case-sensitive, so lowercase attribute names are not
        /// found.
        /// </summary>
        private int FindOuIndex(string userDN)
        {
            int indexOfCN = userDN.IndexOf(@",CN=");
            int indexOfOu = userDN.IndexOf(@",OU=");
            int indexOfDc = userDN.IndexOf(@",DC=");

            List<int> indexes = new List<int>();
            if (indexOfCN != -1)
                indexes.Add(indexOfCN);
            if (indexOfOu != -1)
                indexes.Add(indexOfOu);
            if (indexOfDc != -1)
                indexes.Add(indexOfDc);

            if (indexes.Count > 0)
            {
                indexes.Sort();
                return indexes[0];
            }

            return -1; // should not be here
        }

        /// <summary>
        /// Display Name	        Proxy Address Type
        /// SMTP (Primary)	        SMTP	
        /// SMTP (Secondary)	    smtp
        /// SIP (Secondary)	        sip
        /// MS                      MS	
        /// CCMAIL	                CCMAIL
        /// LOTUSNOTES	            NOTES
        /// NWGROUPWISE	            GWISE
        /// X400 ITEM               X400
        /// SIP (Primary)           sip
        /// 
        /// format: type:address
        /// </summary>
        private bool AnalyzeMailString(string strMailString, ref string strMail, ref CALLEDOR_AD_PROXY_ADDRESS_TYPE addrType)
        {
            // Splits the string at its first colon into a prefix and an address. The colon must be
            // neither first nor last, so "smtp:" or ":x" return false and leave both ref values
            // unchanged. Prefix matching is case-sensitive, which is what separates SMTP from
            // smtp. An unrecognised prefix still returns true, with _UNKNOWN. Example: "SMTP:x"
            // gives "x" and _SMTP.
            bool bRet = true;

            int indexOfColon = strMailString.IndexOf(@":");

            if (indexOfColon != -1 && indexOfColon != 0 && indexOfColon != strMailString.Length-1)
            {
                string strType = strMailString.Substring(0, indexOfColon);
                // Everything after the first colon is kept, so an address that itself contains
                // colons stays whole.
                strMail = strMailString.Substring(indexOfColon + 1, strMailString.Length - indexOfColon - 1);

                if (strType == @"SMTP")
                {
                    addrType = CALLEDOR_AD_PROXY_ADDRESS_TYPE._SMTP;
                }
                else if (strType == @"smtp")
                {
                    addrType = CALLEDOR_AD_PROXY_ADDRESS_TYPE._smtp;
                }
                else if (strType == @"sip")
                {
                    addrType = CALLEDOR_AD_PROXY_ADDRESS_TYPE._sip;
                }
                else if (strType == @"MS")
                {
                    addrType = CALLEDOR_AD_PROXY_ADDRESS_TYPE._MS;
                }
                else if (strType == @"CCMAIL")
                {
                    addrType = CALLEDOR_AD_PROXY_ADDRESS_TYPE._CCMAIL;
                }
                else if (strType == @"NOTES")
                {
                    addrType = CALLEDOR_AD_PROXY_ADDRESS_TYPE._NOTES;
                }
                else if (strType == @"GWISE")
                {
                    addrType = CALLEDOR_AD_PROXY_ADDRESS_TYPE._GWISE;
                }
                else if (strType == @"X400")
                {
                    addrType = CALLEDOR_AD_PROXY_ADDRESS_TYPE._X400;
                }
                else
                {
                    addrType = CALLEDOR_AD_PROXY_ADDRESS_TYPE._UNKNOWN;
                }
            }
            else
            {
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Adds one dt row for each well-formed entry in mails, keyed by strGUID, with the enum
        /// stored as an int. Malformed entries are logged and skipped. The method returns true in
        /// every case, and its caller ignores the result.
        /// </summary>
        private bool InsertProxyMail(string strGUID, ResultPropertyValueCollection mails,
            ref DataTable dt)
        {
            CALLEDOR_AD_PROXY_ADDRESS_TYPE addrType = CALLEDOR_AD_PROXY_ADDRESS_TYPE._UNKNOWN;
            string strMail = string.Empty;

            foreach (string strMailTemp in mails)
            {
                addrType = CALLEDOR_AD_PROXY_ADDRESS_TYPE._UNKNOWN;
                strMail = string.Empty;

                if (AnalyzeMailString(strMailTemp, ref strMail, ref addrType))
                {
                    DataRow row = dt.NewRow();

                    row[@"GUID"] = strGUID;
                    row[@"Type"] = (int)addrType;
                    row[@"Mail"] = strMail;

                    dt.Rows.Add(row);
                }
                else
                {
                    m_log.WarnFormat(@"[ADUserSync]: Wrong e-mail format: {0}", strMailTemp);
                }
            }

            return true;
        }

        /// <summary>
        /// Appends one user row from an already analysed user. OuDN is derived from the DN here
        /// rather than taken from ADUserInfo. An empty ManagerDN is written as DBNull, so the
        /// column receives NULL rather than an empty string.
        /// </summary>
        private void CollectUserData(ref ADUserInfo adUserInfo, ref DataTable dt)
        {
            DataRow row = dt.NewRow();

            row[@"DN"] = adUserInfo.DN;
            row[@"ObjGUID"] = adUserInfo.ObjGuid;
            row[@"Domain"] = adUserInfo.Domain;
            row[@"SAMAccountName"] = adUserInfo.AccountName;
            row[@"Type"] = adUserInfo.Type;
            row[@"OuDN"] = GetOuDN(adUserInfo.DN);

            if (adUserInfo.ManagerDN == string.Empty)
            {
                row[@"ManagerDN"] = DBNull.Value;
            }
            else
            {
                row[@"ManagerDN"] = adUserInfo.ManagerDN;
            }

            row[@"DisplayName"] = adUserInfo.DisplayName;

            dt.Rows.Add(row);
        }
        #endregion

        #region Remove if overflow column exist
        /// <summary>
        /// Runs the three per-table length checks before a bulk copy. Each table is checked on its
        /// own, so dropping a user row leaves that user's proxy mail and extra info rows in place,
        /// and the reverse.
        /// </summary>
        private void RemoveIfOverflowColumnExist(ref DataTable dtAllUser, ref DataTable dtProxyMail, ref DataTable dtExtraInfo)
        {
            m_log.Info(@"[ADUserSync]: ********************** Is abnormal data here? **********************");
            RemoveIfOverflowInAllUser(ref dtAllUser);
            RemoveIfOverflowInProxyMail(ref dtProxyMail);
            RemoveIfOverflowInUserExtraInfo(ref dtExtraInfo);
            m_log.Info(@"[ADUserSync]: ********************************************************************");
        }

        /// <summary>
        /// Walks the rows from last to first, so removing the current row does not shift any row
        /// still to be visited. A row is removed at the first limit it exceeds: Domain over 256
        /// characters, then SAMAccountName over 32. The continue skips its remaining checks, so
        /// each row is logged once. Example: a 40-character SAMAccountName with a short Domain is
        /// removed by the second check.
        /// </summary>
        private void RemoveIfOverflowInAllUser(ref DataTable dtAllUser)
        {
            bool bNoAbnormalData = true;

            for (int i = dtAllUser.Rows.Count - 1; i >= 0; --i)
            {
                DataRow dataRow = dtAllUser.Rows[i];

                if (dataRow[@"Domain"].ToString().Length > 256)
                {
                    bNoAbnormalData = false;
                    m_log.ErrorFormat(@"[ADUserSync]: {0} > 256, Domain: {1}", dataRow[@"Domain"].ToString().Length, dataRow[@"Domain"].ToString());
                    dtAllUser.Rows.Remove(dataRow);
                    continue;
                }

                if (dataRow[@"SAMAccountName"].ToString().Length > 32)
                {
                    bNoAbnormalData = false;
                    m_log.ErrorFormat(@"[ADUserSync]: {0} > 32, SAMAccountName: {1}", dataRow[@"SAMAccountName"].ToString().Length, dataRow[@"SAMAccountName"].ToString());
                    dtAllUser.Rows.Remove(dataRow);
                    continue;
                }
            }

            if (bNoAbnormalData)
            {
                m_log.Info("no abnormal data in dtAllUser");
            }
        }

        /// <summary>
        /// Drops proxy mail rows whose Mail exceeds 450 characters, walking backwards for the same
        /// reason as the user table check.
        /// </summary>
        private void RemoveIfOverflowInProxyMail(ref DataTable dtProxyMail)
        {
            bool bNoAbnormalData = true;

            for (int i = dtProxyMail.Rows.Count - 1; i >= 0; --i)
            {
                DataRow dataRow = dtProxyMail.Rows[i];

                if (dataRow[@"Mail"].ToString().Length > 450)
                {
                    bNoAbnormalData = false;
                    m_log.ErrorFormat(@"[ADUserSync]: {0} > 450, Mail: {1}", dataRow[@"Mail"].ToString().Length, dataRow[@"Mail"].ToString());
                    dtProxyMail.Rows.Remove(dataRow);
                    continue;
                }
            }

            if (bNoAbnormalData)
            {
                m_log.Info("no abnormal data in dtProxyMail");
            }
        }

        /// <summary>
        /// Checks five columns in order (Title 128, Dept 64, Office 128, office phone 64, home
        /// phone 64) and drops the row at the first limit exceeded. Missing attributes were stored
        /// as DBNull, whose ToString is empty, so they always pass.
        /// </summary>
        private void RemoveIfOverflowInUserExtraInfo(ref DataTable dtExtraInfo)
        {
            bool bNoAbnormalData = true;

            for (int i = dtExtraInfo.Rows.Count - 1; i >= 0; --i)
            {
                DataRow dataRow = dtExtraInfo.Rows[i];

                if (dataRow[@"UEI_Title"].ToString().Length > 128)
                {
                    bNoAbnormalData = false;
                    m_log.ErrorFormat(@"[ADUserSync]: {0} > 128, UEI_Title: {1}", dataRow[@"UEI_Title"].ToString().Length, dataRow[@"UEI_Title"].ToString());
                    dtExtraInfo.Rows.Remove(dataRow);
                    continue;
                }

                if (dataRow[@"UEI_Dept"].ToString().Length > 64)
                {
                    bNoAbnormalData = false;
                    m_log.ErrorFormat(@"[ADUserSync]: {0} > 64, UEI_Dept: {1}", dataRow[@"UEI_Dept"].ToString().Length, dataRow[@"UEI_Dept"].ToString());
                    dtExtraInfo.Rows.Remove(dataRow);
                    continue;
                }

                if (dataRow[@"UEI_Office"].ToString().Length > 128)
                {
                    bNoAbnormalData = false;
                    m_log.ErrorFormat(@"[ADUserSync]: {0} > 128, UEI_Office: {1}", dataRow[@"UEI_Office"].ToString().Length, dataRow[@"UEI_Office"].ToString());
                    dtExtraInfo.Rows.Remove(dataRow);
                    continue;
                }

                if (dataRow[@"UEI_OfficePhoneNO"].ToString().Length > 64)
                {
                    bNoAbnormalData = false;
                    m_log.ErrorFormat(@"[ADUserSync]: {0} > 64, UEI_OfficePhoneNO: {1}", dataRow[@"UEI_OfficePhoneNO"].ToString().Length, dataRow[@"UEI_OfficePhoneNO"].ToString());
                    dtExtraInfo.Rows.Remove(dataRow);
                    continue;
                }

                if (dataRow[@"UEI_HomePhoneNO"].ToString().Length > 64)
                {
                    bNoAbnormalData = false;
                    m_log.ErrorFormat(@"[ADUserSync]: {0} > 64, UEI_HomePhoneNO: {1}", dataRow[@"UEI_HomePhoneNO"].ToString().Length, dataRow[@"UEI_HomePhoneNO"].ToString());
                    dtExtraInfo.Rows.Remove(dataRow);
                    continue;
                }
            }

            if (bNoAbnormalData)
            {
                m_log.Info("no abnormal data in dtExtraInfo");
            }
        }
        #endregion

        #region Clean collected data tables in memory for next round of collection

        /// <summary>
        /// Copies the three tables into the table set opposite m_ADTableInUse. "A" selects the _B
        /// tables; any other value, including "B" or an empty string, selects _A. The three copies
        /// run one after another on the shared connection with no transaction in this method. An
        /// exception in a later copy therefore leaves the rows an earlier copy wrote, and the
        /// exception reaches ADSyncWorker's outer catch.
        /// </summary>
        private void BulkInsert(ref IAutoConn conn, ref DataTable dtAllUser, ref DataTable dtProxyMail, ref DataTable dtExtraInfo)
        {
            //
            // AD -> SQL
            //
            m_log.Info(@"[ADUserSync]: insert data of tb_AD_AllUserTmp_A/B");
            using (SqlBulkCopy sbcAllUser = new SqlBulkCopy(conn.SqlConn))
            {
                //The default BatchSize of SqlBulkCopy is 0, SqlBulkCopy.WriteToServer(dataRowArray)
                //uses single row insert when bcpBatchSize==0.
                sbcAllUser.BatchSize = 1000; //@"tb_AD_AllUserTmp_A/B"

                // Set to 60 seconds by ScheduleDataSync before any copy runs.
                sbcAllUser.BulkCopyTimeout = m_iBulkInsert_Timeout;

                if (m_ADTableInUse == CALLEDOR_AD_TABLE_IN_A)
                {
                    sbcAllUser.DestinationTableName = @"dbo.tb_AD_AllUserTmp_B";
                }
                else
                {
                    sbcAllUser.DestinationTableName = @"dbo.tb_AD_AllUserTmp_A";
                }

                // Columns are mapped by name, so these names must match both InitialDataTables and
                // the SQL table.
                sbcAllUser.ColumnMappings.Add(@"DN", @"DN");
                sbcAllUser.ColumnMappings.Add(@"ObjGUID", @"ObjGUID");
                sbcAllUser.ColumnMappings.Add(@"Domain", @"Domain");
                sbcAllUser.ColumnMappings.Add(@"SAMAccountName", @"SAMAccountName");
                sbcAllUser.ColumnMappings.Add(@"Type", @"Type");
                sbcAllUser.ColumnMappings.Add(@"ManagerDN", @"ManagerDN");
                sbcAllUser.ColumnMappings.Add(@"OuDN", @"OuDN");
                sbcAllUser.ColumnMappings.Add(@"DisplayName", @"DisplayName");

                sbcAllUser.WriteToServer(dtAllUser);
            }

            m_log.Info(@"[ADUserSync]: insert data of tb_AD_ProxyMail_A/B");
            using (SqlBulkCopy sbcProxyMail = new SqlBulkCopy(conn.SqlConn))
            {
                sbcProxyMail.BatchSize = 1000; //@"tb_AD_ProxyMail_A/B"                

                sbcProxyMail.BulkCopyTimeout = m_iBulkInsert_Timeout;

                if (m_ADTableInUse == CALLEDOR_AD_TABLE_IN_A)
                {
                    sbcProxyMail.DestinationTableName = @"dbo.tb_AD_ProxyMail_B";
                }
                else
                {
                    sbcProxyMail.DestinationTableName = @"dbo.tb_AD_ProxyMail_A";
                }

                sbcProxyMail.ColumnMappings.Add(@"GUID", @"GUID");
                sbcProxyMail.ColumnMappings.Add(@"Type", @"Type");
                sbcProxyMail.ColumnMappings.Add(@"Mail", @"Mail");

                sbcProxyMail.WriteToServer(dtProxyMail);
            }

            m_log.Info(@"[ADUserSync]: insert data of tb_AD_UserExtraInfo");
            using (SqlBulkCopy sbcExtraInfo = new SqlBulkCopy(conn.SqlConn))
            {
                sbcExtraInfo.BatchSize = 1000; //@"tb_AD_UserExtraInfo_A/B"                                

                sbcExtraInfo.BulkCopyTimeout = m_iBulkInsert_Timeout;

                if (m_ADTableInUse == CALLEDOR_AD_TABLE_IN_A)
                {
                    sbcExtraInfo.DestinationTableName = @"dbo.tb_AD_UserExtraInfo_B";
                }
                else
                {
                    sbcExtraInfo.DestinationTableName = @"dbo.tb_AD_UserExtraInfo_A";
                }

                // This table spells the key "Guid", while proxy mail uses "GUID". Each spelling
                // here follows the column that InitialDataTables created.
                sbcExtraInfo.ColumnMappings.Add(@"Guid", @"Guid");
                sbcExtraInfo.ColumnMappings.Add(@"UEI_Title", @"UEI_Title");
                sbcExtraInfo.ColumnMappings.Add(@"UEI_Dept", @"UEI_Dept");
                sbcExtraInfo.ColumnMappings.Add(@"UEI_Office", @"UEI_Office");
                sbcExtraInfo.ColumnMappings.Add(@"UEI_OfficePhoneNO", @"UEI_OfficePhoneNO");
                sbcExtraInfo.ColumnMappings.Add(@"UEI_HomePhoneNO", @"UEI_HomePhoneNO");

                sbcExtraInfo.WriteToServer(dtExtraInfo);
            }
        }

        /// <summary>
        /// Clears and disposes the table, then nulls the caller's variable through ref. The null is
        /// what lets InitialDataTables build a fresh table instead of adding duplicate columns to
        /// the old one.
        /// </summary>
        private void ResetDataTable(ref DataTable dt)
        {
            if (dt != null)
            {
                dt.Clear();
                dt.Dispose();
                dt = null;
            }
        }

        /// <summary>
        /// Swaps the just-copied tables for new empty ones with the same columns, so the next batch
        /// starts with zero rows.
        /// </summary>
        private void CleanDataTablesForNextRound(ref DataTable dtAllUser, ref DataTable dtProxyMail, ref DataTable dtExtraInfo)
        {
            ResetDataTables(ref dtAllUser, ref dtProxyMail, ref dtExtraInfo);
            InitialDataTables(ref dtAllUser, ref dtProxyMail, ref dtExtraInfo);
        }

        private void ResetDataTables(ref DataTable dtAllUser, ref DataTable dtProxyMail, ref DataTable dtExtraInfo)
        {
            ResetDataTable(ref dtAllUser);
            ResetDataTable(ref dtProxyMail);
            ResetDataTable(ref dtExtraInfo);
        }

        /// <summary>
        /// Creates each table only when its variable is null, but adds the columns every time.
        /// Passing a table that already has these columns makes Columns.Add throw
        /// DuplicateNameException, so callers reset the variables to null first.
        /// </summary>
        private void InitialDataTables(ref DataTable dtAllUser, ref DataTable dtProxyMail, ref DataTable dtExtraInfo)
        {
            // for @"tb_AD_AllUserTmp_A/B"
            if (dtAllUser == null)
            {
                dtAllUser = new DataTable();
            }
            dtAllUser.Columns.Add(@"DN", typeof(string));
            dtAllUser.Columns.Add(@"ObjGUID", typeof(string));
            dtAllUser.Columns.Add(@"Domain", typeof(string));
            dtAllUser.Columns.Add(@"SAMAccountName", typeof(string));
            dtAllUser.Columns.Add(@"Type", typeof(Int32));
            dtAllUser.Columns.Add(@"ManagerDN", typeof(string));
            dtAllUser.Columns.Add(@"OuDN", typeof(string));
            dtAllUser.Columns.Add(@"DisplayName", typeof(string));

            // for @"tb_AD_ProxyMail_A/B"
            if (dtProxyMail == null)
            {
                dtProxyMail = new DataTable();
            }
            dtProxyMail.Columns.Add(@"GUID", typeof(string));
            dtProxyMail.Columns.Add(@"Type", typeof(int));
            dtProxyMail.Columns.Add(@"Mail", typeof(string));

            // for @"tb_AD_UserExtraInfo_A/B"
            if (dtExtraInfo == null)
            {
                dtExtraInfo = new DataTable();
            }
            dtExtraInfo.Columns.Add(@"Guid", typeof(string));
            dtExtraInfo.Columns.Add(@"UEI_Title", typeof(string));
            dtExtraInfo.Columns.Add(@"UEI_Dept", typeof(string));
            dtExtraInfo.Columns.Add(@"UEI_Office", typeof(string));
            dtExtraInfo.Columns.Add(@"UEI_OfficePhoneNO", typeof(string));
            dtExtraInfo.Columns.Add(@"UEI_HomePhoneNO", typeof(string));
        }

        /// <summary>
        /// Reads one search result into an ADUserInfo and also adds its mail rows to dtProxyMail
        /// and one row to dtExtraInfo. sAMAccountName, distinguishedName and objectGUID are
        /// required, in that order. If one is missing, the method logs and returns before any row
        /// is added and without setting IsValid, which keeps whatever ADUserInfo starts with.
        /// </summary>
        private ADUserInfo AnalyzeUserObj(ResultPropertyCollection rprops, ref DataTable dtProxyMail, ref DataTable dtExtraInfo)
        {
            ADUserInfo adUserInfo = new ADUserInfo();
            bool valid = true;

            //
            // sAMAccountName
            //
            if (rprops[@"sAMAccountName"] != null && rprops[@"sAMAccountName"].Count > 0)
            {
                adUserInfo.AccountName = rprops[@"sAMAccountName"][0].ToString();
            }
            else
            {
                // Log message
                m_log.Error(@"[ADUserSync]:No value with sAMAccountName attribute!");
                return adUserInfo;
            }

            //
            // distinguishedName
            //
            if (rprops[@"distinguishedName"] != null && rprops[@"distinguishedName"].Count > 0)
            {
                adUserInfo.DN = rprops[@"distinguishedName"][0].ToString();
                // Domain becomes empty when the DN's domain is not in the map loaded by
                // ADSyncWorker.
                adUserInfo.Domain = GetDomainByDN(adUserInfo.DN);
            }
            else
            {
                // Log message
                m_log.Error(@"[ADUserSync]:No value with distinguishedName attribute!");
                return adUserInfo;
            }

            //
            // objectGUID
            //
            if (rprops[@"objectGUID"] != null && rprops[@"objectGUID"].Count > 0)
            {
                // objectGUID arrives as a byte array and is formatted as the 36-character
                // hyphenated form in upper case. This string is the key shared by all three
                // tables. A value that is not 16 bytes makes the Guid constructor throw, which
                // ADSyncWorker catches for that result.
                Guid guid = new Guid((byte[])rprops[@"objectGUID"][0]);
                adUserInfo.ObjGuid = guid.ToString().ToUpper();
            }
            else
            {
                // Log message
                m_log.Error(@"[ADUserSync]:No value with objectGUID attribute!");
                return adUserInfo;
            }

            //
            // manager
            //
            if (rprops[@"manager"] != null && rprops[@"manager"].Count > 0)
            {
                adUserInfo.ManagerDN = rprops[@"manager"][0].ToString();
            }

            //
            // displayName
            //
            if (rprops[@"displayName"] != null && rprops[@"displayName"].Count > 0)
            {
                adUserInfo.DisplayName = rprops[@"displayName"][0].ToString();
            }
            else
            {
                // Log message
                m_log.Warn(@"[ADUserSync]:No value with displayName attribute!");
            }

            //
            // proxyAddress
            //
            if (rprops[@"proxyAddresses"] != null && rprops[@"proxyAddresses"].Count > 0)
            {
                if (adUserInfo.ObjGuid != string.Empty)
                {
                    InsertProxyMail(adUserInfo.ObjGuid, rprops[@"proxyAddresses"], ref dtProxyMail);
                }
                else
                {
                    m_log.Error(@"[ADUserSync]:No objectGUID, so we can't execute InsertProxyMail(...)");
                }
            }
            else if (rprops[@"mail"] != null && rprops[@"mail"].Count > 0)
            {
                DataRow row = dtProxyMail.NewRow();

                row[@"GUID"] = adUserInfo.ObjGuid;
                row[@"Type"] = 1; //Primary SMTP address
                row[@"Mail"] = rprops[@"mail"][0].ToString();

                dtProxyMail.Rows.Add(row);
            }

            //
            // userPrincipalName
            //
            if (rprops[@"userPrincipalName"] != null && rprops[@"userPrincipalName"].Count > 0)
            {
                DataRow row = dtProxyMail.NewRow();

                row[@"GUID"] = adUserInfo.ObjGuid;
                row[@"Type"] = 9;
                row[@"Mail"] = rprops[@"userPrincipalName"][0].ToString();

                dtProxyMail.Rows.Add(row);
            }

            //
            // directReports
            //
            if (rprops[@"directReports"] != null && rprops[@"directReports"].Count > 0)
            {
                adUserInfo.Type = Convert.ToString((Int32)CALLEDOR_AD_USER_TYPE._ROLE);
            }
            else
            {
                adUserInfo.Type = Convert.ToString((Int32)CALLEDOR_AD_USER_TYPE._USER);
            }

            //
            // title, department, physicalDeliveryOfficeName, telephoneNumber, homePhone
            //
            DataRow extraInfoRow = dtExtraInfo.NewRow();

            extraInfoRow[@"Guid"] = adUserInfo.ObjGuid;
            extraInfoRow[@"UEI_Title"] = RetrievePropertyValue(rprops[@"title"]);
            extraInfoRow[@"UEI_Dept"] = RetrievePropertyValue(rprops[@"department"]);
            extraInfoRow[@"UEI_Office"] = RetrievePropertyValue(rprops[@"physicalDeliveryOfficeName"]);
            extraInfoRow[@"UEI_OfficePhoneNO"] = RetrievePropertyValue(rprops[@"telephoneNumber"]);
            extraInfoRow[@"UEI_HomePhoneNO"] = RetrievePropertyValue(rprops[@"homePhone"]);

            dtExtraInfo.Rows.Add(extraInfoRow);

            // valid is never cleared above, so every result that reaches this line is reported
            // valid.
            adUserInfo.IsValid = valid;

            return adUserInfo;
        }
        #endregion

        #region private functions

        /// <summary>
        /// 'A' or 'B'
        /// </summary>
        /// <returns>false if failed or error occurs</returns>
        private bool GetTableInUse()
        {
            // Calls sp_AD_CheckTableInUse and stores its one-character output in m_ADTableInUse
            // for BulkInsert. A DBNull output becomes an empty string, which BulkInsert handles
            // like "B" by writing to the _A tables. Any exception is logged and returns false, and
            // ScheduleDataSync then skips the sync.
            bool bRet = true;

            m_log.Info("[ADUserSync]: Start to get table in use");

            try
            {
                using (IAutoConn conn = m_dbConnPool.GetConnection())
                {
                    SqlCommand cmd = new SqlCommand("sp_AD_CheckTableInUse", conn.SqlConn);

                    cmd.CommandType = CommandType.StoredProcedure;

                    SqlParameter paraOut = new SqlParameter("@OUT_TABLE_IN_USE", SqlDbType.Char, 1);
                    paraOut.Direction = ParameterDirection.Output;

                    cmd.Parameters.Add(paraOut);
                    cmd.ExecuteNonQuery();

                    m_ADTableInUse = paraOut.Value.ToString();

                    m_log.InfoFormat("[ADUserSync]: m_ADTableInUse:{0}", m_ADTableInUse);
                }
            }
            catch (Exception ex)
            {
                m_log.Error("[ADUserSync]: Get table in use failed !!\n" + ex.ToString());
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Performs one full AD-to-SQL pass and returns false on any failure. The domain map must
        /// load before the query, because AnalyzeUserObj reads it for each result. Every
        /// m_iBulkInsert_BatchSize results, the rows collected so far are filtered, bulk-copied and
        /// replaced with empty tables; the remainder is copied after the loop. Example: 25000
        /// results with a batch size of 10000 give copies after the 10000th and 20000th results,
        /// and a final copy of 5000.
        /// </summary>
        private bool ADSyncWorker()
        {
            bool bRet = true;
            ADServerWrapper adServer = null;
            SearchResultCollection results = null;
            
            // for tb_AD_AllUserTmp_A/B
            DataTable dtAllUser = null;
            // for tb_AD_ProxyMail_A/B
            DataTable dtProxyMail = null;
            // for tb_AD_UserExtraInfo_A/B
            DataTable dtExtraInfo = null;

            DateTime dStart = DateTime.Now; //Get start time
            int iBatchCount = 0;
            int iTotalCount = 0;
            int iInvalidCount = 0;
            int iValidCount = 0;

            InitialDataTables(ref dtAllUser, ref dtProxyMail, ref dtExtraInfo);

            try
            {
                adServer = new ADServerWrapper(m_adConnectInfo.Address, m_adConnectInfo.LoginID, 
                    m_adConnectInfo.Password, ADServiceConnectType.Specified);

                //Get netbios names
                if (!adServer.CollectDomainName2NetBiosName())
                {
                    // This early return, and the one below, still pass through finally but skip
                    // the statistics log at the end.
                    adServer.Dispose();
                    return false;
                }
                m_dicDomainMap = adServer.DomainNetBIOSNameMap;

                //Collect properties of user objects
                string[] properties = new string[] { 
                    @"sAMAccountName",
                    @"distinguishedName",
                    @"manager",
                    @"directReports",
                    @"objectGUID",
                    @"mail",
                    @"proxyAddresses",
                    @"title",
                    @"department",
                    @"telephoneNumber",
                    @"homePhone",
                    @"physicalDeliveryOfficeName",
                    @"userPrincipalName",
                    @"displayName"
                };
                // m_iAD_PageSize is passed as the search page size. A null result ends the run
                // with false.
                results = adServer.QueryADUserObj(m_strADFilter,
                    properties, m_iAD_PageSize);
                if (results == null)
                {
                    adServer.Dispose();
                    return false;
                }

                // Declared outside the using statement because a using variable is read-only and
                // cannot be passed by ref to BulkInsert. The using block still disposes it.
                IAutoConn conn = m_dbConnPool.GetConnection();
                using (conn)
                {
                    foreach (SearchResult result in results)
                    {
                        ++iTotalCount;
                        // Counts every result, including invalid ones and ones whose analysis
                        // threw, so a batch may hold fewer user rows than the batch size.
                        ++iBatchCount; // for bulk insert

                        // A failure on one result is logged and the loop moves on to the next
                        // result. Any rows it had already added stay in the tables.
                        try
                        {
                            //Analyze every result to its object
                            ADUserInfo adUserInfo = AnalyzeUserObj(result.Properties, ref dtProxyMail, ref dtExtraInfo);

                            if (adUserInfo.IsValid)
                            {
                                CollectUserData(ref adUserInfo, ref dtAllUser);
                                m_log.DebugFormat("[ADUserSync]: AD User (Valid,   count={0}/{1}): {2}", ++iValidCount, iTotalCount, adUserInfo.AccountName);
                            }
                            else
                            {
                                m_log.WarnFormat("[ADUserSync]: AD User (Invalid, count={0}/{1}): {2}", ++iInvalidCount, iTotalCount, adUserInfo.AccountName);
                            }
                        }
                        catch(Exception e)
                        {
                            m_log.Error("[ADUserSync]: Error while collecting AD user data", e);
                        }

                        //Insert to DB by SQL bulk insert
                        if (iBatchCount == m_iBulkInsert_BatchSize)
                        {
                            // Domain, SAMAccountName will win the slot, but ManagerDN may lose slot.
                            // Overflow error will cause out of sync result.
                            RemoveIfOverflowColumnExist(ref dtAllUser, ref dtProxyMail, ref dtExtraInfo);

                            m_log.InfoFormat(@"[ADUserSync]: bluck insert -> iTotalCount={0}, iBatchCount={1}, BatchSize={2}, UserDataTableCount={3}",
                                iTotalCount,
                                iBatchCount,
                                m_iBulkInsert_BatchSize,
                                dtAllUser.Rows.Count);
                            BulkInsert(ref conn, ref dtAllUser, ref dtProxyMail, ref dtExtraInfo);
                            CleanDataTablesForNextRound(ref dtAllUser, ref dtProxyMail, ref dtExtraInfo);
                            iBatchCount = 0;

                            m_log.InfoFormat(@"[ADUserSync]: Reset iBatchCount to 0");
                        }
                    }

                    // Copies the last partial batch. This is skipped when the total is an exact
                    // multiple of the batch size, because those rows were already copied in the
                    // loop.
                    if (iBatchCount > 0)
                    {
                        RemoveIfOverflowColumnExist(ref dtAllUser, ref dtProxyMail, ref dtExtraInfo);

                        //Insert the user number of the last round
                        m_log.InfoFormat(@"[ADUserSync]: (FINAL) bluck insert -> " +
                            @"iTotalCount={0}, iBatchCount={1}, BatchSize={2}, UserDataTableCount={3}",
                            iTotalCount,
                            iBatchCount,
                            m_iBulkInsert_BatchSize,
                            dtAllUser.Rows.Count);
                        BulkInsert(ref conn, ref dtAllUser, ref dtProxyMail, ref dtExtraInfo);
                    } // if (iBatchCount > 0)
                    
                } //using (IAutoConn conn = m_dbConnPool.GetConnection())
            } //try
            catch (System.Exception ex)
            {
                m_log.Error("[ADUserSync]: " + ex.ToString());
                bRet = false;
            }
            finally
            {
                if (adServer != null)
                {
                    adServer.Dispose();
                }

                if (results != null)
                {
                    results.Dispose();
                }

                // Release data tables
                ResetDataTables(ref dtAllUser, ref dtProxyMail, ref dtExtraInfo);
            }

            // Runs only when the method did not return early inside the try.
            PrintOutStatisticsInfo(dStart, iTotalCount, iInvalidCount, iValidCount);

            return bRet;
        }
        
        /// <summary>
        /// Logs the start, end and elapsed time plus the counters. The times use "hh", a 12-hour
        /// clock. Only the span's Hours, Minutes and Seconds parts are printed, so a 26-hour run
        /// shows as 2:0:0. Results that threw during analysis are in the total but in neither the
        /// invalid nor the valid count.
        /// </summary>
        private void PrintOutStatisticsInfo(DateTime dStart, int iTotalCount, int iInvalidCount, int iValidCount)
        {
            m_log.Info("[ADUserSync]: AD Sync Statistics:\n");

            DateTime dEnd = DateTime.Now; //Get end time
            //Get Time span
            TimeSpan span = dEnd.Subtract(dStart);
            //Start:(hh:mm:ss), End:(hh:mm:ss), Span:(hh:mm:ss)
            String strTemp = String.Format("Start: ({0}), End: ({1}), Span: ({2}:{3}:{4})\n",
                        dStart.ToString(@"hh:mm:ss"),
                        dEnd.ToString(@"hh:mm:ss"),
                        span.Hours,
                        span.Minutes,
                        span.Seconds);
            m_log.Info(@"[ADUserSync]: " + strTemp);
            //Total count from AD: , (Invalid/Valid) = ()
            strTemp = String.Format(@"Total count from AD: {0}, (Invalid/Valid) = ({1}/{2})",
                iTotalCount,
                iInvalidCount,
                iValidCount);

            m_log.Info(@"[ADUserSync]: " + strTemp);
        }

        /// <summary>
        /// Records the run outcome on the ServerType 4 settings row. Success sets FailType 0 and
        /// LastUpdateTime to now; failure sets FailType 1 and leaves LastUpdateTime unchanged.
        /// IsTimeToRun selects any row with FailType above 0, so a failed run is retried at the
        /// next check. Errors here are only logged.
        /// </summary>
        private void UpdateServerSetting(bool bResult)
        {
            try
            {
                using (IAutoConn conn = m_dbConnPool.GetConnection())
                {
                    m_log.Debug(@"[ADUserSync]: Start to update server setting table.");

                    //e.x. UPDATE tb_ADServiceSetting SET FailType={0}, LastUpdateTime=GETDATE() WHERE ServerType=4
                    SqlCommand cmd = new SqlCommand();
                    // Only the two fixed fragments chosen by bResult are formatted in. For
                    // example, false yields "UPDATE tb_ADServiceSetting SET FailType=1  WHERE
                    // ServerType = 4".
                    cmd.CommandText = String.Format(@"UPDATE tb_ADServiceSetting SET FailType={0} {1} WHERE ServerType = 4",
                        bResult ? @"0" : @"1", 
                        bResult ? @", LastUpdateTime = GETDATE()" : string.Empty);
                    m_log.DebugFormat(@"ADServiceScheduler: SQL Cmd = {0}.", cmd.CommandText);
                    cmd.Connection = conn.SqlConn;
                    cmd.CommandType = CommandType.Text;

                    cmd.ExecuteNonQuery();
                }
            }
            catch (System.Exception ex)
            {
                m_log.Error(@"[ADUserSync]: UpdateServerSetting() failed! ", ex);
            }

            m_log.Debug(@"[ADUserSync]: End to update server setting table.");
        }

        /// <summary>
        /// Returns the first value as a string, or DBNull when the attribute is missing or empty,
        /// so DataRow columns receive NULL rather than an empty string.
        /// </summary>
        private object RetrievePropertyValue(ResultPropertyValueCollection rpvc)
        {
            if (rpvc != null && rpvc.Count > 0)
            {
                return rpvc[0].ToString();
            }
            else
            {
                return DBNull.Value;
            }
        }

        /// <summary>
        /// Returns true when an enabled ServerType 4 settings row is due, and copies its server,
        /// login and decrypted password into m_adConnectInfo, which must already exist. A row is
        /// due if the last run failed, if it never ran, or if IntervalInHours have passed since
        /// LastUpdateTime. With a 24-hour interval it is also due once the date has changed and the
        /// time of day has reached m_timeADSyncStart. Only the first matching row is used, and any
        /// error returns false.
        /// </summary>
        private bool IsTimeToRun()
        {
            SqlDataReader reader = null;
            SqlCommand cmd = null;
            bool bRet = false;

            try
            {
                using (IAutoConn conn = m_dbConnPool.GetConnection())
                {
                    //1) Do the job after a failed time. The failed mean we didn't update our local DB. So sync again and again. 
                    //2) IF (IntervalInHours is not 24 hr): work for every N hr.
                    //3) IF (IntervalInHours is 24 hr): work once a day.
                    //   3-1) Each day.
                    //   3-2) At the specific time.
                    string cmdString = @"SELECT ID, ServerURL, Username, Password, ServerType " +
                                                @"FROM tb_ADServiceSetting " +
                                                @"WHERE ServerType = 4 AND " +
                                                @"IsEnable = 1 AND " +
                                                @"(FailType > 0 OR " +
                                                @"LastUpdateTime IS NULL OR " + //1)
                                                @"(DATEADD(hh, IntervalInHours, LastUpdateTime) < GETDATE()) OR " + //2)
                                                //2 examples:
                                                //A) the count value of difference of days = 1 (cross one 00:00 AM)
                                                //B) within one day : the count value of difference of days = 0
                                                @"(IntervalInHours = 24 AND CONVERT(VARCHAR(10),GETDATE(),120) > CONVERT(VARCHAR(10),LastUpdateTime,120) AND " +
                                                @"CONVERT(VARCHAR(8),GETDATE(),108) >= (SELECT Value FROM tb_SystemConfiguration WHERE Name = 'm_timeADSyncStart'))) "; //3)
                    // Example of the 24-hour case: last run yesterday at 23:00, start value
                    // '02:00:00', now 02:30. Today's yyyy-mm-dd string sorts after yesterday's and
                    // '02:30:00' >= '02:00:00', so the row is due although 24 hours have not
                    // passed. Styles 120 and 108 give fixed-width strings, and the configured
                    // start must use the same hh:mi:ss form for the comparison to order correctly.
                    cmd = new SqlCommand(cmdString, conn.SqlConn);
                    reader = cmd.ExecuteReader();

                    // No rows means no setting is due, so m_adConnectInfo stays empty.
                    if (!reader.HasRows) // This may caused by time to sync
                    {
                        m_log.InfoFormat("[ADUserSync]: Do not need to sync AD user, return false");
                        return bRet;
                    }

                    if (reader.Read())
                    {
                        m_adConnectInfo.Address = reader["ServerURL"].ToString();
                        m_adConnectInfo.LoginID = reader["Username"].ToString();

                        //Decrypt password
                        string password = reader["Password"].ToString();

                        if (password != null)
                        {
                            EncryptDecrypt encryptDecrypt = new EncryptDecrypt();

                            m_adConnectInfo.Password = encryptDecrypt.NewDecryptStr(password);
                        }
                        else
                        {
                            m_adConnectInfo.Password = string.Empty;
                        }

                        bRet = true;
                    }
                    else
                    {
                        // Log message
                        m_log.Error(@"[ADUserSync]: read SqlDataReader error !");
                    }

                    reader.Close();
                }
            }
            catch (System.Exception ex)
            {
                m_log.ErrorFormat("[ADUserSync]: Query server list fail. Exception = {0}.", ex);
                return bRet;
            }

            // Only the address and login are logged here; the password is not.
            m_log.Info(@"[ADUserSync]:[m_adConnectInfo][Address]:" + m_adConnectInfo.Address);
            m_log.Info(@"[ADUserSync]:[m_adConnectInfo][LoginID]: " + m_adConnectInfo.LoginID);

            return bRet;
        }

        /// <summary>
        /// Inserts a journal row with the current time. iMsgType 0 writes the start marker, and any
        /// other value writes the end marker. The INSERT lists no columns, so it depends on the
        /// table's column order and count. Returns false on any database error; ScheduleDataSync
        /// abandons the run only when the start entry fails.
        /// </summary>
        private bool WriteToADSyncJournal(int iMsgType)
        {
            m_log.Info(@"[ADUserSync]: Write into journal");

            try
            {
                using (IAutoConn conn = m_dbConnPool.GetConnection())
                {
                    string strRow = string.Empty;

                    if (iMsgType == 0) //Start
                    {
                        strRow = @"INSERT INTO tb_AD_UserSyncJournal VALUES (GETDATE(), 2, '>> AD User Sync')";
                    }
                    else //End
                    {
                        strRow = @"INSERT INTO tb_AD_UserSyncJournal VALUES (GETDATE(), 2, '<< AD User Sync')";
                    }

                    using (SqlCommand jnCmd = new SqlCommand(strRow, conn.SqlConn))
                    {
                        jnCmd.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch (System.Exception ex)
            {
                m_log.Error($"[ADUserSync]: Write into journal failed !!\n{ex}");
                return false;
            }
        }
        #endregion

        #region public functions

        /// <summary>
        /// Entry point for each scheduled check. It returns false without touching the flag or the
        /// settings row when a run is already in progress, none is due, or the start journal entry
        /// fails. Otherwise it sets the flag, fixes the sizes and runs the worker only if it
        /// obtained both the in-use table and a non-empty filter. The end entry, the flag reset and
        /// UpdateServerSetting then run on every outcome, and a failure is recorded as FailType 1.
        /// </summary>
        public bool ScheduleDataSync()
        {
            bool bRet = false;
            DateTime timeSync = DateTime.Now;
            m_log.InfoFormat(@"[ADUserSync]: Enter ScheduleDataSync(), m_bSyncInProgress = {0}",
                m_bSyncInProgress.ToString());

            if (m_bSyncInProgress)
            {
                m_log.InfoFormat(@"[ADUserSync][check trigger]: Sync in progress, skip the request.");
                return bRet;
            }

            // IsTimeToRun writes into this object, so it must exist before that call.
            m_adConnectInfo = new ADConnectInfo();

            if (!IsTimeToRun())
            {
                return bRet;
            }

            if (!WriteToADSyncJournal(0)) // Start
            {
                return bRet;
            }

            m_log.Info(@"[ADUserSync]: Start to run AD user sync");
            // Lock this function, to prevent reentrance.
            m_bSyncInProgress = true;

            // Results per bulk-copy round, SqlBulkCopy timeout in seconds, and AD search page
            // size. The 10000 here is separate from the 1000-row BatchSize that each SqlBulkCopy
            // uses within one round.
            m_iBulkInsert_BatchSize = 10000;
            m_iBulkInsert_Timeout = 60;
            m_iAD_PageSize = 1000;

            try
            {
                // When this fails, bRet stays false and the run is recorded as failed.
                if (GetTableInUse())
                {
                    m_strADFilter = GetADFilterString();
                
                    m_log.InfoFormat(@"[ADUserSync]: m_strADFilter = {0}", m_strADFilter);

                    // Reached when the filter file has no usable line or could not be read.
                    if (m_strADFilter == null || m_strADFilter == string.Empty)
                    {
                        m_log.Error(@"[ADUserSync]: Incorrect AD filter string !!!");
                    }
                    else
                    {
                        bRet = ADSyncWorker();

                        if (bRet)
                        {
                            m_log.Info(@"[ADUserSync]: ADSyncWorker successfully");
                        }
                        else
                        {
                            m_log.Error(@"[ADUserSync]: ADSyncWorker failed !!!");
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                m_log.Error($"{e}");
                bRet = false;
            }

            WriteToADSyncJournal(1); // End

            // Cleared only here. The steps between setting and clearing either catch their own
            // exceptions or run inside the try above, so every path that set the flag reaches this
            // line.
            m_bSyncInProgress = false;
            UpdateServerSetting(bRet);

            return bRet;
        }
        #endregion
    }
}
