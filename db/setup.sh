#!/bin/sh
# Creates the product database anew on the local PostgreSQL: the role and database that
# WebApp/web.config names, the SQL Server compatibility functions of the stand-in, and the schema.
# Run as root (or as the postgres user).
set -e
cd "$(dirname "$0")/.."
DB=db_ControlManager
ROLE=calledor
if [ "$(id -u)" = 0 ]; then PSQL="runuser -u postgres -- psql"; else PSQL="psql"; fi
$PSQL -q -v ON_ERROR_STOP=1 -d postgres <<SQL
DROP DATABASE IF EXISTS "$DB" WITH (FORCE);
DO \$\$ BEGIN
    IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = '$ROLE') THEN CREATE ROLE $ROLE LOGIN PASSWORD '$ROLE'; END IF;
END \$\$;
CREATE DATABASE "$DB" OWNER $ROLE;
ALTER DATABASE "$DB" SET search_path = dbo, public;
SQL
$PSQL -q -v ON_ERROR_STOP=1 -d $DB < stubs/sql/compat.sql
PGPASSWORD=$ROLE psql -q -v ON_ERROR_STOP=1 -h localhost -U $ROLE -d $DB < db/schema.sql
echo "database $DB ready"
