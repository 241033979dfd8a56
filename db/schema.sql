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
