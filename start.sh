#!/usr/bin/env bash
# Starts the stand-in backend and then the program against the sample landscape and settings.
# Arguments go to the program (a system name or id, a URL or a shortcut file); none starts DEV.
# The configuration folder is $NWBC_CONFIG_DIR, by default .run/config, filled from app/sample.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build app/Nwbc.csproj -nologo -v q >/dev/null
dotnet build stubs/backend/Backend.csproj -nologo -v q >/dev/null
export NWBC_CONFIG_DIR="${NWBC_CONFIG_DIR:-$PWD/.run/config}"
if [ ! -f "$NWBC_CONFIG_DIR/Landscape.xml" ]; then
  mkdir -p "$NWBC_CONFIG_DIR" && cp app/sample/*.xml "$NWBC_CONFIG_DIR/"
fi
mono stubs/backend/bin/Debug/net48/backend.exe &
backend=$!
trap 'kill $backend 2>/dev/null' EXIT
sleep 1
MONO_IOMAP=all xvfb-run -a mono app/bin/Debug/net48/nwbc.exe "${@:-DEV}"
