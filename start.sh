#!/usr/bin/env bash
# Starts Spare under Mono (see README.md): the stand-in Spare service on loopback with the program
# pointed at it, and a virtual display when DISPLAY is unset. Arguments go to the program.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build SpareDesktopAgent.csproj -nologo -v q
dotnet build stubs/SpareService/SpareService.csproj -nologo -v q
port=${SPARE_SERVICE_PORT:-18080}
log=${TMPDIR:-/tmp}/spare-service.log
dotnet stubs/SpareService/bin/Debug/net10.0/SpareService.dll --port "$port" --version 0.7.0 >"$log" 2>&1 &
children=$!
trap 'kill $children 2>/dev/null' EXIT
echo "stand-in Spare service on http://127.0.0.1:$port (mailed codes in $log)"
export SPARE_API_BASE=http://127.0.0.1:$port SPARE_WEB_BASE=http://127.0.0.1:$port
export SPARE_UPDATE_ENDPOINT=http://127.0.0.1:$port/v1/client/update
if [ -z "${DISPLAY:-}" ]; then
  displayfile=$(mktemp)
  Xvfb -displayfd 3 -screen 0 1440x900x24 3>"$displayfile" >/dev/null 2>&1 &
  children="$children $!"
  while [ ! -s "$displayfile" ]; do sleep 0.1; done
  export DISPLAY=:$(cat "$displayfile")
  echo "virtual display $DISPLAY"
fi
mono bin/Debug/net48/SpareDesktopAgent.exe "$@"
