-- The product database (SQL Server's db_ControlManager) in plain PostgreSQL.
-- Stored procedures are functions called by name with named arguments (stubs/SqlClient).
CREATE SCHEMA dbo;
SET search_path = dbo, public;

-- System configuration (SystemConfiguration.xml, rebuilt at start-up)
CREATE TABLE tb_SystemConfiguration (
    Name  varchar(256) NOT NULL,
    Value text NULL
);

-- Removes the InventoryView settings from tb_SystemConfiguration; returns 0 on success.
CREATE FUNCTION sp_Inventory_Cleanup() RETURNS int AS $$
BEGIN
    DELETE FROM tb_SystemConfiguration WHERE Name LIKE '%InventoryView%';
    RETURN 0;
END $$ LANGUAGE plpgsql;

-- DLP compliance templates and identifiers (DlpClc.xml and its localized copies)
CREATE TABLE tb_DataLossPreventionSeverityLocalizationMapping (
    Language varchar(10)  NOT NULL,
    Severity varchar(32)  NOT NULL,
    Code     int          NOT NULL
);

CREATE TABLE tb_DataLossPreventionComplianceTemplate (
    Guid     varchar(36)  NOT NULL,
    Name     varchar(256) NOT NULL,
    Severity varchar(32)  NULL,
    Code     int          NOT NULL DEFAULT 4,
    Language varchar(10)  NOT NULL
);

CREATE TABLE tb_DataLossPreventionIdentifier (
    Guid     varchar(36)  NOT NULL,
    Name     varchar(256) NOT NULL,
    Language varchar(10)  NOT NULL
);

-- Batch logs of LogMeta.5.5.xml (bulk-copied; SLF_URLCorrelationKey = MD5 of the normalized URL)
CREATE TABLE tb_WebSecurityLog (
    LogGuid               varchar(36)   NOT NULL,
    CMGuid                varchar(36)   NULL,
    TimeZoneInMin         int           NULL,
    SLF_ObjectNameURL     varchar(1024) NULL,
    SLF_ClientIP          varchar(45)   NOT NULL,
    SLF_UserName          varchar(16)   NULL,
    SLF_Action            smallint      NULL,
    SLF_Severity          int           NULL,
    SLF_BytesSent         bigint        NULL,
    SLF_Port              int           NULL,
    SLF_Count             bigint        NULL,
    ProductName           varchar(64)   NULL,
    ProductLevel          smallint      NULL,
    ProductCode           int           NULL,
    ProductMajor          int           NULL,
    ProductBuild          bigint        NULL,
    SLF_URLCorrelationKey varchar(32)   NULL
);

CREATE TABLE tb_SecurityLog (
    LogGuid               varchar(36)   NOT NULL,
    SLF_CCCA_DetectedPart int           NULL,
    SLF_CCCA_Destination  varchar(1024) NULL,
    SLF_URLCorrelationKey varchar(32)   NULL
);

CREATE TABLE tb_LogGeneral (
    LogGuid                    varchar(36)   NOT NULL,
    SLF_CCCA_DestinationFormat int           NULL,
    SLF_CCCA_Destination       varchar(1024) NULL,
    SLF_URLCorrelationKey      varchar(32)   NULL
);

CREATE TABLE tb_LogIP (
    LogGuid               varchar(36)   NOT NULL,
    URL                   varchar(1024) NULL,
    IP                    varchar(45)   NULL,
    Port                  int           NULL,
    SLF_URLCorrelationKey varchar(32)   NULL
);

CREATE TABLE tb_LogBlacklistInfoJournal (
    LogGuid               varchar(36)   NOT NULL,
    SLF_Type              int           NULL,
    SLF_Data              varchar(1024) NULL,
    SLF_URLCorrelationKey varchar(32)   NULL
);

CREATE TABLE tb_ProductStatus (
    ProductGuid    varchar(36) NOT NULL,
    Status         int         NOT NULL,
    PatternVersion bigint      NULL
);

-- Non-batch logs: <Join> lookup tables (oid, <table>_Value) and the procedures of the actions
CREATE TABLE tb_VirusName (
    oid                serial PRIMARY KEY,
    tb_VirusName_Value varchar(256) NOT NULL
);

CREATE TABLE tb_FileName (
    oid               serial PRIMARY KEY,
    tb_FileName_Value varchar(1024) NOT NULL
);

CREATE TABLE tb_VirusEvent (
    EventGuid  varchar(36)  NOT NULL,
    VirusId    int          NOT NULL,
    Endpoint   varchar(256) NOT NULL,
    Detected   timestamp    NULL,
    Action     smallint     NULL,
    IsCleaned  boolean      NULL,
    FileHash   bytea        NULL,
    Size       bigint       NULL,
    Tag        varchar(32)  NULL,
    ReceivedAt timestamp    NULL
);

CREATE TABLE tb_VirusEventFile (
    Endpoint varchar(256) NOT NULL,
    FileId   int          NOT NULL
);

CREATE TABLE tb_VirusEventSummary (
    Endpoint   varchar(256) NOT NULL,
    LastFileId int          NULL,
    FileCount  int          NOT NULL
);

CREATE FUNCTION sp_InsertVirusEvent(VirusId int, Endpoint varchar, Detected timestamp, Action smallint, IsCleaned boolean,
                                    FileHash bytea, Size bigint, Tag varchar, ReceivedAt timestamp, EventGuid varchar)
RETURNS void AS $$
    INSERT INTO tb_VirusEvent VALUES (EventGuid, VirusId, Endpoint, Detected, Action, IsCleaned, FileHash, Size, Tag, ReceivedAt);
$$ LANGUAGE sql;

CREATE FUNCTION sp_InsertVirusEventFile(Endpoint varchar, FileId int) RETURNS void AS $$
    INSERT INTO tb_VirusEventFile VALUES (Endpoint, FileId);
$$ LANGUAGE sql;

-- After the file loop: the endpoint's last file and how many files it has.
CREATE FUNCTION sp_FinishVirusEvent(Endpoint varchar, LastFileId int) RETURNS void AS $$
    DELETE FROM tb_VirusEventSummary s WHERE s.Endpoint = sp_FinishVirusEvent.Endpoint;
    INSERT INTO tb_VirusEventSummary
        SELECT sp_FinishVirusEvent.Endpoint, LastFileId, count(*) FROM tb_VirusEventFile f WHERE f.Endpoint = sp_FinishVirusEvent.Endpoint;
$$ LANGUAGE sql;

-- Directory services: servers to sync (1 AD OU/computer, 2 OfficeScan, 3 Deep Security, 4 AD users,
-- 5 AD groups, 6 AD group members); passwords are EncryptDecrypt cipher text.
CREATE TABLE tb_ADServiceSetting (
    ID              serial        PRIMARY KEY,
    ServerURL       varchar(256)  NOT NULL,
    Port            int           NULL,
    Username        varchar(256)  NULL,
    Password        varchar(1024) NULL,
    IsHTTPS         boolean       NOT NULL DEFAULT false,
    ServerType      int           NOT NULL,
    ServerVersion   varchar(64)   NULL,
    IsEnable        boolean       NOT NULL DEFAULT true,
    IntervalInHours int           NOT NULL DEFAULT 24,
    FailType        int           NOT NULL DEFAULT 0,
    LastUpdateTime  timestamp     NULL
);

CREATE TABLE tb_AD_UserSyncJournal (
    LUT    timestamp     NOT NULL,
    Status int           NOT NULL,
    Remark varchar(1024) NULL
);

CREATE TABLE tb_SystemEventLog (
    LogTime   timestamp     NOT NULL,
    EventType int           NOT NULL,
    Severity  int           NOT NULL,
    Message   varchar(1024) NULL
);

-- Computers read from OfficeScan and Deep Security servers, by their tb_ADServiceSetting ID
CREATE TABLE tb_ADComputerOfOSCE (
    SettingID    int          NOT NULL,
    Domain       varchar(256) NULL,
    ComputerName varchar(256) NULL,
    IP           varchar(45)  NULL,
    MAC          varchar(32)  NULL,
    GUID         varchar(36)  NULL
);

CREATE TABLE tb_ADComputerOfDSM (
    SettingID   int          NOT NULL,
    HostID      varchar(64)  NULL,
    HostName    varchar(256) NULL,
    DisplayName varchar(256) NULL,
    IP          varchar(45)  NULL,
    Platform    varchar(256) NULL
);

-- The AD data comes in two sets, A and B: syncs write the set not in use; when one succeeds
-- (tb_ADServiceSetting FailType 0 with a new LastUpdateTime) its set becomes the one in use, takes
-- the other tables from the old set, and the old set is emptied for the next sync.
CREATE TABLE tb_AD_TableInUse (InUse char(1) NOT NULL);
INSERT INTO tb_AD_TableInUse VALUES ('A');

DO $$
DECLARE s text;
BEGIN
    FOREACH s IN ARRAY ARRAY['A', 'B'] LOOP
        EXECUTE format('CREATE TABLE tb_ADOU_%s (ServerID int NOT NULL, OuGuid varchar(36), DN varchar(1024) NOT NULL, Name varchar(256),
                        ParentDN varchar(1024), LeftIndex int NOT NULL, RightIndex int NOT NULL)', s);
        EXECUTE format('CREATE TABLE tb_ADComputer_%s (ServerID int NOT NULL, GUID varchar(36), Name varchar(256), DN varchar(1024),
                        OuDN varchar(1024), DNSHostName varchar(256), OperatingSystem varchar(256))', s);
        EXECUTE format('CREATE TABLE tb_AD_AllUserTmp_%s (DN varchar(1024) NOT NULL, ObjGUID varchar(36) NOT NULL, Domain varchar(256),
                        SAMAccountName varchar(32), Type int, ManagerDN varchar(1024) NULL, OuDN varchar(1024), DisplayName varchar(256))', s);
        EXECUTE format('CREATE TABLE tb_AD_ProxyMail_%s (GUID varchar(36) NOT NULL, Type int NOT NULL, Mail varchar(450) NOT NULL)', s);
        EXECUTE format('CREATE TABLE tb_AD_UserExtraInfo_%s (Guid varchar(36) NOT NULL, UEI_Title varchar(128), UEI_Dept varchar(64),
                        UEI_Office varchar(128), UEI_OfficePhoneNO varchar(64), UEI_HomePhoneNO varchar(64))', s);
        EXECUTE format('CREATE TABLE tb_AD_Group_%s (GUID varchar(36) NOT NULL, Name varchar(256), DN varchar(1024), Domain varchar(256),
                        IsScheduled boolean NOT NULL DEFAULT false)', s);
        EXECUTE format('CREATE TABLE tb_AD_GroupMember_%s (GroupGuid varchar(36) NOT NULL, UserGuid varchar(36) NOT NULL)', s);
    END LOOP;
END $$;

CREATE FUNCTION fn_AD_Tables(serverType int) RETURNS text[] AS $$
    SELECT CASE serverType
        WHEN 1 THEN ARRAY['tb_ADOU', 'tb_ADComputer']
        WHEN 4 THEN ARRAY['tb_AD_AllUserTmp', 'tb_AD_ProxyMail', 'tb_AD_UserExtraInfo']
        WHEN 5 THEN ARRAY['tb_AD_Group']
        WHEN 6 THEN ARRAY['tb_AD_GroupMember']
        ELSE ARRAY['tb_ADOU', 'tb_ADComputer', 'tb_AD_AllUserTmp', 'tb_AD_ProxyMail', 'tb_AD_UserExtraInfo', 'tb_AD_Group', 'tb_AD_GroupMember'] END;
$$ LANGUAGE sql IMMUTABLE;

CREATE FUNCTION sp_AD_CheckTableInUse(OUT OUT_TABLE_IN_USE char(1)) AS $$
    SELECT InUse FROM tb_AD_TableInUse;
$$ LANGUAGE sql;

-- Empties every AD table of the set not in use, before a sync writes it.
CREATE FUNCTION sp_AD_CleanTables() RETURNS void AS $$
DECLARE t text; free text := CASE (SELECT InUse FROM tb_AD_TableInUse) WHEN 'A' THEN 'B' ELSE 'A' END;
BEGIN
    FOREACH t IN ARRAY fn_AD_Tables(0) LOOP
        EXECUTE format('TRUNCATE %s_%s', t, free);
    END LOOP;
END $$ LANGUAGE plpgsql;

-- The synced set (not in use) becomes the one in use: it takes the other syncs' tables from the set in use.
-- Once a statement that marks a sync done, however many setting rows of that type it updates.
CREATE FUNCTION tr_ADServiceSetting_SyncDone() RETURNS trigger AS $$
DECLARE t text; used text := (SELECT InUse FROM tb_AD_TableInUse); synced text; syncedType int;
BEGIN
    SELECT n.ServerType INTO syncedType FROM new_rows n JOIN old_rows o ON o.ID = n.ID
    WHERE n.FailType = 0 AND n.LastUpdateTime IS DISTINCT FROM o.LastUpdateTime AND n.ServerType IN (1, 4, 5, 6) LIMIT 1;
    IF NOT FOUND THEN RETURN NULL; END IF;
    synced := CASE used WHEN 'A' THEN 'B' ELSE 'A' END;
    FOREACH t IN ARRAY fn_AD_Tables(0) LOOP
        IF NOT t = ANY (fn_AD_Tables(syncedType)) THEN
            EXECUTE format('TRUNCATE %1$s_%2$s; INSERT INTO %1$s_%2$s SELECT * FROM %1$s_%3$s', t, synced, used);
        END IF;
        EXECUTE format('TRUNCATE %s_%s', t, used);
    END LOOP;
    UPDATE tb_AD_TableInUse SET InUse = synced;
    RETURN NULL;
END $$ LANGUAGE plpgsql;

CREATE TRIGGER tr_ADServiceSetting_SyncDone AFTER UPDATE ON tb_ADServiceSetting
    REFERENCING OLD TABLE AS old_rows NEW TABLE AS new_rows FOR EACH STATEMENT
    EXECUTE FUNCTION tr_ADServiceSetting_SyncDone();

-- A group sync keeps the member-sync schedule of the groups it read again.
CREATE FUNCTION sp_AD_SyncScheduleGroupList(Source text, Destination text) RETURNS void AS $$
BEGIN
    EXECUTE format('UPDATE tb_AD_Group_%s d SET IsScheduled = s.IsScheduled FROM tb_AD_Group_%s s WHERE d.GUID = s.GUID',
                   Destination, Source);
END $$ LANGUAGE plpgsql;

-- The groups in use whose members are synced.
CREATE FUNCTION sp_AD_QueryScheduleGroupList() RETURNS TABLE (Domain varchar, GUID varchar, DN varchar) AS $$
BEGIN
    RETURN QUERY EXECUTE format('SELECT Domain, GUID, DN FROM tb_AD_Group_%s WHERE IsScheduled', (SELECT InUse FROM tb_AD_TableInUse));
END $$ LANGUAGE plpgsql;

CREATE VIEW v_AD_AllUserTmp AS
    SELECT * FROM tb_AD_AllUserTmp_A WHERE (SELECT InUse FROM tb_AD_TableInUse) = 'A'
    UNION ALL
    SELECT * FROM tb_AD_AllUserTmp_B WHERE (SELECT InUse FROM tb_AD_TableInUse) = 'B';

-- Users with their manager's GUID; a user whose manager chain leads back to the user is in a
-- manager circle and gets ManagerGUID AAAAAAAA-CCCC-0000-0000-000000000000.
CREATE VIEW v_AD_User AS
    WITH RECURSIVE chain (StartGuid, StartDN, DN, ManagerDN, Path) AS (
        SELECT ObjGUID, DN, DN, ManagerDN, ARRAY[DN::text] FROM v_AD_AllUserTmp
        UNION ALL
        SELECT c.StartGuid, c.StartDN, m.DN, m.ManagerDN, c.Path || m.DN::text
        FROM chain c JOIN v_AD_AllUserTmp m ON m.DN = c.ManagerDN
        WHERE NOT m.DN::text = ANY (c.Path)
    )
    SELECT u.ObjGUID AS GUID, u.SAMAccountName, u.Domain, u.DisplayName, u.DN,
           CASE WHEN EXISTS (SELECT 1 FROM chain c WHERE c.StartGuid = u.ObjGUID AND c.ManagerDN = c.StartDN)
                THEN 'AAAAAAAA-CCCC-0000-0000-000000000000'
                ELSE (SELECT m.ObjGUID FROM v_AD_AllUserTmp m WHERE m.DN = u.ManagerDN LIMIT 1) END AS ManagerGUID
    FROM v_AD_AllUserTmp u;

-- Members of the product's notification groups; Category 3 is an AD account ("DOMAIN\account").
CREATE TABLE tb_NotificationGroupMember (
    GroupID  varchar(38)  NOT NULL,
    Name     varchar(256) NOT NULL,
    Mail     varchar(450) NULL,
    Category int          NOT NULL
);

CREATE FUNCTION sp_GetMailsInGroup(GroupID varchar) RETURNS TABLE (Name varchar, Mail varchar, Category int) AS $$
    SELECT g.Name, g.Mail, g.Category FROM tb_NotificationGroupMember g WHERE g.GroupID = sp_GetMailsInGroup.GroupID;
$$ LANGUAGE sql;

-- DLP incident notification: the scheduled summary's settings, its recipients and their export jobs
CREATE TABLE tb_EventCenterSetting (
    Event_ID     varchar(64) NOT NULL,
    SettingField varchar(64) NOT NULL,
    SettingValue varchar(256) NULL
);
INSERT INTO tb_EventCenterSetting VALUES
    ('DLP_INCIDENT_SCHEDULED_SUMMARY', 'IDCB_Enable', '0'),
    ('DLP_INCIDENT_SCHEDULED_SUMMARY', 'IDCB_IntervalInHours', '24'),
    ('DLP_INCIDENT_SCHEDULED_SUMMARY', 'IDCB_Format', '1'),
    ('DLP_INCIDENT_SCHEDULED_SUMMARY', 'IDCB_XLSTemplate', ''),
    ('DLP_INCIDENT_SCHEDULED_SUMMARY', 'IDCB_UserScope', 'All'),
    ('DLP_INCIDENT_SCHEDULED_SUMMARY', 'IDCB_LastNotification', '2000-01-01 00:00:00');

CREATE TABLE tb_DLP_NotificationRecipient (
    UserGuid            varchar(36)  NOT NULL,
    DomainAccount       varchar(256) NOT NULL,
    IsComplianceOfficer int          NOT NULL DEFAULT 0,
    IsIncidentReviewer  int          NOT NULL DEFAULT 0
);

CREATE TABLE tb_DLP_NotificationJob (
    JobID2              serial       PRIMARY KEY,
    UserGuid            varchar(36)  NOT NULL,
    DomainAccount       varchar(256) NOT NULL,
    IsComplianceOfficer int          NOT NULL,
    IsIncidentReviewer  int          NOT NULL,
    CreateTime          timestamp    NOT NULL DEFAULT LOCALTIMESTAMP,
    Status              int          NOT NULL DEFAULT 0,
    FileName            varchar(512) NULL
);

CREATE FUNCTION fn_DLP_Setting(field text) RETURNS text AS $$
    SELECT SettingValue FROM tb_EventCenterSetting WHERE Event_ID = 'DLP_INCIDENT_SCHEDULED_SUMMARY' AND SettingField = field;
$$ LANGUAGE sql;

-- One row: TriggerAttachmentProcess 0 (not due), 1 (csv) or 2 (xls). When due, one export job a recipient.
CREATE FUNCTION sp_DLP_ScheduledIncidentNotification()
RETURNS TABLE (TriggerAttachmentProcess int, DurationStart varchar, DurationEnd varchar, DLPUserScope varchar, XLSTemplateFile varchar) AS $$
DECLARE last timestamp := fn_DLP_Setting('IDCB_LastNotification')::timestamp;
        due boolean := fn_DLP_Setting('IDCB_Enable') = '1'
                       AND LOCALTIMESTAMP >= last + fn_DLP_Setting('IDCB_IntervalInHours')::int * interval '1 hour';
BEGIN
    IF due THEN
        INSERT INTO tb_DLP_NotificationJob (UserGuid, DomainAccount, IsComplianceOfficer, IsIncidentReviewer)
            SELECT r.UserGuid, r.DomainAccount, r.IsComplianceOfficer, r.IsIncidentReviewer FROM tb_DLP_NotificationRecipient r;
    END IF;
    RETURN QUERY SELECT CASE WHEN due THEN fn_DLP_Setting('IDCB_Format')::int ELSE 0 END,
                        to_char(last, 'YYYY-MM-DD HH24:MI:SS')::varchar, to_char(LOCALTIMESTAMP, 'YYYY-MM-DD HH24:MI:SS')::varchar,
                        fn_DLP_Setting('IDCB_UserScope')::varchar, fn_DLP_Setting('IDCB_XLSTemplate')::varchar;
END $$ LANGUAGE plpgsql;

CREATE FUNCTION fn_DLP_GetLogExportingList()
RETURNS TABLE (JobID2 int, UserGuid varchar, DomainAccount varchar, IsComplianceOfficer int, IsIncidentReviewer int) AS $$
    SELECT j.JobID2, j.UserGuid, j.DomainAccount, j.IsComplianceOfficer, j.IsIncidentReviewer
    FROM tb_DLP_NotificationJob j WHERE j.Status = 0 AND j.CreateTime = (SELECT max(CreateTime) FROM tb_DLP_NotificationJob)
    ORDER BY j.IsComplianceOfficer DESC, j.JobID2;
$$ LANGUAGE sql;

CREATE FUNCTION sp_DLP_UpdateNotificationStatus(JobID2 text, FileName text, Status int) RETURNS void AS $$
    UPDATE tb_DLP_NotificationJob j SET Status = sp_DLP_UpdateNotificationStatus.Status, FileName = sp_DLP_UpdateNotificationStatus.FileName
    WHERE j.JobID2 = sp_DLP_UpdateNotificationStatus.JobID2::int;
$$ LANGUAGE sql;

-- DDEI (Deep Discovery Email Inspector) notifications waiting for their export (the jobs' column names
-- are quoted: the exporter sends them as they are spelled)
CREATE TABLE tb_DDEI_NotificationJob (
    JobID2       serial       PRIMARY KEY,
    EventID      varchar(256) NOT NULL,
    Sender       varchar(450) NULL,
    Recipient    varchar(450) NULL,
    Subject      varchar(1024) NULL,
    ThreatName   varchar(256) NULL,
    DetectedTime timestamp    NULL,
    Status       int          NOT NULL DEFAULT 0,
    FileName     varchar(512) NULL
);

CREATE FUNCTION fn_DDEI_PendingJobs(event text)
RETURNS TABLE ("JobID2" int, "Sender" varchar, "Recipient" varchar, "Subject" varchar, "ThreatName" varchar, "DetectedTime" varchar) AS $$
    SELECT j.JobID2, j.Sender, j.Recipient, j.Subject, j.ThreatName, to_char(j.DetectedTime, 'YYYY-MM-DD HH24:MI:SS')::varchar
    FROM tb_DDEI_NotificationJob j WHERE j.EventID = event AND j.Status = 0 ORDER BY j.JobID2;
$$ LANGUAGE sql;

CREATE FUNCTION sp_DDEI_ThreatEmailMessageNotification()
RETURNS TABLE ("JobID2" int, "Sender" varchar, "Recipient" varchar, "Subject" varchar, "ThreatName" varchar, "DetectedTime" varchar) AS $$
    SELECT * FROM fn_DDEI_PendingJobs('EMAIL_MESSAGES_WITH_THREATS');
$$ LANGUAGE sql;

CREATE FUNCTION sp_DDEI_ThreatSentToWatchlistNotification()
RETURNS TABLE ("JobID2" int, "Sender" varchar, "Recipient" varchar, "Subject" varchar, "ThreatName" varchar, "DetectedTime" varchar) AS $$
    SELECT * FROM fn_DDEI_PendingJobs('THREAT_SENT_TO_WATCHLIST');
$$ LANGUAGE sql;

CREATE FUNCTION sp_DDEI_UpdateNotificationStatus(JobID2 text, FileName text, Status int, EventID text) RETURNS void AS $$
    UPDATE tb_DDEI_NotificationJob j SET Status = sp_DDEI_UpdateNotificationStatus.Status, FileName = sp_DDEI_UpdateNotificationStatus.FileName
    WHERE j.JobID2 = sp_DDEI_UpdateNotificationStatus.JobID2::int AND j.EventID = sp_DDEI_UpdateNotificationStatus.EventID;
$$ LANGUAGE sql;

-- C&C detections enriched by the TMIA engine (SLF_Status: 0 unprocessed, 1 in DB, 2 not found,
-- 3 invalid destination, 4 JSON error, 5 engine error)
CREATE TABLE tb_CnCDetection (
    ID                         serial        PRIMARY KEY,
    CnCDestination             varchar(1024) NULL,
    SLF_CCCA_DestinationFormat int           NULL,
    SLF_Status                 int           NOT NULL DEFAULT 0,
    SLF_FirstSeen              timestamp     NULL,
    SLF_LastSeen               timestamp     NULL,
    CnCGroups                  varchar(1024) NULL,
    SLF_CnCServer_Country      varchar(128)  NULL,
    SLF_CnCServer_City         varchar(128)  NULL,
    MalwareFamilies            varchar(1024) NULL
);

CREATE TABLE tb_journalcheckpoint (
    name      varchar(128) NOT NULL,
    watermark int          NOT NULL,
    lutontmcm timestamp    NULL
);
INSERT INTO tb_journalcheckpoint VALUES ('tb_CnCDetection_TMIA', 0, NULL);

-- Detections past the watermark not processed yet; after a new pattern also those not found before.
CREATE FUNCTION sp_CnC_GetUnProcessedCnCDecetionLog(iNewPattern int DEFAULT 0) RETURNS SETOF tb_CnCDetection AS $$
    SELECT * FROM tb_CnCDetection d
    WHERE (d.SLF_Status = 0 AND d.ID > (SELECT watermark FROM tb_journalcheckpoint WHERE name = 'tb_CnCDetection_TMIA'))
       OR (iNewPattern = 1 AND d.SLF_Status IN (0, 2))
    ORDER BY d.ID;
$$ LANGUAGE sql;

CREATE TABLE tb_Inventory_Security_To_User_CnCLog_Tmp (
    ID                         serial        PRIMARY KEY,
    CnCDestination             varchar(1024) NULL,
    SLF_CCCA_DestinationFormat int           NULL,
    isAPT                      smallint      NOT NULL DEFAULT 0
);

-- Threat intelligence from CSV files: archived data sources once each, the current ones in Tmp
CREATE TABLE tb_ThreatIntelligenceDataSource (
    ID   serial       PRIMARY KEY,
    Name varchar(254) NOT NULL UNIQUE
);

CREATE TABLE tb_ThreatIntelligenceInfo (
    DetectionName             varchar(256) NULL,
    OverallRiskRating         varchar(32)  NULL,
    DamagePotential           varchar(32)  NULL,
    DistributionPotential     varchar(32)  NULL,
    InformationExposureRating varchar(32)  NULL,
    ReportedInfection         varchar(32)  NULL,
    Type                      smallint     NOT NULL,
    DataSource                int          NOT NULL,
    LastUpdateTime            timestamp    NULL
);

CREATE TABLE tb_ThreatIntelligenceInfoTmp (LIKE tb_ThreatIntelligenceInfo);

CREATE FUNCTION sp_ThreatIntelligence_InsertDataSource(DataSourceName varchar) RETURNS TABLE (ID int) AS $$
    INSERT INTO tb_ThreatIntelligenceDataSource (Name) VALUES (DataSourceName) ON CONFLICT (Name) DO NOTHING;
    SELECT s.ID FROM tb_ThreatIntelligenceDataSource s WHERE s.Name = DataSourceName;
$$ LANGUAGE sql;

-- Licences: activation codes of managed products and what their profiles say
CREATE TABLE tb_EntityPRInfo (
    EI_AC        varchar(64)   NOT NULL,
    EI_PRProfile varchar(4096) NOT NULL DEFAULT '',
    EI_PRState   int           NULL
);

CREATE TABLE tb_ACInfo (
    AC          varchar(64)   NOT NULL,
    ProductCode varchar(64)   NULL,
    APName      varchar(256)  NULL,
    OSVersion   varchar(64)   NULL,
    Profile     varchar(4096) NULL,
    Status      int           NULL,
    ExpiredDate timestamp     NULL,
    VersionType smallint      NULL,
    SeatCount   int           NULL,
    Note        varchar(1024) NULL
);

CREATE FUNCTION sp_UpdateACInfo(AC text, ProductCode text, APName text, OSVersion text, Profile text, Status int,
                                ExpiredDate timestamp, VersionType smallint, SeatCount int, Note text) RETURNS void AS $$
    DELETE FROM tb_ACInfo a WHERE a.AC = sp_UpdateACInfo.AC;
    INSERT INTO tb_ACInfo VALUES (AC, ProductCode, APName, OSVersion, Profile, Status, ExpiredDate, VersionType, SeatCount, Note);
$$ LANGUAGE sql;

-- BIF (product usage feedback): accounts, weekly usage counters, critical events, the proxy
CREATE TABLE tb_Account (
    GUID     varchar(36)  NOT NULL,
    Name     varchar(256) NOT NULL,
    TYPE     int          NOT NULL,
    CATEGORY int          NOT NULL
);

CREATE TABLE tb_BifWeeklyInfo (
    Category varchar(32)  NOT NULL,
    Name     varchar(256) NOT NULL,
    Count    int          NOT NULL
);

CREATE TABLE tb_CriticalEvent (
    EventName      varchar(256) NOT NULL,
    UserName       varchar(256) NOT NULL,
    IsCriticalUser boolean      NOT NULL,
    EventTime      timestamp    NOT NULL
);

CREATE TABLE tb_SCOProxySetting (
    Type        int          NOT NULL,
    ProxyEnable int          NOT NULL DEFAULT 0,
    Host        varchar(256) NULL,
    Port        int          NULL,
    Protocol    varchar(16)  NULL,
    UserName    varchar(256) NULL,
    Password    varchar(1024) NULL
);
INSERT INTO tb_SCOProxySetting (Type, ProxyEnable, Host, Port, Protocol, UserName, Password) VALUES (1, 0, '', 0, 'http', '', '');

CREATE FUNCTION fn_QuerySeatCountXml(cmACs text) RETURNS text AS $$
    SELECT '<pr><products><product Name="CALLEDOR"><ACs>'
        || coalesce(string_agg(format('<AC Key="%s" Seats="%s"/>', k.code, coalesce((SELECT max(a.SeatCount) FROM tb_ACInfo a WHERE a.AC = k.code), 0)), ''), '')
        || '</ACs></product></products></pr>'
    FROM unnest(string_to_array(nullif(cmACs, ''), ',')) AS k(code);
$$ LANGUAGE sql;

CREATE FUNCTION fn_QueryBifCategory(wanted text) RETURNS text AS $$
    SELECT format('<%sInfo>', wanted)
        || coalesce(string_agg(format('<Item Name="%s" Count="%s"/>', replace(Name, '"', '&quot;'), Count), '' ORDER BY Name), '')
        || format('</%sInfo>', wanted)
    FROM tb_BifWeeklyInfo WHERE Category = wanted;
$$ LANGUAGE sql;

CREATE FUNCTION sp_QueryBifAdhocQueryInfo() RETURNS text AS $$ SELECT fn_QueryBifCategory('AdhocQuery') $$ LANGUAGE sql;
CREATE FUNCTION sp_QueryBifSOInfo() RETURNS text AS $$ SELECT fn_QueryBifCategory('SO') $$ LANGUAGE sql;
CREATE FUNCTION sp_QueryBifDirectoryInfo() RETURNS text AS $$ SELECT fn_QueryBifCategory('Directory') $$ LANGUAGE sql;
CREATE FUNCTION sp_QueryBifLogInfo() RETURNS text AS $$ SELECT fn_QueryBifCategory('Log') $$ LANGUAGE sql;
CREATE FUNCTION sp_QueryBifPolicyInfo() RETURNS text AS $$ SELECT fn_QueryBifCategory('Policy') $$ LANGUAGE sql;
CREATE FUNCTION sp_QueryBifReportInfo() RETURNS text AS $$ SELECT fn_QueryBifCategory('Report') $$ LANGUAGE sql;
CREATE FUNCTION sp_QueryBifWidgetInfo() RETURNS text AS $$ SELECT fn_QueryBifCategory('Widget') $$ LANGUAGE sql;
CREATE FUNCTION sp_QueryBifAdminInfo() RETURNS text AS $$
    SELECT format('<AdminInfo Accounts="%s"/>', count(*)) FROM tb_Account;
$$ LANGUAGE sql;
CREATE FUNCTION sp_QueryBifAccountInfo() RETURNS text AS $$
    SELECT '<AccountInfo>' || coalesce(string_agg(format('<Type Value="%s" Count="%s"/>', t, n), '' ORDER BY t), '') || '</AccountInfo>'
    FROM (SELECT TYPE AS t, count(*) AS n FROM tb_Account GROUP BY TYPE) c;
$$ LANGUAGE sql;

CREATE FUNCTION sp_PurgeBifWeeklyInfo() RETURNS void AS $$ DELETE FROM tb_BifWeeklyInfo $$ LANGUAGE sql;

CREATE FUNCTION sp_QuerySystemConfiguration(Name varchar) RETURNS text AS $$
    SELECT c.Value FROM tb_SystemConfiguration c WHERE c.Name = sp_QuerySystemConfiguration.Name LIMIT 1;
$$ LANGUAGE sql;

-- The database server: version ("<product> <version> - <details>"), edition, on this machine or not.
CREATE FUNCTION sp_GetSQLSystemInfo() RETURNS TABLE (ProductVersion text, Edition text, IsSameMachine boolean) AS $$
    SELECT 'PostgreSQL ' || split_part(current_setting('server_version'), ' ', 1) || ' - ' || version(), 'PostgreSQL',
           coalesce(inet_server_addr() <<= '127.0.0.0/8'::inet OR inet_server_addr() = '::1'::inet, true);
$$ LANGUAGE sql;

-- Critical events of the day range up to EndTime: users counted by critical or other.
CREATE FUNCTION sp_UI_CriticalEvents_widget(UserGuid text, EndTime timestamp, DayRange int, OUT SummaryResult text) AS $$
    SELECT '<CriticalEvents>' || coalesce(string_agg(format('<Event EventName="%s" CriticalUserCount="%s" OtherUserCount="%s"/>',
                                                            replace(replace(EventName, '&', '&amp;'), '"', '&quot;'), critical, other), '' ORDER BY EventName), '')
        || '</CriticalEvents>'
    FROM (SELECT EventName, count(DISTINCT UserName) FILTER (WHERE IsCriticalUser) AS critical,
                 count(DISTINCT UserName) FILTER (WHERE NOT IsCriticalUser) AS other
          FROM tb_CriticalEvent
          WHERE EventTime > EndTime + interval '1 day' - DayRange * interval '1 day' AND EventTime <= EndTime + interval '1 day'
          GROUP BY EventName) e;
$$ LANGUAGE sql;

-- Start-up: this server's identity, the localized names of IDs, the plug-in menu list
CREATE TABLE tb_SystemInfo (SYS_SystemID varchar(36) NOT NULL);
INSERT INTO tb_SystemInfo VALUES (upper(gen_random_uuid()::text));

CREATE TABLE L10nCALLEDOR (
    ID          varchar(64)   NOT NULL,
    Category    varchar(64)   NOT NULL,
    Language    varchar(10)   NOT NULL,
    DisplayName varchar(1024) NOT NULL
);

CREATE TABLE tb_PlugInMenuList (
    SortOrder int           NOT NULL,
    MenuName  varchar(256)  NOT NULL,
    MenuURL   varchar(1024) NOT NULL
);
