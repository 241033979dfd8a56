extern alias LogProcessor;
using System;
using System.Collections.Generic;
using System.IO;
using AlmeZo.CALLEDOR.LogProcessor;
using AlmeZo.CALLEDOR.Utilities.DB;
using CALLEDOR.Stubs.Hosts;
using Xunit;
using Sql = LogProcessor::System.Data.SqlClient;
using Mq = LogProcessor::System.Messaging;

namespace AlmeZo.CALLEDOR.LogProcessor.Tests
{
    /// <summary>The tests that share the database run one at a time, in the run folder, through the program's pool.</summary>
    [CollectionDefinition("database")]
    public class DatabaseCollection : ICollectionFixture<Database> { }

    public class Database
    {
        public Database()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry"));
            Hosts = new HostServer("http://localhost:18080/", AppDomain.CurrentDomain.BaseDirectory, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExportTmp"));
            string queues = Path.Combine(Path.GetTempPath(), "calledor-test-queues-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("CALLEDOR_MSMQ_ROOT", queues);
            CALLEDORInfo.SetGUID("0F1E2D3C-4B5A-6978-8796-A5B4C3D2E1F0");
        }

        /// <summary>Sends an MCP body to a queue of LogMeta.5.5.xml, as a product would.</summary>
        public static void Send(string queueName, string label, byte[] body)
        {
            using (Mq.MessageQueue queue = new Mq.MessageQueue(@".\private$\" + queueName))
            {
                queue.Send(new Mq.Message { Label = label, BodyStream = new MemoryStream(body) });
            }
        }

        /// <summary>The OfficeScan, Deep Security, web console and BIF stand-ins (stubs/hosts), as the run folder's settings name them.</summary>
        public static HostServer Hosts { get; private set; }

        public static TmConnectionPool Pool
        {
            get { return ConnectionPoolSingleton.Instance().ConnPool; }
        }

        public static List<object[]> Rows(string sql)
        {
            List<object[]> rows = new List<object[]>();
            using (IAutoConn conn = Pool.GetConnection())
            using (Sql.SqlDataReader r = new Sql.SqlCommand(sql, conn.SqlConn).ExecuteReader())
            {
                while (r.Read())
                {
                    object[] row = new object[r.FieldCount];
                    r.GetValues(row);
                    rows.Add(row);
                }
            }
            return rows;
        }

        public static void Execute(string sql)
        {
            using (IAutoConn conn = Pool.GetConnection())
            {
                new Sql.SqlCommand(sql, conn.SqlConn).ExecuteNonQuery();
            }
        }
    }
}
