using System.Linq;
using System.Xml.Linq;
using AlmeZo.CALLEDOR.LogProcessor.OfflineBatch;
using AlmeZo.CALLEDOR.Utilities.DB;
using Xunit;

namespace AlmeZo.CALLEDOR.LogProcessor.Tests
{
    [Collection("database")]
    public class SystemConfigurationTests
    {
        [Fact]
        public void UpdateRebuildsTheTableFromTheShippedFileAndInsertAddsOneRow()
        {
            var expected = XDocument.Load("SystemConfiguration.xml").Descendants("P")
                .ToDictionary(p => (string)p.Attribute("Name"), p => (string)p.Attribute("Value"));
            using (IAutoConn conn = Database.Pool.GetConnection())
            {
                SystemConfigTable.InsertIntoSystemConfigTable(conn.SqlConn, "m_Stale", "1");
                new SystemConfigTable("SystemConfiguration.xml").Update(conn.SqlConn);
                SystemConfigTable.InsertIntoSystemConfigTable(conn.SqlConn, "m_LocalOSCEGuid", "0D2A6B5E-1111-2222-3333-444455556666");
            }

            var rows = Database.Rows("select name, value from tb_SystemConfiguration").ToDictionary(r => (string)r[0], r => (string)r[1]);
            Assert.Equal(expected.Count + 1, rows.Count);
            Assert.False(rows.ContainsKey("m_Stale"));
            Assert.Equal("http", rows["m_strProtocol"]);
            Assert.Equal("0D2A6B5E-1111-2222-3333-444455556666", rows["m_LocalOSCEGuid"]);
        }

        [Fact]
        public void InventoryViewCleanupRemovesOnlyTheInventoryViewSettings()
        {
            using (IAutoConn conn = Database.Pool.GetConnection())
            {
                new SystemConfigTable("SystemConfiguration.xml").Update(conn.SqlConn);
                SystemConfigTable.InsertIntoSystemConfigTable(conn.SqlConn, "m_InventoryViewCacheReady", "1");
            }
            int before = Database.Rows("select name from tb_SystemConfiguration").Count;

            InventoryViewOneTimeJob.SetConnectionPool(Database.Pool);
            InventoryViewOneTimeJob.CleanInventoryViewSetting();

            var names = Database.Rows("select name from tb_SystemConfiguration").Select(r => (string)r[0]).ToList();
            Assert.Equal(before - 1, names.Count);
            Assert.DoesNotContain("m_InventoryViewCacheReady", names);
        }
    }
}
