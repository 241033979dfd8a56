using System.IO;
using System.Linq;
using AlmeZo.CALLEDOR.LogProcessor.OfflineBatch;
using AlmeZo.CALLEDOR.Utilities.DB;
using Xunit;

namespace AlmeZo.CALLEDOR.LogProcessor.Tests
{
    [Collection("database")]
    public class DlpComplianceTemplateTests
    {
        const string DlpClc = @".\WebUI\download\dlp\Private\DlpClc.xml";
        const string Pci = "6b1c8d1e-0d6a-4c57-9a0e-000000000001";

        public DlpComplianceTemplateTests()
        {
            // Empties all three tables so each test starts with a first sync.
            Database.Execute("delete from tb_DataLossPreventionComplianceTemplate; delete from tb_DataLossPreventionIdentifier; delete from tb_DataLossPreventionSeverityLocalizationMapping");
        }

        /// <summary>The start-up sync as Program.PutDlpClcXmlToDB runs it.</summary>
        static void Sync(string dlpClcFile)
        {
            DlpComplianceTemplateTable table = new DlpComplianceTemplateTable(dlpClcFile);
            using (IAutoConn conn = Database.Pool.GetConnection())
            {
                // The mapping goes in first because template severity codes come from it; an
                // unmapped severity falls back to code 4.
                table.SyncComplianceTemplateSeverityLocalizationMapping(conn.SqlConn, @".\ComplianceTemplateSeverityLocalizationMapping.xml");
                table.SyncComplianceTemplates(conn.SqlConn);
                table.SyncLocalizedComplianceTemplates(conn.SqlConn, @".\WebUI\download\dlp\ComplianceTemplate", "Compliance Template.xml");
                table.SyncIdentifiers(conn.SqlConn);
                table.SyncLocalizedIdentifiers(conn.SqlConn, @".\WebUI\download\dlp\ComplianceTemplate", "Compliance Template.xml");
            }
        }

        /// <summary>
        /// Returns "name|severity|code" of the one row for that GUID and language. Single throws if
        /// there is none or more than one.
        /// </summary>
        static string Template(string guid, string language)
        {
            return string.Join("|", Database.Rows(string.Format(
                "select name, severity, code from tb_DataLossPreventionComplianceTemplate where guid = '{0}' and language = '{1}'", guid, language))
                .Single().Select(v => v.ToString()));
        }

        /// <summary>
        /// Writes an edited copy of DlpClc.xml to one fixed temp file, overwritten on each call.
        /// </summary>
        static string Edited(string replace, string with)
        {
            string file = Path.Combine(Path.GetTempPath(), "DlpClc-test.xml");
            File.WriteAllText(file, File.ReadAllText(DlpClc).Replace(replace, with));
            return file;
        }

        [Fact]
        public void SyncWritesMappingTemplatesAndIdentifiersInEveryLanguage()
        {
            Sync(DlpClc);

            Assert.Equal(9, Database.Rows("select * from tb_DataLossPreventionSeverityLocalizationMapping").Count);
            Assert.Equal(6, Database.Rows("select * from tb_DataLossPreventionComplianceTemplate").Count);
            Assert.Equal(9, Database.Rows("select * from tb_DataLossPreventionIdentifier").Count);
            Assert.Equal("PCI-DSS|High|1", Template(Pci, "en_US"));
            Assert.Equal("PCI-DSS（日本語）|高|1", Template(Pci, "ja_JP"));
            Assert.Equal("HIPAA (Deutsch)|Mittel|2", Template("6b1c8d1e-0d6a-4c57-9a0e-000000000002", "de_DE"));
            Assert.Equal("Kreditkartennummer", Database.Rows(
                "select name from tb_DataLossPreventionIdentifier where guid = '7c2d9e2f-1e7b-4d68-8b1f-000000000002' and language = 'de_DE'").Single()[0]);
        }

        [Fact]
        public void ResyncUpdatesRenamedOrRekeyedRowsOfItsOwnLanguage()
        {
            Sync(DlpClc);

            // Same GUID, new name and an unmapped severity: updated in place, code falls back to 4.
            Sync(Edited("display_name=\"PCI-DSS\" severity=\"High\"", "display_name=\"PCI DSS 4.0\" severity=\"Critical\""));
            Assert.Equal(6, Database.Rows("select * from tb_DataLossPreventionComplianceTemplate").Count);
            Assert.Equal("PCI DSS 4.0|Critical|4", Template(Pci, "en_US"));
            // The ja_JP row keeps its own name and severity when only the en_US source changed.
            Assert.Equal("PCI-DSS（日本語）|高|1", Template(Pci, "ja_JP"));

            // Same name, new GUID: the row takes the new GUID.
            Sync(Edited("7c2d9e2f-1e7b-4d68-8b1f-000000000003", "7c2d9e2f-1e7b-4d68-8b1f-00000000000f"));
            // Still nine rows: the row matched by name takes the new GUID instead of a new row
            // being added.
            Assert.Equal(9, Database.Rows("select * from tb_DataLossPreventionIdentifier").Count);
            Assert.Equal("Spreadsheets", Database.Rows(
                "select name from tb_DataLossPreventionIdentifier where guid = '7c2d9e2f-1e7b-4d68-8b1f-00000000000f'").Single()[0]);
        }
    }
}
