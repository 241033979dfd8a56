/*
 * Copies Active Directory groups into one of two alternating SQL Server tables and then merges
 * them with a stored procedure. It runs only when the schedule allows and no sync is already in
 * progress. ScheduleDataSync checks the guard and the schedule, reads which table is in use and
 * which LDAP filter applies, then calls ADSyncAllWorker. For every server in the forest,
 * ADSyncOneWorker pages the query results, validates each group and bulk-copies the rows in
 * batches into the table that is not in use. If at least one server succeeds, merge_tb_AD_Group
 * calls sp_AD_SyncScheduleGroupList with the two table letters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.DirectoryServices;

using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices;

using log4net;


namespace AlmeZo.CALLEDOR.LogProcessor.OfflineBatch
{
    class ADGroupSyncScheduler : BaseADSync
    {
        #region private member
        private static ILog m_log = LogManager.GetLogger(typeof(ADGroupSyncScheduler));
        /// <summary>
        /// ScheduleDataSync sets this before the workers run, and every ADSyncOneWorker call uses
        /// it as the query filter.
        /// </summary>
        private string m_strADFilter = String.Empty;
        #endregion

        #region Static Member Area
        #region Stored Procedure Input key
        internal struct SPInputKeys
        {
            internal static readonly string sp_AD_SyncScheduleGroupList = "sp_AD_SyncScheduleGroupList";
            internal static readonly string Source = "@Source";
            internal static readonly string Destination = "@Destination";
        }
        #endregion

        #region Active Directory Keys
        internal struct ADPropertyKeyStruct
        {
            internal static readonly string objectGUID = "objectGUID";
            internal static readonly string cn = "cn";
            internal static readonly string distinguishedName = "distinguishedName";
        }
        #endregion

        #region Table tb_AD_Group
        internal struct tb_AD_Group_schema
        {
            /// <summary>
            /// The table letter "A" or "B" is appended to this prefix to pick the destination
            /// table.
            /// </summary>
            internal static readonly string dbo_tb_AD_Group = "dbo.tb_AD_Group_";
            internal static readonly string GUID = "GUID";
            internal static readonly string Name = "Name";
            internal static readonly string DN = "DN";
            internal static readonly string Domain = "Domain";
        };
        
        /// <summary>
        /// Holds one group's attributes as read by AnalyzeResult. bValid is true only when all
        /// three attributes were present.
        /// </summary>
        internal struct ADProperty
        {
            internal bool bValid;
            internal string objectGUID;
            internal string cn;
            internal string dn;
        }

        /// <summary>
        /// This default is used when the configured filter under AD_QUERY_STRING_KEY comes back
        /// empty.
        /// </summary>
        private const string DEFAULT_AD_QUERY_STRING = "(&(objectCategory=group))";
        private const string AD_QUERY_STRING_KEY = "ADSyncGroupList";
        #endregion
        #endregion

        #region Public Method
        /// <summary>
        /// Both the in-progress check and the not-due check return false before
        /// UpdateServerSetting, so only attempted runs are recorded, whether they succeed or fail.
        /// The result is true only when at least one server and the merge succeeded.
        /// </summary>
        public override bool ScheduleDataSync()
        {
            bool ret = false;
            DateTime now = DateTime.Now;
            m_log.InfoFormat("[ADGroupSync]: Enter ScheduleDataSync(), m_bSyncInProgress = {0}", m_bSyncInProgress.ToString());
            // A second call made while a sync is running is skipped, not queued.
            if (m_bSyncInProgress == true)
            {
                m_log.InfoFormat("[ADGroupSync][check trigger]: Sync in progress, skip the request.");
                return ret;
            }

            //only run AD Group sync when reach the scheduler.
            if(!IsTimeToRun(EnumServerType.ADGroup))
            {
                return ret;
            }

            #region main flow
            m_log.Info("[ADGroupSync]: Start to run AD Group sync");
            m_bSyncInProgress = true;
            // These values are fixed for every run: the number of AD results per bulk-copy batch,
            // the bulk copy timeout in seconds, and the page size for the AD query.
            m_iBulkInsert_BatchSize = 10000;
            m_iBulkInsert_Timeout = 60;
            m_iAD_PageSize = 1000;

            try
            {
                // If the in-use table cannot be determined, nothing is synced and ret stays false.
                if (GetTableInUse() == true)
                {
                    m_strADFilter = GetADGroupFilterString();
                    m_log.InfoFormat("[ADGroupSync]: m_strADFilter = {0}", m_strADFilter);
                    // A null filter can arrive here, because GetADGroupFilterString only replaces
                    // an empty string with the default.
                    if (m_strADFilter == null || m_strADFilter == string.Empty)
                    {
                        m_log.Error("[ADGroupSync]: Incorrect AD filter string !!!");
                    }
                    else
                    {
                        ret = ADSyncAllWorker();

                        if (ret)
                        {
                            m_log.Info("[ADGroupSync]: ADSyncWorker successfully");
                        }
                        else
                        {
                            m_log.Error("[ADGroupSync]: ADSyncWorker failed !!!");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
                ret = false;
            }
            // The flag is cleared after the catch so that an exception does not leave the guard
            // set and block later runs.
            m_bSyncInProgress = false;
            #endregion

            UpdateServerSetting(ret, EnumServerType.ADGroup);

            return ret;
        }
        #endregion

        #region private Method
        /// <summary>
        /// With no connection entries configured, this returns false without querying anything.
        /// Each server is tried even after others fail. The merge runs once, after the loop, and
        /// only if at least one server returned true; its result becomes the method's result. For
        /// example, three servers returning true, false and false give one success, so the merge
        /// runs.
        /// </summary>
        private bool ADSyncAllWorker() /* return true => at least one ADWorker has run successfully*/
        {
            bool ret = false;
            if (0 < m_adConnectInfoDic.Count)
            {
                ADForestAdapter afAdapter = new ADForestAdapter(m_adConnectInfoDic);
                List<Dictionary<string, string>> lADServers = afAdapter.GetAllServersInForest();
                m_log.InfoFormat("[ADGroupSync]ADSyncAllWorker: Active AD server count: {0}", lADServers.Count);
                int iCountOfWorkerSuccess = 0;
                foreach (Dictionary<string, string> adServer in lADServers)
                {
                    #region ADTreeWorker
                    ADConnectInfo adConnectInfo = new ADConnectInfo(adServer);
                    ret = ADSyncOneWorker(adConnectInfo);
                    m_log.InfoFormat("[ADGroupSync]ADSyncAllWorker: Finish running ADSyncOneWorker(ADConnectInfo.Address={0}) Return {1}", adConnectInfo.Address, ret);
                    #endregion

                    if (ret == true)
                    {
                        iCountOfWorkerSuccess++;
                    }
                }
                if (iCountOfWorkerSuccess > 0)
                {
                    ret = merge_tb_AD_Group();
                }
                else
                {
                    ret = false;
                }
            }

            return ret;
        }

        // return false if any unexpected situation occured
        private bool ADSyncOneWorker(ADConnectInfo adConnectInfo) 
        {
            #region check
            m_log.Debug("[ADGroupSync] Enter ADSyncOneWorker >>>");
            #endregion

            // ret stays true unless an exception is caught. The early returns give false when the
            // NetBIOS name collection fails or the query returns null, and those paths skip the
            // statistics logged below.
            bool ret = true;
            ADServerWrapper adWrapper = null;
            SearchResultCollection rsc = null;
            DataTable dt_v_AD_Group = null;
            
            DateTime begin = System.DateTime.Now;

            // iTotalCount_AD_Group counts every search result from this server, valid or not.
            // iTotalCount counts results since the last bulk copy and decides whether a final copy
            // is needed.
            int iTotalCount_AD_Group = 0;
            int iTotalCount = 0;
            int iUserAvailableCount = 0;
            int iInvalidCount = 0;

            InitialDataTables(ref dt_v_AD_Group);

            try
            {
                adWrapper = new ADServerWrapper(adConnectInfo.Address, adConnectInfo.LoginID, adConnectInfo.Password);
                #region get NetBiosName
                if (adWrapper.CollectDomainName2NetBiosName() == false)
                {
                    adWrapper.Dispose();
                    return false;
                }
                #endregion
                #region query domain
                string[] aryADAttributesWantList = {ADPropertyKeyStruct.objectGUID, 
                                                    ADPropertyKeyStruct.cn, 
                                                    ADPropertyKeyStruct.distinguishedName};

                rsc = adWrapper.QueryADUserObj(m_strADFilter, aryADAttributesWantList, m_iAD_PageSize);

                if (rsc == null)
                {
                    adWrapper.Dispose();
                    return false;
                }
                #endregion
                #region sync the result to database       
                IAutoConn autoConn;
                // One pooled connection carries the journal entries and every bulk copy for this
                // server, and it is disposed when the block ends.
                using (autoConn = m_dbConnPool.GetConnection())
                {
                    WriteJorunalToDatabase(ref autoConn, (int)EnumJournalCategory.ADSync, ">> start to sync groups from AD");

                    foreach (SearchResult rs in rsc)
                    {
                        iTotalCount_AD_Group++;
                        iTotalCount++;

                        #region Check & Insert
                        ADProperty prop = AnalyzeResult(rs.Properties);
                        if (prop.bValid == true)
                        {
                            iUserAvailableCount++;
                            #region v_AD_Group
                            DataRow row_AD_Group = dt_v_AD_Group.NewRow();
                            row_AD_Group[tb_AD_Group_schema.GUID] = prop.objectGUID;
                            row_AD_Group[tb_AD_Group_schema.Name] = prop.cn;
                            row_AD_Group[tb_AD_Group_schema.DN] = prop.dn;
                            row_AD_Group[tb_AD_Group_schema.Domain] = adConnectInfo.Address;
                            dt_v_AD_Group.Rows.Add(row_AD_Group);
                            #endregion //v_AD_Group
                        }
                        else
                        {
                            m_log.WarnFormat("[ADGroupSync]: AD GroupList (Invalid,   count={0}/{1})", ++iInvalidCount, iTotalCount_AD_Group);
                        }
                        #endregion

                        #region Batch Insert
                        // The batch trigger counts invalid results too, so a batch may hold fewer
                        // rows than the batch size. With a batch size of 10000 and 25000 results,
                        // copies run at the 10000th and 20000th results and the final copy takes
                        // the remaining 5000. With exactly 20000 results, iTotalCount is 0 after
                        // the loop and no final copy runs.
                        if (iTotalCount_AD_Group % m_iBulkInsert_BatchSize == 0) // we reach batchsize
                        {
                            RemoveIfOverflowIn_AD_Group(ref dt_v_AD_Group);

                            m_log.InfoFormat("[ADGroupSync]: bluck insert -> iTotalCount={0}, iBatchCount={1}, BatchSize={2}, DataTableCount={3}",
                                                        iTotalCount_AD_Group, iTotalCount, m_iBulkInsert_BatchSize, dt_v_AD_Group.Rows.Count);
                            BulkInsert(ref autoConn,
                                                  ref dt_v_AD_Group);

                            // Rows already copied must be dropped before the next batch, otherwise
                            // they would be copied again.
                            CleanDataTablesForNextRound(ref dt_v_AD_Group);

                            // reset iTotalCount
                            iTotalCount = 0;
                            m_log.InfoFormat("[ADGroupSync]: Reset iBatchCount to 0");
                        }
                        #endregion
                    }
                    // if still data left, INSERT IT!
                    if (iTotalCount > 0)
                    {
                        RemoveIfOverflowIn_AD_Group(ref dt_v_AD_Group);

                        m_log.InfoFormat("[ADGroupSync]: (FINAL) bluck insert -> iTotalCount={0}, iBatchCount={1}, BatchSize={2}, UserDataTableCount={3}",
                                                            iTotalCount_AD_Group, iTotalCount, m_iBulkInsert_BatchSize, dt_v_AD_Group.Rows.Count);
                        BulkInsert(ref autoConn, ref dt_v_AD_Group);
                    }
                    #endregion

                    WriteJorunalToDatabase(ref autoConn, (int)EnumJournalCategory.ADSync, "<< end of syncing AD groups");
                }
            }
            catch (Exception e)
            {
                m_log.Error("[ADGroupSync]: " + e.ToString());
                ret = false;
            }
            finally
            {
                #region release
                if (adWrapper != null) adWrapper.Dispose();
                if (rsc != null) rsc.Dispose();
                ResetDataTable(ref dt_v_AD_Group);
                #endregion
            }
            #region Collect Infomation
            PrintOutStatisticsInfo(begin,
                                   iTotalCount_AD_Group,
                                   iUserAvailableCount,
                                   iInvalidCount);
            #endregion

            #region check
            m_log.DebugFormat("[ADGroupSync] Leave ADSyncOneWorker Return {0} <<<", ret);
            #endregion 
            return ret;
        }

        private string GetADGroupFilterString()
        {
            string strADFilter = string.Empty;
            // Only an empty result from GetADFilterString falls back to the default; a null result
            // is returned as null.
            string strADFilter_temp = GetADFilterString(AD_QUERY_STRING_KEY);

            if (string.Empty != strADFilter_temp)
            {
                strADFilter = strADFilter_temp;
            }
            else
            {
                strADFilter = DEFAULT_AD_QUERY_STRING;
            }
            return strADFilter;
        }

        private void InitialDataTables(ref DataTable t_dt_v_AD_Group)
        {
            // Builds the four string columns only when no table exists, so calling it on an
            // existing table leaves that table's rows intact. CleanDataTablesForNextRound
            // therefore gets a fresh table only if ResetDataTable leaves the reference null.
            if (t_dt_v_AD_Group == null)
            {
                // dt_v_AD_Group
                t_dt_v_AD_Group = new DataTable();
                t_dt_v_AD_Group.Columns.Add(tb_AD_Group_schema.GUID, typeof(string));
                t_dt_v_AD_Group.Columns.Add(tb_AD_Group_schema.Name, typeof(string));
                t_dt_v_AD_Group.Columns.Add(tb_AD_Group_schema.DN, typeof(string));            
                t_dt_v_AD_Group.Columns.Add(tb_AD_Group_schema.Domain, typeof(string));
            }
        }

        private void RemoveIfOverflowIn_AD_Group(ref DataTable t_dt_v_AD_Group)
        {
            bool bNoAbnormalData = true;
            // Walks from the last row down so that removing a row does not shift rows not yet
            // checked. A row is dropped, not truncated, when its GUID exceeds 36 characters, its
            // Name 256 or its DN 1024. Each row is logged once, for the first limit it breaks.
            for (int iRow = t_dt_v_AD_Group.Rows.Count - 1; iRow >= 0; iRow--)
            {
                DataRow rowRemove = t_dt_v_AD_Group.Rows[iRow];

                if (rowRemove[tb_AD_Group_schema.GUID].ToString().Length > 36)
                {
                    bNoAbnormalData = false;
                    m_log.ErrorFormat("[ADGroupSync]: {0} > 36, tb_AD_Group_schema.GUID: {1}", rowRemove[tb_AD_Group_schema.GUID].ToString().Length, rowRemove[tb_AD_Group_schema.GUID].ToString());
                    t_dt_v_AD_Group.Rows.Remove(rowRemove);
                }
                else if (rowRemove[tb_AD_Group_schema.Name].ToString().Length > 256)
                {
                    bNoAbnormalData = false;
                    m_log.ErrorFormat("[ADGroupSync]: {0} > 256, tb_AD_Group_schema.Name: {1}", rowRemove[tb_AD_Group_schema.Name].ToString().Length, rowRemove[tb_AD_Group_schema.Name].ToString());
                    t_dt_v_AD_Group.Rows.Remove(rowRemove);
                }
                else if (rowRemove[tb_AD_Group_schema.DN].ToString().Length > 1024)
                {
                    bNoAbnormalData = false;
                    m_log.ErrorFormat("[ADGroupSync]: {0} > 1024, tb_AD_Group_schema.DN: {1}", rowRemove[tb_AD_Group_schema.DN].ToString().Length, rowRemove[tb_AD_Group_schema.DN].ToString());
                    t_dt_v_AD_Group.Rows.Remove(rowRemove);
                }
            }

            if (bNoAbnormalData)
            {
                m_log.Info("no abnormal data in tb_AD_Group");
            }
        }

        private ADProperty AnalyzeResult(ResultPropertyCollection rprops)
        {
            // Attributes are checked in the order GUID, cn, distinguishedName. The first missing
            // one returns with bValid false and the later fields unset.
            ADProperty column = default(ADProperty);
            column.bValid = false;

            #region column.objectGUID
            if (rprops[ADPropertyKeyStruct.objectGUID] != null &&
                    rprops[ADPropertyKeyStruct.objectGUID].Count > 0)
            {
                // objectGUID arrives as a byte array; Guid formats it in the hyphenated
                // 36-character form, which is then upper-cased.
                Guid objGUID = new Guid((byte[])rprops[ADPropertyKeyStruct.objectGUID][0]);
                column.objectGUID = objGUID.ToString().ToUpper();
            }
            else
            {
                m_log.Error("[ADGroupSync]:No value with ADPropertyStruct.objectGUID attribute!");
                return column;
            }
            #endregion
            #region column.cn
            if (rprops[ADPropertyKeyStruct.cn] != null &&
                rprops[ADPropertyKeyStruct.cn].Count > 0)
            {
                column.cn = rprops[ADPropertyKeyStruct.cn][0].ToString();
            }
            else
            {
                m_log.Error("[ADGroupSync]:No value with ADPropertyStruct.cn attribute!");
                return column;
            }
            #endregion
            #region column.dn
            if (rprops[ADPropertyKeyStruct.distinguishedName] != null && rprops[ADPropertyKeyStruct.distinguishedName].Count > 0)
            {
                column.dn = rprops[ADPropertyKeyStruct.distinguishedName][0].ToString();
            }
            else
            {
                m_log.Error("[ADGroupSync]:No value with ADPropertyStruct.distinguishedName attribute!");
                return column;
            }
            #endregion
            column.bValid = true;
            return column;
        }

        /// <summary>
        /// Rows go to the table whose letter differs from m_ADTableInUse: "A" in use gives
        /// dbo.tb_AD_Group_B, and any other value gives dbo.tb_AD_Group_A. SqlBulkCopy sends rows
        /// to the server in batches of 1000. m_iBulkInsert_BatchSize only sets how many results
        /// accumulate before this method is called.
        /// </summary>
        private void BulkInsert(ref IAutoConn conn, ref DataTable dt_v_AD_Group)
        {
            m_log.Info("[ADGroupSync]: insert data of dbo.tb_AD_Group");
            using (SqlBulkCopy bulkCopy = new SqlBulkCopy(conn.SqlConn))
            {
                bulkCopy.BatchSize = 1000;
                bulkCopy.BulkCopyTimeout = m_iBulkInsert_Timeout;
                if (m_ADTableInUse == "A")
                {
                    bulkCopy.DestinationTableName = tb_AD_Group_schema.dbo_tb_AD_Group + "B";
                }
                else
                {
                    bulkCopy.DestinationTableName = tb_AD_Group_schema.dbo_tb_AD_Group + "A";
                }
                // Columns are mapped by name, so the DataTable column names must match the
                // destination table's columns.
                bulkCopy.ColumnMappings.Add(tb_AD_Group_schema.GUID, tb_AD_Group_schema.GUID);
                bulkCopy.ColumnMappings.Add(tb_AD_Group_schema.Name, tb_AD_Group_schema.Name);
                bulkCopy.ColumnMappings.Add(tb_AD_Group_schema.DN, tb_AD_Group_schema.DN);
                bulkCopy.ColumnMappings.Add(tb_AD_Group_schema.Domain, tb_AD_Group_schema.Domain);
                bulkCopy.WriteToServer(dt_v_AD_Group);
            }
        }

        private void CleanDataTablesForNextRound(ref DataTable dt_v_AD_Group)
        {
            ResetDataTable(ref dt_v_AD_Group);
            InitialDataTables(ref dt_v_AD_Group);
        }

        /// <summary>
        /// Any value other than "A" is treated as B being in use, the same choice BulkInsert makes.
        /// </summary>
        private void checkABTable(ref string src,ref string des)
        {
            if ("A" == m_ADTableInUse)
            {
                src = "A";
                des = "B";
            }
            else
            {
                src = "B";
                des = "A";
            }
        }

        /// <summary>
        /// Source is the in-use letter and Destination is the other one, which is the table
        /// BulkInsert just filled. Any exception from the call is logged and gives false.
        /// </summary>
        private bool merge_tb_AD_Group()
        {
            bool ret = false;
            string src = string.Empty;
            string des = string.Empty;

            m_log.Info("[ADGroupSync]: Start to merge_tb_AD_Group");
            checkABTable(ref src, ref des);

            try
            {
                using (IAutoConn autoConn = m_dbConnPool.GetConnection())
                {
                    SqlCommand cmd = new SqlCommand(SPInputKeys.sp_AD_SyncScheduleGroupList, autoConn.SqlConn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Parameters.Add(SPInputKeys.Source, SqlDbType.Char).Value = src;
                    cmd.Parameters.Add(SPInputKeys.Destination, SqlDbType.Char).Value = des;

                    cmd.ExecuteNonQuery();
                    m_log.InfoFormat("[ADGroupSync]: Finish sp_AD_SyncScheduleGroupList from {0} to {1}", src, des);
                }

                ret = true;
            }
            catch (Exception ex)
            {
                m_log.Error("[ADGroupSync]: Call sp_AD_SyncScheduleGroupList failed !!\n" + ex.ToString());
                ret = false;
            }
            return ret;
        }
        #endregion
    }
}
