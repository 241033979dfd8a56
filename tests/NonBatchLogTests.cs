/*
 * Drives the non-batch event path end to end. A proxy is registered per log label, a one-by-one
 * dispatcher is attached to the single non-batch queue, and Mcp-encoded messages are sent and
 * waited for. The test then reads the virus name, file name, event, event-file and summary tables.
 * It checks deduplicated names, missing optional fields, and a label that has no handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace AlmeZo.CALLEDOR.LogProcessor.Tests
{
    /// <summary>
    /// Tests in this collection run one after another, because they all truncate and read the same
    /// database.
    /// </summary>
    [Collection("database")]
    public class NonBatchLogTests
    {
        const string LogMetaFile = "LogMeta.5.5.xml";

        [Fact]
        public void ReceivedMessagesRunTheActionsOfTheirLabel()
        {
            Database.Execute("truncate tb_VirusName, tb_FileName, tb_VirusEvent, tb_VirusEventFile, tb_VirusEventSummary");

            // As Program.Main: handlers by label (createNonBatchQueueHandlers), the dispatcher on ReceiveCompleted.
            MQMessageHandlerFactory factory = new MQMessageHandlerFactory(new NullMQMsgHandler());
            // Incremented with Interlocked because OnMessageProcessed is raised from the queue's
            // receive callbacks rather than on the test thread.
            int processed = 0;
            foreach (LogSignature log in new LogMetaHelper(LogMetaFile).FindAllNonBatchLogs())
            {
                NonBatchHandlerProxy proxy = new NonBatchHandlerProxy(LogMetaFile, log);
                proxy.OnMessageProcessed += (sender, msg, ticks) => Interlocked.Increment(ref processed);
                factory.Register(log.Label, proxy);
            }
            MQOneByOneDispatcher dispatcher = new MQOneByOneDispatcher(factory, Database.Pool);
            CALLEDORQueue queue = new CALLEDORQueueInfo(LogMetaFile).NonBatchQueues.Single();
            queue.Open(true);

            // The handler is subscribed before BeginReceive so that the first completed receive is
            // handled.
            queue.MessageQueue.ReceiveCompleted += dispatcher.OnMessageReceived;
            queue.MessageQueue.BeginReceive();

            Action<string, Mcp, int> sendAndWait = (label, log, expected) =>
            {
                Database.Send(queue.QueueName, label, log.Network());
                // Waits for both the count and an empty queue, for at most 30 seconds. This way a
                // message that never raises OnMessageProcessed, such as the unregistered label
                // below, is still consumed before the count is asserted.
                DateTime deadline = DateTime.Now.AddSeconds(30);
                while ((processed < expected || queue.GetCount() > 0) && DateTime.Now < deadline) Thread.Sleep(50);
                Assert.Equal(expected, processed);
            };
            // No proxy is registered for this label, so the count stays 0 and no pc-00 event is
            // written.
            sendAndWait("2001,9,9", new Mcp().Str(302, "pc-00"), 0);
            sendAndWait("2001,1,0", new Mcp().Str(301, "EICAR-Test").Str(302, "pc-01").Str(303, "2026-12-10 08:15:00")
                .Int16(304, 1).Int32(305, 1).Bytes(306, new byte[] { 1, 2, 3 }).Int64(307, 123456789012L)
                .Array(310, new Mcp().Str(311, @"c:\a.exe"), new Mcp().Str(311, @"c:\b.dll")), 1);
            // This message uses the same virus and a file already stored, a slash-separated time
            // with a one-digit hour, an empty hash, and no 305 field.
            sendAndWait("2001,1,0", new Mcp().Str(301, "EICAR-Test").Str(302, "pc-02").Str(303, "2026/12/10 9:05:07")
                .Int16(304, 2).Bytes(306, new byte[0]).Int64(307, 1L)
                .Array(310, new Mcp().Str(311, @"c:\a.exe")), 2);

            // The virus name is sent twice but stored once, so exactly one row is expected.
            int virusId = (int)Database.Rows("select oid from tb_VirusName where tb_VirusName_Value = 'EICAR-Test'").Single()[0];
            var files = Database.Rows("select tb_FileName_Value, oid from tb_FileName").ToDictionary(r => (string)r[0], r => (int)r[1]);
            Assert.Equal(2, files.Count);

            var events = Database.Rows("select Endpoint, VirusId, Detected, Action, IsCleaned, FileHash, Size, Tag, ReceivedAt, EventGuid from tb_VirusEvent order by Endpoint");
            Assert.Equal(new object[] { "pc-01", virusId, new DateTime(2026, 12, 10, 8, 15, 0), (short)1, true, new byte[] { 1, 2, 3 }, 123456789012L, "manual" }, events[0].Take(8));
            // IsCleaned is null for pc-02, which sent no 305 value, while pc-01's value of 1
            // became true.
            Assert.Equal(new object[] { "pc-02", virusId, new DateTime(2026, 12, 10, 9, 5, 7), (short)2, DBNull.Value }, events[1].Take(5));
            // ReceivedAt and EventGuid are filled in by the program for each event; they are not
            // read from the message.
            Assert.All(events, e => Assert.True(e[8] is DateTime && Guid.TryParse((string)e[9], out _)));

            Assert.Equal(new[] { files[@"c:\a.exe"], files[@"c:\b.dll"] },
                Database.Rows("select FileId from tb_VirusEventFile where Endpoint = 'pc-01' order by FileId").Select(r => (int)r[0]));
            // Each endpoint gets one summary row. pc-01's row names c:\b.dll with 2, the number of
            // files in its array, and pc-02's row names its single file with 1.
            Assert.Equal(new object[] { "pc-01", files[@"c:\b.dll"], 2 }, Database.Rows("select * from tb_VirusEventSummary where Endpoint = 'pc-01'").Single());
            Assert.Equal(new object[] { "pc-02", files[@"c:\a.exe"], 1 }, Database.Rows("select * from tb_VirusEventSummary where Endpoint = 'pc-02'").Single());
            Assert.Empty(Database.Rows("select * from tb_VirusEvent where Endpoint = 'pc-00'"));
        }
    }
}
