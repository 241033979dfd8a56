/*
 * Runs the built program as a child Mono process, and also runs the job engine inside the test
 * process. Start launches the program with its registry and queue root set through environment
 * variables, then waits for its port file and localisation rows. Ipc talks to it over TCP on that
 * port, and Stop sends the stop request and waits for exit. The first test checks start-up
 * syncing, log processing, live re-sync of an edited file, and post-installation across a restart.
 * The second checks throttled scheduled jobs and how a weekly schedule computes its next run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using AlmeZo.CALLEDOR.LogProcessor.JobEngine;
using AlmeZo.CALLEDOR.LogProcessor.OfflineBatch;
using Xunit;

namespace AlmeZo.CALLEDOR.LogProcessor.Tests
{
    [Collection("database")]
    public class ServiceTests
    {
        /// <summary>
        /// The test output folder, which must hold LogProcessor.exe and the files it reads.
        /// </summary>
        static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>Sends an IPC request (STOP 1, PING 3) to the running program and returns the answer's values.</summary>
        static byte[] Ipc(short request)
        {
            // The program writes its listening port to this file at start-up.
            int port = int.Parse(File.ReadAllText(Path.Combine(Folder, "LogProcessorPort.txt")).Trim());
            using (TcpClient client = new TcpClient("localhost", port))
            using (NetworkStream stream = client.GetStream())
            {
                // The request frame is a 4-byte big-endian length of 2, then the 16-bit request
                // code with the high byte first. PING is therefore 00 00 00 02 00 03.
                stream.Write(new byte[] { 0, 0, 0, 2, (byte)(request >> 8), (byte)request }, 0, 6);
                MemoryStream answer = new MemoryStream();
                // Reads until the program closes the connection, so this returns only after the
                // whole answer has arrived. The first 4 bytes come before the values and are
                // dropped.
                stream.CopyTo(answer);
                return answer.ToArray().Skip(4).ToArray();
            }
        }

        static Process Start(string queues)
        {
            // Deleting the old port file means the wait below can only succeed on a file written
            // by this launch.
            File.Delete(Path.Combine(Folder, "LogProcessorPort.txt"));
            ProcessStartInfo info = new ProcessStartInfo("mono", "LogProcessor.exe") { WorkingDirectory = Folder, UseShellExecute = false };
            // MONO_IOMAP=all makes Mono resolve paths regardless of letter case and backslashes.
            // MONO_REGISTRY_PATH moves Mono's registry emulation into the run folder, where the
            // test writes its keys.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry");
            info.EnvironmentVariables["CALLEDOR_MSMQ_ROOT"] = queues;
            Process process = Process.Start(info);
            try
            {
                // The program counts as ready when the port file exists and the localisation table
                // has rows. On timeout the process is killed so it does not outlive the test.
                Until(() => File.Exists(Path.Combine(Folder, "LogProcessorPort.txt")) && Database.Rows("select * from L10nCALLEDOR").Count > 0, "the program did not start");
            }
            catch
            {
                process.Kill();
                throw;
            }
            return process;
        }

        static void Stop(Process process)
        {
            // STOP answers with the value bytes 0, 2 before the program exits.
            Assert.Equal(new byte[] { 0, 2 }, Ipc(1));
            Assert.True(process.WaitForExit(30000), "the program did not stop");
        }

        static void Until(Func<bool> condition, string failure)
        {
            DateTime deadline = DateTime.Now.AddSeconds(40);
            // The condition is checked before the deadline, so a condition that is already true
            // returns at once. Otherwise it is polled every 200 ms for up to 40 seconds.
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, failure);
                Thread.Sleep(200);
            }
        }

        [Fact]
        public void TheProgramStartsSyncsProcessesLogsAnswersIpcRunsPostInstallationOnceAndStops()
        {
            // The m_Stale row and the Old menu row are planted to show that start-up replaces
            // these tables instead of adding to them.
            Database.Execute("truncate tb_SystemConfiguration, L10nCALLEDOR, tb_DataLossPreventionComplianceTemplate, tb_WebSecurityLog, tb_VirusEvent, tb_VirusName, tb_VirusEventFile, tb_VirusEventSummary; " +
                             "insert into tb_SystemConfiguration (name, value) values ('m_Stale', '1'); insert into tb_PlugInMenuList values (1, 'Old', '/old')");
            string osce = Path.Combine(Path.GetTempPath(), "calledor-osce-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(osce, "Private"));
            // The program reads this ServerID into m_LocalOSCEGuid.
            File.WriteAllText(Path.Combine(osce, "Private", "ofcserver.ini"), "[SERVER_HOSTINFO]\nServerID=6F9619FF-8B86-D011-B42D-00C04FC964FF\n");
            // The OfficeScan server's registry value, as its setup leaves it (Mono's registry of the run folder).
            string key = Path.Combine(Folder, "registry/LocalMachine/software/almezo/officescan/service/information");
            Directory.CreateDirectory(key);
            // Local_Path points the program at the temporary server folder that holds
            // Private/ofcserver.ini.
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"Local_Path\" type=\"string\">" + osce + "</value></values>");
            string postOut = Path.Combine(osce, "post.out");
            // Defines one pending command with a 1-second delay. Since &gt;&gt; is >> in XML, each
            // run appends one line "ran" to post.out.
            File.WriteAllText(Path.Combine(Folder, "PostInstallation.xml"),
                "<PostInstallation><Command DelayInSec=\"1\" Status=\"pending\">echo ran &gt;&gt; " + postOut + "</Command></PostInstallation>");
            string queues = Path.Combine(Path.GetTempPath(), "calledor-service-queues-" + Guid.NewGuid().ToString("N"));
            string dlpClc = Path.Combine(Folder, "WebUI/download/dlp/Private/DlpClc.xml");
            // The shipped DlpClc.xml and SystemConfiguration.xml are kept in memory and written
            // back in the finally block.
            string shippedClc = File.ReadAllText(dlpClc);
            string systemConfiguration = Path.Combine(Folder, "SystemConfiguration.xml");
            string shippedConfiguration = File.ReadAllText(systemConfiguration);
            // Enables the plug-in menu and sets three ';'-separated entries: a Name|URL pair, one
            // with no '|', and one with spaces around '|'. The last entry must come out trimmed
            // with SortOrder 2, so the skipped entry takes no number.
            File.WriteAllText(systemConfiguration, shippedConfiguration.Replace("\"m_PlugInMenuListEnabled\" Value=\"0\"", "\"m_PlugInMenuListEnabled\" Value=\"1\"")
                .Replace("\"m_PlugInMenuList\" Value=\"\"", "\"m_PlugInMenuList\" Value=\"Endpoint Sensor|/Plugins/ES/menu.aspx;broken;Sandbox | /Plugins/SB/menu.aspx\""));

            Process process = Start(queues);
            try
            {
                byte[] ping = Ipc(3);
                Assert.Equal(new byte[] { 0, 4 }, ping.Take(2));
                // After the two leading value bytes, four big-endian bytes carry the child's
                // process ID.
                Assert.Equal(process.Id, (ping[2] << 24) | (ping[3] << 16) | (ping[4] << 8) | ping[5]);
                // The ServerID's 32 hex digits are stored regrouped as 12-8-4-4-4.
                Assert.Equal("6F9619FF8B86-D011B42D-00C0-4FC9-64FF", Database.Rows("select value from tb_SystemConfiguration where name = 'm_LocalOSCEGuid'").Single()[0]);
                // m_Stale is gone, because start-up rewrites the configuration table rather than
                // adding to it.
                Assert.Empty(Database.Rows("select * from tb_SystemConfiguration where name = 'm_Stale'"));
                Assert.Equal(6, Database.Rows("select * from L10nCALLEDOR").Count);
                // The plug-in menus replace the old ones; an entry without Name|URL is skipped.
                Assert.Equal(new[] { "1|Endpoint Sensor|/Plugins/ES/menu.aspx", "2|Sandbox|/Plugins/SB/menu.aspx" },
                    Database.Rows("select SortOrder, MenuName, MenuURL from tb_PlugInMenuList order by 1").Select(r => string.Join("|", r)));

                string previous = Environment.GetEnvironmentVariable("CALLEDOR_MSMQ_ROOT");
                // Database.Send locates queues through this variable. It is pointed at the child's
                // queue root for these two sends and then restored.
                Environment.SetEnvironmentVariable("CALLEDOR_MSMQ_ROOT", queues);
                // Sends a web log whose group 200 holds an empty array 201, and a virus event with
                // one file.
                Database.Send("CALLEDOR_log15Queue", "1001,1,0", new Mcp().Str(101, "http://service.example/").Str(102, "10.9.9.9").Group(200, new Mcp().Array(201)).Network());
                Database.Send("CALLEDOR_event15Queue", "2001,1,0", new Mcp().Str(301, "EICAR").Str(302, "svc-pc").Array(310, new Mcp().Str(311, "/tmp/x")).Network());
                Environment.SetEnvironmentVariable("CALLEDOR_MSMQ_ROOT", previous);
                Until(() => Database.Rows("select * from tb_WebSecurityLog where SLF_URLCorrelationKey is not null").Count == 1 &&
                            Database.Rows("select * from tb_VirusEventSummary where Endpoint = 'svc-pc'").Count == 1, "the logs were not written");

                // The file is edited while the program runs, so the wait below needs the program
                // to notice the change and sync the templates again.
                File.WriteAllText(dlpClc, shippedClc.Replace("display_name=\"HIPAA\"", "display_name=\"HIPAA 2026\""));
                Until(() => Database.Rows("select * from tb_DataLossPreventionComplianceTemplate where Name = 'HIPAA 2026'").Count == 1, "DlpClc.xml was not synced again");

                Until(() => File.Exists(postOut), "the post-installation command did not run");
                Stop(process);
                // The program records the completed run by setting the command's Status to done.
                Assert.Contains("Status=\"done\"", File.ReadAllText(Path.Combine(Folder, "PostInstallation.xml")));

                process = Start(queues);
                // This pause is longer than the command's 1-second delay, so a command not marked
                // done would have run a second time.
                Thread.Sleep(2500);
                Stop(process);
                // Still a single line, so the second start skipped the command that was already
                // done.
                Assert.Equal(new[] { "ran" }, File.ReadAllLines(postOut));
            }
            finally
            {
                // Runs even when an assertion fails: a live child is killed and the shipped files
                // are restored for later tests.
                if (!process.HasExited) process.Kill();
                File.WriteAllText(dlpClc, shippedClc);
                File.WriteAllText(systemConfiguration, shippedConfiguration);
                File.Delete(Path.Combine(Folder, "PostInstallation.xml"));
            }
        }

        [Fact]
        public void TheEngineRunsScheduledJobsUnlessTheQueuesAreOverTheLimit()
        {
            Database.Execute("truncate tb_ThreatIntelligenceInfoTmp");
            ThreatIntelligenceInfo.SetConnectionPool(Database.Pool);
            Directory.CreateDirectory("ProductData/TI/Archive");
            string schedule = Path.Combine(Path.GetTempPath(), "schedule-" + Guid.NewGuid().ToString("N") + ".xml");
            // Defines one job, TI, that calls ThreatIntelligenceInfo.Import every 0.02 minutes,
            // which is 1.2 seconds.
            File.WriteAllText(schedule, "<JobSchedule><Job Name=\"TI\" Method=\"AlmeZo.CALLEDOR.LogProcessor.OfflineBatch::ThreatIntelligenceInfo.Import\" StartTime=\"00:00\" IntervalMinutes=\"0.02\" /></JobSchedule>");
            CALLEDORQueueInfo info = new CALLEDORQueueInfo("LogMeta.5.5.xml");
            CALLEDORQueue busy = info.NonBatchQueues.Single();
            string previous = Environment.GetEnvironmentVariable("CALLEDOR_MSMQ_ROOT");
            // The queues for this test are opened under a fresh temporary root, and one message
            // with an empty body is put in the non-batch queue. The variable is restored
            // afterwards.
            Environment.SetEnvironmentVariable("CALLEDOR_MSMQ_ROOT", Path.Combine(Path.GetTempPath(), "calledor-throttle-" + Guid.NewGuid().ToString("N")));
            foreach (CALLEDORQueue q in info.BatchQueues.Concat(info.NonBatchQueues)) q.Open(true);
            Database.Send(busy.QueueName, "2001,1,0", new byte[0]);
            Environment.SetEnvironmentVariable("CALLEDOR_MSMQ_ROOT", previous);
            Throttle.SetQueues(info.BatchQueues, info.NonBatchQueues);
            // With a limit of 0, the single waiting message puts the queues over the limit, so due
            // jobs are held back.
            Throttle.SetThrottleLimit(0);
            // Import consumes this file, so whether it still exists shows whether the job has run.
            File.WriteAllText("ProductData/TI/engine.csv", "THREAT NAME,OVERALL RISK RATING,DAMAGE POTENTIAL,DISTRIBUTION POTENTIAL,INFORMATION EXPOSURE,REPORTED INFECTION\nTROJ_E,Low,Low,Low,Low,1\n");

            CALLEDORJobEngine engine = new CALLEDORJobEngine(schedule, Database.Pool, typeof(Program).Assembly, Logger.Instance);
            engine.Start();
            try
            {
                // Three seconds covers more than two 1.2-second intervals.
                Thread.Sleep(3000);
                Assert.True(File.Exists("ProductData/TI/engine.csv"), "the job ran although a message waits and the limit is 0");
                Throttle.SetThrottleLimit(100000);
                Until(() => !File.Exists("ProductData/TI/engine.csv"), "the job did not run");
                // A CSV at the top of ProductData/TI is imported into the Tmp table.
                Assert.Equal("TROJ_E", Database.Rows("select DetectionName from tb_ThreatIntelligenceInfoTmp").Single()[0]);
            }
            finally
            {
                // Stopped in finally so the engine's jobs end even if an assertion fails.
                engine.Stop();
            }

            // BIFConnect's schedule (Program.CreateBIFScheduleTask): at 03:00 every 7 days.
            CALLEDORJob bif = engine.JobInfo.RepeatAt("03:00", 7, "BIFConnect", "AlmeZo.CALLEDOR.LogProcessor.ScheduleJobs::BIFConnect.Send", Database.Pool, "http://localhost:18080/bif/feedback", "0");
            // One minute before 03:00 gives 03:00 on the same day. Exactly 03:00 counts as already
            // passed and gives 03:00 seven days later.
            Assert.Equal(new DateTime(2026, 12, 10, 3, 0, 0), bif.NextRun(new DateTime(2026, 12, 10, 2, 59, 0)));
            Assert.Equal(new DateTime(2026, 12, 17, 3, 0, 0), bif.NextRun(new DateTime(2026, 12, 10, 3, 0, 0)));
        }
    }
}
