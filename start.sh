#!/usr/bin/env bash
# Starts the relay stand-in on ws://localhost:5080/ and the program; where there is no display,
# on a virtual one (Xvfb :99; a screenshot: DISPLAY=:99 import -window root shot.png).
set -euo pipefail
cd "$(dirname "$0")"
bash install.sh
dotnet build src/RemoteLesson.csproj
dotnet build stubs/relay/Relay.csproj
dotnet stubs/relay/bin/Debug/net10.0/Relay.dll --urls http://localhost:5080 &
pids=$!
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:99
  Xvfb :99 -screen 0 1600x1000x24 &
  pids="$pids $!"
  sleep 1
fi
trap 'kill $pids' EXIT
mono src/bin/Debug/net48/RemoteLesson.exe
