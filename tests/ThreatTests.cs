/*
 * Exercises two offline importers, with the shared pool set in the constructor. The first test
 * seeds tb_CnCDetection and runs the C&C lookup against cnc_pattern.txt. It then writes a changed
 * pattern plus a marker file to trigger a re-import, and finally runs the APT flag pass over the
 * inventory temp table. The second test imports threat intelligence CSVs from ProductData/TI and
 * its Archive folder into two tables, moves them into Backup and prunes old backups. It also
 * leaves a file the database rejects in place. Shipped files that a test changes are restored in
 * finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using AlmeZo.CALLEDOR.LogProcessor.OfflineBatch;
using Xunit;

namespace AlmeZo.CALLEDOR.LogProcessor.Tests
{
    [Collection("database")]
    public class ThreatTests
    {
        const string Pattern = "ProductData/TMIA/cnc_pattern.txt";

        public ThreatTests()
        {
            TMIARetriver.SetConnectionPool(Database.Pool);
            ThreatIntelligenceInfo.SetConnectionPool(Database.Pool);
        }

        [Fact]
        public void CnCDestinationsAreLookedUpAndANewPatternIsImported()
        {
            string shipped = File.ReadAllText(Pattern);
            // Removed so that no DB folder from an earlier run is present.
            if (Directory.Exists("ProductData/TMIA/DB")) Directory.Delete("ProductData/TMIA/DB", true);
            // restart identity numbers the eight rows 1 to 8. Starting from a watermark of 0, the
            // run is expected to end at 8.
            Database.Execute("truncate tb_CnCDetection restart identity; update tb_journalcheckpoint set watermark = 0; " +
                "insert into tb_CnCDetection (CnCDestination, SLF_CCCA_DestinationFormat) values " +
                "('evil.example.com', 2), ('phish@bad.example.net', 3), ('198.51.100.77:8443', 1), ('clean.example.org', 2), " +
                "('whatever', 4), (null, 2), ('no-at-sign', 3), ('EVIL.example.com', 0)");
            try
            {
                Assert.True(new TMIARetriver().ScheduleTask());

                var rows = Database.Rows("select ID, SLF_Status, MalwareFamilies, CnCGroups, SLF_CnCServer_Country, SLF_CnCServer_City, SLF_FirstSeen, SLF_LastSeen from tb_CnCDetection order by ID");
                // Matched destinations get 1, including the uppercase EVIL.example.com with format
                // 0. clean.example.org, which is absent from the pattern, gets 2. The format-4
                // value, the null destination and the format-3 value without '@' get 3.
                Assert.Equal(new[] { 1, 1, 1, 2, 3, 3, 3, 1 }, rows.Select(r => (int)r[1]));
                // MalwareFamilies joins the families with ';'.
                Assert.Equal(new object[] { "TROJ_SPY;BKDR_NIGHT", "Nighthawk", "NL", "Amsterdam", new DateTime(2026, 1, 4, 10, 0, 0), new DateTime(2026, 11, 30, 22, 15, 0) }, rows[0].Skip(2));
                Assert.Equal(new object[] { "PHISH_KIT", DBNull.Value, DBNull.Value, DBNull.Value }, rows[1].Skip(2).Take(4));
                // For the address with a port, no families or groups are stored, but the country
                // is, with an empty city.
                Assert.Equal(new object[] { DBNull.Value, DBNull.Value, "US", "" }, rows[2].Skip(2).Take(4));
                Assert.Equal("Amsterdam", rows[7][5]);
                // The watermark ends at 8, the highest ID processed.
                Assert.Equal(8, Database.Rows("select watermark from tb_journalcheckpoint").Single()[0]);

                // A new pattern: the engine imports it and the destination not found before is looked up again (an entry over the look-up buffer).
                File.WriteAllText(Pattern, shipped.Replace("#version 1.0.100", "#version 1.0.101") +
                    "clean.example.org\t{\"create_time\":\"\",\"modify_time\":\"\",\"first_seen\":\"\",\"last_seen\":\"\",\"apt_group\":[],\"mal\":[{\"family\":\"ADW_LATE\"}],\"creator\":\"" + new string('x', 5000) + "\",\"modifier\":\"\",\"location\":[]}\n");
                // The run is expected to delete this empty marker file.
                File.WriteAllText("ProductData/TMIA/NEW_TMIA_PATTERN.dat", "");
                Assert.True(new TMIARetriver().ScheduleTask());
                // ID 4 is clean.example.org, which is found now that the new pattern lists it.
                Assert.Equal(new object[] { 1, "ADW_LATE" }, Database.Rows("select SLF_Status, MalwareFamilies from tb_CnCDetection where ID = 4").Single());
                Assert.False(File.Exists("ProductData/TMIA/NEW_TMIA_PATTERN.dat"));
            }
            finally
            {
                File.WriteAllText(Pattern, shipped);
            }

            // Each row starts with the opposite of the isAPT value expected after the run, so
            // every row must be rewritten.
            Database.Execute("truncate tb_Inventory_Security_To_User_CnCLog_Tmp restart identity; insert into tb_Inventory_Security_To_User_CnCLog_Tmp (CnCDestination, SLF_CCCA_DestinationFormat, isAPT) values " +
                "('evil.example.com', 2, 0), ('phish@bad.example.net', 3, 1), ('unknown.example', 2, 1), ('whatever', 4, 1)");
            Assert.True(new TMIARetriver().ScheduleTask_Inventory());
            // Only evil.example.com, the one destination that got a CnC group from the pattern,
            // ends as 1. The phishing address, which was found but has no group, becomes 0.
            Assert.Equal(new short[] { 1, 0, 0, 0 }, Database.Rows("select isAPT from tb_Inventory_Security_To_User_CnCLog_Tmp order by ID").Select(r => (short)r[0]));
        }

        [Fact]
        public void ThreatIntelligenceCsvsAreImportedOnceAndBackedUpForThirtyDays()
        {
            Database.Execute("truncate tb_ThreatIntelligenceInfo, tb_ThreatIntelligenceInfoTmp, tb_ThreatIntelligenceDataSource");
            // Both archive folders are emptied and the top-level backup files deleted, so that
            // only this test's files are counted.
            foreach (string dir in new[] { "ProductData/TI/Backup/Archive", "ProductData/TI/Archive" }) { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
            Directory.CreateDirectory("ProductData/TI/Archive");
            Directory.CreateDirectory("ProductData/TI/Backup");
            foreach (string f in Directory.GetFiles("ProductData/TI/Backup")) File.Delete(f);
            for (int day = 1; day <= 31; day++)
            {
                string old = "ProductData/TI/Backup/old-" + day + ".csv";
                File.WriteAllText(old, "x");
                // One file per day, dated from 39 days ago up to 9 days ago.
                File.SetLastWriteTime(old, DateTime.Today.AddDays(-40 + day));
            }
            const string header = "THREAT NAME,OVERALL RISK RATING,DAMAGE POTENTIAL,DISTRIBUTION POTENTIAL,INFORMATION EXPOSURE,REPORTED INFECTION\n";
            // The column order is name, overall risk, damage, distribution, exposure, infections.
            // WORM_B has an empty damage value and NULL for distribution.
            File.WriteAllText("ProductData/TI/Archive/ti-2026-11.csv", header + "TROJ_A,High,High,Medium,Low,120\nWORM_B,Medium,,NULL,Low,5\n");
            File.WriteAllText("ProductData/TI/ti-current.csv", header + "TROJ_C,Low,Low,Low,Low,1\n");

            Assert.True(new ThreatIntelligenceInfo().Import());

            // Archive files go into tb_ThreatIntelligenceInfo with Type 0 and a DataSource row
            // named after the file.
            var archived = Database.Rows("select DetectionName, DamagePotential, DistributionPotential, Type, DataSource from tb_ThreatIntelligenceInfo order by 1");
            int source = (int)Database.Rows("select ID from tb_ThreatIntelligenceDataSource where Name = 'ti-2026-11.csv'").Single()[0];
            Assert.Equal(new object[] { "TROJ_A", "High", "Medium", (short)0, source }, archived[0]);
            // Empty and NULL ratings are both stored as "0".
            Assert.Equal(new object[] { "WORM_B", "0", "0", (short)0, source }, archived[1]);
            // The top-level file goes into the Tmp table with Type 1 and DataSource 0.
            Assert.Equal(new object[] { "TROJ_C", (short)1, 0 }, Database.Rows("select DetectionName, Type, DataSource from tb_ThreatIntelligenceInfoTmp").Single());
            // Every imported CSV has been moved into Backup, with the Archive subfolder kept.
            Assert.Empty(Directory.GetFiles("ProductData/TI", "*.csv"));
            Assert.True(File.Exists("ProductData/TI/Backup/Archive/ti-2026-11.csv"));
            Assert.True(File.Exists("ProductData/TI/Backup/ti-current.csv"));
            // 31 old days and today: the oldest day goes.
            Assert.False(File.Exists("ProductData/TI/Backup/old-1.csv"));
            // old-2, 38 days old, survives, so together with today's files, 31 dates of backups
            // remain.
            Assert.True(File.Exists("ProductData/TI/Backup/old-2.csv"));

            // The same archive again is only backed up.
            File.WriteAllText("ProductData/TI/Archive/ti-2026-11.csv", header + "TROJ_A,High,High,Medium,Low,120\n");
            Assert.True(new ThreatIntelligenceInfo().Import());
            Assert.Equal(2, Database.Rows("select * from tb_ThreatIntelligenceInfo").Count);
            Assert.Empty(Directory.GetFiles("ProductData/TI/Archive"));

            // A file the database refuses (a rating over 32 characters) stays for the next run.
            File.WriteAllText("ProductData/TI/ti-long.csv", header + "TROJ_D," + new string('H', 40) + ",Low,Low,Low,1\n");
            try
            {
                // Import returns false on the database error and leaves the file where it is.
                Assert.False(new ThreatIntelligenceInfo().Import());
                Assert.True(File.Exists("ProductData/TI/ti-long.csv"));
            }
            finally
            {
                // Deleted here so that the refused file is not picked up by later runs.
                File.Delete("ProductData/TI/ti-long.csv");
            }
        }
    }
}
