#!/usr/bin/env bash
# Builds both parts, starts the API stand-in on 127.0.0.1, runs every test under Mono and Xvfb, and
# stops the stand-in after. Each run starts from a fresh home, outbox and stand-in state.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build NorveNix.slnx -c Release
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
work=$(mktemp -d)
port=${API_PORT:-8765}
python3 stubs/api_server.py --port "$port" --outbox "$work/outbox.txt" > "$work/api.log" 2>&1 &
api=$!
trap 'kill $api; rm -rf "$work"' EXIT
for _ in $(seq 50); do (echo > "/dev/tcp/127.0.0.1/$port") 2> /dev/null && break; sleep 0.1; done
export VPN_API_URL="http://127.0.0.1:$port/api" API_OUTBOX="$work/outbox.txt" STANDIN_STATE_DIR="$work/state"
export PATH="$PWD/stubs/bin:$PATH" HOME="$work/home"
cd tests/bin/Release/net48
timeout ${TEST_TIMEOUT:-1500} xvfb-run -a mono "$runner" NorveNix.Tests.dll -noshadow -parallel none "$@"
