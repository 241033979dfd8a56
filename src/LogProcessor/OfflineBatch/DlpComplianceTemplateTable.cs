/*
 * Reads DLP compliance template XML files and writes their templates, identifiers and severity
 * mappings into SQL Server tables. The constructor parses the base-language file once and reads
 * the installed language from the registry. The severity mapping sync reads a separate mapping
 * file and records every other language it finds in listLanguageCodes; the two localized sync
 * methods then walk that list and open one file per language. Each sync gathers rows into a list
 * of small structs, logging and skipping entries that fail, and then hands the list to an updater
 * that runs one parameterized upsert per row. Running the mapping sync first fills the language
 * list, and it also lets template upserts find severity codes instead of falling back to 4.
 */
using System;
using System.IO;


using System.Collections.Generic;

using System.Data.SqlClient;

using System.Xml;
using System.Xml.XPath;

using Microsoft.Win32;


namespace AlmeZo.CALLEDOR.LogProcessor.OfflineBatch
{
    /// <summary>
    /// One instance holds the parsed base-language data. The localized methods depend on state left
    /// by SyncComplianceTemplateSeverityLocalizationMapping on this same instance, so calling them
    /// first processes no languages.
    /// </summary>
    public class DlpComplianceTemplateTable
    {
        /// <summary>
        /// Base-language document, parsed once in the constructor and read by
        /// SyncComplianceTemplates and SyncIdentifiers; localized files are parsed on each call
        /// instead.
        /// </summary>
        readonly XPathDocument m_xDlpClc;
        /// <summary>
        /// Installed language code. Rows from the base file are tagged with it, and it is the one
        /// language kept out of listLanguageCodes.
        /// </summary>
        readonly string m_strCodePage;
        /// <summary>
        /// Filled only by the mapping sync, once per Language element whose Type differs from
        /// m_strCodePage. A second mapping sync appends the same codes again, so each localized
        /// file would then be read twice.
        /// </summary>
        List<string> listLanguageCodes;

        public DlpComplianceTemplateTable(string strDlpClcFile)
        {
            // A null path is rejected up front. A missing or unreadable file instead throws from
            // FileStream, and the object is never built.
            if (strDlpClcFile == null)
            {
                throw new ArgumentNullException();
            }

            // FileShare.ReadWrite lets the file be opened while another process still has it open
            // for writing.
            using (StreamReader sr = new StreamReader(new FileStream(strDlpClcFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                m_xDlpClc = LoadXPathDocument(sr);
            }

            // Get languacge code
            m_strCodePage = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\AlmeZo\TVCS\", "Language", "en_US");

            // Starts empty; only the mapping sync adds to it.
            listLanguageCodes = new List<string>();
        }

        /// <summary>
        /// Shared parser for every file this class reads. DTDs inside a file are processed, while
        /// the null resolver means no external DTD or entity is fetched.
        /// </summary>
        private static XPathDocument LoadXPathDocument(TextReader reader)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Parse;
            settings.XmlResolver = null;
            using (XmlReader xr = XmlReader.Create(reader, settings))
            {
                // XPathDocument loads the whole tree into memory, so the reader can be closed as
                // soon as this returns.
                return new XPathDocument(xr);
            }
        }

        /// <summary>
        /// Synchronize Compliance Template Severity Localization Mapping Table with the DLP CLC file.
        /// </summary>
        /// <param name="conn">Database connection.</param>
        /// <param name="strMappingFile">Mapping file.</param>
        public void SyncComplianceTemplateSeverityLocalizationMapping(SqlConnection conn, string strMappingFile)
        {
            // Only conn is checked; a null strMappingFile throws from the FileStream constructor
            // instead.
            if (conn == null)
            {
                throw new ArgumentNullException();
            }

            using (StreamReader sr = new StreamReader(new FileStream(strMappingFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                List<SeverityMapping> listSeverityMappings = new List<SeverityMapping>();
                // Despite its name, this holds the mapping file, not the document loaded in the
                // constructor.
                XPathDocument xDlpClc = LoadXPathDocument(sr);
                XPathNodeIterator iterLanguage = xDlpClc.CreateNavigator().Select("/ComplianceTemplateSeverityLocalizationMapping/Language");
                if (iterLanguage == null)
                {
                    return;
                }

                while (iterLanguage.MoveNext())
                {
                    try
                    {
                        // Type is the language code. An element without it yields an empty string,
                        // which is still recorded as a language.
                        string strLanguage = iterLanguage.Current.GetAttribute("Type", "");
                        // The installed language is left out because its rows come from the base
                        // file. For example, with m_strCodePage en_US, Type values en_US, ja_JP
                        // and de_DE add only ja_JP and de_DE.
                        if (strLanguage != m_strCodePage)
                        {
                            // The language is added before its severities are parsed, so it stays
                            // listed even if they fail below.
                            listLanguageCodes.Add(strLanguage);
                        }
                        // Severities are selected by the Type value. Two Language elements with
                        // the same Type therefore each collect both sets, giving duplicate mapping
                        // rows. A Type containing a single quote makes an invalid expression,
                        // which throws and is logged by the catch below.
                        string strSeveritiesXPath = string.Format("/ComplianceTemplateSeverityLocalizationMapping/Language[@Type='{0}']/Severity", strLanguage);
                        XPathNodeIterator iterSeverity = xDlpClc.CreateNavigator().Select(strSeveritiesXPath);
                        while (iterSeverity.MoveNext())
                        {
                            SeverityMapping sm = new SeverityMapping();
                            sm.Language = strLanguage;
                            sm.Severity = iterSeverity.Current.GetAttribute("DisplayName", "");
                            // A missing or non-numeric ID throws here. The catch then drops the
                            // rest of this language's severities but keeps those already added.
                            sm.Code = int.Parse(iterSeverity.Current.GetAttribute("ID", ""));
                            listSeverityMappings.Add(sm);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.WarnFormat("Unable to update tb_DataLossPreventionSeverityLocalizationMapping for {0}", iterLanguage.Current.OuterXml);
                        Logger.Instance.Warn(e);
                    }
                }

                try
                {
                    // All languages go to the database in one batch after parsing, so a parse
                    // failure in one language never blocks the others.
                    UpdateComplianceTemplateSeverityLocalizationMappingTable(conn, listSeverityMappings);
                }
                catch (Exception e)
                {
                    Logger.Instance.WarnFormat("Unable to update tb_DataLossPreventionSeverityLocalizationMapping");
                    Logger.Instance.Warn(e);
                }
            }
        }

        /// <summary>
        /// Synchronize Compliance Template Table with the DLP CLC file.
        /// </summary>
        /// <param name="conn">Database connection.</param>
        public void SyncComplianceTemplates(SqlConnection conn)
        {
            if (conn == null)
            {
                throw new ArgumentNullException();
            }

            // Each template's name attribute is stored as Guid and display_name as Name. Missing
            // attributes become empty strings rather than errors.
            XPathNodeIterator iter = m_xDlpClc.CreateNavigator().Select("//complianceTemplates/template");
            if (iter == null)
            {
                return;
            }

            List<DlpComplianceTemplate> listDlpComplianceTemplates = new List<DlpComplianceTemplate>();
            while (iter.MoveNext())
            {
                try
                {
                    DlpComplianceTemplate dct = new DlpComplianceTemplate();
                    dct.Guid = iter.Current.GetAttribute("name", "");
                    dct.Name = iter.Current.GetAttribute("display_name", "");
                    dct.Severity = iter.Current.GetAttribute("severity", "");
                    // Rows from the base file always take the installed language.
                    dct.Language = m_strCodePage;
                    listDlpComplianceTemplates.Add(dct);
                }
                catch (Exception e)
                {
                    Logger.Instance.WarnFormat("Unable to update tb_DataLossPreventionComplianceTemplate for {0}", iter.Current.OuterXml);
                    Logger.Instance.Warn(e);
                }
            }

            try
            {
                // A database failure is logged and swallowed, so the caller sees no sign that rows
                // were skipped.
                UpdateDlpComplianceTemplateTable(conn, listDlpComplianceTemplates);
            }
            catch (Exception e)
            {
                Logger.Instance.WarnFormat("Unable to update tb_DataLossPreventionComplianceTemplate");
                Logger.Instance.Warn(e);
            }
        }

        /// <summary>
        /// Synchronize Identifier Table with the DLP CLC file.
        /// </summary>
        /// <param name="conn">Database connection.</param>
        public void SyncIdentifiers(SqlConnection conn)
        {
            if (conn == null)
            {
                throw new ArgumentNullException();
            }

            XPathNodeIterator iter;

            // User-defined dictionaries
            iter = m_xDlpClc.CreateNavigator().Select("//digitalAssets/dictionary");
            if (iter == null)
            {
                return;
            }

            // Dictionaries, entities and file attributes all go to the same identifier table. Each
            // kind is written as its own batch, so a failed batch still lets the next kinds run.
            List<DlpIdentifier> listDlpIdentifiers = new List<DlpIdentifier>();
            while (iter.MoveNext())
            {
                try
                {
                    DlpIdentifier di = new DlpIdentifier();
                    di.Guid = iter.Current.GetAttribute("name", "");
                    di.Name = iter.Current.GetAttribute("display_name", "");
                    di.Language = m_strCodePage;
                    listDlpIdentifiers.Add(di);
                }
                catch (Exception e)
                {
                    Logger.Instance.WarnFormat("Unable to update tb_DataLossPreventionIdentifier for {0}", iter.Current.OuterXml);
                    Logger.Instance.Warn(e);
                }
            }

            try
            {
                UpdateDlpIdentifierTable(conn, listDlpIdentifiers);
            }
            catch (Exception e)
            {
                Logger.Instance.WarnFormat("Unable to update tb_DataLossPreventionIdentifier");
                Logger.Instance.Warn(e);
            }

            // Entities
            iter = m_xDlpClc.CreateNavigator().Select("//digitalAssets/entity");
            if (iter == null)
            {
                return;
            }

            // A fresh list per kind keeps the previous batch from being written a second time.
            listDlpIdentifiers = new List<DlpIdentifier>();
            while (iter.MoveNext())
            {
                try
                {
                    DlpIdentifier di = new DlpIdentifier();
                    di.Guid = iter.Current.GetAttribute("name", "");
                    di.Name = iter.Current.GetAttribute("display_name", "");
                    di.Language = m_strCodePage;
                    listDlpIdentifiers.Add(di);
                }
                catch (Exception e)
                {
                    Logger.Instance.WarnFormat("Unable to update tb_DataLossPreventionIdentifier for {0}", iter.Current.OuterXml);
                    Logger.Instance.Warn(e);
                }
            }

            try
            {
                UpdateDlpIdentifierTable(conn, listDlpIdentifiers);
            }
            catch (Exception e)
            {
                Logger.Instance.WarnFormat("Unable to update tb_DataLossPreventionIdentifier");
                Logger.Instance.Warn(e);
            }

            // File Attributes
            iter = m_xDlpClc.CreateNavigator().Select("//digitalAssets/fileAttribute");
            if (iter == null)
            {
                return;
            }

            listDlpIdentifiers = new List<DlpIdentifier>();
            while (iter.MoveNext())
            {
                try
                {
                    DlpIdentifier di = new DlpIdentifier();
                    di.Guid = iter.Current.GetAttribute("name", "");
                    di.Name = iter.Current.GetAttribute("display_name", "");
                    di.Language = m_strCodePage;
                    listDlpIdentifiers.Add(di);
                }
                catch (Exception e)
                {
                    Logger.Instance.WarnFormat("Unable to update tb_DataLossPreventionIdentifier for {0}", iter.Current.OuterXml);
                    Logger.Instance.Warn(e);
                }
            }

            try
            {
                UpdateDlpIdentifierTable(conn, listDlpIdentifiers);
            }
            catch (Exception e)
            {
                Logger.Instance.WarnFormat("Unable to update tb_DataLossPreventionIdentifier");
                Logger.Instance.Warn(e);
            }
        }

        /// <summary>
        /// The file of one language; null when it cannot be opened, so that the other languages are still written.
        /// </summary>
        private StreamReader OpenLocalizedFile(string strRelatedPath, string strLanguageCode, string strTemplateFile)
        {
            try
            {
                // Builds the path as folder, language, file name; for example C:\Data, ja_JP and
                // clc.xml give C:\Data\ja_JP\clc.xml.
                return new StreamReader(new FileStream(string.Format(@"{0}\{1}\{2}", strRelatedPath, strLanguageCode, strTemplateFile), FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            }
            catch (IOException e)
            {
                Logger.Instance.Warn(e);
                return null;
            }
        }

        /// <summary>
        /// Synchronize Identifier Table with the DLP CLC file in other languages.
        /// </summary>
        /// <param name="strRelatedPath">Related files path</param>
        /// <param name="strTemplateFile">Template file</param>
        public void SyncLocalizedIdentifiers(SqlConnection conn, string strRelatedPath, string strTemplateFile)
        {
            if (conn == null)
            {
                throw new ArgumentNullException();
            }

            // One list gathers the identifiers of every language and is written in a single batch
            // after the loop.
            List<DlpIdentifier> listDlpIdentifiers = new List<DlpIdentifier>();

            foreach (string strLanguageCode in listLanguageCodes)
            {
                // A null reader is allowed in using, which then skips Dispose; the continue moves
                // on to the next language.
                using (StreamReader sr = OpenLocalizedFile(strRelatedPath, strLanguageCode, strTemplateFile))
                {
                    if (sr == null)
                    {
                        continue;
                    }
                    // A malformed language file is not caught here. Its parse error ends the whole
                    // call before anything is written.
                    XPathDocument xDlpClc = LoadXPathDocument(sr);
                    XPathNodeIterator iter;
                    // User-defined dictionaries
                    iter = xDlpClc.CreateNavigator().Select("//digitalAssets/dictionary");
                    if (iter == null)
                    {
                        return;
                    }
                    while (iter.MoveNext())
                    {
                        try
                        {
                            DlpIdentifier di = new DlpIdentifier();
                            di.Guid = iter.Current.GetAttribute("name", "");
                            di.Name = iter.Current.GetAttribute("display_name", "");
                            // Rows are tagged with the folder's language code, not with anything
                            // read from the file.
                            di.Language = strLanguageCode;
                            listDlpIdentifiers.Add(di);
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.WarnFormat("Unable to update tb_DataLossPreventionIdentifier for {0}", iter.Current.OuterXml);
                            Logger.Instance.Warn(e);
                        }
                    }

                    // Entities
                    iter = xDlpClc.CreateNavigator().Select("//digitalAssets/entity");
                    if (iter == null)
                    {
                        return;
                    }
                    while (iter.MoveNext())
                    {
                        try
                        {
                            DlpIdentifier di = new DlpIdentifier();
                            di.Guid = iter.Current.GetAttribute("name", "");
                            di.Name = iter.Current.GetAttribute("display_name", "");
                            di.Language = strLanguageCode;
                            listDlpIdentifiers.Add(di);
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.WarnFormat("Unable to update tb_DataLossPreventionIdentifier for {0}", iter.Current.OuterXml);
                            Logger.Instance.Warn(e);
                        }
                    }

                    // File Attributes
                    iter = xDlpClc.CreateNavigator().Select("//digitalAssets/fileAttribute");
                    if (iter == null)
                    {
                        return;
                    }
                    while (iter.MoveNext())
                    {
                        try
                        {
                            DlpIdentifier di = new DlpIdentifier();
                            di.Guid = iter.Current.GetAttribute("name", "");
                            di.Name = iter.Current.GetAttribute("display_name", "");
                            di.Language = strLanguageCode;
                            listDlpIdentifiers.Add(di);
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.WarnFormat("Unable to update tb_DataLossPreventionIdentifier for {0}", iter.Current.OuterXml);
                            Logger.Instance.Warn(e);
                        }
                    }
                }
            }

            try
            {
                UpdateDlpIdentifierTable(conn, listDlpIdentifiers);
            }
            catch (Exception e)
            {
                Logger.Instance.WarnFormat("Unable to update tb_DataLossPreventionIdentifier");
                Logger.Instance.Warn(e);
            }
        }

        /// <summary>
        /// Synchronize Compliance Template Table with the DLP CLC file in other languages.
        /// </summary>
        public void SyncLocalizedComplianceTemplates(SqlConnection conn, string strRelatedPath, string strTemplateFile)
        {
            if (conn == null)
            {
                throw new ArgumentNullException();
            }

            // Templates from every language file are gathered here and written together after the
            // loop.
            List<DlpComplianceTemplate> listDlpComplianceTemplates = new List<DlpComplianceTemplate>();

            foreach (string strLanguageCode in listLanguageCodes)
            {
                // A missing language file is skipped, so the remaining languages are still
                // collected.
                using (StreamReader sr = OpenLocalizedFile(strRelatedPath, strLanguageCode, strTemplateFile))
                {
                    if (sr == null)
                    {
                        continue;
                    }
                    XPathDocument xDlpClc = LoadXPathDocument(sr);
                    XPathNodeIterator iter = xDlpClc.CreateNavigator().Select("//complianceTemplates/template");
                    if (iter == null)
                    {
                        return;
                    }
                    while (iter.MoveNext())
                    {
                        try
                        {
                            DlpComplianceTemplate dct = new DlpComplianceTemplate();
                            dct.Guid = iter.Current.GetAttribute("name", "");
                            dct.Name = iter.Current.GetAttribute("display_name", "");
                            dct.Severity = iter.Current.GetAttribute("severity", "");
                            // The severity text comes from the localized file, so the SQL looks up
                            // its code under this language.
                            dct.Language = strLanguageCode;
                            listDlpComplianceTemplates.Add(dct);
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.WarnFormat("Unable to update tb_DataLossPreventionComplianceTemplate for {0}", iter.Current.OuterXml);
                            Logger.Instance.Warn(e);
                        }
                    }
                }
            }

            try
            {
                UpdateDlpComplianceTemplateTable(conn, listDlpComplianceTemplates);
            }
            catch (Exception e)
            {
                Logger.Instance.WarnFormat("Unable to update tb_DataLossPreventionComplianceTemplate");
                Logger.Instance.Warn(e);
            }
        }

        /// <summary>
        /// Runs one upsert per template through a single reused command. The first row that throws
        /// ends the loop, and the exception goes to the calling sync method's catch.
        /// </summary>
        private void UpdateDlpComplianceTemplateTable(SqlConnection conn, List<DlpComplianceTemplate> listDlpComplianceTemplates)
        {
            using (DlpClcUpdater updater = new DlpClcUpdater(conn))
            {
                foreach (DlpComplianceTemplate dct in listDlpComplianceTemplates)
                {
                    updater.Update(dct.Guid, dct.Name, dct.Severity, dct.Language);
                }
            }
        }

        /// <summary>
        /// Same pattern for identifiers: one command, one statement per row, stopping at the first
        /// failure.
        /// </summary>
        private void UpdateDlpIdentifierTable(SqlConnection conn, List<DlpIdentifier> listDlpIdentifiers)
        {
            using (DlpIdentifierUpdater updater = new DlpIdentifierUpdater(conn))
            {
                foreach (DlpIdentifier di in listDlpIdentifiers)
                {
                    updater.Update(di.Guid, di.Name, di.Language);
                }
            }
        }

        /// <summary>
        /// Writes the severity rows in the order they were parsed. A later duplicate language and
        /// severity pair overwrites the code set by an earlier one.
        /// </summary>
        private void UpdateComplianceTemplateSeverityLocalizationMappingTable(SqlConnection conn, List<SeverityMapping> listSeverityMappings)
        {
            using (SeverityMappingUpdater updater = new SeverityMappingUpdater(conn))
            {
                foreach (SeverityMapping sm in listSeverityMappings)
                {
                    updater.Update(sm.Language, sm.Severity, sm.Code);
                }
            }
        }
    }

    /// <summary>
    /// Owns one command for the template table. The connection comes from the caller and must
    /// already be open; Dispose releases only the command, not the connection.
    /// </summary>
    class DlpClcUpdater : IDisposable
    {
        readonly SqlCommand m_sqlCmd;

        public DlpClcUpdater(SqlConnection conn)
        {
            m_sqlCmd = new SqlCommand();
            m_sqlCmd.Connection = conn;
            m_sqlCmd.CommandType = System.Data.CommandType.Text;
            // Does nothing when an identical row exists. Otherwise it updates the row matching
            // guid and language, else the row matching name and language, else inserts. Code is
            // looked up in the severity mapping by language and severity text, defaulting to 4.
            // For example, guid G, name PCI, severity High, en_US over an existing row (G, Old,
            // High, en_US) fails the first check; the guid match then renames the row to PCI and
            // sets Code to the mapped value for (en_US, High), or to 4 if there is none.
            m_sqlCmd.CommandText = "IF NOT EXISTS (SELECT * FROM tb_DataLossPreventionComplianceTemplate WITH(NOLOCK) WHERE Guid = @guid AND Name = @name AND Severity = @severity AND Language = @language) " +
                "BEGIN " +
                "IF EXISTS (SELECT * FROM tb_DataLossPreventionComplianceTemplate WITH(NOLOCK) WHERE Guid = @guid AND Language = @language) " +
                "UPDATE tb_DataLossPreventionComplianceTemplate SET Name = @name, Severity = @severity, Code = ISNULL((SELECT Code FROM tb_DataLossPreventionSeverityLocalizationMapping WITH(NOLOCK) WHERE Language = @language AND Severity = @severity), 4) WHERE Guid = @guid AND Language = @language " +
                "ELSE IF EXISTS (SELECT * FROM tb_DataLossPreventionComplianceTemplate WITH(NOLOCK) WHERE Name = @name AND Language = @language) " +
                "UPDATE tb_DataLossPreventionComplianceTemplate SET Guid = @guid, Severity = @severity, Code = ISNULL((SELECT Code FROM tb_DataLossPreventionSeverityLocalizationMapping WITH(NOLOCK) WHERE Language = @language AND Severity = @severity), 4) WHERE Name = @name AND Language = @language " +
                "ELSE IF EXISTS (SELECT Code FROM tb_DataLossPreventionSeverityLocalizationMapping WITH(NOLOCK) WHERE Language = @language AND Severity = @severity) " +
                "INSERT INTO tb_DataLossPreventionComplianceTemplate SELECT @guid, @name, @severity, Code, @language FROM tb_DataLossPreventionSeverityLocalizationMapping WITH(NOLOCK) WHERE Language = @language AND Severity = @severity " +
                "ELSE " +
                "INSERT INTO tb_DataLossPreventionComplianceTemplate VALUES(@guid, @name, @severity, 4, @language) " +
                "END";
            // Parameters are declared once with fixed types and sizes; Update only assigns their
            // values.
            m_sqlCmd.Parameters.Add(new SqlParameter("@guid", System.Data.SqlDbType.VarChar, 36));
            m_sqlCmd.Parameters.Add(new SqlParameter("@name", System.Data.SqlDbType.NVarChar, 256));
            m_sqlCmd.Parameters.Add(new SqlParameter("@severity", System.Data.SqlDbType.NVarChar, 32));
            m_sqlCmd.Parameters.Add(new SqlParameter("@language", System.Data.SqlDbType.VarChar, 10));
        }

        /// <summary>
        /// Every call reuses the same parameter objects, so calls on one instance must not overlap.
        /// </summary>
        public void Update(string strGuid, string strName, string strSeverity, string strLanguage)
        {
            m_sqlCmd.Parameters["@guid"].Value = strGuid;
            m_sqlCmd.Parameters["@name"].Value = strName;
            m_sqlCmd.Parameters["@severity"].Value = strSeverity;
            m_sqlCmd.Parameters["@language"].Value = strLanguage;
            m_sqlCmd.ExecuteNonQuery();
        }

        public void Dispose()
        {
            m_sqlCmd.Dispose();
        }
    }

    /// <summary>
    /// Identifier counterpart of DlpClcUpdater, with the same ownership: a caller's open connection
    /// and one reused command.
    /// </summary>
    class DlpIdentifierUpdater : IDisposable
    {
        readonly SqlCommand m_sqlCmd;

        public DlpIdentifierUpdater(SqlConnection conn)
        {
            m_sqlCmd = new SqlCommand();
            m_sqlCmd.Connection = conn;
            m_sqlCmd.CommandType = System.Data.CommandType.Text;
            // Follows the same order as the template upsert, without severity: an identical row
            // means nothing is done; a guid and language match renames the row; a name and
            // language match replaces its guid; otherwise a row is inserted. So a dictionary and
            // an entity with the same display_name in one language end up in one row, and the
            // later write sets its guid.
            m_sqlCmd.CommandText = "IF NOT EXISTS (SELECT * FROM tb_DataLossPreventionIdentifier WITH(NOLOCK) WHERE Guid = @guid AND Name = @name AND Language = @language) BEGIN IF EXISTS (SELECT * FROM tb_DataLossPreventionIdentifier WITH(NOLOCK) WHERE Guid = @guid AND Language = @language) UPDATE tb_DataLossPreventionIdentifier SET Name = @name WHERE Guid = @guid AND Language = @language ELSE IF EXISTS (SELECT * FROM tb_DataLossPreventionIdentifier WITH(NOLOCK) WHERE Name = @name AND Language = @language) UPDATE tb_DataLossPreventionIdentifier SET Guid = @guid WHERE Name = @name AND Language = @language ELSE INSERT INTO tb_DataLossPreventionIdentifier VALUES(@guid, @name, @language) END";
            m_sqlCmd.Parameters.Add(new SqlParameter("@guid", System.Data.SqlDbType.VarChar, 36));
            m_sqlCmd.Parameters.Add(new SqlParameter("@name", System.Data.SqlDbType.NVarChar, 256));
            m_sqlCmd.Parameters.Add(new SqlParameter("@language", System.Data.SqlDbType.VarChar, 10));
        }

        public void Update(string strGuid, string strName, string strLanguage)
        {
            m_sqlCmd.Parameters["@guid"].Value = strGuid;
            m_sqlCmd.Parameters["@name"].Value = strName;
            m_sqlCmd.Parameters["@language"].Value = strLanguage;
            m_sqlCmd.ExecuteNonQuery();
        }

        public void Dispose()
        {
            m_sqlCmd.Dispose();
        }
    }

    /// <summary>
    /// Owns the command that stores language and severity text pairs with their numeric codes.
    /// </summary>
    class SeverityMappingUpdater : IDisposable
    {
        readonly SqlCommand m_sqlCmd;

        public SeverityMappingUpdater(SqlConnection conn)
        {
            m_sqlCmd = new SqlCommand();
            m_sqlCmd.Connection = conn;
            m_sqlCmd.CommandType = System.Data.CommandType.Text;
            // Upsert keyed by language and severity text. For example, (de_DE, Hoch, 3) is
            // inserted the first time, and a later ID of 2 for the same pair only changes Code to
            // 2.
            m_sqlCmd.CommandText = "IF NOT EXISTS (SELECT * FROM tb_DataLossPreventionSeverityLocalizationMapping WITH(NOLOCK) WHERE Language = @language AND Severity = @severity) INSERT INTO tb_DataLossPreventionSeverityLocalizationMapping(Language, Severity, Code) values(@language, @severity, @code) ELSE UPDATE tb_DataLossPreventionSeverityLocalizationMapping SET Code = @code WHERE Language = @language AND Severity = @severity";
            m_sqlCmd.Parameters.Add(new SqlParameter("@language", System.Data.SqlDbType.VarChar, 10));
            m_sqlCmd.Parameters.Add(new SqlParameter("@severity", System.Data.SqlDbType.NVarChar, 32));
            m_sqlCmd.Parameters.Add(new SqlParameter("@code", System.Data.SqlDbType.Int));
        }

        /// <summary>
        /// iCode is the parsed ID attribute; the severity text is stored as given.
        /// </summary>
        public void Update(string strLanguage, string strSeverity, int iCode)
        {
            m_sqlCmd.Parameters["@language"].Value = strLanguage;
            m_sqlCmd.Parameters["@severity"].Value = strSeverity;
            m_sqlCmd.Parameters["@code"].Value = iCode;
            m_sqlCmd.ExecuteNonQuery();
        }

        public void Dispose()
        {
            m_sqlCmd.Dispose();
        }
    }

    /// <summary>
    /// Value type holding one template row between parsing and the update. Severity is display
    /// text, which only the SQL turns into a code.
    /// </summary>
    struct DlpComplianceTemplate
    {
        private string _guid;
        private string _name;
        private string _severity;
        private string _language;

        public string Guid
        {
            get { return _guid; }
            set { _guid = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string Severity
        {
            get { return _severity; }
            set { _severity = value; }
        }

        public string Language
        {
            get { return _language; }
            set { _language = value; }
        }
    }

    /// <summary>
    /// One identifier row; the same shape serves dictionaries, entities and file attributes.
    /// </summary>
    struct DlpIdentifier
    {
        private string _guid;
        private string _name;
        private string _language;

        public string Guid
        {
            get { return _guid; }
            set { _guid = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string Language
        {
            get { return _language; }
            set { _language = value; }
        }
    }

    /// <summary>
    /// One severity mapping row; the template upsert later reads Code by Language and Severity.
    /// </summary>
    struct SeverityMapping
    {
        private string _language;
        private string _severity;
        private int _code;

        public string Language
        {
            get { return _language; }
            set { _language = value; }
        }

        public string Severity
        {
            get { return _severity; }
            set { _severity = value; }
        }

        public int Code
        {
            get { return _code; }
            set { _code = value; }
        }
    }
}
