#!/usr/bin/env bash
# Builds the whole solution, runs the xunit tests under Mono (xunit's console runner) and the client
# scripts' tests under Node's test runner.
set -uo pipefail
cd "$(dirname "$0")"
dotnet build Solution.sln -nologo -v quiet || exit 1
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
status=0
mono "$runner" tests/bin/Debug/net48/Tests.dll "$@" || status=1
node --test tests/scripts/ || status=1
exit $status
