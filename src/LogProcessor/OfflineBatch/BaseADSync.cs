/*
 * Abstract base for AD data sync jobs: each subclass implements ScheduleDataSync and draws on the
 * shared helpers here. IsTimeToRun checks tb_ADServiceSetting to see whether a server type is due
 * and loads its URL, user and decrypted password into m_adConnectInfoDic. GetTableInUse asks a
 * stored procedure which table is active, and UpdateServerSetting records the outcome so the next
 * IsTimeToRun check sees it. The static connection pool is shared by every subclass and must be
 * set through SetConnectionPool before the database helpers can succeed. Other helpers write
 * journal rows, log run statistics and read filter strings from a config file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.DirectoryServices;
using System.Security.Cryptography;

using log4net;
using AlmeZo.CALLEDOR.LogProcessor;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;

namespace AlmeZo.CALLEDOR.LogProcessor.OfflineBatch
{
	/// <summary>
	/// Base class for AD Data Sync.
	/// </summary>
	public abstract class BaseADSync 
	{
		// CALLEDOR AD table in use constant
		protected const string CALLEDOR_AD_TABLE_IN_A = "A";
		protected const string CALLEDOR_AD_TABLE_IN_B = "B";

		/// <summary>
		/// Relative path, so it is resolved against the process's current working directory.
		/// </summary>
		private const string AD_QUERY_STRING_FILENAME = "BaseADSyncFilter.config";
		
		/// <summary>
		/// AD server connection info
		/// </summary>
        protected Dictionary<string,string> m_adConnectInfoDic = new Dictionary<string,string>();
		
		#region Static Variables
        
	    private static ILog m_log = LogManager.GetLogger(typeof(BaseADSync));

	    /// <summary>
	    /// Static, so it is shared by all derived instances; it stays null until SetConnectionPool
	    /// is called.
	    /// </summary>
	    protected static IConnectionPool m_dbConnPool;

	    // Can only have one object running sync at the same time
		protected static bool m_bSyncInProgress = false;

		// Used for read config to DB, only read once.
		protected static bool m_bHasReadFromSysConf = false;
		#endregion
		
		#region Member Variables
		protected int m_iBulkInsert_BatchSize;
		protected int m_iBulkInsert_Timeout;
		protected int m_iAD_PageSize;
		
		/// <summary>
		/// Filled by GetTableInUse from the stored procedure's output parameter; it keeps its
		/// previous value if that call fails.
		/// </summary>
		protected string m_ADTableInUse;
		#endregion

        //AD server type
        protected enum EnumServerType : int
        {
            /// <summary>AD Server</summary>
            ADOU_Computer = 1,	
            /// <summary>Communicator and OSCE</summary>
            OSCE = 2,	
            /// <summary>DSM agent</summary>
            DSM = 3	,
            /// <summary>AD User</summary>
            ADUser = 4,
            /// <summary>AD Group</summary>
            ADGroup = 5,
            /// <summary>AD Group Member</summary>
            ADGroupMember = 6
        }
	

        #region Public Methods
        /// <summary>
        /// One call configures every subclass, because the field is static.
        /// </summary>
        public static void SetConnectionPool(TmConnectionPool connPool)
        {
            m_dbConnPool = connPool;
            m_log.Info("[BaseADSync]: Set connection pool.");
        }

        /// <summary>
		/// ScheduleDataSync
		/// </summary>
		public abstract bool ScheduleDataSync();
		#endregion
		
		#region Functions
		/// <summary>
		/// Checking if it is time to run full AD sync in this function.
		/// </summary>
        protected bool IsTimeToRun(EnumServerType type)
		{
			SqlDataReader dataReader = null;
			SqlCommand cmdSelect;
			bool bRet = false;

			try
			{
				using (IAutoConn autoConn = m_dbConnPool.GetConnection())
				{
					// A row is due when it is enabled and any of these holds: the last run failed
					// (FailType > 0), it never ran, its interval has elapsed, or it has a 24-hour
					// interval, the date is later than its last update date and the time of day
					// has reached m_timeADSyncStart. The styles 120 and 108 give zero-padded
					// strings, so they compare correctly as text. Example: last update yesterday
					// 23:00, now 02:00, start '01:00:00': DATEADD gives today 23:00, not yet
					// passed, but the dates differ and '02:00:00' >= '01:00:00', so the row is
					// due.
					string strSql = "SELECT ID, ServerURL, Username, Password, ServerType FROM tb_ADServiceSetting " +
									"WHERE ServerType = {0} AND IsEnable = 1 AND " +
									"(FailType > 0 OR " +
									"LastUpdateTime IS NULL OR " +
									"(DATEADD(hh, IntervalInHours, LastUpdateTime) < GETDATE()) OR " +
									"(IntervalInHours = 24 AND CONVERT(VARCHAR(10),GETDATE(),120) > CONVERT(VARCHAR(10),LastUpdateTime,120) AND " +
										"CONVERT(VARCHAR(8),GETDATE(),108) >= (SELECT Value FROM tb_SystemConfiguration WHERE Name = 'm_timeADSyncStart'))) ";
					// The enum is formatted as its number, so ADUser puts 4 into the WHERE clause.
					string SqlStr = string.Format(strSql, (short)type);

					cmdSelect = new SqlCommand(SqlStr, autoConn.SqlConn);					
					dataReader = cmdSelect.ExecuteReader();

					if (!dataReader.HasRows)
					{
						m_log.InfoFormat("[BaseADSync]: Do not need to sync AD Group, return false");
						return bRet;
					}
                    string ServerURL, LoginID, Password, EnPassword;
					// Only the first matching row is used; any others are ignored.
					if (dataReader.Read())
					{

                        ServerURL = dataReader["ServerURL"].ToString();
                        LoginID = dataReader["Username"].ToString();
                        Password = string.Empty;

                        EnPassword = dataReader["Password"].ToString();
                        // The indexer returns DBNull for a null column, and its ToString gives an
                        // empty string, which is then passed to NewDecryptStr.
                        if (EnPassword != null)
                        {
                            EncryptDecrypt encryptDecrypt = new EncryptDecrypt();
                            Password = encryptDecrypt.NewDecryptStr(EnPassword);
                        }

                        // Cleared first so that Add does not throw on duplicate keys when the same
                        // instance runs again.
                        m_adConnectInfoDic.Clear();
                        m_adConnectInfoDic.Add("SERVERURL",ServerURL);
                        m_adConnectInfoDic.Add("USERNAME",LoginID);
                        m_adConnectInfoDic.Add("PASSWORD",Password);
                        // Only the address and login are logged, never the password.
                        m_log.Info("[BaseADSync]:[m_adConnectInfo][Address]:"+ServerURL);
                        m_log.Info("[BaseADSync]:[m_adConnectInfo][LoginID]: "+LoginID);
                        m_log.Info("[BaseADSync]: m_adConnectInfoDic has Added SERVERURL,USERNAME,PASSWORD.");
                        bRet = true;
					}
					else
					{
						m_log.Error("[BaseADSync]: read SqlDataReader error !");
					}

					dataReader.Close();
				}
			}
			catch (Exception e)
			{
				// Any failure, including a pool that was never set, is logged and reported as not
				// due.
				m_log.ErrorFormat("[BaseADSync]: Query server list fail. Exception = {0}.", e);
				return bRet;
			}

			return bRet;
		}

		/// <summary>
		/// Get the table name in use
		/// </summary>
		protected bool GetTableInUse()
		{
			bool bRet = true;
			m_log.Info("[BaseADSync]: Start to get table in use");

			try
			{

				using (IAutoConn autoConn = m_dbConnPool.GetConnection())
				{
					// The procedure reports the active table through a single-character output
					// parameter.
					SqlCommand sqlCmd = new SqlCommand("sp_AD_CheckTableInUse", autoConn.SqlConn);
					sqlCmd.CommandType = CommandType.StoredProcedure;

					SqlParameter param = new SqlParameter("@OUT_TABLE_IN_USE", SqlDbType.Char, 1);
					param.Direction = ParameterDirection.Output;
					sqlCmd.Parameters.Add(param);

					sqlCmd.ExecuteNonQuery();
                    
					// A DBNull output would become an empty string here.
					m_ADTableInUse = param.Value.ToString();
					m_log.InfoFormat("[BaseADSync]: m_ADTableInUse:{0}", m_ADTableInUse);
				}
			}
			catch (Exception e)
			{
				m_log.Error("[BaseADSync]: Get table in use failed !!\n" + e.ToString());

				// The caller sees false and cannot rely on m_ADTableInUse.
				bRet = false;
			}

			return bRet;
		}

        /// <summary>
        /// Write a journal into database
        /// </summary>
        protected void WriteJorunalToDatabase(ref IAutoConn conn, int iState, string strMsg)
        {
            try
            {
                // Runs on the connection the caller passes in; a failure is logged only at Debug
                // level and is not propagated.
                string strSql = "INSERT INTO tb_AD_UserSyncJournal (LUT, Status, Remark) VALUES (GETDATE(), @Status, @Remark)";
                SqlCommand comm = new SqlCommand(strSql, conn.SqlConn);
                comm.Parameters.Add("@Status", SqlDbType.Int).Value = iState;
                comm.Parameters.Add("@Remark", SqlDbType.NVarChar).Value = strMsg;

                comm.CommandType = CommandType.Text;
                comm.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                m_log.Debug("[BaseADSync]: WriteJorunalToDatabase() failed! ", e);
            }
        }

		/// <summary>
		/// Print out the statistics info by m_log
		/// </summary>
		protected void PrintOutStatisticsInfo(DateTime dStart, int iTotalCount, int iInvalidCount, int iValidCount)
		{
			m_log.Info("[BaseADSync]: AD Sync Statistics:\n");

			DateTime Now = System.DateTime.Now;
			TimeSpan span = Now.Subtract(dStart);

			// "hh" is a 12-hour clock, and span.Hours drops whole days, so a run of 25 hours shows
			// as 1:0:0.
			string str = string.Format("Start: ({0}), End: ({1}), Span: ({2}:{3}:{4})\n",
				dStart.ToString("hh:mm:ss"), Now.ToString("hh:mm:ss"), span.Hours, span.Minutes, span.Seconds);
			m_log.Info("[BaseADSync]: " + str);

			str = string.Format("Total count from AD: {0}, (Invalid/Valid) = ({1}/{2})", iTotalCount, iInvalidCount, iValidCount);
			m_log.Info("[BaseADSync]: " + str);
		}

        protected void UpdateServerSetting(bool bResult, BaseADSync.EnumServerType type)
        {
            try
            {
                using (IAutoConn autoConn = m_dbConnPool.GetConnection())
                {
                    m_log.Debug("[BaseADSync]: Start to update server setting table.");
                    SqlCommand cmdSql = new SqlCommand();
                    // Example: success for ADUser gives "SET FailType=0 , LastUpdateTime =
                    // GETDATE() WHERE ServerType = 4". Failure sets FailType=1 and leaves
                    // LastUpdateTime unchanged, so IsTimeToRun treats that type as due again at
                    // its next check.
                    cmdSql.CommandText = string.Format("UPDATE tb_ADServiceSetting SET FailType={0} {1} WHERE ServerType = {2}",
                                                       bResult ? "0" : "1",
                                                       bResult ? ", LastUpdateTime = GETDATE()" : string.Empty,
                                                       (short)type);
                    m_log.DebugFormat("ADServiceScheduler: SQL Cmd = {0}.", cmdSql.CommandText);
                    cmdSql.Connection = autoConn.SqlConn;
                    cmdSql.CommandType = CommandType.Text;
                    cmdSql.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                m_log.Debug("[BaseADSync]: UpdateServerSetting() failed! ", e);
            }
            // Logged even when the update failed.
            m_log.Debug("[BaseADSync]: End to update server setting table.");
        }

		/// <summary>
		/// Reset DataTable object
		/// </summary>
		protected void ResetDataTable(ref DataTable dt)
		{
			// The table is passed by ref so the caller's variable is nulled; a null argument does
			// nothing.
			if (dt != null)
			{
				dt.Clear();
				dt.Dispose();
				dt = null;
			}
		}

		protected string GetADFilterString(string key)
		{
			string ret = string.Empty;
			StreamReader sr = null;
			string line = string.Empty;
			try
			{
				if (File.Exists(AD_QUERY_STRING_FILENAME))
				{
					sr = new StreamReader(AD_QUERY_STRING_FILENAME);
					while ((line = sr.ReadLine()) != null)
					{
						line = line.Trim();
						// Blank lines and lines starting with ';' are treated as comments.
						if (line.Length != 0 && !line.StartsWith(";"))
						{
							// This is a prefix match, so key "User" also matches a "UserGroup="
							// line, and a later match overwrites an earlier one. The value is
							// everything after the first '='; with no '=', IndexOf returns -1 and
							// the whole line is returned.
							if (line.StartsWith(key))
							{
								int iDeliPos = line.IndexOf("=");
								ret = line.Substring(iDeliPos + 1);
							}
						}
					}
				}
				else
				{
					m_log.InfoFormat("[BaseADSync]: AD search filter does not in {0}!!", AD_QUERY_STRING_FILENAME);
				}
			}
			catch(Exception e)
			{
				m_log.Error("[BaseADSync]: Access BaseADSyncFilter.config failed");
				m_log.Error(e.ToString());
			}
			finally
			{
				if (sr != null)
					sr.Close();
			}

			// Returns an empty string when the file is missing, no line matches or reading fails.
			return ret;
		}
		#endregion
	}
}//namespace
