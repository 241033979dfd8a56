/*
 * Hosts the log processor: it opens the queues described in the log metadata file, waits for the
 * database, pushes configuration and localisation data into it, and gives the shared connection
 * pool to the batch helpers. It then starts the job engine, one-by-one asynchronous handling for
 * non-batch queues, a batch reader feeding the bulk insert dispatcher, a status log reader thread
 * and a post-installation thread. The shared exitEvent goes to several of these. Once the batch
 * reader's wait returns, Main stops the engine, joins the post-installation thread and detaches
 * handlers.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Xml;
using System.Text;
using System.Messaging;
using System.Runtime.InteropServices;
using System.Management;
using System.IO;

using AlmeZo.CALLEDOR.Utilities;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;

namespace AlmeZo.CALLEDOR.LogProcessor
{
	internal class Program
	{
		private const int CSIDL_COMMON_STARTMENU = 23;
		private const string LOG_META_FILE_PATH = "LogMeta.5.5.xml";
        /// <summary>
        /// Held in a static field so the DlpClc.xml watcher stays referenced after PutDlpClcXmlToDB
        /// returns.
        /// </summary>
        private static FileSystemWatcher m_fswDlpClcWatcher = null;
		/// <summary>
		/// Shared exit signal given to the IPC handler, the post-installation launch, the status
		/// log reader and the batch reader wait.
		/// </summary>
		private static ManualResetEvent exitEvent;

		[DllImport("shell32.dll")]
		static extern bool SHGetSpecialFolderPath(IntPtr hwndOwner, [Out] StringBuilder lpszPath, int nFolder, bool fCreate);

		[DllImport("kernel32")]
		static extern int GetPrivateProfileString(String section, String key, String def, StringBuilder retVal, int size, String filePath);

		/// <summary>
		/// Probes the pool until one connection opens. With the pre-increment test, attempts run
		/// for count 1 to 9 and sleep 5 seconds after each failure, so there are up to nine tries.
		/// Success on try 9 leaves count at 9 and passes; a ninth failure makes count 10, which
		/// ends the loop and throws.
		/// </summary>
		static void TryConnectDatabase(TmConnectionPool connPool)
		{
			int count = 0;

			while (++count < 10)
			{
				try
				{
					// The connection is only opened and returned to the pool; getting it without
					// an exception is the success test.
					using (IAutoConn conn = connPool.GetConnection())
					{
					}
				}
				catch (Exception ex)
				{
					Logger.Instance.Debug(string.Format("Try to connect to database : {0}", count), ex);
					Thread.Sleep(5000);
					continue;
				}

				//Successfully connected to database without exception, stop trying
				break;
			}

			//Check the count
			if (count >= 10)
			{
				Logger.Instance.Debug(string.Format("Connect to database is failed, throw a exception to stop LogProcessor.exe !"));

				throw new ApplicationException("Connect to database is failed, throw a exception to stop LogProcessor.exe !");
			}
		}

		/// <summary>
		/// Reads start time, interval and URL from system configuration and registers a repeating
		/// BIFConnect job on the engine; the enable value is passed to the job, not checked here.
		/// Any failure, such as int.Parse throwing on a non-numeric interval, is logged at debug
		/// level and leaves startup running.
		/// </summary>
		static void CreateBIFScheduleTask(TmConnectionPool connPool, JobEngine.CALLEDORJobEngine jobEngine)
		{
			try
			{
				SystemConfigurationXmlWrapper config = new SystemConfigurationXmlWrapper(true);

                string enable = config.GetValueByParameterName("m_BIFConnectEnable");
                Logger.Instance.InfoFormat("m_BIFConnectEnable: {0}", enable);

				string StartTime = config.GetValueByParameterName("m_BIFConnectStartTime");
				string repeatIntervalInDays = config.GetValueByParameterName("m_BIFConnectRepeatIntervalInDays");
				string bIFConnectURL = config.GetValueByParameterName("m_BIFConnectURL");
				Logger.Instance.InfoFormat("StartTime({0}), repeatIntervalInDays({1}), bIFConnectURL({2})",
										   StartTime, repeatIntervalInDays, bIFConnectURL);

				// The job target is given by name as type::method, with the pool, URL and enable
				// value as its arguments.
				JobEngine.CALLEDORJob job = jobEngine.JobInfo.RepeatAt(StartTime,
																	int.Parse(repeatIntervalInDays),
																	"BIFConnect",
																	"AlmeZo.CALLEDOR.LogProcessor.ScheduleJobs::BIFConnect.Send",
																	connPool, bIFConnectURL, enable
																	);
				job.ScheduleRun();
				Logger.Instance.Info("BIFConnect schedule job started...");
			}
			catch (Exception ex)
			{
				Logger.Instance.DebugFormat("Failed to create BIFConnect schedule task: {0}", ex.Message);
			}
		}

        /// <summary>
        /// Runs on its own thread. Post-installation runs only when its config reads with the key
        /// node present and NeedToRun answers _Successed_AndRun; other results are only logged, and
        /// exceptions are logged instead of escaping the thread.
        /// </summary>
        public static void ThreadOnTimeJob()
        {
            PostInstallation postInst = new PostInstallation();
            try
            {
                RetCode ret = postInst.ReadConfig();
                if (ret == RetCode._Successed_KeyNode_Exists)
                {
                    ret = postInst.NeedToRun();
                    if (ret == RetCode._Successed_AndRun)
                    {
                        // Add delay wait for LogProcessor completetly run
                        Logger.Instance.Info("[ThreadOnTimeJob]: Launch PostInstallation with delay time...");
                        ret = postInst.LaunchCmd(true, exitEvent);

                        // The command's own return code, where 0 means a normal end, is checked
                        // separately from the RetCode that LaunchCmd returns.
                        if (postInst.m_iCmdRetCode == 0)
                            Logger.Instance.InfoFormat("[ThreadOnTimeJob]:PostInstallation ends normally ({0})", ret);
                        else
                            Logger.Instance.ErrorFormat("[ThreadOnTimeJob]:PostInstallation ends with error code (m_iCmdRetCode={0}, retCode={1})", postInst.m_iCmdRetCode, ret);
                    }
                    else
                    {
                        Logger.Instance.InfoFormat("[ThreadOnTimeJob]: Read config file successfully, and postInst.NeedToRun() = ({0})", ret);
                    }
                }
                else if (ret == RetCode._ConfigFileNotExist)
                    Logger.Instance.InfoFormat("[ThreadOnTimeJob]: PostInstallation.xml does not exist");
                else
                    Logger.Instance.ErrorFormat("[ThreadOnTimeJob]:Read PostInstallation.xml with error code ({0})", ret);

            }
            catch (Exception ex)
            {
                Logger.Instance.ErrorFormat("[ThreadOnTimeJob]:Execute OneTimeJob failed: {0}", ex.Message);
                Logger.Instance.Error(ex.StackTrace);
            }
        }

		static void Main(string[] args)
		{
			string location = "LogProcessor.exe.config";

			try
			{
				// Logging is configured first so every later startup step can log;
				// ConfigureAndWatch also reloads these settings when the config file changes.
				log4net.Config.XmlConfigurator.ConfigureAndWatch(
					new FileInfo(location));

				exitEvent = new ManualResetEvent(true);

                // The registry value is parsed as an integer, with 1 as the fallback argument; 0
                // gives false and any other number gives true, and the flag is passed to every
                // queue's Open.
                bool forceResetMSMQPermissions = (int.Parse(CALLEDORRegistry.GetValue("\\Package\\CALLEDOR", "ForceResetMSMQPermissions", 1).ToString()) == 0) ? false : true;
                Logger.Instance.DebugFormat("Log Setting. forceResetMSMQPermissions = {0} ", forceResetMSMQPermissions);

				// Batch and non-batch queues are all opened before any database work, so a queue
				// failure ends Main before the pool is touched.
				CALLEDORQueueInfo tqInfo = new CALLEDORQueueInfo(LOG_META_FILE_PATH);
				foreach (CALLEDORQueue q in tqInfo.BatchQueues)
				{
					q.Open(forceResetMSMQPermissions);

				}
				foreach (CALLEDORQueue q in tqInfo.NonBatchQueues)
				{
					q.Open(forceResetMSMQPermissions);
				}

				TmConnectionPool connPool = ConnectionPoolSingleton.Instance().ConnPool;

				// A null pool is fatal; the throw is caught by Main's own handler, which logs it
				// and returns.
				if (connPool == null)
				{
					Logger.Instance.Fatal("LogProcessor shutdown unexpectedly : connPool is null.");

					throw new ApplicationException("LogProcessor shutdown unexpectedly : connPool is null!");
				}

				TryConnectDatabase(connPool);

				// Runs once the database is reachable, on a short-lived connection that is
				// returned at the end of the using block.
				using (IAutoConn conn = connPool.GetConnection())
				{
					LogProcessor.SQLInfo.DetectSQLLan(conn.SqlConn);
				}

				//Connection pool performance measurement
				LogProcessor.PerfMeasurement.ConnectionPoolCounter connCounter = new AlmeZo.CALLEDOR.LogProcessor.PerfMeasurement.ConnectionPoolCounter();
				// Subscribed after the startup probes, so connections taken by TryConnectDatabase
				// and DetectSQLLan are not counted.
				connPool.OnConnectionAcquired += connCounter.OnConnectionAcquired;
				connPool.OnConnectionReleased += connCounter.OnConnectionReleased;

				// These data syncs each catch and log their own failures, so startup goes on
				// without them; initCMGuidForBatchFactory below is the exception.
				PutIdMappingStringTableXmlToDB(connPool);
				PutSystemConfigurationXmlToDB(connPool);
				InventoryViewOneTimeJob.SetConnectionPool(connPool);
				InventoryViewOneTimeJob.CleanInventoryViewSetting();

				CheckADSyncABTable(connPool);

				PutMenuListXmlToDB(connPool);
				PutLocalOSCEGuidToDB(connPool);
				PutDlpClcXmlToDB(connPool);

				initCMGuidForBatchFactory(connPool);

				JobEngine.CALLEDORJobEngine jobEngine = new JobEngine.CALLEDORJobEngine(JobEngine.CALLEDORJobEngine.ScheduleJobSetting
																				, connPool
																				, System.Reflection.Assembly.GetExecutingAssembly()
																				, Logger.Instance
																				);

				// The engine is started before the BIFConnect job is registered on it, and it is
				// stopped after the batch reader's wait returns.
				jobEngine.Start();
				CreateBIFScheduleTask(connPool, jobEngine);

                // TMUFE init
                CALLEDOR.Utilities.TMUFEWrapper.TM_UrlFilter_Wrapper.InitTMUFE();

				// The throttle limit is read with 100000 as the fallback argument; int.Parse
				// throws on a non-numeric value, which ends Main.
				LogProcessor.OfflineBatch.Throttle.SetQueues(tqInfo.BatchQueues, tqInfo.NonBatchQueues);
                int throttleLimit = int.Parse(CALLEDORRegistry.GetValue("\\Package\\CALLEDOR\\LogProcessor", "OfflineBatchThrottleLimit", 100000).ToString());
                Logger.Instance.DebugFormat("Log Setting. throttleLimit = {0} ", throttleLimit);
				LogProcessor.OfflineBatch.Throttle.SetThrottleLimit(throttleLimit);

				// Every offline batch helper receives the same pool before any queue receive
				// starts below.
				LogProcessor.OfflineBatch.ADServiceScheduler.SetConnectionPool(connPool);

				LogProcessor.OfflineBatch.ADUserSyncScheduler.SetConnectionPool(connPool);

				LogProcessor.OfflineBatch.ADCircleFinder.SetConnectionPool(connPool);

				LogProcessor.OfflineBatch.BaseADSync.SetConnectionPool(connPool);

                LogProcessor.OfflineBatch.DLPNotification.SetConnectionPool(connPool);

                LogProcessor.OfflineBatch.DDINotification.SetConnectionPool(connPool);

                LogProcessor.OfflineBatch.DDEINotification.SetConnectionPool(connPool);

                LogProcessor.OfflineBatch.TMIARetriver.SetConnectionPool(connPool);

                LogProcessor.OfflineBatch.DeploySuspiciousObject.SetConnectionPool(connPool);

				LogProcessor.OfflineBatch.Tag3rdPartyInformation.SetConnectionPool(connPool);

                LogProcessor.OfflineBatch.ThreatIntelligenceInfo.SetConnectionPool(connPool);

				// NullMQMsgHandler goes into the factory before one proxy per non-batch log label
				// is registered.
				MQMessageHandlerFactory messageHandlerFactory = new MQMessageHandlerFactory(new NullMQMsgHandler());
				createNonBatchQueueHandlers(messageHandlerFactory);

				MQOneByOneDispatcher mqOneByOneDispatcher = new MQOneByOneDispatcher(
					messageHandlerFactory, connPool);

				// Handlers are attached before BeginReceive, so the first completed receive
				// already reaches the dispatcher and the dequeue counter.
				foreach (CALLEDORQueue q in tqInfo.NonBatchQueues)
				{
					q.MessageQueue.ReceiveCompleted += mqOneByOneDispatcher.OnMessageReceived;
					q.MessageQueue.ReceiveCompleted
					    += (new LogProcessor.PerfMeasurement.LogDequeueCounter(q.QueueName)).OnLogDequeued;
					q.MessageQueue.BeginReceive();

				}

				new LogProcessor.IPCMessageHandler(exitEvent);


				// Batch queues get dequeue and process counters here; their reading is done by the
				// MQBatchReader created below.
				foreach (CALLEDORQueue q in tqInfo.BatchQueues)
				{
					q.OnBatchRead
						+= (new LogProcessor.PerfMeasurement.LogDequeueCounter(q.QueueName)).OnBatchLogDequeued;

					q.OnBatchProcessed
						+= (new LogProcessor.PerfMeasurement.LogProcessCounter(q.QueueName)).OnBatchLogProcessed;
				}

				// Post-installation runs on a separate thread so its delayed launch does not hold
				// up queue processing; Main joins it at shutdown.
				Thread thOneTimeJob = new Thread(new ThreadStart(ThreadOnTimeJob));
				thOneTimeJob.Start();

				// Batch reader tuning comes from the registry, with fallback arguments of 500 ms,
				// 4000 logs, 30 and 10 threads and a thread limit of 10. Any non-numeric value
				// makes int.Parse throw and ends Main.
				int BatchReadIntervalMs = int.Parse(CALLEDORRegistry.GetValue("\\Package\\CALLEDOR\\LogProcessor", "BatchReadIntervalMs", 500).ToString());
				int BatchReadMaxLogs = int.Parse(CALLEDORRegistry.GetValue("\\Package\\CALLEDOR\\LogProcessor", "BatchReadMaxLogs", 4000).ToString());
                int MaxThreadCount = int.Parse(CALLEDORRegistry.GetValue("\\Package\\CALLEDOR\\LogProcessor", "MaxThreadCount", 30).ToString());
                int MinThreadCount = int.Parse(CALLEDORRegistry.GetValue("\\Package\\CALLEDOR\\LogProcessor", "MinThreadCount", 10).ToString());
                int BatchReadThreadLimits = int.Parse(CALLEDORRegistry.GetValue("\\Package\\CALLEDOR\\LogProcessor", "BatchReadThreadLimits", 10).ToString());
                Logger.Instance.DebugFormat("Log Setting. BatchReadIntervalMs = {0} ", BatchReadIntervalMs);
                Logger.Instance.DebugFormat("Log Setting. batchReadMaxLogs = {0} ", BatchReadMaxLogs);

				MQBatchReader mqBatchReader = new MQBatchReader(
					TimeSpan.FromMilliseconds(BatchReadIntervalMs),
                    BatchReadMaxLogs, tqInfo.BatchQueues, MaxThreadCount, MinThreadCount, BatchReadThreadLimits);

				BatchInsertDispatcher batchInsertDispatcher = new BatchInsertDispatcher(
					connPool, LOG_META_FILE_PATH);
				// Read with a direct (int) cast, unlike the int.Parse settings above, with
				// int.MaxValue as the fallback argument.
				batchInsertDispatcher.BulkTimeoutSec = (int)CALLEDORRegistry.GetValue("\\Package\\CALLEDOR\\LogProcessor", "BulkTimeoutSec", int.MaxValue);

				// Every batch read is passed to the bulk insert dispatcher through this event
				// until it is detached at shutdown.
				mqBatchReader.MessageReceiveHandler += batchInsertDispatcher.OnMessageReceived;

				MQStatusLogBatchReader mqStatusLogReader = new MQStatusLogBatchReader(
					TimeSpan.FromMilliseconds(BatchReadIntervalMs),
                    BatchReadMaxLogs, tqInfo.BatchQueues,
					exitEvent, connPool, LOG_META_FILE_PATH);

				// The status log reader runs its own loop on a separate thread and shares the
				// batch queues and exitEvent.
				Thread trMqStatusLogReader = new Thread(mqStatusLogReader.Run);
				trMqStatusLogReader.Start();

				// waiting the exitEvent notify....
				mqBatchReader.StartAndWaitforExit(exitEvent);

				jobEngine.Stop();


				// OneTimeJob bg process exit, wait atll the BG jon is end..
				if (!thOneTimeJob.Join(5000))
				{
					// If the post-installation thread is still running after the 5-second join,
					// this is logged and the thread is aborted.
					Logger.Instance.Error("[thOneTimeJob]:thOneTimeJob thread is ended abnormally");
					thOneTimeJob.Abort();
				}
				else
				{
					Logger.Instance.Error("[thOneTimeJob]:thOneTimeJob thread is ended normally");
				}


				// Detaching stops further dispatch of batch and non-batch messages before TMUFE is
				// uninitialised.
				mqBatchReader.MessageReceiveHandler -= batchInsertDispatcher.OnMessageReceived;
				foreach (CALLEDORQueue q in tqInfo.NonBatchQueues)
				{
					q.MessageQueue.ReceiveCompleted -= mqOneByOneDispatcher.OnMessageReceived;
				}

                CALLEDOR.Utilities.TMUFEWrapper.TM_UrlFilter_Wrapper.UninitTMUFE();
			}
			catch (Exception ex)
			{
				// Both handlers end Main after logging; the bare catch takes thrown objects that
				// do not derive from Exception.
				Logger.Instance.Fatal("LogProcessor shutdown unexpectedly.", ex);
			}
			catch
			{
				Logger.Instance.Fatal("LogProcessor shutdown unexpectedly by un-managed exception.");
			}
		}

        /// <summary>
        /// Loads SystemConfiguration.xml into the configuration table on one pooled connection;
        /// failures are only logged as warnings.
        /// </summary>
        static void PutSystemConfigurationXmlToDB(TmConnectionPool connPool)
        {
            try
            {
                using (IAutoConn conn = connPool.GetConnection())
                {
                    LogProcessor.OfflineBatch.SystemConfigTable table
                        = new LogProcessor.OfflineBatch.SystemConfigTable("SystemConfiguration.xml");

                    table.Update(conn.SqlConn);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn(
                    "Unable to put SystemConfoiguration.xml to DB",
                    ex);
            }
        }

        /// <summary>
        /// The table object is built from idmapping.xml and stringtable.xml before a connection is
        /// taken, and its data is recreated on that connection; failures only warn.
        /// </summary>
        static void PutIdMappingStringTableXmlToDB(TmConnectionPool connPool)
        {
            try
            {
                LogProcessor.OfflineBatch.L10nTable table
                    = new LogProcessor.OfflineBatch.L10nTable(
                        "idmapping.xml",
                        "stringtable.xml");

                using (IAutoConn conn = connPool.GetConnection())
                {
                    table.RecreateTableData(conn.SqlConn);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn(
                    "Unable to init L10nCALLEDOR table",
                    ex);
            }
        }

        /// <summary>
        /// Syncs DlpClc.xml and its localisation files into the database, then watches the file for
        /// later writes.
        /// </summary>
        static void PutDlpClcXmlToDB(TmConnectionPool connPool)
        {
            string location = @".\WebUI\download\dlp\Private\DlpClc.xml";
            string complianceMappingXmlFile = @".\ComplianceTemplateSeverityLocalizationMapping.xml";
            string complianceTemplateStringPath = @".\WebUI\download\dlp\ComplianceTemplate";
            string complianceTemplateStringFilename = @"Compliance Template.xml";

            try
            {
                OfflineBatch.DlpComplianceTemplateTable table
                    = new OfflineBatch.DlpComplianceTemplateTable(location);

                // Order: the severity mapping first, then templates and their localized strings,
                // then identifiers and theirs, all on one connection.
                using (IAutoConn conn = connPool.GetConnection())
                {
                    table.SyncComplianceTemplateSeverityLocalizationMapping(conn.SqlConn, complianceMappingXmlFile);
                    table.SyncComplianceTemplates(conn.SqlConn);
                    table.SyncLocalizedComplianceTemplates(conn.SqlConn, complianceTemplateStringPath, complianceTemplateStringFilename);
                    table.SyncIdentifiers(conn.SqlConn);
                    table.SyncLocalizedIdentifiers(conn.SqlConn, complianceTemplateStringPath, complianceTemplateStringFilename);
                }

                // The watcher is only set up if every sync succeeded, because an exception jumps
                // past it to the warning.
                m_fswDlpClcWatcher = new FileSystemWatcher();
                m_fswDlpClcWatcher.NotifyFilter = NotifyFilters.LastWrite;
                // Watches the directory part of the relative path with the file name as filter, so
                // only writes to DlpClc.xml raise Changed.
                m_fswDlpClcWatcher.Path = Path.GetDirectoryName(location);
                m_fswDlpClcWatcher.Filter = Path.GetFileName(location);
                m_fswDlpClcWatcher.Changed += new FileSystemEventHandler(HandleDlpClcXmlChangeEvent);
                m_fswDlpClcWatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn(
                    "Unable to init table tb_DataLossPreventionComplianceTemplate",
                    ex);
            }

        }
        
		/// <summary>
		/// Calls sp_AD_CheckTableInUse and only logs its one-character output; a NULL output gives
		/// DBNull, whose ToString is empty.
		/// </summary>
		static void CheckADSyncABTable(TmConnectionPool connPool)
		{
			try
			{
				using (IAutoConn conn = connPool.GetConnection())
				{
					System.Data.SqlClient.SqlCommand spCommand =
						 new System.Data.SqlClient.SqlCommand("sp_AD_CheckTableInUse", conn.SqlConn);

					spCommand.CommandType = System.Data.CommandType.StoredProcedure;

					//sp parameter
					System.Data.SqlClient.SqlParameter sqlParam = new System.Data.SqlClient.SqlParameter(
																						"@OUT_TABLE_IN_USE",
																						System.Data.SqlDbType.Char, 1);
					sqlParam.Direction = System.Data.ParameterDirection.Output;

					spCommand.Parameters.Add(sqlParam);

					spCommand.ExecuteNonQuery();
					spCommand.Dispose();

					string tableInUse = sqlParam.Value.ToString();
					Logger.Instance.InfoFormat("CheckADSyncABTable: m_ADTableInUse={0}", tableInUse);
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.Warn("CheckADSyncABTable failed", ex);
			}
		}

		/// <summary>
		/// m_PlugInMenuListEnabled equal to 1 syncs the configured menu list; any other value syncs
		/// an empty string instead.
		/// </summary>
		static void PutMenuListXmlToDB(TmConnectionPool connPool)
		{
			try
			{
				using (IAutoConn conn = connPool.GetConnection())
				{
					SystemConfigurationXmlWrapper scXml = new SystemConfigurationXmlWrapper(true);

					string menuList = scXml.GetValueByParameterName("m_PlugInMenuList");
                    uint enabled = scXml.GetUInt32ByParameterName("m_PlugInMenuListEnabled");
					if (enabled == 1)
					{
						MenuListBuilder.SyncMenuList(conn, menuList);
					}
					else
					{
						MenuListBuilder.SyncMenuList(conn, string.Empty);
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.Warn("Unable to init MenuList table", ex);
			}
		}

		/// <summary>
		/// Reads the ServerID from the local install's ofcserver.ini and stores it as
		/// m_LocalOSCEGuid. No try covers the whole body, so only a FormatException from the Guid
		/// conversion is handled here; a database error goes back to Main's catch.
		/// </summary>
		static void PutLocalOSCEGuidToDB(TmConnectionPool connPool)
		{
			const int maxpath = 256;
			string path = OSCERegistry.GetValue("\\service\\information", "Local_Path", "").ToString();
			if (path.Length > 0)
			{
				Logger.Instance.DebugFormat("Local OSCE Install Path: {0}", path);
				string iniPath = path + @"\Private\ofcserver.ini";
				if (File.Exists(iniPath))
				{
					StringBuilder serverGuid = new StringBuilder(maxpath);
					// The buffer holds 256 characters, so a longer value comes back shortened; a
					// missing key gives the empty default.
					GetPrivateProfileString("SERVER_HOSTINFO", "ServerID", "", serverGuid, maxpath, iniPath);
					string ServerGuidString = serverGuid.ToString();
					if (!String.IsNullOrEmpty(ServerGuidString))
					{
						try
						{
							Tuid result = Tuid.ConvertGuidToTuid(new Guid(ServerGuidString));
							Logger.Instance.DebugFormat("Local OSCE Server Guid : {0}", result.ToString());
							using (IAutoConn conn = connPool.GetConnection())
							{
								LogProcessor.OfflineBatch.SystemConfigTable.InsertIntoSystemConfigTable(conn.SqlConn, "m_LocalOSCEGuid", result.ToString());
							}
						}
						catch (FormatException fe)
						{
							Logger.Instance.Error(String.Format("FormatException occurs when converting OSCE guid ({0}) to Tuid", ServerGuidString), fe);
						}
					}
					else
					{
						Logger.Instance.WarnFormat("ServerID of section SERVER_HOSTINFO in {0} is null or empty!", iniPath);
						return;
					}
				}
				else
				{
					Logger.Instance.WarnFormat("File {0} doesn't exist, but OSCE registry Local_Path ({1}) exists!", iniPath, path);
				}
			}

		}

		/// <summary>
		/// Reads the system id from tb_SystemInfo and stores it through CALLEDORInfo.SetGUID. With
		/// no row, ExecuteScalar returns null and null is stored; a NULL column gives DBNull, whose
		/// string cast throws and is rethrown wrapped.
		/// </summary>
		static void initCMGuidForBatchFactory(TmConnectionPool connPool)
		{
			try
			{
				using (IAutoConn conn = connPool.GetConnection())
				{
					using (System.Data.SqlClient.SqlCommand query = new System.Data.SqlClient.SqlCommand())
					{
						query.CommandText = "select SYS_SystemID from tb_SystemInfo";
						query.Connection = conn.SqlConn;
						query.CommandType = System.Data.CommandType.Text;
						string cmGuid = (string)query.ExecuteScalar();
						CALLEDORInfo.SetGUID(cmGuid);
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.Error("Unable to get CALLEDOR Guid from table SYS_SystemID : throw exception to external", ex);
				// Unlike the other startup syncs this rethrows, so Main ends before the job engine
				// starts.
				throw new Exception("Unable to get CALLEDOR Guid from table SYS_SystemID", ex);
			}
		}

		/// <summary>
		/// Builds one NonBatchHandlerProxy per non-batch log signature in the metadata file, each
		/// with its own process counter, and registers it under the signature's label.
		/// </summary>
		static void createNonBatchQueueHandlers(MQMessageHandlerFactory factory)
		{
			LogMetaHelper helper = new LogMetaHelper(LOG_META_FILE_PATH);
			List<LogSignature> logSigs = helper.FindAllNonBatchLogs();

			foreach (LogSignature logSig in logSigs)
			{
				NonBatchHandlerProxy proxy = new NonBatchHandlerProxy(LOG_META_FILE_PATH, logSig);
				proxy.OnMessageProcessed
					+= (new LogProcessor.PerfMeasurement.LogProcessCounter(logSig.ToString())).OnLogProcessed;
				factory.Register(logSig.Label, proxy);
			}
		}

        /// <summary>
        /// Runs on a watcher callback when DlpClc.xml is written; a single save can raise Changed
        /// more than once, which repeats the sync. Only templates and identifiers are refreshed,
        /// not the severity mapping or localized strings.
        /// </summary>
        static void HandleDlpClcXmlChangeEvent(object sender, FileSystemEventArgs e)
        {
            Logger.Instance.Debug("DlpClc.xml is updated");
            
            try
            {
                LogProcessor.OfflineBatch.DlpComplianceTemplateTable table
                        = new LogProcessor.OfflineBatch.DlpComplianceTemplateTable(e.FullPath);

                using (IAutoConn conn = ConnectionPoolSingleton.Instance().ConnPool.GetConnection())
                {
                    table.SyncComplianceTemplates(conn.SqlConn);
                    table.SyncIdentifiers(conn.SqlConn);
                }
                Logger.Instance.Debug("End to sync compliance template and identifier to DB");
            }
            catch (XmlException ex)
            {
                // A malformed or partly written file is reported as a warning; this XmlException
                // catch must stay before the general one.
                Logger.Instance.WarnFormat("DlpClc.xml is not a well-formed XML file\n" + ex.Message);
            }
            catch (Exception ex)
            {
                Logger.Instance.ErrorFormat("Exception: {0}", ex);
            }
        }
    }
}
