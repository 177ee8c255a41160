#!/usr/bin/env bash
# The README's test command: installs what this machine lacks (Debian's mono-devel), builds the
# program, its tests and the stand-ins, starts the stub server with a temporary data folder,
# trusts its CA under a temporary HOME, and runs the tests under Mono through it.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! command -v mono >/dev/null 2>&1; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -q
  apt-get install -y -q mono-devel
fi

dotnet build stubs/StubServer
dotnet build tests/ScreeRecSetup.Tests

data=$(mktemp -d)
home=$(mktemp -d)
dotnet stubs/StubServer/bin/Debug/net10.0/StubServer.dll "$data" &
stub=$!
trap 'kill $stub 2>/dev/null; rm -rf "$data" "$home"' EXIT
for _ in $(seq 100); do [ -s "$data/port" ] && break; sleep 0.1; done
proxy="http://127.0.0.1:$(cat "$data/port")"
HOME="$home" cert-sync --quiet --user "$data/ca.pem"

HOME="$home" STUB_DATA="$data" http_proxy="$proxy" https_proxy="$proxy" \
  DOTNET_CLI_HOME="$home" DOTNET_NOLOGO=1 DOTNET_SKIP_FIRST_TIME_EXPERIENCE=1 \
  dotnet test tests/ScreeRecSetup.Tests --no-build
