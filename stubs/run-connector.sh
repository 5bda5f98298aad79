#!/usr/bin/env bash
# Builds everything, starts the two stand-ins (scorer SQL Server and online service) in the
# background, prints the values the tray's dialogs need, then runs the connector in the foreground.
# Ctrl+C stops all three.
set -euo pipefail
cd "$(dirname "$0")/.."
SQL_PORT=${SQL_PORT:-14330}
CLOUD_URL=${CLOUD_URL:-http://127.0.0.1:5080}
SETUP_CODE=${SETUP_CODE:-CLUB-1234}
dotnet build CydaTra.Connector.sln -nologo -v q
dotnet stubs/ScorerSql/bin/Debug/net10.0/ScorerSql.dll --port "$SQL_PORT" --db stubs/ScorerSql/scorer.db &
dotnet stubs/Cloud/bin/Debug/net10.0/Cloud.dll --urls "$CLOUD_URL" --setup-code "$SETUP_CODE" &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
sleep 2
cat <<INFO
== Configure SQL: server 127.0.0.1,$SQL_PORT  database Scorer  user sa  password any
== Online service URL: $CLOUD_URL   Link Club setup code: $SETUP_CODE
== Queue a command: curl -H 'Content-Type: application/json' -d '{"command_type":"SyncMembers"}' $CLOUD_URL/stub/commands ; see it: curl $CLOUD_URL/stub/state
INFO
dotnet src/Connector/bin/Debug/net10.0/CydaTra.Connector.dll
