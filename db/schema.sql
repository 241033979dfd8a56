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
