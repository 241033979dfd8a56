using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using AlmeZo.CALLEDOR.LogProcessor.OfflineBatch;
using AlmeZo.CALLEDOR.Utilities.WebUtilities;
using Xunit;

namespace AlmeZo.CALLEDOR.LogProcessor.Tests
{
    /// <summary>
    /// Tests in the "database" collection never run in parallel with each other. They rely on that
    /// because every constructor truncates shared tables.
    /// </summary>
    [Collection("database")]
    public class DirectorySyncTests
    {
        const string CorpAdmin = "CORP\\administrator";

        public DirectorySyncTests()
        {
            // Points InUse at B and then at A, each time before sp_AD_CleanTables, so both table
            // sets are emptied. It ends with A in use, so the first sync of every test writes into
            // the B set.
            Database.Execute("truncate tb_ADServiceSetting, tb_AD_UserSyncJournal, tb_ADComputerOfOSCE, tb_ADComputerOfDSM, tb_SystemEventLog, tb_NotificationGroupMember; " +
                             "select sp_AD_CleanTables(); update tb_AD_TableInUse set InUse = 'B'; select sp_AD_CleanTables(); update tb_AD_TableInUse set InUse = 'A'");
            using (var conn = Database.Pool.GetConnection())
            {
                new SystemConfigTable("SystemConfiguration.xml").Update(conn.SqlConn);
            }
            // The schedulers and the finder take their pool through static setters, so these calls
            // must come before any of them is constructed.
            ADServiceScheduler.SetConnectionPool(Database.Pool);
            ADUserSyncScheduler.SetConnectionPool(Database.Pool);
            BaseADSync.SetConnectionPool(Database.Pool);
            ADCircleFinder.SetConnectionPool(Database.Pool);
        }

        /// <summary>
        /// Inserts one tb_ADServiceSetting row of the given ServerType. A null port is written as
        /// SQL null and the password is stored through NewEncryptStr. extra is further SQL run in
        /// the same batch, e.g. to set IntervalInHours or LastUpdateTime.
        /// </summary>
        static void Server(string url, int? port, string user, string password, int type, string extra = "")
        {
            Database.Execute(string.Format("insert into tb_ADServiceSetting (ServerURL, Port, Username, Password, IsHTTPS, ServerType) values ('{0}', {1}, '{2}', '{3}', false, {4}); {5}",
                url, port.HasValue ? port.ToString() : "null", user.Replace("'", "''"), new EncryptDecrypt().NewEncryptStr(password), type, extra));
        }

        /// <summary>
        /// Single throws unless tb_AD_TableInUse holds exactly one row.
        /// </summary>
        static string InUse() { return (string)Database.Rows("select InUse from tb_AD_TableInUse").Single()[0]; }

        /// <summary>
        /// Returns [FailType, LastUpdateTime is set, ServerVersion] for the only row of that type.
        /// The asserts expect {0, true, ...} after a successful run and {1, false, null} after a
        /// failed one.
        /// </summary>
        static object[] Setting(int type)
        {
            return Database.Rows("select FailType, LastUpdateTime is not null, ServerVersion from tb_ADServiceSetting where ServerType = " + type).Single();
        }

        [Fact]
        public void ServerSyncReadsTheForestOfficeScanAndDeepSecurityAndMarksAWrongPasswordFailed()
        {
            Server("corp.example.com", null, CorpAdmin, "P@ssw0rd!", 1);
            Server("localhost", 18080, "root", "osce-secret", 2);
            Server("localhost", 18080, "MasterAdmin", "wrong", 3);

            // The run returns true even though the Deep Security row fails on its password.
            Assert.True(new ADServiceScheduler().ScheduleDataSync());

            Assert.Equal("B", InUse());
            // OUs are stored as nested sets: a child's LeftIndex..RightIndex lies inside its
            // parent's. Backend 3..4 sits inside Engineering 2..5, which sits inside the corp root
            // 1..8. The sales domain follows as a second root at 9..12.
            var ous = Database.Rows("select DN, LeftIndex, RightIndex from tb_ADOU_B order by LeftIndex").Select(r => string.Join("|", r)).ToList();
            Assert.Equal(new[] {
                "DC=corp,DC=example,DC=com|1|8", "OU=Engineering,DC=corp,DC=example,DC=com|2|5", "OU=Backend,OU=Engineering,DC=corp,DC=example,DC=com|3|4",
                "OU=Servers,DC=corp,DC=example,DC=com|6|7", "DC=sales,DC=corp,DC=example,DC=com|9|12", "OU=Field,DC=sales,DC=corp,DC=example,DC=com|10|11" }, ous);
            Assert.Equal("OU=Backend,OU=Engineering,DC=corp,DC=example,DC=com",
                Database.Rows("select OuDN from tb_ADComputer_B where Name = 'BE-PC02'").Single()[0]);
            Assert.Equal(4, Database.Rows("select * from tb_ADComputer_B").Count);
            Assert.Equal(new[] { "Servers|SRV-DB", "Workstations|WS-001", "Workstations|WS-002" },
                Database.Rows("select Domain, ComputerName from tb_ADComputerOfOSCE order by 2").Select(r => r[0] + "|" + r[1]));
            Assert.Empty(Database.Rows("select * from tb_ADComputerOfDSM"));
            Assert.Equal(new object[] { 0, true, DBNull.Value }, Setting(1));
            Assert.Equal(new object[] { 0, true, "11.0.6054" }, Setting(2));
            Assert.Equal(new object[] { 1, false, DBNull.Value }, Setting(3));
            Assert.Equal(2, Database.Rows("select * from tb_AD_UserSyncJournal where Status = 1").Count);

            // Deep Security with the right password syncs on the next run; the others are not due.
            Database.Execute(string.Format("update tb_ADServiceSetting set Password = '{0}' where ServerType = 3", new EncryptDecrypt().NewEncryptStr("dsm-secret")));
            // Only the Deep Security row is due now: the other two succeeded moments ago, while
            // the failed one is retried.
            new ADServiceScheduler().ScheduleDataSync();
            Assert.Equal(new[] { "web01.corp.example.com", "web02.corp.example.com" }, Database.Rows("select HostName from tb_ADComputerOfDSM order by 1").Select(r => r[0]));
            Assert.Equal(new object[] { 0, true, DBNull.Value }, Setting(3));
            // The second run adds no Status 1 journal rows.
            Assert.Equal(2, Database.Rows("select * from tb_AD_UserSyncJournal where Status = 1").Count);
        }

        [Fact]
        public void UserSyncWritesEnabledUsersWithDomainOuManagerMailsAndExtraInfo()
        {
            Server("corp.example.com", null, CorpAdmin, "P@ssw0rd!", 4);

            Assert.True(new ADUserSyncScheduler().ScheduleDataSync());

            Assert.Equal("B", InUse());
            // Keyed by (Domain, SAMAccountName); ToDictionary throws if the view returns the same
            // pair twice.
            var users = Database.Rows("select SAMAccountName, Domain, OuDN, ManagerDN, Type, DisplayName from v_AD_AllUserTmp").ToDictionary(r => Tuple.Create((string)r[1], (string)r[0]));
            Assert.Equal(9, users.Count);
            Assert.DoesNotContain(Tuple.Create("CORP", "mallory"), users.Keys);
            Assert.Equal(new object[] { "frank", "CORP", "OU=Backend,OU=Engineering,DC=corp,DC=example,DC=com", "CN=Alice Chen,OU=Engineering,DC=corp,DC=example,DC=com", 2, "Frank Wu" },
                users[Tuple.Create("CORP", "frank")]);
            Assert.Equal(1, users[Tuple.Create("CORP", "alice")][4]);
            Assert.Equal(DBNull.Value, users[Tuple.Create("CORP", "alice")][3]);
            Assert.True(users.ContainsKey(Tuple.Create("SALES", "sam")));

            string alice = "0B7A1C10-0000-4000-8000-000000000301";
            // The same address may appear under several types, as alice's does under 1, 3 and 9.
            Assert.Equal(new[] { "1:alice@corp.example.com", "2:alice.chen@example.com", "3:alice@corp.example.com", "8:c=US;a= ;p=Corp;o=Exchange;s=Chen;g=Alice;", "9:alice@corp.example.com" },
                Database.Rows("select Type, Mail from tb_AD_ProxyMail_B where GUID = '" + alice + "' order by Type").Select(r => r[0] + ":" + r[1]));
            Assert.Equal(new[] { "1:frank@corp.example.com" }, Database.Rows("select Type, Mail from tb_AD_ProxyMail_B where GUID = '0B7A1C10-0000-4000-8000-000000000302'").Select(r => r[0] + ":" + r[1]));
            Assert.Equal(new[] { "1:sam@sales.corp.example.com", "6:Sam Lee/Sales/Corp" }, Database.Rows("select Type, Mail from tb_AD_ProxyMail_B where GUID = '0B7A1C10-0000-4000-8000-000000001301' order by Type").Select(r => r[0] + ":" + r[1]));
            Assert.Equal(new object[] { "VP Engineering", "Engineering", "Taipei", "+886-2-1234-0001", DBNull.Value },
                Database.Rows("select UEI_Title, UEI_Dept, UEI_Office, UEI_OfficePhoneNO, UEI_HomePhoneNO from tb_AD_UserExtraInfo_B where Guid = '" + alice + "'").Single());
            // A title over 128 characters drops the extra info row, not the user.
            Assert.Empty(Database.Rows("select * from tb_AD_UserExtraInfo_B where Guid = '0B7A1C10-0000-4000-8000-000000000307'"));
            Assert.Equal(new object[] { 0, true, DBNull.Value }, Setting(4));

            // Without the filter file the default filter applies.
            Database.Execute("update tb_ADServiceSetting set LastUpdateTime = null");
            // The filter file is renamed back in finally so later tests still find it.
            File.Move("ADUserSyncFilter.config", "ADUserSyncFilter.config.off");
            try
            {
                Assert.True(new ADUserSyncScheduler().ScheduleDataSync());
            }
            finally
            {
                File.Move("ADUserSyncFilter.config.off", "ADUserSyncFilter.config");
            }
            // The default filter must select the same nine users.
            Assert.Equal(9, Database.Rows("select * from v_AD_AllUserTmp").Count);
        }

        [Fact]
        public void SyncRunsOnlyWhenDueOrAfterAFailure()
        {
            // (interval hours, last update, fail type, m_timeADSyncStart) -> due
            var cases = new[]
            {
                Tuple.Create(4, "LOCALTIMESTAMP - interval '1 hour'", 0, "00:00:00", false),
                Tuple.Create(4, "LOCALTIMESTAMP - interval '1 hour'", 1, "00:00:00", true),
                Tuple.Create(2, "LOCALTIMESTAMP - interval '3 hours'", 0, "00:00:00", true),
                Tuple.Create(24, "date_trunc('day', LOCALTIMESTAMP) - interval '1 second'", 0, "00:00:00", true),
                Tuple.Create(24, "date_trunc('day', LOCALTIMESTAMP) - interval '1 second'", 0, "23:59:59", false),
                Tuple.Create(24, "LOCALTIMESTAMP", 0, "00:00:00", false),
            };
            // Each case starts from one type-5 row and its own m_timeADSyncStart. A set FailType
            // makes the row due inside the interval (4 h, updated 1 h ago). With 24 h the day's
            // start time decides: for a row updated yesterday at 23:59:59, a start of 00:00:00 is
            // due and a start of 23:59:59 is not yet.
            foreach (var c in cases)
            {
                Database.Execute("truncate tb_ADServiceSetting; delete from tb_SystemConfiguration where Name = 'm_timeADSyncStart'; " +
                                 "insert into tb_SystemConfiguration values ('m_timeADSyncStart', '" + c.Item4 + "')");
                Server("corp.example.com", null, CorpAdmin, "P@ssw0rd!", 5,
                       string.Format("update tb_ADServiceSetting set IntervalInHours = {0}, LastUpdateTime = {1}, FailType = {2}", c.Item1, c.Item2, c.Item3));
                // On failure, the message lists the case's values.
                Assert.True(c.Item5 == new ADGroupSyncScheduler().ScheduleDataSync(), string.Join(", ", c));
            }
        }

        [Fact]
        public void GroupSyncKeepsTheScheduleAndMemberSyncFollowsNestedGroups()
        {
            string engineers = "0B7A1C10-0000-4000-8000-000000000401";
            Server("corp.example.com", null, CorpAdmin, "P@ssw0rd!", 5);
            Server("corp.example.com", null, CorpAdmin, "P@ssw0rd!", 5); // both rows are marked done by one statement
            // This stale A row contributes only IsScheduled. The sync must carry that flag into
            // the B row while replacing the old DN and domain.
            Database.Execute("insert into tb_AD_Group_A (GUID, Name, DN, Domain, IsScheduled) values ('" + engineers + "', 'Engineers', 'old', 'old', true)");

            Assert.True(new ADGroupSyncScheduler().ScheduleDataSync());

            Assert.Equal("B", InUse());
            Assert.Equal(new[] { "Backend Devs (Core)|corp.example.com|False", "Engineers|corp.example.com|True", "Sales Team|sales.corp.example.com|False" },
                Database.Rows("select Name, Domain, IsScheduled from tb_AD_Group_B order by Name").Select(r => string.Join("|", r)));

            Server("corp.example.com", null, CorpAdmin, "P@ssw0rd!", 6);
            // Member sync switches the table set back, so its groups and members land in the A
            // set.
            Assert.True(new ADGroupMembersSyncScheduler().ScheduleDataSync());

            Assert.Equal("A", InUse());
            Assert.Equal(new[] { "0B7A1C10-0000-4000-8000-000000000302", "0B7A1C10-0000-4000-8000-000000000303", "0B7A1C10-0000-4000-8000-000000000304" },
                Database.Rows("select UserGuid from tb_AD_GroupMember_A where GroupGuid = '" + engineers + "' order by 1").Select(r => r[0]));
            // The group list is rewritten into the A set as well, with all three groups rather
            // than only the scheduled one.
            Assert.Equal(3, Database.Rows("select * from tb_AD_Group_A").Count);
        }

        [Fact]
        public void GroupAndMemberSyncsFailWhenTheDirectoryOrTheDatabaseFails()
        {
            Server("corp.example.com", null, CorpAdmin, "P@ssw0rd!", 5);
            // Renaming the stored function makes the database side fail while the directory is
            // still reachable.
            WithoutFunction("sp_AD_SyncScheduleGroupList", () => Assert.False(new ADGroupSyncScheduler().ScheduleDataSync()));
            Assert.Equal(new object[] { 1, false, DBNull.Value }, Setting(5));

            // Here the directory side fails instead, on a wrong password.
            Server("corp.example.com", null, CorpAdmin, "wrong", 6);
            Assert.False(new ADGroupMembersSyncScheduler().ScheduleDataSync());
            Assert.Equal(new object[] { 1, false, DBNull.Value }, Setting(6));

            Database.Execute(string.Format("update tb_ADServiceSetting set Password = '{0}' where ServerType = 6", new EncryptDecrypt().NewEncryptStr("P@ssw0rd!")));
            WithoutFunction("sp_AD_QueryScheduleGroupList", () => Assert.False(new ADGroupMembersSyncScheduler().ScheduleDataSync()));
            Assert.Equal(new object[] { 1, false, DBNull.Value }, Setting(6));
            // None of the failed runs switched the table set.
            Assert.Equal("A", InUse());
        }

        /// <summary>
        /// Renames a stored function for the duration of sync so calls to it fail. It is renamed
        /// back in finally so later tests find it.
        /// </summary>
        static void WithoutFunction(string name, Action sync)
        {
            Database.Execute("alter function " + name + " rename to " + name + "_off");
            try
            {
                sync();
            }
            finally
            {
                Database.Execute("alter function " + name + "_off rename to " + name);
            }
        }

        [Fact]
        public void CircleFinderLogsTheCircleAndMailsTheUnexpectedEventGroup()
        {
            Server("corp.example.com", null, CorpAdmin, "P@ssw0rd!", 4);
            Assert.True(new ADUserSyncScheduler().ScheduleDataSync());
            // alice's row carries no address, so her mail is expected to come from the synced
            // directory data; that is why the user sync runs first. root brings its own address.
            Database.Execute("insert into tb_NotificationGroupMember values ('(G)Unexpected_Event', 'CORP\\alice', null, 3), ('(G)Unexpected_Event', 'root', 'root@localhost', 1)");
            string maildir = Path.Combine(Path.GetTempPath(), "calledor-mail-" + Guid.NewGuid().ToString("N"));
            // aiosmtpd listens on localhost:2525 and stores each message as a file under
            // maildir/new. It is killed in finally even when the assertion fails.
            using (Process sink = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m aiosmtpd -n -l localhost:2525 -c aiosmtpd.handlers.Mailbox " + maildir) { UseShellExecute = false }))
            {
                try
                {
                    // A fixed wait for the SMTP server to start listening before mail is sent.
                    Thread.Sleep(1500);
                    Assert.True(new ADCircleFinder().FindCircles());
                }
                finally
                {
                    sink.Kill();
                }
            }

            string logged = (string)Database.Rows("select Message from tb_SystemEventLog").Single()[0];
            Assert.StartsWith("AD Circle is found, accounts in Circle: ", logged);
            // The accounts follow the first colon, separated by ';' in no fixed order, so they are
            // trimmed and sorted before comparing.
            Assert.Equal(new[] { "carol", "dave", "erin" }, logged.Split(':')[1].Split(';').Select(a => a.Trim()).OrderBy(a => a));
            string mail = File.ReadAllText(Directory.GetFiles(Path.Combine(maildir, "new")).Single());
            Assert.Contains("alice@corp.example.com", mail);
            Assert.Contains("root@localhost", mail);
            Assert.Contains("Subject: Circular manager relationship found in Active Directory", mail);
            Assert.Contains("Accounts in the circle:", mail);
        }
    }
}
