/*
 * Loads CSV files into SQL Server through a static connection pool that SetConnectionPool must
 * supply before Import runs. Import first handles each file in the Archive folder: the file name
 * is registered as a data source, and unless rows with that source ID already exist, the rows are
 * bulk-copied into the target table tagged with Type 0, the ID and a load time. Next, if the TI
 * folder itself holds files, old backups are purged, the temporary table is emptied and each CSV
 * is bulk-copied into it tagged with Type 1 and source 0. Each file that loads, or had loaded
 * before, is moved under Backup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Data.SqlClient;

using AlmeZo.CALLEDOR.Utilities.DB;

using LumenWorks.Framework.IO.Csv;

namespace AlmeZo.CALLEDOR.LogProcessor.OfflineBatch
{
    public class ThreatIntelligenceInfo
    {
        /// <summary>
        /// The Archive and Backup folders sit inside the TI folder, but Directory.GetFiles lists
        /// only the top level, so the TI scan in Import does not pick up their files.
        /// </summary>
        private static readonly string m_strArchivedDataFolderPath = ".\\ProductData\\TI\\Archive";
        private static readonly string m_strDataFolderPath = ".\\ProductData\\TI";
        private static readonly string m_strBackupFolderPath = ".\\ProductData\\TI\\Backup";

        private static readonly string m_strTargetTableName = "tb_ThreatIntelligenceInfo";
        private static readonly string m_strTypeColumnName = "Type";
        private static readonly string m_strDataSourceColumnName = "DataSource";
        private static readonly string m_strLastUpdateTimeColumnName = "LastUpdateTime";

        private static readonly string m_strTempTableName = "tb_ThreatIntelligenceInfoTmp";

        /// <summary>
        /// Data-source IDs must be above this value to be loaded; InsertDataSource returns -1 when
        /// the procedure gives no row.
        /// </summary>
        private static readonly int m_iInvalidDataSourceID = 0;
        /// <summary>
        /// Counts the distinct creation dates kept in the backup folder, not files.
        /// </summary>
        private static readonly int m_iMaxBackupCount = 30;

        /// <summary>
        /// Static and shared by all instances. Every database method dereferences it, so it must be
        /// set before Import.
        /// </summary>
        private static IConnectionPool m_cpConnPool = null;
        public static void SetConnectionPool(TmConnectionPool tcpConnPool)
        {
            m_cpConnPool = tcpConnPool;
            Logger.Instance.Info("ThreatIntelligenceInfo: Set connection pool.");
        }

        /// <summary>
        /// Renames six CSV headers to table column names during bulk copy. Keys match exactly and
        /// case-sensitively, and headers not listed keep their own name.
        /// </summary>
        private Dictionary<string, string> m_dictColumnMapping = new Dictionary<string, string>();
        public ThreatIntelligenceInfo()
        {
            m_dictColumnMapping.Add("THREAT NAME", "DetectionName");
            m_dictColumnMapping.Add("OVERALL RISK RATING", "OverallRiskRating");
            m_dictColumnMapping.Add("DAMAGE POTENTIAL", "DamagePotential");
            m_dictColumnMapping.Add("DISTRIBUTION POTENTIAL", "DistributionPotential");
            m_dictColumnMapping.Add("INFORMATION EXPOSURE", "InformationExposureRating");
            m_dictColumnMapping.Add("REPORTED INFECTION", "ReportedInfection");
        }

        /// <summary>
        /// Each file's result is ANDed in, so one failure makes the result false while the
        /// remaining files are still processed. Exceptions from listing a missing folder or from
        /// truncating the table are not caught here and escape to the caller.
        /// </summary>
        public bool Import()
        {
            bool bRet = true;

            string[] strFileNames = Directory.GetFiles(m_strArchivedDataFolderPath);
            foreach (string strFileName in strFileNames)
            {
                bRet &= ImportArchive(strFileName);
            }

            strFileNames = Directory.GetFiles(m_strDataFolderPath);
            if (strFileNames.Length > 0)
            {
                // Purging and truncation run only when there is at least one top-level file, so an
                // empty TI folder leaves the temporary table's previous contents in place.
                PurgeBackupFolder();

                TruncateTable();

                List<string> lstFileNames = new List<string>(strFileNames);
                // Sort then Reverse processes files in descending name order, e.g. b.csv before
                // a.csv.
                lstFileNames.Sort();
                lstFileNames.Reverse();
                foreach (string strFileName in lstFileNames)
                {
                    // Files that are not .csv are only logged, count as success, and stay in the
                    // folder.
                    bRet &= Import(strFileName);
                }
            }

            return bRet;
        }

        /// <summary>
        /// Groups backup files by the local date of their creation time. When there are more than
        /// m_iMaxBackupCount dates, it deletes every file of the oldest dates; with 32 dates, the
        /// files of the 2 oldest go. Any exception, including a missing folder, is logged and
        /// ignored, so a failure partway can leave some old files.
        /// </summary>
        private void PurgeBackupFolder()
        {
            Logger.Instance.DebugFormat("Start to purge backup folder - {0}", m_strBackupFolderPath);
            try
            {
                Dictionary<DateTime, List<string>> dictSortedFiles = new Dictionary<DateTime, List<string>>();
                FileInfo[] oFiles = (new DirectoryInfo(m_strBackupFolderPath)).GetFiles();
                foreach (FileInfo oFile in oFiles)
                {
                    DateTime dtDate = oFile.CreationTime.Date;
                    if (dictSortedFiles.ContainsKey(dtDate))
                    {
                        dictSortedFiles[dtDate].Add(oFile.Name);
                    }
                    else
                    {
                        Logger.Instance.DebugFormat("File creation date = {0}", dtDate.ToString("yyyy/MM/dd"));
                        List<string> lstFiles = new List<string>();
                        lstFiles.Add(oFile.Name);
                        dictSortedFiles.Add(dtDate, lstFiles);
                    }
                }

                if (dictSortedFiles.Count > m_iMaxBackupCount)
                {
                    int iPurgeCount = dictSortedFiles.Count - m_iMaxBackupCount;
                    List<DateTime> lstDates = new List<DateTime>(dictSortedFiles.Keys);
                    // The ascending sort puts the oldest dates first, so the first iPurgeCount
                    // entries are the ones removed.
                    lstDates.Sort();
                    for (int i = 0; i < iPurgeCount; i++)
                    {
                        foreach (string strFileName in dictSortedFiles[lstDates[i]])
                        {
                            string strFilePath = Path.Combine(m_strBackupFolderPath, strFileName);
                            File.Delete(strFilePath);
                            Logger.Instance.DebugFormat("File - {0} is purged!", strFilePath);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Exception occurs! Ignore it.", e);
            }
            Logger.Instance.DebugFormat("End to purge backup folder - {0}", m_strBackupFolderPath);
        }

        /// <summary>
        /// Empties the temporary table before the new files are loaded, so it then holds only the
        /// current batch. Errors propagate to Import.
        /// </summary>
        private void TruncateTable()
        {
            Logger.Instance.DebugFormat("Start to truncate table - {0}", m_strTempTableName);
            using (IAutoConn conn = m_cpConnPool.GetConnection())
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = conn.SqlConn;
                    cmd.CommandText = string.Format("TRUNCATE TABLE {0}", m_strTempTableName);
                    cmd.ExecuteNonQuery();
                }
            }
            Logger.Instance.DebugFormat("End to truncate table - {0}", m_strTempTableName);
        }

        /// <summary>
        /// Returns false when the data-source ID is not above the invalid value or when any step
        /// throws. In both cases the file stays in the Archive folder and is picked up again by the
        /// next Import call.
        /// </summary>
        private bool ImportArchive(string strFilePath)
        {
            Logger.Instance.Info("ImportArchive(string) ==>");
            bool bRet = true;

            try
            {
                string strFileName = Path.GetFileName(strFilePath);
                // The bare file name, without its folder, is what identifies the data source.
                int iDataSourceID = InsertDataSource(strFileName);
                Logger.Instance.DebugFormat("Data file name = {0}, ID = {1}", strFileName, iDataSourceID);

                // A file whose ID already has rows in the target table is only moved to Backup, so
                // a file left behind by a failed move after a successful load is not loaded twice.
                if (IsImported(iDataSourceID))
                {
                    Logger.Instance.WarnFormat("Data file - {0} is imported! Just backup it.", strFileName);
                    BackupCommaSeparatedValues(strFilePath);
                }
                else if (iDataSourceID > m_iInvalidDataSourceID)
                {
                    Logger.Instance.DebugFormat("Start to import data from file - {0}", strFilePath);
                    DataTable dtRecords = ReadCommaSeparatedValues(strFilePath);
                    dtRecords.TableName = m_strTargetTableName;
                    Logger.Instance.DebugFormat("Total column count = {0}, row count = {1}", dtRecords.Columns.Count, dtRecords.Rows.Count);
                    // Columns loaded from the reader are made writable so the placeholder
                    // replacement below can assign to them.
                    foreach (DataColumn col in dtRecords.Columns)
                    {
                        col.ReadOnly = false;
                    }
                    // The three tag columns are added after loading and filled for every row
                    // below. They must exist in the target table, since WriteToDatabase maps every
                    // column by name.
                    dtRecords.Columns.Add(m_strTypeColumnName, System.Type.GetType("System.Int16"));
                    dtRecords.Columns.Add(m_strDataSourceColumnName, System.Type.GetType("System.Int32"));
                    dtRecords.Columns.Add(m_strLastUpdateTimeColumnName, System.Type.GetType("System.DateTime"));

                    DateTime dtCurrTime = DateTime.Now;
                    foreach (DataRow row in dtRecords.Rows)
                    {
                        row.BeginEdit();
                        foreach (DataColumn col in dtRecords.Columns)
                        {
                            // The added columns are skipped because their cells are still empty at
                            // this point, and the string "0" would not convert to DateTime for
                            // LastUpdateTime.
                            if (col.ColumnName != m_strTypeColumnName && col.ColumnName != m_strDataSourceColumnName && col.ColumnName != m_strLastUpdateTimeColumnName)
                            {
                                // Cells reading NULL in any letter case, or empty, are replaced
                                // with the string "0"; e.g. "null" and "" both become "0".
                                if (row[col].ToString().ToUpper() == "NULL" || row[col].ToString() == "")
                                {
                                    row[col] = 0.ToString();
                                }
                            }
                        }
                        // Type 0 marks rows from archive files, and every row of one file shares
                        // the same ID and load time.
                        row[m_strTypeColumnName] = 0;
                        row[m_strDataSourceColumnName] = iDataSourceID;
                        row[m_strLastUpdateTimeColumnName] = dtCurrTime;
                    }
                    // AcceptChanges commits the pending edits begun by BeginEdit before the table
                    // is handed to the bulk copy.
                    dtRecords.AcceptChanges();

                    // The file is moved to Backup only after the bulk copy succeeds; a throw skips
                    // the move.
                    WriteToDatabase(dtRecords);
                    BackupCommaSeparatedValues(strFilePath);

                    Logger.Instance.DebugFormat("End to import data from file - {0}", strFilePath); 
                }
                else
                {
                    // An ID not above the invalid value stops the load and leaves the file in
                    // place.
                    bRet = false; 
                }
            }
            catch (Exception e)
            {
                bRet = false;
                Logger.Instance.Error("Exception occurs!", e);
                Logger.Instance.ErrorFormat("Fail to import data from file - {0}", strFilePath);
            }

            Logger.Instance.Info("ImportArchive(string) <==");
            return bRet;
        }

        /// <summary>
        /// Loads one top-level file into the temporary table. Only a .csv extension, in any letter
        /// case, is loaded; other files are logged and reported as success.
        /// </summary>
        private bool Import(string strFilePath)
        {
            Logger.Instance.Info("Import(string) ==>");
            bool bRet = true;

            string strExt = Path.GetExtension(strFilePath).ToLower();
            switch (strExt)
            {
                case ".csv":
                    try
                    {
                        Logger.Instance.DebugFormat("Start to import data from file - {0}", strFilePath);
                        DataTable dtRecords = ReadCommaSeparatedValues(strFilePath);
                        dtRecords.TableName = m_strTempTableName;
                        Logger.Instance.DebugFormat("Total column count = {0}, row count = {1}", dtRecords.Columns.Count, dtRecords.Rows.Count);
                        foreach (DataColumn col in dtRecords.Columns)
                        {
                            col.ReadOnly = false;
                        }
                        // No load-time column is added here, unlike archive loads, and the
                        // exclusion below covers only the two added columns.
                        dtRecords.Columns.Add(m_strTypeColumnName, System.Type.GetType("System.Int16"));
                        dtRecords.Columns.Add(m_strDataSourceColumnName, System.Type.GetType("System.Int32"));
                        foreach (DataRow row in dtRecords.Rows)
                        {
                            row.BeginEdit();
                            foreach (DataColumn col in dtRecords.Columns)
                            {
                                if (col.ColumnName != m_strTypeColumnName && col.ColumnName != m_strDataSourceColumnName)
                                {
                                    if (row[col].ToString().ToUpper() == "NULL" || row[col].ToString() == "")
                                    {
                                        row[col] = 0.ToString();
                                    }
                                }
                            }
                            // Type 1 and data source 0 mark rows from top-level files, which have
                            // no registered data source.
                            row[m_strTypeColumnName] = 1;
                            row[m_strDataSourceColumnName] = 0;
                        }
                        dtRecords.AcceptChanges();

                        WriteToDatabase(dtRecords);
                        BackupCommaSeparatedValues(strFilePath);

                        Logger.Instance.DebugFormat("End to import data from file - {0}", strFilePath);
                    }
                    catch (Exception e)
                    {
                        bRet = false;
                        Logger.Instance.Error("Exception occurs!", e);
                        Logger.Instance.ErrorFormat("Fail to import data from file - {0}", strFilePath);
                    }
                    break;
                default:
                    Logger.Instance.WarnFormat("Unsupported file format - {0}", strFilePath);
                    break;
            }

            Logger.Instance.Info("Import(string) <==");
            return bRet;
        }

        /// <summary>
        /// Calls the stored procedure with the file name and returns the ID column of its first
        /// result row, or -1 when it returns no rows. The cast requires ID to come back as an int.
        /// </summary>
        private int InsertDataSource(string strDataSourceName)
        {
            int iRetDataSourceID = -1;

            DataTable dtDataSourceID = new DataTable();
            using (IAutoConn conn = m_cpConnPool.GetConnection())
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.CommandText = "sp_ThreatIntelligence_InsertDataSource";
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.Connection = conn.SqlConn;
                    cmd.Parameters.Add("@DataSourceName", SqlDbType.NVarChar, 254).Value = strDataSourceName;

                    SqlDataAdapter da = new SqlDataAdapter(cmd);
                    da.Fill(dtDataSourceID);
                }
            }

            if (dtDataSourceID.Rows.Count > 0)
            {
                iRetDataSourceID = (int)dtDataSourceID.Rows[0]["ID"];
            }
            return iRetDataSourceID;
        }

        /// <summary>
        /// Returns true when any row of the target table carries this data-source ID. The NOLOCK
        /// hint reads without shared locks, so uncommitted rows can count.
        /// </summary>
        private bool IsImported(int iDataSourceID)
        {
            bool bRet = false;

            using (IAutoConn conn = m_cpConnPool.GetConnection())
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.CommandText = string.Format("IF EXISTS(SELECT * FROM {0} WITH(NOLOCK) WHERE {1} = @iDataSource) SELECT 1 ELSE SELECT 0", m_strTargetTableName, m_strDataSourceColumnName);
                    cmd.CommandType = CommandType.Text;
                    cmd.Connection = conn.SqlConn;
                    cmd.Parameters.Add("@iDataSource", SqlDbType.Int).Value = iDataSourceID;

                    // The query always selects exactly 1 or 0 as an int, so the cast and
                    // comparison are enough.
                    int iResult = (int)cmd.ExecuteScalar();
                    if (iResult == 1)
                    {
                        bRet = true;
                    }
                }
            }

            return bRet;
        }

        /// <summary>
        /// The true argument makes the first CSV line the column headers, and those header names
        /// are what WriteToDatabase maps.
        /// </summary>
        private DataTable ReadCommaSeparatedValues(string strFilePath)
        {
            DataTable oRetDataTable = new DataTable();
            using (CsvReader oCsv = new CsvReader(new StreamReader(strFilePath), true))
            {
                oRetDataTable.Load(oCsv);
            }

            return oRetDataTable;
        }

        /// <summary>
        /// Bulk-copies all rows into the table named by the DataTable's TableName with a 300-second
        /// timeout, mapping each source column by name. A source column with no matching
        /// destination column makes the copy fail, which the callers catch and report as false.
        /// </summary>
        private void WriteToDatabase(DataTable dtSource)
        {
            using (IAutoConn conn = m_cpConnPool.GetConnection())
            {
                using (SqlBulkCopy bulkCopy = new SqlBulkCopy(conn.SqlConn))
                {
                    bulkCopy.BulkCopyTimeout = 300;
                    bulkCopy.DestinationTableName = dtSource.TableName;
                    foreach (DataColumn col in dtSource.Columns)
                    {
                        // E.g. the header "THREAT NAME" is written to DetectionName, while the
                        // added "Type" column goes to Type unchanged.
                        if (m_dictColumnMapping.ContainsKey(col.ColumnName))
                        {
                            Logger.Instance.DebugFormat("ColumnMappings.Add({0}, {1})", col.ColumnName, m_dictColumnMapping[col.ColumnName]);
                            bulkCopy.ColumnMappings.Add(col.ColumnName, m_dictColumnMapping[col.ColumnName]);
                        }
                        else
                        {
                            Logger.Instance.DebugFormat("ColumnMappings.Add({0}, {1})", col.ColumnName, col.ColumnName);
                            bulkCopy.ColumnMappings.Add(col.ColumnName, col.ColumnName);
                        }
                    }
                    bulkCopy.WriteToServer(dtSource);
                }
            }
        }

        /// <summary>
        /// Moves the file into the backup tree. Errors are logged and ignored, so a failed move
        /// leaves the file where it was and the caller still reports success.
        /// </summary>
        private void BackupCommaSeparatedValues(string strFilePath)
        {
            try
            {
                // Only the TI folder prefix is swapped, so subfolders carry over:
                // .\ProductData\TI\Archive\a.csv becomes .\ProductData\TI\Backup\Archive\a.csv,
                // and .\ProductData\TI\b.csv becomes .\ProductData\TI\Backup\b.csv.
                string strNewFilePath = strFilePath.Replace(m_strDataFolderPath, m_strBackupFolderPath);
                Directory.CreateDirectory(Path.GetDirectoryName(strNewFilePath));
                // The delete clears an earlier backup with the same name, since File.Move does not
                // overwrite an existing file; File.Delete does nothing when no such file exists.
                File.Delete(strNewFilePath);
                File.Move(strFilePath, strNewFilePath);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Exception occurs! Ignore it.", e);
            }
        }
    }
}
