using System;
using System.Linq;
using System.Threading;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using Xunit;

namespace AlmeZo.CALLEDOR.LogProcessor.Tests
{
    [Collection("database")]
    public class BatchLogTests
    {
        const string LogMetaFile = "LogMeta.5.5.xml";
        const string WebSecurityLog = "1001,1,0";

        public BatchLogTests()
        {
            Database.Execute("truncate tb_WebSecurityLog, tb_SecurityLog, tb_LogGeneral, tb_LogIP, tb_LogBlacklistInfoJournal, tb_ProductStatus");
        }

        static Mcp WebLog(string url, short action, int severity, uint count, string threat)
        {
            return new Mcp().Str(101, url).Str(102, "10.1.2.3").Str(103, "DOMAIN\\a.very.long.user").Int16(104, action)
                .Int32(105, severity).Int64(106, 5000000000L).UInt16(107, 8080).UInt32(108, count).Str(109, threat)
                .Group(200, new Mcp().Array(201,
                    new Mcp().Str(211, "www.example.org/b").Str(212, "192.0.2.7").UInt16(213, 443),
                    new Mcp().Str(211, "HTTP://Example.org:80/c/../d").Str(212, "192.0.2.8").UInt16(213, 80)));
        }

        /// <summary>Sends the messages to CALLEDOR_log15Queue and runs the reader and dispatcher as Program.Main joins them, until the batch is written.</summary>
        static void Process(params Mcp[] logs)
        {
            AlmeZo.CALLEDOR.Utilities.TMUFEWrapper.TM_UrlFilter_Wrapper.InitTMUFE();
            CALLEDORQueueInfo info = new CALLEDORQueueInfo(LogMetaFile);
            foreach (CALLEDORQueue q in info.BatchQueues) q.Open(true);
            CALLEDORQueue logQueue = info.BatchQueues.Single(q => q.QueueName == "CALLEDOR_log15Queue");
            foreach (Mcp log in logs) Database.Send(logQueue.QueueName, WebSecurityLog, log.Network());

            int read = 0, processed = 0;
            ManualResetEvent done = new ManualResetEvent(false);
            logQueue.OnBatchRead += (sender, count) => read += count;
            logQueue.OnBatchProcessed += (sender, count, ticks) => { processed += count; if (processed >= logs.Length) done.Set(); };

            MQBatchReader reader = new MQBatchReader(TimeSpan.FromMilliseconds(300), 100, info.BatchQueues, 30, 10, 10);
            BatchInsertDispatcher dispatcher = new BatchInsertDispatcher(Database.Pool, LogMetaFile);
            dispatcher.BulkTimeoutSec = 60;
            reader.MessageReceiveHandler += dispatcher.OnMessageReceived;
            ManualResetEvent exit = new ManualResetEvent(false);
            Thread thread = new Thread(() => reader.StartAndWaitforExit(exit));
            thread.Start();
            bool finished = done.WaitOne(TimeSpan.FromSeconds(30));
            exit.Set();
            thread.Join();
            Assert.True(finished, "the batch was not processed");
            Assert.Equal(logs.Length, read);
        }

        [Fact]
        public void BatchLogsAreBulkCopiedIntoTheirTables()
        {
            Process(WebLog("HTTP://Example.COM:80/a/../index.html#top", 2, 3, 50, "virus"));

            object[] web = Database.Rows("select LogGuid, CMGuid, TimeZoneInMin, SLF_UserName, SLF_Action, SLF_Severity, SLF_BytesSent, SLF_Port, SLF_Count, " +
                "ProductName, ProductLevel, ProductCode, ProductMajor, ProductBuild, SLF_URLCorrelationKey from tb_WebSecurityLog").Single();
            string guid = (string)web[0];
            Assert.True(Guid.TryParse(guid, out _));
            Assert.Equal("0F1E2D3C-4B5A-6978-8796-A5B4C3D2E1F0", web[1]);
            Assert.Equal((int)-TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes, web[2]);
            Assert.Equal("DOMAIN\\a.very.lo", web[3]);
            Assert.Equal(new object[] { (short)2, 3, 5000000000L, 8080, 50L, "Web Gateway", (short)2, 1001, 5, 1234L }, web.Skip(4).Take(10));
            Assert.Equal(CALLEDORHashAlgorithm.GetMD5Hash("http://example.com/index.html"), web[14]);

            // ForEach: both BulkInserts, a row per array item, the root's AddField value.
            var ips = Database.Rows("select LogGuid, IP, Port, SLF_URLCorrelationKey from tb_LogIP order by IP");
            Assert.Equal(new[] { "192.0.2.7", "192.0.2.8" }, ips.Select(r => (string)r[1]));
            Assert.All(ips, r => Assert.Equal(guid, r[0]));
            Assert.Equal(443, ips[0][2]);
            Assert.Equal(CALLEDORHashAlgorithm.GetMD5Hash("http://www.example.org/b"), ips[0][3]);
            Assert.Equal(CALLEDORHashAlgorithm.GetMD5Hash("http://example.org/d"), ips[1][3]);
            Assert.Equal(2, Database.Rows("select * from tb_LogBlacklistInfoJournal where SLF_Type = 1 and SLF_URLCorrelationKey is not null").Count);

            // Both conditional inserts hold, each with its own correlation key rule.
            Assert.NotNull(Database.Rows("select SLF_URLCorrelationKey from tb_SecurityLog").Single()[0]);
            Assert.NotNull(Database.Rows("select SLF_URLCorrelationKey from tb_LogGeneral").Single()[0]);
        }

        [Fact]
        public void ConditionsAndMissingDataDecideWhichRowsAreWritten()
        {
            Process(
                WebLog("http://a.example/", 1, 3, 10, "virus"),      // AND holds; OR fails
                WebLog("http://b.example/", 2, 1, 10, "virus"),      // AND fails on severity; OR holds on action
                WebLog("http://c.example/", 1, 5, 500, "spyware"),   // AND fails on the string; OR holds on count
                new Mcp().Str(101, "http://d.example/").Str(102, "10.0.0.4"),                      // no required ForEach group 200
                new Mcp().Str(101, "http://e.example/").Group(200, new Mcp().Array(201)));         // no SLF_ClientIP (NOT NULL)

            Assert.Equal(new[] { "http://a.example/" }, Database.Rows("select SLF_CCCA_Destination from tb_SecurityLog").Select(r => r[0]));
            Assert.Equal(new[] { "http://b.example/", "http://c.example/" },
                Database.Rows("select SLF_CCCA_Destination from tb_LogGeneral order by 1").Select(r => r[0]));
            Assert.Equal(new[] { "http://a.example/", "http://b.example/", "http://c.example/" },
                Database.Rows("select SLF_ObjectNameURL from tb_WebSecurityLog order by 1").Select(r => r[0]));
            Assert.Equal(6, Database.Rows("select * from tb_LogIP").Count);
        }
    }
}
