/*
 * Runs the status-log batch reader on its own thread against the status batch queue. It checks
 * that messages encoded in host byte order are written to tb_ProductStatus. OnBatchProcessed sets
 * the event the test waits on. After the first batch, the queue's folder is moved away and back,
 * and a third message must still be processed before exit stops the reader.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace AlmeZo.CALLEDOR.LogProcessor.Tests
{
    [Collection("database")]
    public class StatusLogTests
    {
        [Fact]
        public void StatusQueueMessagesInHostOrderAreWritten()
        {
            Database.Execute("truncate tb_ProductStatus");
            CALLEDORQueueInfo info = new CALLEDORQueueInfo("LogMeta.5.5.xml");
            foreach (CALLEDORQueue q in info.BatchQueues) q.Open(true);
            CALLEDORQueue status = info.BatchQueues.Single(q => q.QueueName == "CALLEDOR_status15Queue");
            ManualResetEvent done = new ManualResetEvent(false);
            status.OnBatchProcessed += (sender, count, ticks) => done.Set();
            // 3000000000 is beyond the int range, and it comes back as the 64-bit value
            // 3000000000.
            Database.Send(status.QueueName, "1002,1,0", new Mcp().Str(401, "agent-1").Int32(402, 1).UInt32(403, 3000000000u).Host());
            // Status 260 spans two bytes. On a little-endian host it is 04 01 00 00, and read in
            // the opposite order it would give 67174400.
            Database.Send(status.QueueName, "1002,1,0", new Mcp().Str(401, "agent-2").Int32(402, 260).Host());

            ManualResetEvent exit = new ManualResetEvent(false);
            MQStatusLogBatchReader reader = new MQStatusLogBatchReader(TimeSpan.FromMilliseconds(300), 100, info.BatchQueues, exit, Database.Pool, "LogMeta.5.5.xml");
            Thread thread = new Thread(reader.Run);
            thread.Start();
            bool finished = done.WaitOne(TimeSpan.FromSeconds(30));

            // The reader goes on after the queue could not be read for a moment.
            string folder = Path.Combine(Environment.GetEnvironmentVariable("CALLEDOR_MSMQ_ROOT"), status.QueueName.ToLower());
            // The queue is a folder named by its lowercased queue name under CALLEDOR_MSMQ_ROOT.
            // It stays away for one second.
            Directory.Move(folder, folder + ".away");
            Thread.Sleep(1000);
            Directory.Move(folder + ".away", folder);
            // Reset so that the next wait needs a batch processed after the folder is back.
            done.Reset();
            Database.Send(status.QueueName, "1002,1,0", new Mcp().Str(401, "agent-3").Int32(402, 3).Host());
            bool finishedAgain = done.WaitOne(TimeSpan.FromSeconds(30));
            exit.Set();
            // Joined before the asserts so the reader thread has ended even if a wait timed out.
            thread.Join();

            Assert.True(finished);
            Assert.True(finishedAgain);
            var rows = Database.Rows("select ProductGuid, Status, PatternVersion from tb_ProductStatus order by 1");
            Assert.Equal(new object[] { "agent-1", 1, 3000000000L }, rows[0]);
            // agent-2 sent no 403 field, so PatternVersion is null.
            Assert.Equal(new object[] { "agent-2", 260, DBNull.Value }, rows[1]);
            Assert.Equal("agent-3", rows[2][0]);
        }
    }
}
