#!/usr/bin/env bash
# Builds the app and the server stand-in, starts the stand-in on 127.0.0.1:5080, runs the app under
# Mono against it (under xvfb-run when there is no display) and stops the stand-in when the app quits.
# Arguments go to the stand-in, such as --interval=20.
set -euo pipefail
cd "$(dirname "$0")"
port=5080
dotnet build src -nologo -v q
dotnet build stubs/server -nologo -v q
dotnet stubs/server/bin/Debug/net10.0/Server.dll --urls=http://127.0.0.1:$port "$@" &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
app=(mono src/bin/Debug/net48/RigCard.exe --server=http://127.0.0.1:$port)
if [ -n "${DISPLAY:-}" ]; then "${app[@]}"; else xvfb-run -a "${app[@]}"; fi
