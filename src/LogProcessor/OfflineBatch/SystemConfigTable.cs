/*
 * Replaces the contents of tb_SystemConfiguration with name/value pairs from an XML file. The
 * constructor reads the whole file into an XPathDocument. Update truncates the table and then
 * inserts one row per P element under the MSG element whose Type is TVCS_SYSTEM_CONFIGURATION,
 * reusing one parameterized command; a row that fails is logged and skipped. The static helper
 * inserts a single pair without clearing the table.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Xml.XPath;

namespace AlmeZo.CALLEDOR.LogProcessor.OfflineBatch
{
    public class SystemConfigTable
    {
        private readonly XPathDocument m_xSysConf;

        public SystemConfigTable(string sysConfXmlFile)
        {
            if (null == sysConfXmlFile)
            {
                throw new System.ArgumentNullException();
            }
            // The file is fully read and its reader closed here, so later edits to the file are
            // not seen; a missing file makes OpenText throw FileNotFoundException.
            using (StreamReader sr = new FileInfo(sysConfXmlFile).OpenText())
            {
                m_xSysConf = new XPathDocument(sr);
            }
        }

        public void Update(SqlConnection conn)
        {
            if (null == conn)
            {
                throw new System.ArgumentNullException();
            }

            // The truncate is outside the per-row catch; if it throws, nothing is inserted and the
            // exception reaches the caller.
            truncateOldRecords(conn);

            using (SqlCommand sqlCommand = new SqlCommand())
            {
                sqlCommand.CommandText = "insert into tb_SystemConfiguration (name, value) "
                                        +" values (@name, @value)";
                sqlCommand.Connection = conn;
                // No size is given, so each VarChar parameter takes its size from the value
                // assigned on each pass.
                sqlCommand.Parameters.Add(new SqlParameter("@name", System.Data.SqlDbType.VarChar));
                sqlCommand.Parameters.Add(new SqlParameter("@value", System.Data.SqlDbType.VarChar));

                XPathNavigator nav = m_xSysConf.CreateNavigator();
                XPathNodeIterator nodeParam =
                    nav.Select("/Document/MSG[@Type='TVCS_SYSTEM_CONFIGURATION']/P");
                while (nodeParam.MoveNext())
                {
                    try
                    {
                        // A missing Name or Value attribute reads as an empty string and is
                        // inserted as is.
                        string parameter = nodeParam.Current.GetAttribute("Name", "");
                        string value = nodeParam.Current.GetAttribute("Value", "");
                        sqlCommand.Parameters["@name"].Value = parameter;
                        sqlCommand.Parameters["@value"].Value = value;
                        sqlCommand.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.WarnFormat("Unable to write {0} to DB", nodeParam.Current.OuterXml);
                        Logger.Instance.Warn("Reason: ", e);
                    }
                }
            }
        }

        private void truncateOldRecords(SqlConnection conn)
        {
            using (SqlCommand sqlCommand = new SqlCommand())
            {
                sqlCommand.CommandText = "truncate table tb_SystemConfiguration";
                sqlCommand.Connection = conn;
                sqlCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// insert internal db_cm_editions to SystemConfiguration Table
        /// </summary>
        public static void InsertIntoSystemConfigTable(SqlConnection conn, string strKey, string strValue)
        {
            using (SqlCommand sqlCommand = new SqlCommand())
            {
                sqlCommand.CommandText = "insert into tb_SystemConfiguration (name, value) "
                                        + " values (@name, @value)";
                sqlCommand.Connection = conn;
                sqlCommand.Parameters.Add(new SqlParameter("@name", System.Data.SqlDbType.VarChar));
                sqlCommand.Parameters.Add(new SqlParameter("@value", System.Data.SqlDbType.VarChar));
                try
                {
                    sqlCommand.Parameters["@name"].Value = strKey;
                    sqlCommand.Parameters["@value"].Value = strValue;
                    sqlCommand.ExecuteNonQuery();
                }
                catch (Exception except)
                {
                    Logger.Instance.Warn("Reason: ", except);
                }
            }
        }
    }
}
