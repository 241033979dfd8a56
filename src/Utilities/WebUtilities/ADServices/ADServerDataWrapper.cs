/*
 * Writes one AD server's OU tree and computer list into either the A or B table pair, one INSERT
 * per item on the caller's pooled connection. Each table gets one command, and Run rebuilds its
 * parameters for every row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using AlmeZo.CALLEDOR.Utilities.DB;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices
{
    /// <summary>Writes a server's OU tree and computers into the OU and computer tables of side A or B.</summary>
    public static class ADServerDataWrapper
    {
        public static void UpdateDatabases(IAutoConn conn, int serverId, string tableToSync, List<ADComputer> computers, List<ADOrganizationalUnit> ouTree)
        {
            // The suffix is formatted into the table names, so only these two exact strings are
            // accepted; lowercase "a" is rejected.
            if (tableToSync != "A" && tableToSync != "B")
            {
                throw new ArgumentException("Table to sync must be A or B: " + tableToSync);
            }
            using (SqlCommand ou = new SqlCommand(string.Format(
                "INSERT INTO tb_ADOU_{0} (ServerID, OuGuid, DN, Name, ParentDN, LeftIndex, RightIndex) VALUES (@ServerID, @OuGuid, @DN, @Name, @ParentDN, @LeftIndex, @RightIndex)", tableToSync), conn.SqlConn))
            {
                foreach (ADOrganizationalUnit unit in ouTree)
                {
                    // LeftIndex and RightIndex are the nested-set numbers set by ADServerWrapper
                    // and go in as ints; the other values go in as NVarChar.
                    Run(ou, serverId, new object[] { "@OuGuid", unit.Guid, "@DN", unit.DN, "@Name", unit.Name, "@ParentDN", unit.ParentDN },
                        new object[] { "@LeftIndex", unit.LeftIndex, "@RightIndex", unit.RightIndex });
                }
            }
            using (SqlCommand computer = new SqlCommand(string.Format(
                "INSERT INTO tb_ADComputer_{0} (ServerID, GUID, Name, DN, OuDN, DNSHostName, OperatingSystem) VALUES (@ServerID, @GUID, @Name, @DN, @OuDN, @DNSHostName, @OperatingSystem)", tableToSync), conn.SqlConn))
            {
                foreach (ADComputer c in computers)
                {
                    // Computers have no int columns, so an empty pair array is passed.
                    Run(computer, serverId, new object[] { "@GUID", c.Guid, "@Name", c.Name, "@DN", c.DN, "@OuDN", c.OuDN, "@DNSHostName", c.DNSHostName, "@OperatingSystem", c.OperatingSystem },
                        new object[0]);
                }
            }
        }

        /// <summary>Runs an INSERT with the server id, string values and int values given as name/value pairs.</summary>
        internal static void Run(SqlCommand cmd, int serverId, object[] strings, object[] ints)
        {
            // Clearing first lets one command serve every row without the previous row's
            // parameters building up.
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@ServerID", SqlDbType.Int).Value = serverId;
            for (int i = 0; i < strings.Length; i += 2)
            {
                // Each array holds name/value pairs: element i is the parameter name and i+1 its
                // value. A null string becomes DBNull, so the column gets NULL.
                cmd.Parameters.Add((string)strings[i], SqlDbType.NVarChar).Value = strings[i + 1] ?? (object)DBNull.Value;
            }
            for (int i = 0; i < ints.Length; i += 2)
            {
                cmd.Parameters.Add((string)ints[i], SqlDbType.Int).Value = ints[i + 1];
            }
            cmd.ExecuteNonQuery();
        }
    }
}
