#!/usr/bin/env bash
# Builds the install folder out/ and the tests, then runs the tests under Mono inside Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build ElreVik.slnx
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
# -noreset: the server does not reset, refusing connections, each time its last client has gone.
xvfb-run -a -s "-screen 0 1280x800x24 -noreset" \
    mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/ElreVik.Tests.dll -noshadow
