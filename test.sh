#!/usr/bin/env bash
# Builds the program, the test project and the Mir 2 server stand-in, then runs all tests under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/ShortcutToolkit.Tests -c Release
mkdir -p stubs/bin && cc -o stubs/bin/mirserver stubs/mirserver.c
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/ShortcutToolkit.Tests/bin/Release/net48/ShortcutToolkit.Tests.dll
