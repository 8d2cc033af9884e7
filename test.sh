#!/usr/bin/env bash
# Installs what is missing, builds, runs the program's self-checks against the relay stand-in,
# then the xunit tests under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
bash install.sh
dotnet build src/RemoteLesson.csproj
dotnet build stubs/relay/Relay.csproj
port=5081
dotnet stubs/relay/bin/Debug/net10.0/Relay.dll --urls "http://localhost:$port" >/dev/null &
relay=$!
trap 'kill $relay' EXIT
for _ in $(seq 100); do (exec 3<>"/dev/tcp/localhost/$port") 2>/dev/null && break; sleep 0.2; done
for mode in --test --test-code; do
  result=$(mktemp)
  mono src/bin/Debug/net48/RemoteLesson.exe "$mode" "$result" "ws://localhost:$port/" || true
  echo "RemoteLesson.exe $mode: $(cat "$result")"
  grep -q '^PASS' "$result" || exit 1
done
xvfb-run -a -s "-screen 0 1600x1000x24" dotnet test tests/RemoteLesson.Tests
