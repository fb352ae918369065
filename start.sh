#!/usr/bin/env bash
# Builds CyreTra and the stand-in game, starts the stand-in update server and then the launcher
# beside the stand-in's launcher.ini; arguments such as --check go to the launcher.
set -e
cd "$(dirname "$0")"
out=src/bin/Debug/net48
dotnet build src
dotnet build stubs/game -o stubs/gw/files
cp stubs/launcher.ini "$out/"
mkdir -p "$out/Game"
python3 stubs/server.py &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
sleep 1
mono "$out/CyreTra.exe" "$@"
