using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml;
using AlmeZo.CALLEDOR.LogProcessor.OfflineBatch;
using AlmeZo.CALLEDOR.LogProcessor.ScheduleJobs;
using AlmeZo.CALLEDOR.Utilities.DB;
using Xunit;

namespace AlmeZo.CALLEDOR.LogProcessor.Tests
{
    [Collection("database")]
    public class LicenceAndFeedbackTests
    {
        [Fact]
        public void EveryActivationCodeIsRefusedByTheLicenceLibrarySoNothingIsWritten()
        {
            // Two PR rows in different states: an empty profile with state 0, and a set profile
            // with a null state.
            Database.Execute("truncate tb_EntityPRInfo, tb_ACInfo; insert into tb_EntityPRInfo values " +
                "('CM-7TYS-AAAB-PNWQ-KXFM-5ZRD-SVTB', '', 0), ('OS-9QWE-RTYU-IOPA-SDFG-HJKL-ZXCV', '0A1B2C3D', null)");

            // Process reports success even though no code is accepted.
            Assert.True(new ParseACInfo().Process());

            Assert.Empty(Database.Rows("select * from tb_ACInfo"));
            // Both rows keep their profile and state. Ordered by EI_AC, the CM row comes first;
            // its empty profile and the OS row's null state both print as "".
            Assert.Equal(new[] { "|0", "0A1B2C3D|" }, Database.Rows("select EI_PRProfile, EI_PRState from tb_EntityPRInfo order by EI_AC").Select(r => r[0] + "|" + r[1]));
        }

        [Fact]
        public void FeedbackIsPostedWhenEnabledAndTheWeeklyInfoIsPurgedEitherWay()
        {
            // Deleted first so that only this test's posts are read back.
            string received = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bif-received.log");
            File.Delete(received);
            // BifInfo.xml under DebugLog must not be left behind after sending.
            Directory.CreateDirectory("DebugLog");
            using (IAutoConn conn = Database.Pool.GetConnection())
            {
                new SystemConfigTable("SystemConfiguration.xml").Update(conn.SqlConn);
            }
            // alice's high-priority and bob's other C&C callback events are expected in the
            // summary. carol's 30-day-old Ransomware event is expected to be left out.
            Database.Execute("truncate tb_Account, tb_BifWeeklyInfo, tb_CriticalEvent, tb_ACInfo; " +
                "insert into tb_Account values ('22222222-0000-0000-0000-000000000001', 'root', 1, 1), ('22222222-0000-0000-0000-000000000002', 'op', 2, 1); " +
                "insert into tb_ACInfo (AC, SeatCount) values ('CM-7TYS-AAAB-PNWQ-KXFM-5ZRD-SVTB', 250); " +
                "insert into tb_BifWeeklyInfo values ('AdhocQuery', 'Security Logs', 7), ('Report', 'Weekly Summary', 2); " +
                "insert into tb_CriticalEvent values ('C&C callback', 'alice', true, LOCALTIMESTAMP - interval '1 day'), ('C&C callback', 'bob', false, LOCALTIMESTAMP), " +
                "('Ransomware', 'carol', true, LOCALTIMESTAMP - interval '30 days')");
            string url = "http://localhost:18080/bif/feedback";

            // "1" enables posting. The "0" run below must not post but must still purge
            // tb_BifWeeklyInfo.
            Assert.True(new BIFConnect().Send(Database.Pool, url, "1"));

            string post = File.ReadAllLines(received).Single();
            // The post is one form-urlencoded line whose data field holds the XML.
            var form = HttpUtility.ParseQueryString(post);
            Assert.Equal("CALLEDOR", form["product"]);
            Assert.Equal("2.0", form["version"]);
            XmlDocument data = new XmlDocument();
            data.LoadXml(form["data"]);
            Assert.Equal("250", data.SelectSingleNode("/pr/products/product/ACs/AC[@Key='CM-7TYS-AAAB-PNWQ-KXFM-5ZRD-SVTB']/@Seats").Value);
            Assert.Equal("7", data.SelectSingleNode("/pr/AdhocQueryInfo/Item[@Name='Security Logs']/@Count").Value);
            Assert.Equal("2", data.SelectSingleNode("/pr/AdminInfo/@Accounts").Value);
            // The ThreatType attribute drops the '&' of the stored "C&C callback".
            XmlNode events = data.SelectSingleNode("/pr/CriticalEventsInfo/Summary[@ThreatType='CnC callback']");
            Assert.Equal(new[] { "1", "1" }, new[] { events.Attributes["HighPriorityUsers"].Value, events.Attributes["OtherUsers"].Value });
            Assert.Null(data.SelectSingleNode("/pr/CriticalEventsInfo/Summary[@ThreatType='Ransomware']"));
            Assert.StartsWith("PostgreSQL ", data.SelectSingleNode("/pr/SystemInfo/SQLServer/@Version").Value);
            Assert.NotEmpty(data.SelectSingleNode("/pr/SystemInfo/CPU/@Processor").Value);
            Assert.EndsWith("B", data.SelectSingleNode("/pr/SystemInfo/Memory/@InstalledSize").Value);
            Assert.Empty(Database.Rows("select * from tb_BifWeeklyInfo"));
            Assert.False(File.Exists("DebugLog/BifInfo.xml"));

            Database.Execute("insert into tb_BifWeeklyInfo values ('Widget', 'Map', 1)");
            Assert.True(new BIFConnect().Send(Database.Pool, url, "0"));
            // Still only the line from the first run.
            Assert.Single(File.ReadAllLines(received));
            Assert.Empty(Database.Rows("select * from tb_BifWeeklyInfo"));
        }
    }
}
