/*
 * Rebuilds a table of group-to-user membership pairs from Active Directory on a schedule.
 * ScheduleDataSync decides whether a run may start, sets the batch sizes and checks for a usable
 * AD filter, then hands off to ADSyncWorker. ADSyncWorker first loads the scheduled groups from a
 * stored procedure, keyed by domain and then by group GUID. It then walks each group's nested
 * groups recursively, collecting the objectGUID of every user reached, with each user counted once
 * per scheduled group. Finally it bulk-copies the pairs in batches into one of two alternating
 * tables, chosen from m_ADTableInUse. The in-progress flag, connection pool, AD connection
 * settings and table selector are inherited from BaseADSync rather than declared here.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.DirectoryServices;
using System.Collections.Generic;
using log4net;
using Microsoft.Win32;

using AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices;
using AlmeZo.CALLEDOR.Utilities.DB;

namespace AlmeZo.CALLEDOR.LogProcessor.OfflineBatch
{
    class ADGroupMembersSyncScheduler : BaseADSync
    {
        static ILog m_log = LogManager.GetLogger(typeof(ADGroupMembersSyncScheduler));

        #region AD Sync related structure & define

        internal struct SPInputKeys
        {
            internal static readonly string sp_AD_QueryScheduleGroupList = "sp_AD_QueryScheduleGroupList";
        }

        /// <summary>
        /// Column names read from each row of the sp_AD_QueryScheduleGroupList result.
        /// </summary>
        internal struct SPOutputKeys
        {
            internal static readonly string DN = "DN";
            internal static readonly string GUID = "GUID";
            internal static readonly string Domain = "Domain";
        }

        /// <summary>
        /// LDAP attributes requested from AD. AnalyzeResult reads them back by the same names.
        /// </summary>
        internal struct ADPropertyKeyStruct
        {
            internal static readonly string objectGUID = "objectGUID";
            internal static readonly string distinguishedName = "distinguishedName";
        }

        internal struct tb_AD_GroupMember_schema
        {
            /// <summary>
            /// Prefix only. BulkInsert appends "A" or "B" to form the destination table name.
            /// </summary>
            internal static readonly string dbo_tb_AD_GroupMember = "dbo.tb_AD_GroupMember_";

            internal static readonly string GroupGUID = "GroupGuid";
            internal static readonly string UserGUID = "UserGuid";
        }

        /// <summary>
        /// Used only when no filter is configured under AD_QUERY_STRING_KEY. The {0} placeholder
        /// takes an escaped DN.
        /// </summary>
        private const string DEFAULT_AD_QUERY_STRING = "(&(objectClass=user)(memberof:1.2.840.113556.1.4.1941:={0}))";
        /// <summary>
        /// Matches only the direct child groups of {0}. Deeper levels come from
        /// callFromADRecursively calling itself with each child's DN.
        /// </summary>
        private const string DEFAULT_AD_QUERY_STRING_GROUP_RECURSIVELY = "(&(objectClass=group)(memberof={0}))";
        /// <summary>
        /// Matches only users that are direct members of {0}. Users in nested groups are found when
        /// the recursion reaches their group.
        /// </summary>
        private const string DEFAULT_AD_QUERY_STRING_USER_RECURSIVELY = "(&(objectClass=user)(memberof={0}))";

        /// <summary>
        /// Filled by AnalyzeResult. bValid stays false unless objectGUID, and dn when it was
        /// requested, were both read.
        /// </summary>
        internal struct ADProperty
        {
            internal bool bValid;
            internal string objectGUID;
            internal string dn;
            internal Guid guid;
        }

        private const string AD_QUERY_STRING_KEY = "ADSyncGroupMember";

        /// <summary>
        /// Set on each run by ScheduleDataSync from GetADGroupMembersFilterString.
        /// composeFilterwithDN formats DNs into it.
        /// </summary>
        private string m_strADFilter = string.Empty;

        #region structure definition

        /// <summary>
        /// One output row: the scheduled top-level group's GUID and a user GUID as an uppercase
        /// string.
        /// </summary>
        private struct ADGroupMemberInfo
        {
            internal string groupguid;
            internal string userguid;
        }

        #endregion

        #endregion

        #region ADSyncScheduled_Property
        /// <summary>
        /// Returns false without touching the server setting when a run is already active or
        /// IsTimeToRun says no. In every other case it records the outcome through
        /// UpdateServerSetting. A false GetTableInUse, an empty filter and a caught exception are
        /// all recorded as failure.
        /// </summary>
        public override bool ScheduleDataSync()
        {
            bool bInProgress = false;
            m_log.InfoFormat("[ADGroupMembersSync]: Enter ScheduleDataSync(), m_bSyncInProgress = {0}", m_bSyncInProgress.ToString());
            if (m_bSyncInProgress)
            {
                m_log.InfoFormat("[ADGroupMembersSync][check trigger]: Sync in progress, skip the request.");
                return bInProgress;
            }
            else
            {
                if (!IsTimeToRun(EnumServerType.ADGroupMember))
                {
                    return bInProgress;
                }
                else
                {
                    m_log.Info("[ADGroupMembersSync]: Start to run AD user sync");
                }
            }

            // The flag is set before the try and cleared after the catch. A new request that
            // arrives during the run is therefore skipped, and an exception cannot leave the flag
            // stuck at true.
            m_bSyncInProgress = true;
            m_iBulkInsert_BatchSize = 10000;
            m_iBulkInsert_Timeout = 60;
            m_iAD_PageSize = 1000;

            try
            {
                if (GetTableInUse())
                {
                    m_strADFilter = GetADGroupMembersFilterString();
                    m_log.InfoFormat("[ADGroupMembersSync]: m_strADFilter = {0}", m_strADFilter);

                    // GetADGroupMembersFilterString can return null if GetADFilterString does,
                    // because only string.Empty triggers the fallback. This check guards against
                    // both null and empty.
                    if (m_strADFilter == null || m_strADFilter == string.Empty)
                    {
                        m_log.Error("[ADGroupMembersSync]: Incorrect AD filter string !!!");
                    }
                    else
                    {
                        bInProgress = ADSyncWorker();
                        if (bInProgress)
                        {
                            m_log.Info("[ADGroupMembersSync]: ADSyncWorker successfully");
                        }
                        else
                        {
                            m_log.Error("[ADGroupMembersSync]: ADSyncWorker failed !!!");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
                bInProgress = false;
            }

            // The flag is cleared before UpdateServerSetting, so the outcome is stored only after
            // the run is marked finished.
            m_bSyncInProgress = false;
            UpdateServerSetting(bInProgress, EnumServerType.ADGroupMember);

            return bInProgress;
        }

        /// <summary>
        /// The whole AD walk finishes in memory before a database connection is taken. Rows are
        /// then flushed every m_iBulkInsert_BatchSize entries. Any exception is logged and turns
        /// the result to false. Batches already written by BulkInsert before the failure are not
        /// undone by this method.
        /// </summary>
        bool ADSyncWorker()
        {
            bool bSuccess = true;

            //create data table to save ad user list before bulkinsert
            DataTable dt_v_AD_GroupMember = null;

            DateTime dtNow = DateTime.Now;
            int iBatchCounts = 0;
            int iTotalCounts = 0;
            int iTooLongUserPrincipalNameCounts = 0;
            int iTooLongADSyncAttributesCounts = 0;

            InitialDataTables(ref dt_v_AD_GroupMember);
            try
            {
                try
                {
                    Dictionary<string, Dictionary<string, string>> needSyncDic_groupguid_dn = getNeedSyncGroupListByDomain();
                    // Every pair is held in this list at once, so memory grows with the total
                    // number of group-user pairs across all scheduled groups.
                    List<ADGroupMemberInfo> ADGroupMemberlist = getADGroupMemberInfoDataTableFromADRecursively(needSyncDic_groupguid_dn);


                    IAutoConn conn = m_dbConnPool.GetConnection();
                    using (conn)
                    {
                        WriteJorunalToDatabase(ref conn, (int)enumDBLogCode.JournalCode, ">> start to sync group members from AD");

                        foreach (var item in ADGroupMemberlist)
                        {
                            iTotalCounts++;
                            iBatchCounts++;
                            DataRow dr = dt_v_AD_GroupMember.NewRow();
                            dr[tb_AD_GroupMember_schema.GroupGUID] = item.groupguid;
                            dr[tb_AD_GroupMember_schema.UserGUID] = item.userguid;
                            dt_v_AD_GroupMember.Rows.Add(dr);

                            // iBatchCounts is reset after each flush, so the modulo acts as an
                            // equality test. With 25000 pairs and a batch size of 10000, flushes
                            // happen at 10000 and 20000, and the remaining 5000 are written after
                            // the loop.
                            if (iBatchCounts % m_iBulkInsert_BatchSize == 0)
                            {
                                m_log.InfoFormat("[ADGroupMembersSync]: bluck insert -> iTotalCount={0}, iBatchCount={1}, BatchSize={2}, DataTableCount={3}",
                                    iTotalCounts, iBatchCounts, m_iBulkInsert_BatchSize, dt_v_AD_GroupMember.Rows.Count);

                                BulkInsert(ref conn, ref dt_v_AD_GroupMember);
                                CleanDataTablesForNextRound(ref dt_v_AD_GroupMember);

                                iBatchCounts = 0;
                                m_log.InfoFormat("[ADGroupMembersSync]: Reset iBatchCount to 0");
                            }
                        }

                        // Writes the remainder. When the list is empty or an exact multiple of the
                        // batch size, this block is skipped.
                        if (iBatchCounts > 0)
                        {
                            m_log.InfoFormat("[ADGroupMembersSync]: (FINAL) bluck insert -> iTotalCount={0}, iBatchCount={1}, BatchSize={2}, UserDataTableCount={3}",
                                iTotalCounts, iBatchCounts, m_iBulkInsert_BatchSize, dt_v_AD_GroupMember.Rows.Count);
                            BulkInsert(ref conn, ref dt_v_AD_GroupMember);
                        }

                        WriteJorunalToDatabase(ref conn, (int)enumDBLogCode.JournalCode, ">> End of syncing group members");
                    }
                }
                catch (Exception e)
                {
                    // Errors from the group lookup, the AD walk or the bulk copy all end here.
                    // They are logged and reported as false rather than rethrown.
                    m_log.Error("[ADGroupMembersSync]: " + e.ToString());
                    bSuccess = false;
                }
            }
            finally
            {
                // InitialDataTables only builds a new table when the reference is null, so the
                // table is reset here whether or not the sync succeeded.
                ResetDataTable(ref dt_v_AD_GroupMember);
            }

            PrintOutStatisticsInfo(dtNow, iTotalCounts, iTooLongUserPrincipalNameCounts, iTooLongADSyncAttributesCounts);
            return bSuccess;
        }


        /// <summary>
        /// Prefers the filter configured under "ADSyncGroupMember". Only an exactly empty
        /// configured value falls back to DEFAULT_AD_QUERY_STRING.
        /// </summary>
        private string GetADGroupMembersFilterString()
        {
            string strFilter = string.Empty;
            string strQueryString = GetADFilterString(AD_QUERY_STRING_KEY);

            if (string.Empty != strQueryString)
            {
                strFilter = strQueryString;
            }
            else
            {
                strFilter = DEFAULT_AD_QUERY_STRING;
            }

            return strFilter;
        }

        /// <summary>
        /// Does nothing when the reference is already non-null. CleanDataTablesForNextRound
        /// therefore gets a fresh two-column string table only if ResetDataTable left the reference
        /// null.
        /// </summary>
        private void InitialDataTables(ref DataTable t_dt_v_AD_GroupMember)
        {
            if (t_dt_v_AD_GroupMember == null)
            {
                t_dt_v_AD_GroupMember = new DataTable();
                t_dt_v_AD_GroupMember.Columns.Add(tb_AD_GroupMember_schema.GroupGUID, typeof(string));
                t_dt_v_AD_GroupMember.Columns.Add(tb_AD_GroupMember_schema.UserGUID, typeof(string));
            }
        }


        /// <summary>
        /// Accepts lengths 1 to 36. Guid.ToString() in its default hyphenated form is always 36
        /// characters, so the GUIDs built in AnalyzeResult pass.
        /// </summary>
        bool check_userguid_IfOverflowIn_AD_GroupMember(string userguid)
        {
            bool bResult = false;
            if (userguid.Length <= 36 && userguid.Length > 0)
            {
                bResult = true;
            }

            return bResult;
        }

        #endregion

        /// <summary>
        /// Turns one search result into an ADProperty. objectGUID is always required;
        /// distinguishedName is required only when bCheckDN is true. Group lookups pass true
        /// because the DN drives the next recursion level, while user lookups pass false.
        /// </summary>
        ADProperty AnalyzeResult(ResultPropertyCollection rprops, bool bCheckDN)
        {
            ADProperty adp = new ADProperty();
            adp.bValid = false;

            if (rprops[ADPropertyKeyStruct.objectGUID] != null && rprops[ADPropertyKeyStruct.objectGUID].Count > 0)
            {
                // objectGUID comes back as a byte array. The Guid constructor needs exactly 16
                // bytes and throws otherwise, and that exception propagates to the caller.
                Guid guidObjectGUID = new Guid((Byte[])rprops[ADPropertyKeyStruct.objectGUID][0]);
                string strObjectGUID = guidObjectGUID.ToString().ToUpper();

                if (check_userguid_IfOverflowIn_AD_GroupMember(strObjectGUID))
                {
                    adp.objectGUID = strObjectGUID;
                    adp.guid = guidObjectGUID;
                }
                else
                {
                    m_log.Error("[ADGroupMembersSync]:No value with ADPropertyStruct.objectGUID attribute!");
                    return adp;
                }
            }
            else
            {
                m_log.Error("[ADGroupMembersSync]:No value with ADPropertyStruct.objectGUID attribute!");
                return adp;
            }

            if (bCheckDN)
            {
                if (rprops[ADPropertyKeyStruct.distinguishedName] != null && rprops[ADPropertyKeyStruct.distinguishedName].Count > 0)
                {
                    adp.dn = rprops[ADPropertyKeyStruct.distinguishedName][0].ToString();
                }
                else
                {
                    m_log.Error("[ADGroupMembersSync]:No value with ADPropertyStruct.distinguishedName attribute!");
                    return adp;
                }
            }


            adp.bValid = true;

            return adp;
        }

        /// <summary>
        /// Writes into the table other than the one named "A" when m_ADTableInUse is "A". Any other
        /// value, including "B" or empty, sends rows to the "_A" table.
        /// </summary>
        private void BulkInsert(ref IAutoConn conn, ref DataTable dt_v_AD_GroupMember)
        {
            m_log.Info("[ADGroupMembersSync]: insert data of dbo.tb_AD_GroupMember");
            using (SqlBulkCopy bulkCopy = new SqlBulkCopy(conn.SqlConn))
            {
                // The server-side commit size of 1000 rows is separate from the 10000-row
                // DataTable flush. One WriteToServer call of 10000 rows is sent as ten server
                // batches.
                bulkCopy.BatchSize = 1000;
                bulkCopy.BulkCopyTimeout = m_iBulkInsert_Timeout;
                if (m_ADTableInUse == "A")
                {
                    bulkCopy.DestinationTableName = tb_AD_GroupMember_schema.dbo_tb_AD_GroupMember + "B";
                }
                else
                {
                    bulkCopy.DestinationTableName = tb_AD_GroupMember_schema.dbo_tb_AD_GroupMember + "A";
                }

                bulkCopy.ColumnMappings.Add(tb_AD_GroupMember_schema.GroupGUID, tb_AD_GroupMember_schema.GroupGUID);
                bulkCopy.ColumnMappings.Add(tb_AD_GroupMember_schema.UserGUID, tb_AD_GroupMember_schema.UserGUID);

                bulkCopy.WriteToServer(dt_v_AD_GroupMember);

            }
        }

        /// <summary>
        /// Called after each flush so the next rows start in an empty table with the same two
        /// columns.
        /// </summary>
        private void CleanDataTablesForNextRound(ref DataTable dt_v_AD_GroupMember)
        {
            ResetDataTable(ref dt_v_AD_GroupMember);

            InitialDataTables(ref dt_v_AD_GroupMember);
        }

        /// <summary>
        /// The DN is escaped before being placed into {0}, so characters that are special in LDAP
        /// filters stay part of the value instead of changing the filter's structure.
        /// </summary>
        private string composeFilterwithDN(string dn)
        {
            string filter = string.Format(m_strADFilter, ADCircleFinder.EscapeLdapFilterValue(dn));
            return filter;
        }

        private string composeFilterForSearchingGroup(string dn)
        {
            string filter = string.Format(DEFAULT_AD_QUERY_STRING_GROUP_RECURSIVELY, ADCircleFinder.EscapeLdapFilterValue(dn));
            return filter;
        }

        private string composeFilterForSearchingUser(string dn)
        {
            string filter = string.Format(DEFAULT_AD_QUERY_STRING_USER_RECURSIVELY, ADCircleFinder.EscapeLdapFilterValue(dn));
            return filter;
        }

        /// <summary>
        /// Builds a map of domain to (group GUID to DN) from the stored procedure. A group GUID
        /// repeated within one domain keeps the last DN read. The same GUID under two domains is
        /// kept twice. Failures are logged and rethrown with throw, which preserves the stack.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> getNeedSyncGroupListByDomain()
        {
            // QueryKey: Domain; Value Dictionary< groupguid, dn >
            Dictionary<string, Dictionary<string, string>> needSyncDicByDomain = new Dictionary<string, Dictionary<string, string>>();

            try
            {
                using (IAutoConn conn = m_dbConnPool.GetConnection())
                {
                    SqlCommand cmd = new SqlCommand(SPInputKeys.sp_AD_QueryScheduleGroupList, conn.SqlConn);
                    cmd.CommandType = CommandType.StoredProcedure;
                    DataTable dt_tmp = new DataTable();

                    SqlDataAdapter dataAdapter = new SqlDataAdapter(cmd);
                    dataAdapter.Fill(dt_tmp);
                    if (dt_tmp != null)
                    {
                        string temp_Domain = string.Empty;
                        string temp_GroupGUID = string.Empty;
                        string temp_Dn = string.Empty;
                        int table_Count = dt_tmp.Rows.Count;

                        for (int i = 0; i < table_Count; i++)
                        {
                            // A database NULL in any of these columns becomes an empty string
                            // through DBNull.ToString(), so it is grouped under the key "".
                            temp_Domain = dt_tmp.Rows[i][SPOutputKeys.Domain].ToString();
                            temp_GroupGUID = dt_tmp.Rows[i][SPOutputKeys.GUID].ToString();
                            temp_Dn = dt_tmp.Rows[i][SPOutputKeys.DN].ToString();

                            if (needSyncDicByDomain.ContainsKey(temp_Domain))
                            {
                                Dictionary<string, string> currentNeedsyncDic = needSyncDicByDomain[temp_Domain];
                                if (currentNeedsyncDic.ContainsKey(temp_GroupGUID))
                                {
                                    currentNeedsyncDic[temp_GroupGUID] = temp_Dn;
                                    m_log.DebugFormat("[ADGroupMembersSync]: update currentNeedsyncDic domain = {0}, groupguid = {1}, dn = {2}",
                                        temp_Domain, temp_GroupGUID, temp_Dn);
                                }
                                else
                                {
                                    currentNeedsyncDic.Add(temp_GroupGUID, temp_Dn);
                                }
                            }
                            else
                            {
                                Dictionary<string, string> needsyncDicByGroup = new Dictionary<string, string>();
                                needsyncDicByGroup.Add(temp_GroupGUID, temp_Dn);

                                needSyncDicByDomain.Add(temp_Domain, needsyncDicByGroup);
                                m_log.DebugFormat("[ADGroupMembersSync]: needsyncDicByDomain.Add key = {0}", temp_Domain);
                            }
                        }
                        m_log.DebugFormat("[ADGroupMembersSync]: Finish sp_AD_QueryScheduleGroupList Total Pending Sync List count : {0} ; Total Domain Counts : {1}",
                                        table_Count, needSyncDicByDomain.Keys.Count);
                    }
                    else
                    {
                        m_log.Warn("[ADGroupMembersSync]: Call sp_AD_QueryScheduleGroupList dbResult = NULL");
                    }
                }
            }//end of try
            catch (Exception exp)
            {
                m_log.Error("[ADGroupMembersSync]: Call sp_AD_QueryScheduleGroupList failed !!\n" + exp.ToString());
                throw;
            }

            return needSyncDicByDomain;
        }

        /// <summary>
        /// Connects to the single address held in m_adConnectInfoDic. The per-domain keys from the
        /// stored procedure are not used to choose a server.
        /// </summary>
        bool getADServerWrapper(ref ADServerWrapper adServer)
        {
            ADConnectInfo adConnectInfo = new ADConnectInfo(m_adConnectInfoDic);
            m_log.DebugFormat("[ADProcessorUtility]: getADServerWrapper with adConnectInfo.Address = {0}", adConnectInfo.Address);

            return getADServerWrapper(ref adServer, adConnectInfo.Address);
        }

        bool getADServerWrapper(ref ADServerWrapper adServer, string domain)
        {
            bool retval = true;

            // With an empty connection dictionary this returns true and leaves adServer null. The
            // query methods then log that the wrapper is null and return without results, so the
            // run yields zero rows.
            if (m_adConnectInfoDic.Count > 0)
            {
                ADConnectInfo adConnectInfo = new ADConnectInfo(m_adConnectInfoDic);

                adServer = new ADServerWrapper(
                    domain,
                    adConnectInfo.LoginID,
                    adConnectInfo.Password,
                    ADServiceConnectType.Domain
                    );

                // If name collection fails, the wrapper is disposed and false is returned. The
                // caller then throws "Unable to connect to the AD server".
                if (!adServer.CollectDomainName2NetBiosName())
                {
                    adServer.Dispose();
                    retval = false;
                }
            }

            return retval;
        }
        /// <summary>
        /// Adds the direct user members of dn under the top-level groupguid. A user already in
        /// members, reached through another path, is not added again, so each user appears once per
        /// scheduled group.
        /// </summary>
        private void getADGroupMemberFromAD(ADServerWrapper adServer, string groupguid, ref Dictionary<Guid, ADGroupMemberInfo> members, string dn)
        {
            m_log.DebugFormat("[ADGroupMembersSync]: Enter getADGroupMemberFromAD >>> dn = {0}", dn);
            try
            {
                string[] _props = { ADPropertyKeyStruct.objectGUID };
                string filter = composeFilterForSearchingUser(dn);
                m_log.DebugFormat("[ADGroupMembersSync]: composeFilterForSearchingUser filter = {0}", filter);
                if (adServer != null)
                {
                    SearchResultCollection results = adServer.QueryADUserObj(filter, _props, m_iAD_PageSize);
                    if (results != null)
                    {
                        foreach (SearchResult sr in results)
                        {
                            //ADPropertyKeyStruct::objectGUID提取
                            ADProperty ADp = AnalyzeResult(sr.Properties, false);
                            if (ADp.bValid)
                            {
                                //use memberguid to check whether it exists in dictionary
                                if (!members.ContainsKey(ADp.guid))
                                {
                                    ADGroupMemberInfo groupMemberInfo = new ADGroupMemberInfo();
                                    groupMemberInfo.groupguid = groupguid;
                                    groupMemberInfo.userguid = ADp.objectGUID;
                                    members.Add(ADp.guid, groupMemberInfo);
                                }
                            }
                            else
                            {
                                m_log.WarnFormat("[ADGroupMembersSync]: AnalyzeResult : ADProperty is invalid, groupguid={0}", ADp.objectGUID);
                            }

                        }

                        results.Dispose();
                    }
                    else
                    {
                        m_log.Debug("[ADGroupMembersSync]: SearchResultCollection results = NULL");
                    }
                }
                else
                {
                    m_log.Debug("[ADGroupMembersSync]: ADServerWrapper adServer is NULL");
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            m_log.Debug("[ADGroupMembersSync]: Leave getADGroupMemberFromAD <<< ");
        }

        /// <summary>
        /// Collects the direct child groups of dn, with their GUID and DN, into groupInthisLevel. A
        /// group found twice in one result set is stored once.
        /// </summary>
        private void getADGroupFromAD(ADServerWrapper adServer, ref Dictionary<Guid, ADProperty> groupInthisLevel, string dn)
        {
            m_log.DebugFormat("[ADGroupMembersSync]: Enter getADGroupFromAD >>> dn = {0}", dn);
            try
            {
                string[] _props = { ADPropertyKeyStruct.objectGUID, ADPropertyKeyStruct.distinguishedName };
                string filter = composeFilterForSearchingGroup(dn);
                m_log.DebugFormat("[ADGroupMembersSync]: composeFilterForSearchingGroup filter = {0}", filter);

                if (adServer != null)
                {
                    SearchResultCollection results = adServer.QueryADUserObj(filter, _props, m_iAD_PageSize);
                    if (results != null)
                    {
                        foreach (SearchResult sr in results)
                        {
                            ADProperty ADp = AnalyzeResult(sr.Properties, true);
                            if (ADp.bValid)
                            {
                                //use membergroupguid to check whether it exists in dictionary
                                if (!groupInthisLevel.ContainsKey(ADp.guid))
                                {
                                    groupInthisLevel.Add(ADp.guid, ADp);
                                    m_log.DebugFormat("[ADGroupMembersSync::getADGroupFromAD]: groupInthisLevel.Add({0})",ADp.dn);
                                }
                            }
                            else
                            {
                                m_log.WarnFormat("[ADGroupMembersSync]: AnalyzeResult : ADProperty is invalid, groupguid={0}", ADp.objectGUID);
                            }

                        }

                        results.Dispose();
                    }
                    else
                    {
                        m_log.Debug("[ADGroupMembersSync]: SearchResultCollection results = NULL");
                    }
                }
                else
                {
                    m_log.Debug("[ADGroupMembersSync]: ADServerWrapper adServer is NULL");
                }
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("[ADGroupMembersSync]: dn = {0} ErrorMsg = {1}", dn, e.Message);
                throw e;
            }

            m_log.Debug("[ADGroupMembersSync]: Leave getADGroupFromAD <<< ");
        }


        /// <summary>
        /// Depth-first walk: child groups are found first, each unseen child is recorded in groups
        /// and walked, and only then are the direct users of dn added. For example, a group G1
        /// holding user U1 plus a nested group N holding U1 and U2 yields (G1,U1) and (G1,U2).
        /// </summary>
        private void callFromADRecursively(ADServerWrapper adServer, string groupguid,
            ref Dictionary<Guid, ADGroupMemberInfo> members, ref Dictionary<Guid, ADProperty> groups, string dn)
        {
            m_log.DebugFormat("[ADGroupMembersSync]: Enter CallFromADRecursively >>> dn = {0}", dn);
            try
            {
                Dictionary<Guid, ADProperty> groupInthisLevel = new Dictionary<Guid, ADProperty>();
                getADGroupFromAD(adServer, ref groupInthisLevel, dn);
                foreach (Guid guid in groupInthisLevel.Keys)
                {
                    // The shared groups map stops any group from being walked twice. When N1 and
                    // N2 are members of each other, the second visit is skipped and the recursion
                    // ends.
                    if (!groups.ContainsKey(guid))
                    {
                        string childDN = groupInthisLevel[guid].dn;
                        groups.Add(guid, groupInthisLevel[guid]);
                        callFromADRecursively(adServer, groupguid, ref members, ref groups, childDN);
                    }
                }

                getADGroupMemberFromAD(adServer, groupguid, ref members, dn);
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("[ADGroupMembersSync]: groupguid = {0} ; dn = {1} ErrorMsg = {2}", groupguid, dn, e.Message);
                throw e;
            }

            m_log.Debug("[ADGroupMembersSync]: Leave CallFromADRecursively <<< ");
        }

        /// <summary>
        /// Uses one AD connection for all domains and groups and disposes it in finally. A null
        /// needSyncDic returns an empty list without querying AD.
        /// </summary>
        private List<ADGroupMemberInfo> getADGroupMemberInfoDataTableFromADRecursively(Dictionary<string, Dictionary<string, string>> needSyncDic)
        {
            m_log.DebugFormat("[ADGroupMembersSync]: Enter getADGroupMemberInfoDataTableFromADRecursively >>> needSyncDic domain counts={0}", needSyncDic.Keys.Count);
            List<ADGroupMemberInfo> allADGroupMemberInfoList = new List<ADGroupMemberInfo>();
            ADServerWrapper adServer = null;
            bool bRetVal = getADServerWrapper(ref adServer);

            try
            {
                if (needSyncDic != null)
                {
                    if (bRetVal)
                    {
                        foreach (string domain in needSyncDic.Keys)
                        {
                            try
                            {
                                m_log.DebugFormat("[ADGroupMembersSync]: Get Members in the domain ({0})", domain);

                                Dictionary<string, string> tempDic = needSyncDic[domain];

                                foreach (string groupguid in tempDic.Keys)
                                {
                                    string dn = tempDic[groupguid];
                                    // Both maps are new for each scheduled group. The same user or
                                    // nested group under two scheduled groups is therefore
                                    // collected once for each, giving one pair per scheduled
                                    // group.
                                    Dictionary<Guid, ADGroupMemberInfo> members = new Dictionary<Guid, ADGroupMemberInfo>();
                                    Dictionary<Guid, ADProperty> groups = new Dictionary<Guid, ADProperty>();

                                    callFromADRecursively(adServer, groupguid, ref members, ref groups, dn);

                                    foreach (Guid memberguid in members.Keys)
                                    {
                                        ADGroupMemberInfo memberInfo = members[memberguid];
                                        allADGroupMemberInfoList.Add(memberInfo);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                m_log.ErrorFormat("[ADGroupMembersSync] in domain{0}, error = {1} ", domain, e.ToString());
                                // A failure in any domain is rethrown and aborts the remaining
                                // domains. ADSyncWorker then reports the whole sync as failed.
                                throw e;
                            }
                        }///end of foreach, each domain
                    }
                    else
                    {
                        throw new Exception("[ADGroupMembersSync]: Unable to connect to the AD server");
                    }
                }

            }
            catch (Exception e)
            {
                m_log.Error("[ADGroupMembersSync]: " + e.ToString());
                throw e;
            }
            finally 
            {
                if (adServer != null)
                {
                    adServer.Dispose();
                }
            }
            m_log.DebugFormat("[ADGroupMembersSync]: Leave getADGroupMemberInfoDataTableFromADRecursively <<< List<ADGroupMemberInfo> counts={0}", allADGroupMemberInfoList.Count);
            return allADGroupMemberInfoList;
        }
    }
}
