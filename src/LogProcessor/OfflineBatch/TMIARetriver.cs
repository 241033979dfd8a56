/*
 * Runs two batch jobs that label command-and-control destinations through a loadable TMIA lookup
 * engine and write the results back to SQL Server. Both jobs follow the same order: create the
 * pattern DB folder, create the engine wrapper, upgrade or roll back the engine DLL and initialize
 * it, import a new pattern when a flag file is present, then fill a DataSet from the database,
 * look up each row's destination, and push changed rows back with a batched SqlDataAdapter update.
 * The engine object, its log callbacks, the connection pool, the install root and the new-pattern
 * flag are static, so every instance shares them across runs. ScheduleTask stores full package
 * details and a status per row and advances a watermark, while ScheduleTask_Inventory only sets an
 * isAPT flag per row.
 */
using System;
using System.Text;
using log4net;
using System.Data.SqlClient;
using System.Data;
using System.IO;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AlmeZo.CALLEDOR.Utilities.DB;

namespace AlmeZo.CALLEDOR.LogProcessor.OfflineBatch
{
    class TMIARetriver
    {
        /// <summary>
        /// log4net object
        /// </summary>
        private static ILog m_log = LogManager.GetLogger(typeof(ADServiceScheduler));
        /// <summary>
        /// Engine folder relative to the install root. UpdateEngineIfNeed joins it to
        /// m_strCALLEDORRootFolder by plain concatenation, so the root has to end with a separator:
        /// a root of "C:\App\" gives "C:\App\ProductData\TMIA".
        /// </summary>
        private const string m_strEngineFolder = @"ProductData\TMIA";
        private string m_strEngineFileName = "TMIA.dll";
        /// <summary>
        /// Shared engine wrapper. CreateTMIAEngineObjIfNeed builds it lazily, and
        /// InitialBeforeExecuting sets it back to null after a failed initialization so that the
        /// next call creates a new one.
        /// </summary>
        private static TMIAEngineWrapper m_TMIAEngine  = null;
        private static bool m_bNewPatternFound = false;
        /// <summary>
        /// Per batch size for updating table tb_WLUploadLog
        /// </summary>
        private static int m_iBatchUpdateSize = 5000;
        /// <summary>
        /// Install root read from the system configuration on the first InitialBeforeExecuting call
        /// while it is still null or empty, and kept for the rest of the process.
        /// </summary>
        private static string m_strCALLEDORRootFolder = String.Empty;
        /// <summary>
        /// Static pool assigned by SetConnectionPool. It must be set before either ScheduleTask
        /// method runs, because both call GetConnection on it without a null check.
        /// </summary>
        private static AlmeZo.CALLEDOR.Utilities.DB.IConnectionPool m_dbConnPool;
        /// <summary>
        /// True after Upgrade2NewEngine succeeds. While it is true, InitialBeforeExecuting
        /// initializes the engine even if it is already initialized, and it selects the rollback
        /// path if that initialization fails.
        /// </summary>
        private bool m_bUseNewEngineInFirstTime = false;
        /// <summary>
        /// Delegates handed to the engine wrapper are kept in static fields so they stay reachable
        /// for as long as the engine may call back into them.
        /// </summary>
        private static fnType_CB_TMIA_LOG_FUNC m_fn_Log_CB = null;
        private static fnType_CB_TMIA_LOG_CHECK m_fn_LogCheck_CB = null;
        /// <summary>
        /// Rebuilt on every UpdateEngineIfNeed call. InitialTMIAEngine reads its CurrentEngine
        /// path, so UpdateEngineIfNeed has to run first.
        /// </summary>
        private EngineVerController m_EngineCtrl;

        /// <summary>
        /// Log callback given to the engine. It maps each engine log level to the log4net method of
        /// matching severity and ignores any level outside the five known ones. It returns the
        /// callback success code in every case, including an unknown level.
        /// </summary>
        private int TMIA_ENG_LOG_CB(int iLogLevel, string cszFuncname, string cszFilename, uint ui32LineNo,
                                    string cszModule,int eErrorCode, string cszMessage, uint ui32MsgLen)
        {
            string strFormat = "[*TMIA_Engine*]:[Module:{0}][RetCode:{1}] {2} [{3}:{4}]";

            if (iLogLevel == (int)TMIAEngineWrapper.enLOG_LEVEL.enLOG_LEVEL_VERBOSE)
            {                                
                m_log.DebugFormat(strFormat, cszModule, eErrorCode, cszMessage, cszFilename, ui32LineNo);
            }
            else if (iLogLevel == (int)TMIAEngineWrapper.enLOG_LEVEL.enLOG_LEVEL_INFO)
            {                               
                m_log.InfoFormat(strFormat, cszModule, eErrorCode, cszMessage, cszFilename, ui32LineNo);
            }
            else if (iLogLevel == (int)TMIAEngineWrapper.enLOG_LEVEL.enLOG_LEVEL_WARNING)
            {                   
                m_log.WarnFormat(strFormat, cszModule, eErrorCode, cszMessage, cszFilename, ui32LineNo);
            }
            else if (iLogLevel == (int)TMIAEngineWrapper.enLOG_LEVEL.enLOG_LEVEL_ERROR)
            {              
                m_log.ErrorFormat(strFormat, cszModule, eErrorCode, cszMessage, cszFilename, ui32LineNo);
            }
            else if (iLogLevel == (int)TMIAEngineWrapper.enLOG_LEVEL.enLOG_LEVEL_CRITICAL)
            {             
                m_log.FatalFormat(strFormat, cszModule, eErrorCode, cszMessage, cszFilename, ui32LineNo);
            }

            return (int)HFT.CB_TMIA.enCB_SUCCESS;
        }

        /// <summary>
        /// Companion callback that answers whether a given engine level would be logged by
        /// reporting the matching log4net IsXxxEnabled property. Unknown levels return false, which
        /// agrees with TMIA_ENG_LOG_CB dropping them.
        /// </summary>
        private bool TMIA_ENG_LOG_CHECK_CB(int iLogLevel)
        {

            if (iLogLevel == (int)TMIAEngineWrapper.enLOG_LEVEL.enLOG_LEVEL_VERBOSE)
            {
                return m_log.IsDebugEnabled;
            }
            else if (iLogLevel == (int)TMIAEngineWrapper.enLOG_LEVEL.enLOG_LEVEL_INFO)
            {
                return m_log.IsInfoEnabled;
            }
            else if (iLogLevel == (int)TMIAEngineWrapper.enLOG_LEVEL.enLOG_LEVEL_WARNING)
            {
                return m_log.IsWarnEnabled;
            }
            else if (iLogLevel == (int)TMIAEngineWrapper.enLOG_LEVEL.enLOG_LEVEL_ERROR)
            {
                return m_log.IsErrorEnabled;
            }
            else if (iLogLevel == (int)TMIAEngineWrapper.enLOG_LEVEL.enLOG_LEVEL_CRITICAL)
            {
                return m_log.IsFatalEnabled;
            }
            else
            {
                return false;
            }

        }


        /// <summary>
        /// Stores the pool in the static field, so one call configures every TMIARetriver instance.
        /// </summary>
        public static void SetConnectionPool(TmConnectionPool connPool)
        {
            m_dbConnPool = connPool;
            m_log.Info("[TMIARetriver]: Set connection pool.");
        }

        /// <summary>
        /// Maps the database destination format to an engine lookup type. Only
        /// SLF_CCCA_DEST_FORMAT_EMAIL becomes TMIA_kEMail; every other format below CCCA_DEST_MAX
        /// is looked up as TMIA_kURL.
        /// </summary>
        private TMIA_Type cccaDest_to_tmiaType(CCCA_DEST cccaDest)
        {
            if (cccaDest == CCCA_DEST.SLF_CCCA_DEST_FORMAT_EMAIL)
            {
                return TMIA_Type.TMIA_kEMail;
            }
            else
            {
                return TMIA_Type.TMIA_kURL;
            }
        }

        /// <summary>
        /// Writes ScheduleTask's row changes back to tb_CnCDetection and then moves the
        /// tb_CnCDetection_TMIA watermark in tb_journalcheckpoint. It needs the adapter that
        /// GetLogFromDataBase filled and at least one row in the table, since it reads the last
        /// row. Both steps share one try block: if the row update throws, the watermark is left
        /// unchanged and the method returns false.
        /// </summary>
        private bool UpdateDatabaseRecord(ref SqlDataAdapter sqlAdapter, ref DataSet ds, ref SqlConnection conn)
        {
            bool bRet = true;

                       
            //
            // UPDATE tb_CnCDetection
            //
            try
            {
                StringBuilder strStmt = new StringBuilder("");
                // The column names in this UPDATE must match the DataSet columns named in each
                // parameter's SourceColumn, because the adapter binds values by those names for
                // every modified row.
                strStmt.Append("Update tb_CnCDetection Set");
                strStmt.Append("   SLF_LastSeen = @p_SLF_LastSeen"); 
                strStmt.Append(" , SLF_FirstSeen = @p_SLF_FirstSeen");
                strStmt.Append(" , CnCGroups = @p_CnCGroups");
                strStmt.Append(" , SLF_CnCServer_Country = @p_SLF_CnCServer_Country");
                strStmt.Append(" , SLF_CnCServer_City = @p_SLF_CnCServer_City");
                strStmt.Append(" , MalwareFamilies = @p_MalwareFamilies");
                strStmt.Append(" , SLF_Status = @p_SLF_Status");
                strStmt.Append(" WHERE ID = @p_PK_ID");

                SqlCommand sqlUpdateCmd = new SqlCommand();
                sqlUpdateCmd.Connection = conn;
                sqlUpdateCmd.CommandText = strStmt.ToString();

                sqlUpdateCmd.Parameters.Add(new SqlParameter("@p_SLF_LastSeen", SqlDbType.DateTime));
                sqlUpdateCmd.Parameters["@p_SLF_LastSeen"].SourceColumn = "SLF_LastSeen";
                // Current row values are used for the data columns, so the values set in the
                // lookup loop are the ones written.
                sqlUpdateCmd.Parameters["@p_SLF_LastSeen"].SourceVersion = DataRowVersion.Current;

                sqlUpdateCmd.Parameters.Add(new SqlParameter("@p_SLF_FirstSeen", SqlDbType.DateTime));
                sqlUpdateCmd.Parameters["@p_SLF_FirstSeen"].SourceColumn = "SLF_FirstSeen";
                sqlUpdateCmd.Parameters["@p_SLF_FirstSeen"].SourceVersion = DataRowVersion.Current;

                sqlUpdateCmd.Parameters.Add(new SqlParameter("@p_CnCGroups", SqlDbType.VarChar, 1024));
                sqlUpdateCmd.Parameters["@p_CnCGroups"].SourceColumn = "CnCGroups";
                sqlUpdateCmd.Parameters["@p_CnCGroups"].SourceVersion = DataRowVersion.Current;

                sqlUpdateCmd.Parameters.Add(new SqlParameter("@p_SLF_CnCServer_Country", SqlDbType.VarChar, 128));
                sqlUpdateCmd.Parameters["@p_SLF_CnCServer_Country"].SourceColumn = "SLF_CnCServer_Country";
                sqlUpdateCmd.Parameters["@p_SLF_CnCServer_Country"].SourceVersion = DataRowVersion.Current;

                sqlUpdateCmd.Parameters.Add(new SqlParameter("@p_SLF_CnCServer_City", SqlDbType.VarChar,128));
                sqlUpdateCmd.Parameters["@p_SLF_CnCServer_City"].SourceColumn = "SLF_CnCServer_City";
                sqlUpdateCmd.Parameters["@p_SLF_CnCServer_City"].SourceVersion = DataRowVersion.Current;

                sqlUpdateCmd.Parameters.Add(new SqlParameter("@p_MalwareFamilies", SqlDbType.VarChar, 1024));
                sqlUpdateCmd.Parameters["@p_MalwareFamilies"].SourceColumn = "MalwareFamilies";
                sqlUpdateCmd.Parameters["@p_MalwareFamilies"].SourceVersion = DataRowVersion.Current;

                sqlUpdateCmd.Parameters.Add(new SqlParameter("@p_SLF_Status", SqlDbType.Int));
                sqlUpdateCmd.Parameters["@p_SLF_Status"].SourceColumn = "SLF_Status";
                sqlUpdateCmd.Parameters["@p_SLF_Status"].SourceVersion = DataRowVersion.Current;

                //where ID=X.
                sqlUpdateCmd.Parameters.Add(new SqlParameter("@p_PK_ID", SqlDbType.Int, 36));
                sqlUpdateCmd.Parameters["@p_PK_ID"].SourceColumn = "ID";
                // The key is taken from the Original version so the WHERE clause matches the row
                // as it was read, independent of any later edit to the ID column.
                sqlUpdateCmd.Parameters["@p_PK_ID"].SourceVersion = DataRowVersion.Original;

                sqlAdapter.UpdateCommand = sqlUpdateCmd;                
                // Rows are sent in groups of up to m_iBatchUpdateSize. Batched updates in ADO.NET
                // require UpdatedRowSource to be None or OutputParameters, which is why it is set
                // to None below.
                sqlAdapter.UpdateBatchSize = m_iBatchUpdateSize;
                sqlAdapter.UpdateCommand.CommandTimeout = 180;  //with 2M records, need to take for than 30 sec, so set it to 3 min.
                sqlUpdateCmd.UpdatedRowSource = UpdateRowSource.None; 

                                                
                // Update sends only rows whose RowState changed, which here means the rows whose
                // SLF_Status or package fields were assigned in ScheduleTask.
                sqlAdapter.Update(ds);


                // update watermark in tb_journalcheckpoint
                //
                int iDSTableSize = ds.Tables["tb_CnCDetection"].Rows.Count;
                // The watermark is the ID of the last row in the filled table, that is, the last
                // row the stored procedure returned. For example, rows with IDs 10, 11 and 12 set
                // the watermark to 12.
                int iLastUpdatedID = (int)ds.Tables["tb_CnCDetection"].Rows[iDSTableSize - 1]["ID"]; //have to query after Update() is executed. ID in DataSet is not updated.

                string strSQLStmt = "UPDATE tb_journalcheckpoint SET watermark={0}, lutontmcm=GETDATE() WHERE name = 'tb_CnCDetection_TMIA'";

                // The value formatted into the statement is an int read from the row, so the SQL
                // text contains only digits.
                strSQLStmt = String.Format(strSQLStmt, iLastUpdatedID);
                m_log.Info("[TMIARetriver]: strSQLStmt=" + strSQLStmt);

                SqlCommand sqlCmd = new SqlCommand();
                sqlCmd.CommandType = CommandType.Text;
                sqlCmd.CommandText = strSQLStmt;
                sqlCmd.Connection = conn;
                sqlCmd.ExecuteNonQuery();
                sqlCmd.Dispose();
            


            }
            catch (Exception e)
            {
                m_log.Error("[TMIARetriver]: UpdateDatabaseRecord() failed", e);
                bRet = false;
            }

            return bRet;

        }


        /// <summary>
        /// Fills ds through the sp_CnC_GetUnProcessedCnCDecetionLog stored procedure and returns
        /// the new adapter through sqlAdapter so that UpdateDatabaseRecord can reuse it. Any
        /// adapter already passed in is disposed first. A failure is logged and returns false,
        /// leaving ds possibly empty.
        /// </summary>
        private bool GetLogFromDataBase(ref SqlDataAdapter sqlAdapter, ref DataSet ds, ref SqlConnection conn)
        {
            bool bRet = true;

            

            SqlCommand cmd = null;
            if (sqlAdapter != null)
            {
                sqlAdapter.Dispose();
                sqlAdapter = null;
            }

            
            // SQL Statement - Select records from DB into DataSet
            try
            {
                cmd = new SqlCommand("sp_CnC_GetUnProcessedCnCDecetionLog", conn);
                cmd.CommandType = CommandType.StoredProcedure; 
                

                // If new pattern found, we should check all of the older records in this round.
                if (m_bNewPatternFound)
                {
                    // The flag is cleared here, so only the first fetch after a pattern import
                    // asks the procedure to include older records. Later runs omit @iNewPattern
                    // entirely.
                    m_log.Info("[TMIARetriver]: !! New pattern found !!, check older data in this round");
                    m_bNewPatternFound = false;
                    SqlParameter param = new SqlParameter("@iNewPattern", SqlDbType.Int);
                    param.Value = 1; 
                    cmd.Parameters.Add(param);
                
                   
                }


                sqlAdapter = new SqlDataAdapter(cmd);
                // Maps the first result set, which ADO.NET names "Table", to "tb_CnCDetection",
                // the name that ScheduleTask and UpdateDatabaseRecord use to find the rows.
                sqlAdapter.TableMappings.Add("Table", "tb_CnCDetection");
                sqlAdapter.Fill(ds);

                
               
            }
            catch (Exception e)
            {
                m_log.Error("[TMIARetriver]: GetLogFromDataBase() failed", e);
                bRet = false;
            }

            return bRet;
        
        }


        /// <summary>
        /// Loads the DLL named by m_EngineCtrl.CurrentEngine when it is not already loaded, then
        /// calls Initial(true). It returns false when loading gives a nonzero code or throws any
        /// exception. Otherwise it returns the result of Initial, or false if Initial throws. It
        /// creates the wrapper itself, so it still works after InitialBeforeExecuting has set
        /// m_TMIAEngine to null.
        /// </summary>
        private bool InitialTMIAEngine()
        {
            bool bRet = false;

            int iRet = 0;

            m_log.Info("[TMIARetriver]: Enter InitialTMIAEngine()");


            CreateTMIAEngineObjIfNeed();

            // The load step is skipped when the DLL is already loaded, so a second call only
            // repeats initialization.
            if (m_TMIAEngine.IsLoaded == false)
            {
                // invoke the methods of the 'dll'                               
                try
                {

                    m_log.Info("[TMIARetriver]: DLL file - [" + m_EngineCtrl.CurrentEngine + "]");
                    // A return value of 0 means the load succeeded. Any other value is logged and
                    // ends the method with false, before initialization is attempted.
                    iRet = m_TMIAEngine.LoadDll(m_EngineCtrl.CurrentEngine);
                    if (iRet == 0)
                    {
                        m_log.InfoFormat("[TMIARetriver]: Load TMIA engine successfully");                        
                    }
                    else
                    {
                        
                        m_log.ErrorFormat("[TMIARetriver]: Load TMIA engine failed! retult = {0}", iRet);                        
                        return bRet;
                    }
                }

                catch (System.Runtime.CompilerServices.RuntimeWrappedException e)
                {
                    m_log.ErrorFormat("[TMIARetriver]: Load TMIA engine failed! (RuntimeWrappedException) {0}", e.Message);
                    return bRet;
                }
                catch (NullReferenceException e)
                {
                    m_log.Error("[TMIARetriver]: Load TMIA engine failed! (NullReferenceException)", e);
                    return bRet;
                }
                catch (System.Reflection.TargetInvocationException e)
                {

                    m_log.Error("[TMIARetriver]: Load TMIA engine failed! (TargetInvocationException)", e);
                    return bRet;
                }
                catch (System.Runtime.InteropServices.SEHException e)
                {

                    m_log.Error("[TMIARetriver]: Load TMIA engine failed! (SEHException)", e);
                    return bRet;
                }
                catch (System.ComponentModel.Win32Exception e)
                {
                    m_log.Error("[TMIARetriver]: Load TMIA engine failed! (Win32Exception)", e);
                    return bRet;
                }
                catch (Exception e)
                {

                    m_log.Error("[TMIARetriver]: Load TMIA engine failed! (Exception)", e);
                    return bRet;
                }
            }


                m_log.Info("[TMIARetriver]: Start to initial TMIA engine");

            try
            {
                bRet = m_TMIAEngine.Initial(true);
            }
            catch (AccessViolationException e)
            {
                m_log.Error("[TMIARetriver]: Error occur when initialing TMIA engine (AccessViolationException)", e);
            }
            catch (Exception e)
            {
                m_log.Error("[TMIARetriver]: Error occur when initialing TMIA engine", e);
            }



            return bRet;

        }

        
        /// <summary>
        /// Checks the engine folder for a replacement DLL and switches to it when one is present.
        /// It returns false only when the upgrade failed and the rollback succeeded, which tells
        /// the caller to skip this run. It returns true when no new engine is found, when the
        /// upgrade succeeds, and also when both the upgrade and the rollback fail. m_TMIAEngine
        /// must be non-null here, because its IsInitialed is read for logging.
        /// </summary>
        private bool UpdateEngineIfNeed()
        {
            //
            // Do I need to Update engine ?
            //

            m_EngineCtrl = new EngineVerController(m_strCALLEDORRootFolder + m_strEngineFolder, m_strEngineFileName);

            m_log.InfoFormat("[TMIARetriver]: IsNewEngineFound = {0}, file size = {1} bytes, engine.NewEngine = {2}", 
                                                    m_EngineCtrl.IsNewEngineFound, m_EngineCtrl.NewEngineSize, m_EngineCtrl.NewEngine);

            m_log.InfoFormat("[TMIARetriver]: IsOldEngineFound = {0}, file size= {1} bytes, engine.OldEngine = {2}", 
                                                    m_EngineCtrl.IsOldEngineFound, m_EngineCtrl.OldEngineSize,m_EngineCtrl.OldEngine);

            m_log.InfoFormat("[TMIARetriver]: CurrentEngine, file size={0} bytes, engine.CurrentEngine = {1}",
                                                    m_EngineCtrl.CurrentEngineSize, (m_EngineCtrl.CurrentEngine));

            m_log.InfoFormat("[TMIARetriver]: m_TMIAEngine.IsInitialed = {0}",
                                                    m_TMIAEngine.IsInitialed);
            if (m_EngineCtrl.IsNewEngineFound)
            {

                //
                // in oder to let this fn fail as less as possible
                // if engine being used, do cleanup first
                //
                bool bUpgradeSuccess = false;
                try
                {
                    // The current engine is uninitialized and unloaded before Upgrade2NewEngine
                    // runs, so the upgrade does not work on a DLL that is still in use. Any
                    // exception from these calls counts as a failed upgrade.
                    if (m_TMIAEngine.IsInitialed)
                    {
                        m_TMIAEngine.Uninitial();
                        m_TMIAEngine.UnLoadDll();
                    }

                    bUpgradeSuccess = m_EngineCtrl.Upgrade2NewEngine();
                    
                }
                catch (Exception e)
                {
                    m_log.Error("[TMIARetriver]: TMIA Engine can't be upgrade properly", e);
                }

                if (bUpgradeSuccess)
                {
                    // This flag makes InitialBeforeExecuting initialize the new engine even though
                    // the wrapper may report that it is already initialized.
                    m_bUseNewEngineInFirstTime = true; 
                }
                else
                {

                    bool bRevertSuccess = false;
                    try
                    {
                        bRevertSuccess = m_EngineCtrl.RollbackEngine();

                    }
                    catch (Exception e)
                    {
                        m_log.Error("[TMIARetriver]: [!!FATAL!!] Can't rollback TMIA Engine properly", e);
                    }

                    if (bRevertSuccess == true)
                    {
                        //
                        // In severe case, old engine will be invalid.
                        // So don't continue running TMIA scheduler if update engine failed.
                        // Re-schdule without create another TMIAEngine object
                        //
                        return false;
                    }

                }                
            }//if new engine found

            
            return true;  //engine update process finish correctly
        }

        /// <summary>
        /// Treats the presence of NEW_TMIA_PATTERN.dat under the install root as the signal that a
        /// new pattern is available. It deletes the file before setting m_bNewPatternFound. If the
        /// delete throws, the flag stays false, no import is attempted, and the file remains to be
        /// detected on a later run.
        /// </summary>
        private void UpdatePatternIfNeed()
        {
            //
            // Do I need to Update pattern ?
            //

            
            string strNewPatternFile = m_strCALLEDORRootFolder + @"ProductData\TMIA\NEW_TMIA_PATTERN.dat";
            

            // Reset on every call, so a flag left over from an earlier run is cleared before the
            // file check.
            m_bNewPatternFound = false;
            if (File.Exists(strNewPatternFile))
            {
                try
                {
                    File.Delete(strNewPatternFile);
                    m_bNewPatternFound = true;
                    m_log.InfoFormat("[TMIARetriver]: m_bNewPatternFound = {0}", m_bNewPatternFound); 

                }
                catch (Exception e)
                {
                    m_log.Error("[TMIARetriver]: Delete NEW_TMIA_PATTERN.dat failed", e);
                }

            }


            m_log.InfoFormat("[TMIARetriver]: m_bNewPatternFound = {0}", m_bNewPatternFound); 

            if (m_bNewPatternFound)
            {

                m_log.Info("[TMIARetriver]: ImportPattern() Start to import new pattern");
                int iImportPatternResult = m_TMIAEngine.ImportPattern();

                // Only a successful import keeps the flag true, which later makes
                // GetLogFromDataBase re-check older records. A pattern/engine mismatch or any
                // other error clears the flag, so no full re-check happens.
                if (iImportPatternResult == (int)TMIAEngineWrapper.enErrCode.TMIA_ER_SUCC)
                {
                    m_log.Info("[TMIARetriver]: ImportPattern() new pattern successfully");
                }
                else if (iImportPatternResult == (int)TMIAEngineWrapper.enErrCode.TMIaErrPtnEngMismatched)
                {
                    m_bNewPatternFound = false;
                    m_log.WarnFormat("[TMIARetriver]: ImportPattern() No need to update pattern, m_bNewPatternFound = {0}", m_bNewPatternFound); 
                }
                else // import failed
                {
                    m_bNewPatternFound = false;
                    m_log.ErrorFormat("[TMIARetriver]: ImportPattern() failed, m_bNewPatternFound = {0}, ErrCode={1}", m_bNewPatternFound, iImportPatternResult); 
                }

            }

                        
            
        }


        /// <summary>
        /// Creates the two callback delegates and the engine wrapper, each only if it is still
        /// null, so repeated calls reuse the same objects. The wrapper receives the pattern and DB
        /// paths, which are based on the current working directory.
        /// </summary>
        private void CreateTMIAEngineObjIfNeed()
        {
            m_log.Info("[TMIARetriver]: Create TMIA object");
            if (m_fn_Log_CB == null)
            {
                m_fn_Log_CB = new fnType_CB_TMIA_LOG_FUNC(TMIA_ENG_LOG_CB);
            }
            
            if (m_fn_LogCheck_CB == null)
            {
                m_fn_LogCheck_CB = new fnType_CB_TMIA_LOG_CHECK(TMIA_ENG_LOG_CHECK_CB);
            }


            // create a TMIAEngine object
            if (m_TMIAEngine == null)
            {
                m_TMIAEngine = new TMIAEngineWrapper(m_fn_Log_CB,
                                                        m_fn_LogCheck_CB,
                                                        GetPtnPath(), GetDBpath());
            }

            GC.KeepAlive(m_fn_Log_CB);
            GC.KeepAlive(m_fn_LogCheck_CB);
            
        }


        /// <summary>
        /// Prepares the engine for a run and returns whether the run may continue. It reads the
        /// install root once, applies any engine upgrade, and skips initialization when the engine
        /// is already initialized and no new engine is pending. If initialization fails, it
        /// uninitializes, unloads and discards the wrapper. Only when a new engine was in use does
        /// it roll back and initialize once more.
        /// </summary>
        private bool InitialBeforeExecuting()
        {            

            bool bRetContinue = false;

             if (m_strCALLEDORRootFolder == null || m_strCALLEDORRootFolder == String.Empty) 
            {
               SystemConfigurationXmlWrapper sysConfigXml = new SystemConfigurationXmlWrapper();
               // An empty file name is passed to LoadFromFile, and the value of
               // m_strTMS_InstallPath from the loaded configuration becomes the root used for the
               // engine and pattern paths.
               sysConfigXml.LoadFromFile("");
               m_strCALLEDORRootFolder = sysConfigXml.GetValueByParameterName("m_strTMS_InstallPath");


            }

            if (UpdateEngineIfNeed() == false)
            {
                return bRetContinue;
            }


            m_log.InfoFormat("[TMIARetriver]: m_bUseNewEngineInFirstTime = {0}", m_bUseNewEngineInFirstTime);

            // This check needs m_TMIAEngine to be non-null, which the callers ensure by calling
            // CreateTMIAEngineObjIfNeed first.
            if (m_TMIAEngine.IsInitialed && m_bUseNewEngineInFirstTime == false)
            {
                //no need to initial engine again
                return true;
            }


            if (InitialTMIAEngine() == true)
            {
                m_log.Info("[TMIARetriver]: InitialTMIAEngine() successfully !");
                return true;
            }
            

            m_log.Error("[TMIARetriver]: InitialTMIAEngine() failed !");
            try
            {
                // Only AccessViolationException is caught here. Any other exception from Uninitial
                // leaves this method and propagates out of the calling ScheduleTask method.
                m_TMIAEngine.Uninitial();
            }             
            catch (AccessViolationException e)
            {
                m_log.Error("[TMIARetriver]: (AccessViolationException) ", e);
            }
          
            m_TMIAEngine.UnLoadDll();
            // After this line the wrapper is gone. The retry below still works because
            // InitialTMIAEngine calls CreateTMIAEngineObjIfNeed, which builds a new wrapper.
            m_TMIAEngine = null;            

            if (m_bUseNewEngineInFirstTime)
            {
                // We are using new engine to initial TMIA engine failed, try to rollback engine
                m_log.Warn("[TMIARetriver]: Start to rollback engine");

                bool bRollResult = false;
                try
                {
                    bRollResult = m_EngineCtrl.RollbackEngine();

                }
                catch (Exception e)
                {
                    bRollResult = false;
                    m_log.Error("[TMIARetriver]: Can't rollback TMIA Engine properly", e);
                }

                m_log.InfoFormat("[TMIARetriver]: bRollResult = {0}", bRollResult);

                if (bRollResult)
                {
                    // rollback engine OK, initial engine again
                    m_bUseNewEngineInFirstTime = false;
                    // Retries initialization with the rolled-back engine. If it fails, the method
                    // returns false and the wrapper is not cleaned up again.
                    if (InitialTMIAEngine())
                    {
                        m_log.Info("[TMIARetriver]: After rollback engine, call InitialTMIAEngine() successfully");
                        bRetContinue = true;
                    }
                    else
                    {
                        m_log.Error("[TMIARetriver]: After rollback engine, call InitialTMIAEngine() failed! Wait for next trigger time.");
                        bRetContinue = false;
                    } 

                }                                
            }// if (m_bUseNewEngineInFirstTime)
            else
            {
                // No new engine was involved, so there is nothing to roll back, and this run stops
                // until the next trigger.
                bRetContinue = false;
            }

            return bRetContinue;
        }


        /** @fn private void ShowPackageContent(TMIA_Package p)
         * @param[in] TMIA_Package p
         * @return void
         */
        private void ShowPackageContent(TMIA_Package p)
        {
            // Logs the parsed package fields at Info level, one line per field.
            m_log.InfoFormat("group:[{0}]", p.GroupsString);
            m_log.InfoFormat("creator:[{0}]", p.Creator);
            m_log.InfoFormat("modifier:[{0}]", p.Modifier);
            m_log.InfoFormat("first_seen:[{0}]", p.FirstSeen);
            m_log.InfoFormat("last_seen:[{0}]", p.LastSeen);
            m_log.InfoFormat("create_time:[{0}]", p.CreateTime);
            m_log.InfoFormat("modify_time:[{0}]", p.ModifyTime);
            m_log.InfoFormat("location.country:[{0}]", p.Location_CountryString);
            m_log.InfoFormat("location.city:[{0}]", p.Location_CityString);
            m_log.InfoFormat("location.family:[{0}]", p.FamiliesString);
        }

        /// <summary>
        /// Logs the engine and pattern versions together with each call's return code. The version
        /// fields are logged even if the call returned an error.
        /// </summary>
        private void ShowEngPtnVersionInfo()
        {
            int iRet = 0;
            TMIAVer tPtnVer = new TMIAVer();
            TMIAVer tEngVer = new TMIAVer();

            iRet = m_TMIAEngine.GetEngineVer(ref tEngVer);
            m_log.InfoFormat("[TMIARetriver]: Engine  version: {0}.{1}.{2}, RetCode:{3}", tEngVer.Major, tEngVer.Minor, tEngVer.Build, iRet);

            iRet = m_TMIAEngine.GetPatternVer(ref tPtnVer);
            m_log.InfoFormat("[TMIARetriver]: Pattern version: {0}.{1}.{2}, RetCode:{3}", tPtnVer.Major, tPtnVer.Minor, tPtnVer.Build, iRet);
        }

        /// <summary>
        /// This path and the pattern path below are built from the process's current directory, not
        /// from m_strCALLEDORRootFolder, so both depend on the working directory at the time the
        /// wrapper is created.
        /// </summary>
        private string GetDBpath()
        {
            return Directory.GetCurrentDirectory() + @"\ProductData\TMIA\DB";
        }

        private string GetPtnPath()
        {
            return Directory.GetCurrentDirectory() + @"\ProductData\TMIA";
        }


        /// <summary>
        /// Ensures the same DB folder that GetDBpath returns exists before the engine is created.
        /// It returns false only when creating the folder throws, and both ScheduleTask methods
        /// then stop.
        /// </summary>
        private bool CreatePtnDBFolderIfNeed()
        {
            string strTMIAFolder = Directory.GetCurrentDirectory() + @"\ProductData\TMIA\DB";
            m_log.InfoFormat("[TMIARetriver]: DB folder - {0}", strTMIAFolder);
            if (!Directory.Exists(strTMIAFolder))
            {
                try
                {
                    Directory.CreateDirectory(strTMIAFolder);
                }
                catch (Exception e)
                {
                    m_log.Error("[TMIARetriver]: Create DB folder failed!", e);                    
                    return false;
                }
            }
            return true;
        }

        /** @fn bool ScheduleTask()
         * @param N/A
         * @return bool
         */
        public bool ScheduleTask()
        {
            // Stays false on every early exit, such as a folder or initialization failure, and
            // otherwise takes the result of UpdateDatabaseRecord.
            bool bRet = false;
            string strDestination = null;
            CCCA_DEST destinationType;

            SqlDataAdapter sqlAdapter = null;
            DataSet dsUpdateLog = null;

            // Create DB folder for backup
            if (CreatePtnDBFolderIfNeed() == false)
            {
                return bRet; // error occur while Create folder
            }

            CreateTMIAEngineObjIfNeed();
            

            // Initialization has to happen before UpdatePatternIfNeed and the lookups, all of
            // which call m_TMIAEngine directly.
            if (InitialBeforeExecuting() == false)
            {   
                m_log.Error("[TMIARetriver]: Initial() failed");
                return bRet;
            }
            

            // Must run before GetLogFromDataBase, because it sets the flag that decides whether
            // older records are requested in this fill.
            UpdatePatternIfNeed();
            ShowEngPtnVersionInfo();
            // Get connection from pool
            using (IAutoConn autoConn = m_dbConnPool.GetConnection())
            {
                dsUpdateLog = new DataSet();
                SqlConnection conn = autoConn.SqlConn;

                if(!GetLogFromDataBase(ref sqlAdapter, ref dsUpdateLog, ref conn))
                {
                    // Returning inside the using block still disposes the pooled connection
                    // wrapper.
                    return false;
                }

                int iRows = 0;
                iRows = (dsUpdateLog.Tables["tb_CnCDetection"] == null) ? 0 : dsUpdateLog.Tables["tb_CnCDetection"].Rows.Count;
                m_log.InfoFormat("[TMIARetriver]: sp_GetUnProcessedCnCDecetionLog returns {0} record(s)", iRows);

                // With no rows there is nothing to update, so the watermark is not moved and the
                // run counts as successful. This early return also keeps UpdateDatabaseRecord from
                // indexing the last row of an empty table.
                if (iRows <= 0)
                {
                    sqlAdapter.Dispose();
                    dsUpdateLog.Dispose();
                    return true;
                }
                
                string strTMIA_Json = String.Empty;
                bool bSetJSONOK = false;
                TMIA_Package TMIAPkgInfo = null;
                int iEngLookUpRet = 0;
                // Every row leaves this loop either with an SLF_Status code that explains why it
                // was skipped or with package data filled and the status CnC_STATUS_IN_DB. Each of
                // these assignments marks the row as modified, so it is written back by
                // UpdateDatabaseRecord.
                for (int iTableIdx = 0; iTableIdx < dsUpdateLog.Tables["tb_CnCDetection"].Rows.Count; iTableIdx++)
                {
                    
                    DataRow row = dsUpdateLog.Tables["tb_CnCDetection"].Rows[iTableIdx];

                    
                    
                                    
                    // Null value should never happen
                    if (row.IsNull("CnCDestination") || row.IsNull("SLF_CCCA_DestinationFormat"))
                    {

                        m_log.WarnFormat("[TMIARetriver]: CnCDestination or SLF_CCCA_DestinationFormat is NULL");
                        row["SLF_Status"] = (int)CnC_STATUS.CnC_STATUS_INVALID_DEST_TYPE;
                        continue;

                    } // if Null
                                                            
                    // SLF_CCCA_DestinationFormat 
                    // With defination in CCCADB (e.g. 12c12140-f91b-41cf-8470-e177e4e67986.cs)
                    destinationType = (CCCA_DEST)row["SLF_CCCA_DestinationFormat"];
                    
                    // Values at or above CCCA_DEST_MAX are rejected before the lookup, so only
                    // known formats are passed to cccaDest_to_tmiaType.
                    if (destinationType >= CCCA_DEST.CCCA_DEST_MAX) 
                    {
                        m_log.WarnFormat("[TMIARetriver]: unknown type - {0}", (int)destinationType);
                        row["SLF_Status"] = (int)CnC_STATUS.CnC_STATUS_INVALID_DEST_TYPE;
                        continue;
                    }

                    TMIAPkgInfo = new TMIA_Package(destinationType);
                    strDestination = row["CnCDestination"].ToString();

                    // strDestination is a host name or an e-mail address

        

                    // Query Label
                    try
                    {
                        m_log.InfoFormat("[TMIARetriver]: Input Key = [{0}], destType = {1}, new type = {2}", strDestination, (int)destinationType, (int)cccaDest_to_tmiaType(destinationType));
                        // The engine writes its JSON answer into strTMIA_Json by reference. The
                        // lookup type passed is the one cccaDest_to_tmiaType derived from the
                        // row's format.
                        iEngLookUpRet = m_TMIAEngine.LookUp(strDestination, (int)cccaDest_to_tmiaType(destinationType), ref strTMIA_Json);
                        
                    }
                    catch (Exception e)
                    {
                        m_log.Error("[TMIARetriver]: QueryCnCDB() failed", e);
                        strTMIA_Json = null;
                        // A thrown lookup is recorded as this error code, which replaces the
                        // engine's return value and goes through the same result checks below.
                        iEngLookUpRet = TMIAErrorCode.TMIA_ERR_COMM_UNKNOWN_EXCEPTION;
                    }


                    // Each non-success code maps to a status: no result gives PKG_NOT_FOUND,
                    // invalid data gives INVALID_DEST_TYPE, and anything else gives
                    // ENGINE_QUERY_FAILED. The row is then skipped.
                    if(iEngLookUpRet != (int)TMIAEngineWrapper.enErrCode.TMIA_ER_SUCC)
                    {
                        // No data found

                        if (iEngLookUpRet == (int)TMIAEngineWrapper.enErrCode.TMIA_W_NO_RESULT)
                        {
                            // no result
                            row["SLF_Status"] = (int)CnC_STATUS.CnC_STATUS_PKG_NOT_FOUND;
                            m_log.InfoFormat("[TMIARetriver]: No result - response JSON is empty, input key = [{0}]", strDestination); 
                        }
                        else if (iEngLookUpRet == (int)TMIAEngineWrapper.enErrCode.TMIA_ER_INVALID_DATA)
                        {
                            // Invaild ket or type
                            row["SLF_Status"] = (int)CnC_STATUS.CnC_STATUS_INVALID_DEST_TYPE;
                            m_log.WarnFormat("[TMIARetriver]: invalid type or input key, input key = [{0}]", strDestination); 
                        }
                        else
                        {
                             // ENG error or ...
                            row["SLF_Status"] = (int)CnC_STATUS.CnC_STATUS_ENGINE_QUERY_FAILED;
                            m_log.ErrorFormat("[TMIARetriver]: TMIA.dll engine error, input key = [{0}], ErrCode:{1}", strDestination, iEngLookUpRet); 
                        }

                        continue;
                    }


                    // Set JSON value
                    try
                    {                    
                        m_log.InfoFormat("[TMIARetriver]: JSON -> \n{0}",strTMIA_Json);
                        // A false return or an exception both lead to INVALID_JSON_FORMAT below,
                        // so malformed engine output never reaches FillDataInDataRow.
                        bSetJSONOK = TMIAPkgInfo.SetJSONInfo(strTMIA_Json);                    
                    }
                    catch (Exception e)
                    {
                        bSetJSONOK = false;
                        m_log.ErrorFormat("[TMIARetriver]: SetJSONInfo() failed, , input key = [{0}], \n{1}", 
                                            strDestination, e.ToString());
                    }

                    if (bSetJSONOK == false)
                    {
                        row["SLF_Status"] = (int)CnC_STATUS.CnC_STATUS_INVALID_JSON_FORMAT;
                        m_log.WarnFormat("[TMIARetriver]: JSON format error! \n{0}", strTMIA_Json);
                        continue;
                    }



                    // Set TMIA data into DataRow
                    TMIAPkgInfo.FillDataInDataRow(ref dsUpdateLog, "tb_CnCDetection", iTableIdx, CnC_STATUS.CnC_STATUS_IN_DB);

                    
                } // for dataset

               

                // A single batched update covers all rows changed in the loop, followed by the
                // watermark update, on the same pooled connection used for the fill.
                bRet = UpdateDatabaseRecord(ref sqlAdapter, ref dsUpdateLog, ref conn);


            } // end of using(SqlConnection conn...)

            sqlAdapter.Dispose();
            dsUpdateLog.Dispose();

            return bRet;
        } //end ScheduleTask()
        /* Check APT CnC for Inventory -- start */
        public bool ScheduleTask_Inventory()
        {
            bool bRet = false;
            string strDestination = null;
            CCCA_DEST destinationType;

            SqlDataAdapter sqlAdapter = null;
            DataSet dsTempCnCLog = null;
            // No table mapping is added in getInventoryTempCnCLog, so the filled table keeps
            // ADO.NET's default name, "Table".
            string strTempCnCLog = "Table";

            if (CreatePtnDBFolderIfNeed() == false)
            {
                return bRet; // error occur while Create folder
            }

            CreateTMIAEngineObjIfNeed();


            if (InitialBeforeExecuting() == false)
            {
                m_log.Error("[TMIA Inventory] Initial() failed");
                return bRet;
            }

            UpdatePatternIfNeed();
            ShowEngPtnVersionInfo();

            // Get connection from pool
            using (IAutoConn autoConn = m_dbConnPool.GetConnection())
            {
                dsTempCnCLog = new DataSet();
                SqlConnection conn = autoConn.SqlConn;

                if (!getInventoryTempCnCLog(ref sqlAdapter, ref dsTempCnCLog, ref conn))
                {
                    return false;
                }

                int tempLogRows = 0;
                tempLogRows = dsTempCnCLog.Tables[strTempCnCLog] == null ? 0 : dsTempCnCLog.Tables[strTempCnCLog].Rows.Count;
                m_log.InfoFormat("[TMIA Inventory] tb_Inventory_Security_To_User_CnCLog_Tmp has {0} record(s)", tempLogRows);

                if (tempLogRows <= 0)
                {
                    sqlAdapter.Dispose();
                    dsTempCnCLog.Dispose();
                    return true;
                }

                string strTMIA_Json = string.Empty;
                int iEngLookUpRet = 0;
                for (int index = 0; index < tempLogRows; index++)
                {
                    DataRow row = dsTempCnCLog.Tables[strTempCnCLog].Rows[index];

                    // Every row starts at 0. Only a successful lookup whose JSON marks it as APT
                    // changes this to 1, so rows that are skipped, fail, or cannot be parsed are
                    // written back as 0.
                    row["isAPT"] = 0;

                    // Null value should never happen
                    if (row.IsNull("CnCDestination") || row.IsNull("SLF_CCCA_DestinationFormat"))
                    {
                        m_log.WarnFormat("[TMIA Inventory] CnCDestination or SLF_CCCA_DestinationFormat is NULL");
                        continue;
                    } // if Null

                    // SLF_CCCA_DestinationFormat With defination in CCCADB (e.g. 12c12140-f91b-41cf-8470-e177e4e67986.cs)
                    destinationType = (CCCA_DEST)row["SLF_CCCA_DestinationFormat"];
                    if (destinationType >= CCCA_DEST.CCCA_DEST_MAX)
                    {
                        m_log.WarnFormat("[TMIA Inventory] unknown type - {0}", (int)destinationType);
                        continue;
                    }

                    strDestination = row["CnCDestination"].ToString();

                    // strDestination is a host name or an e-mail address

                    // Query Label
                    try
                    {
                        m_log.InfoFormat("[TMIA Inventory] Input Key = [{0}], destType = {1}, new type = {2}", strDestination, (int)destinationType, (int)cccaDest_to_tmiaType(destinationType));
                        iEngLookUpRet = m_TMIAEngine.LookUp(strDestination, (int)cccaDest_to_tmiaType(destinationType), ref strTMIA_Json);

                    }
                    catch (Exception e)
                    {
                        m_log.Error("[TMIA Inventory] TMIA Lookup failed: {0}", e);
                        iEngLookUpRet = TMIAErrorCode.TMIA_ERR_COMM_UNKNOWN_EXCEPTION;
                    }

                    // On success the row is finished here whether or not parsing works. A parse
                    // exception is logged and the row keeps isAPT = 0.
                    if (iEngLookUpRet == (int)TMIAEngineWrapper.enErrCode.TMIA_ER_SUCC)
                    {
                        try
                        {
                            m_log.InfoFormat("[TMIA Inventory] JSON -> \n{0}", strTMIA_Json);
                            if (isAPTCnC(strTMIA_Json))
                            {
                                row["isAPT"] = 1;
                            }
                            continue;
                        }
                        catch (Exception e)
                        {
                            m_log.ErrorFormat("[TMIA Inventory] parse Json failed: {0}", e);
                            continue;
                        }
                    }

                    // No data found
                    if (iEngLookUpRet == (int)TMIAEngineWrapper.enErrCode.TMIA_W_NO_RESULT)
                    {
                        // no result
                        m_log.InfoFormat("[TMIA Inventory] No result - response JSON is empty, input key = [{0}]", strDestination);
                    }
                    else if (iEngLookUpRet == (int)TMIAEngineWrapper.enErrCode.TMIA_ER_INVALID_DATA)
                    {
                        // Invaild ket or type
                        m_log.WarnFormat("[TMIA Inventory] invalid type or input key, input key = [{0}]", strDestination);
                    }
                    else
                    {
                        // ENG error or ...
                        m_log.ErrorFormat("[TMIA Inventory] TMIA.dll engine error, input key = [{0}], ErrCode:{1}", strDestination, iEngLookUpRet);
                    }
                } // for 

                // Writes the isAPT values for the changed rows back to the temp table in batches.
                bRet = updateInventoryTempCnCLog(ref sqlAdapter, ref dsTempCnCLog, ref conn);
            } // end of using(SqlConnection conn...)

            sqlAdapter.Dispose();
            dsTempCnCLog.Dispose();

            return bRet;
        } //end ScheduleTask_Inventory()

        /// <summary>
        /// Returns true only when the JSON has a "categories" object whose "apt cnc" entry is the
        /// boolean true. For example, {"categories":{"apt cnc":true}} gives true, while a false
        /// value or a missing key gives false. Invalid JSON makes JObject.Parse throw, which the
        /// caller catches.
        /// </summary>
        private bool isAPTCnC(string strJson)
        {
            bool isAPT = false;

            JObject jo = JObject.Parse(strJson);
            JToken categories = jo["categories"];

            if (categories != null)
            {
                // Value<bool?> gives null for a missing key, and the comparison with true treats
                // that null the same as false.
                if (categories.Value<bool?>("apt cnc") == true)
                {
                    m_log.DebugFormat("[TMIA Inventory] apt cnc is true");
                    isAPT = true;
                }
                else
                {
                    m_log.DebugFormat("[TMIA Inventory] apt cnc is false");
                }
            }
            else
            {
                m_log.ErrorFormat("[TMIA Inventory] Json has no categories");
            }

            return isAPT;
        }

        /// <summary>
        /// Batched update of isAPT keyed on each row's original ID. It uses the adapter and DataSet
        /// from getInventoryTempCnCLog and the same batch size and timeout as UpdateDatabaseRecord.
        /// UpdatedRowSource is None so that batching is allowed. It returns false after logging any
        /// exception.
        /// </summary>
        private bool updateInventoryTempCnCLog(ref SqlDataAdapter sqlAdapter, ref DataSet ds, ref SqlConnection conn)
        {
            bool bRet = true;

            try
            {
                StringBuilder strStmt = new StringBuilder("");
                strStmt.Append("Update tb_Inventory_Security_To_User_CnCLog_Tmp Set");
                strStmt.Append(" isAPT = @p_isAPT");
                strStmt.Append(" WHERE ID = @p_PK_ID");

                SqlCommand sqlUpdateCmd = new SqlCommand();
                sqlUpdateCmd.Connection = conn;
                sqlUpdateCmd.CommandText = strStmt.ToString();

                sqlUpdateCmd.Parameters.Add(new SqlParameter("@p_isAPT", SqlDbType.SmallInt));
                sqlUpdateCmd.Parameters["@p_isAPT"].SourceColumn = "isAPT";
                sqlUpdateCmd.Parameters["@p_isAPT"].SourceVersion = DataRowVersion.Current;

                //where ID=X.
                sqlUpdateCmd.Parameters.Add(new SqlParameter("@p_PK_ID", SqlDbType.Int, 36));
                sqlUpdateCmd.Parameters["@p_PK_ID"].SourceColumn = "ID";
                sqlUpdateCmd.Parameters["@p_PK_ID"].SourceVersion = DataRowVersion.Original;

                sqlAdapter.UpdateCommand = sqlUpdateCmd;
                sqlAdapter.UpdateBatchSize = m_iBatchUpdateSize;
                sqlAdapter.UpdateCommand.CommandTimeout = 180;  //with 2M records, need to take for than 30 sec, so set it to 3 min.
                sqlUpdateCmd.UpdatedRowSource = UpdateRowSource.None;


                sqlAdapter.Update(ds);
            }
            catch (Exception e)
            {
                m_log.Error("[TMIA Inventory] UpdateInventoryTempCnCLog() failed", e);
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// Fills ds with all rows of the temp table and returns the new adapter through sqlAdapter
        /// for the later update. Any adapter passed in is disposed first. ID is selected because
        /// the update command uses it as the key.
        /// </summary>
        private bool getInventoryTempCnCLog(ref SqlDataAdapter sqlAdapter, ref DataSet ds, ref SqlConnection conn)
        {
            bool bRet = true;
            SqlCommand cmd = null;

            if (sqlAdapter != null)
            {
                sqlAdapter.Dispose();
                sqlAdapter = null;
            }

            // SQL Statement - Select records from DB into DataSet
            try
            {
                cmd = new SqlCommand();
                cmd.CommandText = "select ID, CnCDestination, SLF_CCCA_DestinationFormat, isAPT from tb_Inventory_Security_To_User_CnCLog_Tmp";
                cmd.CommandType = CommandType.Text;
                cmd.Connection = conn;

                sqlAdapter = new SqlDataAdapter(cmd);
                sqlAdapter.Fill(ds);
            }
            catch (Exception e)
            {
                m_log.Error("[TMIA Inventory] GetInventoryTempCnCLog() failed", e);
                bRet = false;
            }

            return bRet;
        }
        /* Check APT CnC for Inventory -- end */
    } // close TMIARetriver class
} //close namespace
