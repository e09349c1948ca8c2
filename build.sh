#!/usr/bin/env bash
# Installs Mono from Debian's packages when it is missing, builds Release and runs the tests under Mono.
set -eo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v mono-service >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel mono-4.0-service
fi
dotnet build -c Release TcpIpManager.sln
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
log=$(mktemp)
mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" tests/TcpIpManager.Tests/bin/Release/net48/TcpIpManager.Tests.dll | tee "$log"
awk -F'[:,] *' '/Total:/ {print $2-$4-$6-$8 " passed, " $4+$6 " failed, " $8 " skipped"}' "$log"
