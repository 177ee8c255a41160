#!/usr/bin/env bash
# The README's test command: installs what this machine lacks (Debian's mono-devel), builds the
# program and its tests, and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! command -v mono >/dev/null 2>&1; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -q
  apt-get install -y -q mono-devel
fi

dotnet build tests/ScreeRecSetup.Tests
dotnet test tests/ScreeRecSetup.Tests --no-build
