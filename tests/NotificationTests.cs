/*
 * Checks the DLP and DDEI notification jobs, which create job rows and write one export file per
 * job into ExportTmp. A job is marked done, with Status 1 and a FileName, only when its export
 * succeeds. The constructor runs before each test, hands both classes the shared pool and creates
 * the folder. Export reads a job's file back, and WithoutExportFolder replaces the folder with a
 * plain file so that exports fail. The DLP test also tracks IDCB_LastNotification, which decides
 * whether a run is due.
 */
using System;
using System.IO;
using System.Linq;
using AlmeZo.CALLEDOR.LogProcessor.OfflineBatch;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlmeZo.CALLEDOR.LogProcessor.Tests
{
    [Collection("database")]
    public class NotificationTests
    {
        public NotificationTests()
        {
            DLPNotification.SetConnectionPool(Database.Pool);
            DDEINotification.SetConnectionPool(Database.Pool);
            Directory.CreateDirectory("ExportTmp");
        }

        static string Export(object fileName)
        {
            return File.ReadAllText(Path.Combine("ExportTmp", (string)fileName));
        }

        /// <summary>Runs a job while the web console cannot write its export (it answers without the success token).</summary>
        static void WithoutExportFolder(Action job)
        {
            // A plain file named ExportTmp makes writes into the folder fail. The finally block
            // restores an empty folder even if the job throws.
            Directory.Delete("ExportTmp", true);
            File.WriteAllText("ExportTmp", "");
            try
            {
                job();
            }
            finally
            {
                File.Delete("ExportTmp");
                Directory.CreateDirectory("ExportTmp");
            }
        }

        [Fact]
        public void DueDlpSummaryIsExportedForTheFirstComplianceOfficerAndTheReviewersOnly()
        {
            // Sets up four recipients whose last two values are 1,0 for officer1, 1,1 for
            // officer2, 0,1 for reviewer and 0,0 for nobody. The last notification time is set
            // well in the past so the first run is due.
            Database.Execute("truncate tb_DLP_NotificationRecipient, tb_DLP_NotificationJob; " +
                "update tb_EventCenterSetting set SettingValue = '1' where SettingField = 'IDCB_Enable'; " +
                "update tb_EventCenterSetting set SettingValue = '2026-01-01 00:00:00' where SettingField = 'IDCB_LastNotification'; " +
                "insert into tb_DLP_NotificationRecipient values ('11111111-0000-0000-0000-000000000001', 'CORP\\officer1', 1, 0), " +
                "('11111111-0000-0000-0000-000000000002', 'CORP\\officer2', 1, 1), ('11111111-0000-0000-0000-000000000003', 'CORP\\reviewer', 0, 1), " +
                "('11111111-0000-0000-0000-000000000004', 'CORP\\nobody', 0, 0)");

            Assert.True(new DLPNotification().ScheduleTask());

            // There is one job row per recipient, keyed by account. Column 1 is Status and column
            // 2 is the export file name.
            var jobs = Database.Rows("select DomainAccount, Status, FileName from tb_DLP_NotificationJob order by JobID2").ToDictionary(r => (string)r[0]);
            Assert.Equal(4, jobs.Count);
            Assert.Equal(1, jobs["CORP\\officer1"][1]);
            Assert.Equal(1, jobs["CORP\\reviewer"][1]);
            // officer2 has the same third-column flag as officer1 but is not exported, and neither
            // is the recipient with no flags.
            Assert.Equal(0, jobs["CORP\\officer2"][1]);
            Assert.Equal(0, jobs["CORP\\nobody"][1]);
            string officerExport = Export(jobs["CORP\\officer1"][2]);
            Assert.Contains("Action=SummarytoExportDLP", officerExport);
            Assert.Contains("UserGuid=11111111-0000-0000-0000-000000000001", officerExport);
            // From carries the previous IDCB_LastNotification value.
            Assert.Contains("From=2026-01-01 00:00:00", officerExport);
            Assert.Contains("Format=csv", officerExport);
            Assert.Contains("IsIncidentReviewer=1", Export(jobs["CORP\\reviewer"][2]));
            string last = (string)Database.Rows("select SettingValue from tb_EventCenterSetting where SettingField = 'IDCB_LastNotification'").Single()[0];
            // The run moves the last notification time to now, and only the yyyy-MM-dd part is
            // compared.
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), last.Substring(0, 10));

            // Not due again within the interval: nothing new is exported and the time stays.
            Assert.True(new DLPNotification().ScheduleTask());
            // Still four jobs, so the second run created none.
            Assert.Equal(4, Database.Rows("select * from tb_DLP_NotificationJob").Count);
            Assert.Equal(last, Database.Rows("select SettingValue from tb_EventCenterSetting where SettingField = 'IDCB_LastNotification'").Single()[0]);

            // Due again after officer2 left: only this run's jobs are exported, not the earlier run's pending officer.
            Database.Execute("delete from tb_DLP_NotificationRecipient where DomainAccount = 'CORP\\officer2'; " +
                "update tb_EventCenterSetting set SettingValue = '2026-01-01 00:00:00' where SettingField = 'IDCB_LastNotification'");
            Assert.True(new DLPNotification().ScheduleTask());
            // offset 2 skips the first run's two done jobs. Had officer2's earlier pending job
            // been exported, its lower JobID2 would have placed it inside this result.
            Assert.Equal(new[] { "CORP\\officer1", "CORP\\reviewer" },
                Database.Rows("select DomainAccount from tb_DLP_NotificationJob where Status = 1 order by JobID2 offset 2").Select(r => r[0]));

            // A failed export is not recorded as done.
            Database.Execute("truncate tb_DLP_NotificationJob; update tb_EventCenterSetting set SettingValue = '2026-01-01 00:00:00' where SettingField = 'IDCB_LastNotification'");
            WithoutExportFolder(() => new DLPNotification().ScheduleTask());
            // officer2 has been removed, so two jobs remain. Both stay at Status 0 with an empty
            // FileName, and a null would also print as empty here.
            Assert.Equal(new[] { "0|", "0|" }, Database.Rows("select Status, FileName from tb_DLP_NotificationJob where DomainAccount <> 'CORP\\nobody'").Select(r => r[0] + "|" + r[1]));
        }

        [Fact]
        public void DdeiJobsOfEachEventAreExportedWithTheirRowAsJson()
        {
            // One job per event ID. The subject mixes &, #, = and % to show that these characters
            // come back unchanged from the export.
            Database.Execute("truncate tb_DDEI_NotificationJob; insert into tb_DDEI_NotificationJob (EventID, Sender, Recipient, Subject, ThreatName, DetectedTime) values " +
                "('EMAIL_MESSAGES_WITH_THREATS', 'a@bad.example', 'b@corp.example.com', 'Q&A #7 = 50% off', 'TROJ_X', '2026-12-01 10:00:00'), " +
                "('THREAT_SENT_TO_WATCHLIST', 'c@bad.example', 'd@corp.example.com', 'Hello', 'WORM_Y', '2026-12-02 11:00:00')");

            // ThreatEmailMessage handles only the EMAIL_MESSAGES_WITH_THREATS job and leaves the
            // watch-list job at Status 0.
            Assert.True(new DDEINotification().ThreatEmailMessage());

            var jobs = Database.Rows("select EventID, Status, FileName from tb_DDEI_NotificationJob order by JobID2");
            Assert.Equal(1, jobs[0][1]);
            Assert.Equal(0, jobs[1][1]);
            string export = Export(jobs[0][2]);
            Assert.Contains("EventID=EMAIL_MESSAGES_WITH_THREATS", export);
            // The export contains one line that starts with data=, and the rest of that line is
            // the job row as JSON.
            JObject data = JObject.Parse(export.Split('\n').Single(l => l.StartsWith("data=")).Substring(5));
            Assert.Equal("Q&A #7 = 50% off", (string)data["Subject"]);
            // DetectedTime comes back as text in yyyy-MM-dd HH:mm:ss form.
            Assert.Equal("2026-12-01 10:00:00", (string)data["DetectedTime"]);

            Assert.True(new DDEINotification().ThreatSentToWatchList());
            Assert.Contains("EventID=THREAT_SENT_TO_WATCHLIST", Export(Database.Rows("select FileName from tb_DDEI_NotificationJob where Status = 1 and EventID = 'THREAT_SENT_TO_WATCHLIST'").Single()[0]));

            // A failed export is not recorded as done.
            Database.Execute("truncate tb_DDEI_NotificationJob; insert into tb_DDEI_NotificationJob (EventID, Sender, Recipient, Subject, ThreatName, DetectedTime) values " +
                "('EMAIL_MESSAGES_WITH_THREATS', 'e@bad.example', 'f@corp.example.com', 'Hi', 'TROJ_Z', '2026-12-03 12:00:00')");
            WithoutExportFolder(() => new DDEINotification().ThreatEmailMessage());
            // FileName stays null after the failed export.
            Assert.Equal(new object[] { 0, DBNull.Value }, Database.Rows("select Status, FileName from tb_DDEI_NotificationJob").Single());
        }
    }
}
