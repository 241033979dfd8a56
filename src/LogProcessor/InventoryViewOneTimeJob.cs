/*
 * Runs a stored procedure once to clear inventory view settings, using a pool that
 * SetConnectionPool must have set first; otherwise the static field is null and the call fails.
 * The procedure's return code is read through a ReturnValue parameter. A nonzero code is only
 * logged, while SQL and other exceptions are logged and rethrown. The using block returns the
 * connection on every path.
 */
using System;
using System.Data.SqlClient;
using AlmeZo.CALLEDOR.Utilities;
using AlmeZo.CALLEDOR.Utilities.DB;
using System.Data;
using log4net;

namespace AlmeZo.CALLEDOR.LogProcessor
{    
    class InventoryViewOneTimeJob
    {
        static ILog m_log = log4net.LogManager.GetLogger(typeof(InventoryViewOneTimeJob));
        private static IConnectionPool m_dbConnPool = null;

        public static void SetConnectionPool(TmConnectionPool connPool)
        {
            m_dbConnPool = connPool;
            m_log.Info("InventoryViewOneTimeJob: Set connection pool.");
        }
        
        /// <summary>
        /// Clean the InventoryView settings from tb_systemconfiguration.
        /// </summary>        
        public static void CleanInventoryViewSetting()
        {
            using (IAutoConn conn = m_dbConnPool.GetConnection())
            {             
                try
                {
                    m_log.InfoFormat("Start to clean InventoryView Setting.");

                    int ret;
                    SqlCommand smd;
                    smd = new SqlCommand("sp_Inventory_Cleanup", conn.SqlConn);
                    smd.CommandType = CommandType.StoredProcedure;
                    // Gives the procedure 30 seconds before the command times out.
                    smd.CommandTimeout = 30;
                    SqlParameter prm_Result = smd.Parameters.Add("@result", SqlDbType.Int);
                    prm_Result.Value = 0;
                    // With ReturnValue direction, the procedure's RETURN status replaces the
                    // assigned 0 once ExecuteNonQuery completes; the parameter name itself is not
                    // matched to anything in the procedure.
                    prm_Result.Direction = ParameterDirection.ReturnValue;
                    smd.ExecuteNonQuery();
                    smd.Dispose();
                    // The parameter object is held separately, so its Value can still be read
                    // after the command is disposed.
                    ret = Convert.ToInt32(prm_Result.Value); 
                    if(ret != 0)
                    {
                        m_log.InfoFormat("CleanInventoryViewSetting: Try to clean inventory's setting from tb_systemconfiguration fail.");                      
                    }                   
                }
                catch (SqlException se)
                {
                    m_log.ErrorFormat("CleanInventoryViewSetting: SQL Exception from sp_Inventory_CacheBuildup(realtimeCache): {0}", se.Message);
                    throw se;
                }
                catch (Exception e)
                {
                    m_log.ErrorFormat("CleanInventoryViewSetting: Exception: {0}", e.Message);
                    throw e;
                }
                
            }
        }
    }
}
