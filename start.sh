#!/usr/bin/env bash
# Starts the service under mono-service over the stand-ins' sample data, copied once into $STUB_DATA (default ./data).
set -e
cd "$(dirname "$0")"
command -v mono-service >/dev/null && command -v sqlite3 >/dev/null || { apt-get update && apt-get install -y mono-complete sqlite3; }
export STUB_DATA=${STUB_DATA:-$PWD/data}
if [ ! -e "$STUB_DATA/site.json" ]; then
    mkdir -p "$STUB_DATA"
    sed "s/MACHINE/$(uname -n | cut -d. -f1)/" stubs/sample/site.json > "$STUB_DATA/site.json"
    cp stubs/sample/directory.json "$STUB_DATA/"
    sqlite3 "$STUB_DATA/CM_ABC.db" < stubs/v_StatMsgWithInsStrings.sql
fi
dotnet build src/RennoVan.csproj
exec mono-service --no-daemon -l:"$STUB_DATA/RennoVan.lock" src/bin/Debug/net48/RennoVan.exe
