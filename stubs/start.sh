#!/usr/bin/env bash
# Starts the settings window with the stand-ins of stubs/: the control service stand-in on the
# program's pipe, and (through the dllmap beside Jalvirio.UI.exe) the user32/dwmapi stand-in.
# The service stand-in is stopped when the window closes.
set -euo pipefail
cd "$(dirname "$0")/.."

dotnet build -c Release stubs/ControlService >/dev/null
dotnet build -c Release src >/dev/null

ready=$(mktemp)
dotnet stubs/ControlService/bin/Release/net10.0/ControlService.dll >"$ready" &
service=$!
trap 'kill $service 2>/dev/null; rm -f "$ready"' EXIT
until grep -qx ready "$ready"; do
    kill -0 $service 2>/dev/null || { echo "The service stand-in did not start." >&2; exit 1; }
    sleep 0.2
done

mono src/bin/Release/net48/Jalvirio.UI.exe
