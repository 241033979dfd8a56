/*
 * Replaces every row of tb_PlugInMenuList with the entries of a Name|URL list, using one
 * parameterized insert per entry and numbering entries by position.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using AlmeZo.CALLEDOR.Utilities.DB;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    /// <summary>The plug-in menu list of SystemConfiguration.xml (m_PlugInMenuList: "Name|URL;Name|URL") in tb_PlugInMenuList.</summary>
    public static class MenuListBuilder
    {
        public static void SyncMenuList(IAutoConn conn, string menuList)
        {
            new SqlCommand("DELETE FROM tb_PlugInMenuList", conn.SqlConn).ExecuteNonQuery();
            SqlCommand insert = new SqlCommand("INSERT INTO tb_PlugInMenuList (SortOrder, MenuName, MenuURL) VALUES (@SortOrder, @MenuName, @MenuURL)", conn.SqlConn);
            insert.Parameters.Add("@SortOrder", SqlDbType.Int);
            insert.Parameters.Add("@MenuName", SqlDbType.NVarChar, 256);
            insert.Parameters.Add("@MenuURL", SqlDbType.NVarChar, 1024);
            int order = 0;
            // A null list just empties the table; empty entries between semicolons are dropped
            // before numbering.
            foreach (string entry in (menuList ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = entry.Split('|');
                // An entry with no bar, or with more than one, is logged and skipped without using
                // a number: "A|/a;B;C|/c" stores A as 1 and C as 2.
                if (parts.Length != 2)
                {
                    Logger.Instance.WarnFormat("Plug-in menu entry without Name|URL ignored: {0}", entry);
                    continue;
                }
                insert.Parameters["@SortOrder"].Value = ++order;
                insert.Parameters["@MenuName"].Value = parts[0].Trim();
                insert.Parameters["@MenuURL"].Value = parts[1].Trim();
                insert.ExecuteNonQuery();
            }
        }
    }
}
