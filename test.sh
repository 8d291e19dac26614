#!/usr/bin/env bash
# Builds the room and its tests, then runs the tests under Mono.
set -eo pipefail
cd "$(dirname "$0")"
dotnet build stubs -nologo -v q
dotnet build tests/cb0tServer.Tests -nologo -v q
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
  tests/cb0tServer.Tests/bin/Debug/net48/cb0tServer.Tests.dll -parallel none
