#!/bin/bash
# Starts LogProcessor with what it needs: PostgreSQL (and the database, when it does not exist yet),
# the host stand-ins (OfficeScan, Deep Security, web console export page, BIF receiver on
# localhost:18080), an SMTP sink (localhost:2525) and the program in its run folder src/bin/Debug.
# Stop it with: bash start.sh stop   (the program through IPC STOP, then the stand-ins)
set -e
cd "$(dirname "$0")"
RUN=src/bin/Debug
if [ "$1" = stop ]; then
    exec 3<>/dev/tcp/localhost/"$(cat $RUN/LogProcessorPort.txt)"
    printf '\0\0\0\2\0\1' >&3
    head -c 6 <&3 | od -An -tx1
    sleep 2
    kill "$(cat $RUN/Hosts.pid)" "$(cat $RUN/SmtpSink.pid)" 2>/dev/null || true
    exit 0
fi
read -r PG_VERSION PG_CLUSTER _ < <(pg_lsclusters -h | head -1)
pg_ctlcluster "$PG_VERSION" "$PG_CLUSTER" start 2>/dev/null || true
if ! PGPASSWORD=calledor psql -h localhost -U calledor -d db_ControlManager -c 'select 1' >/dev/null 2>&1; then
    db/setup.sh
fi
dotnet build src/LogProcessor.csproj -v q -nologo >/dev/null
dotnet build stubs/hosts/Hosts.csproj -v q -nologo >/dev/null
HOSTS=stubs/hosts/bin/Debug
nohup mono $HOSTS/Hosts.exe http://localhost:18080/ $HOSTS $RUN/ExportTmp >$HOSTS/hosts.log 2>&1 &
echo $! > $RUN/Hosts.pid
nohup /usr/bin/python3 -m aiosmtpd -n -l localhost:2525 -c aiosmtpd.handlers.Mailbox "$PWD/$RUN/Mail" >/dev/null 2>&1 &
echo $! > $RUN/SmtpSink.pid
cd "$RUN"
export MONO_IOMAP=all MONO_REGISTRY_PATH="$PWD/registry"
echo "LogProcessor starts in $PWD (log: DebugLog/LogProcessor.log)"
exec mono LogProcessor.exe
