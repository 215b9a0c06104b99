#!/usr/bin/env bash
# Builds the whole solution and runs the tests under Mono with xunit's console runner.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Solution.sln -nologo -v quiet
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
mono "$runner" tests/bin/Debug/net48/Tests.dll "$@"
