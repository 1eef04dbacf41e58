#!/bin/bash
# Builds both programs, the stand-in server (stubs/IsrcServices) and the tests, then runs the
# tests with xunit's net48 console runner under Mono, inside a virtual display.
set -e
cd "$(dirname "$0")"
dotnet build tests/ZettaXmlDatWatcher.Tests/ZettaXmlDatWatcher.Tests.csproj
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/ZettaXmlDatWatcher.Tests/bin/Debug/net48/ZettaXmlDatWatcher.Tests.dll "$@"
