/*
 * Builds schema-only DataTables for bulk inserts and hands out copies of them. The
 * TmDataTableFactory constructor loads an XML file and finds every BulkInsert and
 * BulkInsertWithCondition element. For each distinct destination table it runs a zero-row select
 * through a pooled connection and caches the resulting schema by table name. GetDataTable returns
 * a Clone of a cached table, so callers get the structure without sharing rows. SQLInfo separately
 * queries the server's default language and sets a static flag when that language is French with a
 * dmy date format.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Data.SqlClient;
using System.Data;
using AlmeZo.CALLEDOR.Utilities.DB;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    /// <summary>
    /// Maps a destination table name to its schema-only DataTable; the default string comparer is
    /// ordinal, so names differing only in case are separate keys.
    /// </summary>
    public class DataTableMap : Dictionary<string, DataTable>
    {
        
    }

    public class DataTableCollection : System.Collections.ObjectModel.Collection<DataTable>
    {
    }
    
    public class TmDataTableFactory : IDataTableFactory
    {
        /// <summary>
        /// The table name fills {0}; "top 0" returns the column list but no rows.
        /// </summary>
        const string SELECT_TOP_0_FROM_TABLE = "select top 0 * from {0}";
        readonly DataTableMap m_DataTableCollection = new DataTableMap();
        public DataTableMap DataTableCollection
        {
            get { return m_DataTableCollection; }
        }
        private IConnectionPool m_connPool;

        /// <summary>
        /// Schemas load eagerly, so a missing file, an element without a destination attribute, or
        /// an unreadable table makes construction itself throw.
        /// </summary>
        public TmDataTableFactory(string filename, IConnectionPool connPool) {
            this.m_connPool = connPool;
            XmlDocument doc = new XmlDocument();
            doc.Load(filename);

            // Create DataTable for BulkInsert.
            GetDataTablesFromXml(doc, "//BulkInsert");
            // Runs after the BulkInsert pass; a destination already cached is skipped, so a table
            // named under both element kinds is queried once.
            GetDataTablesFromXml(doc, "//BulkInsertWithCondition");
        }

        private void GetDataTablesFromXml(XmlDocument doc, string tagName)
        {
            // tagName is an XPath expression, and the leading // matches elements at any depth.
            XmlNodeList nodes = doc.SelectNodes(tagName);
            foreach (XmlNode node in nodes) {
                string table = node.Attributes["destination"].Value;
                try {
                // A pooled connection is taken for each node and released by the using block, even
                // when the table is already cached.
                using (IAutoConn conn = this.m_connPool.GetConnection()){
                    if (!m_DataTableCollection.ContainsKey(table)) {
                        this.m_DataTableCollection.Add(table, GetDataTableFromDB(table, conn.SqlConn));
                    }
                }
                } catch (Exception ex) {
                    // Wraps any failure, such as a SQL error for an unknown table, with the table
                    // name; the first failure stops loading of the remaining nodes.
                    throw new Exception("Unable to load table schema: " + table, ex);
                }
            }
        }

        public DataTable GetDataTable(string tablename) {
            DataTable table = null;
            // Names not loaded from the XML are rejected with ArgumentException rather than
            // returning null.
            if (!m_DataTableCollection.TryGetValue(tablename, out table)) {
                throw new ArgumentException("Invalid Table ID");
            }

            // Clone copies columns and constraints but no rows, so each caller can fill its own
            // table while the cached schema stays empty.
            return table.Clone();
        }

        private DataTable GetDataTableFromDB(string tablename, SqlConnection conn) {
            string cmdString = string.Format(SELECT_TOP_0_FROM_TABLE, tablename);
            DataTable dt = new DataTable(tablename);
            SqlCommand exec = new SqlCommand(cmdString, conn);
            SqlDataAdapter adapter = new SqlDataAdapter(exec);
            // Fill adds the columns of the empty result, and FillSchema with Mapped then adds key
            // and constraint details such as the primary key.
            adapter.Fill(dt);
            adapter.FillSchema(dt, SchemaType.Mapped);
            return dt;
        }

        
    }

    class SQLInfo
    {
        /// <summary>
        /// Shared by every caller; only DetectSQLLan sets it, and it never sets it back to false.
        /// </summary>
        public static bool g_isFRSQL = false;
        /// <summary>
        /// Looks up the default language id in sysconfigures, then reads that language's row from
        /// syslanguages. Any failure is logged as a warning and swallowed, and finally closes the
        /// reader.
        /// </summary>
        public static void DetectSQLLan(SqlConnection SqlConn)
        {
            SqlDataReader reader = null;

            try
            {
                string strSQL = "select name ,alias, dateformat from master..syslanguages where langid =(select value from master..sysconfigures where comment = 'default language')";
                SqlCommand selectCommand = new SqlCommand(strSQL, SqlConn);

                reader = selectCommand.ExecuteReader();

                // An empty result leaves g_isFRSQL at its current value.
                if (!reader.HasRows)
                {
                    Logger.Instance.Warn("Unable to get default language of SQL");
                    return;
                }

                if (reader.Read())
                {
                    // Both tests run on lower-cased text: dateformat "DMY" with alias "French"
                    // passes, while "dmy" with any alias lacking "french" does not.
                    if (reader["dateformat"].ToString().ToLower().Equals("dmy") && reader["alias"].ToString().ToLower().Contains("french"))
                    {
                        Logger.Instance.Debug("Is fr-FR");
                        g_isFRSQL = true;
                    }
                    Logger.Instance.Debug(String.Format("default language of SQL is {0}, dataformat of SQL is {1}",
                                                         reader["alias"].ToString(),
                                                         reader["dateformat"].ToString()));
                    return;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("Failed to query syslanguage", ex);
            }
            finally
            {
                if (null != reader)
                    reader.Close();
            }

        }
    }
}
