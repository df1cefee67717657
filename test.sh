#!/usr/bin/env bash
# Builds the program and its tests, and runs all tests under mono (with a display for WinForms).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/Nwbc.Tests.csproj -nologo -v q
MONO_IOMAP=all xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/bin/Debug/net48/Nwbc.Tests.dll -parallel none -noshadow
