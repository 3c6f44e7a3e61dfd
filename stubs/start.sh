#!/bin/sh
# Starts the launcher here, the way a user starts it: builds it and the server stand-in, starts the
# stand-in on 127.0.0.1:${SELROREL_PORT:-47800} (unless one answers there; SERVER_ARGS are handed to it),
# points the launcher at it and at the browser stand-in, and starts the launcher with this script's arguments.
# SELROREL_HOME gives the launcher another home folder (a second user on this machine).
set -e
top=$(cd "$(dirname "$0")/.." && pwd)
dotnet build -v q --nologo "$top/src/Launcher.csproj" >/dev/null
dotnet build -v q --nologo "$top/stubs/server/StandIn.csproj" >/dev/null
export SELROREL_ORIGIN="http://127.0.0.1:${SELROREL_PORT:-47800}" SELROREL_LOGIN="http://127.0.0.1:${SELROREL_PORT:-47800}"
export BROWSER="$top/stubs/browser.sh" LD_LIBRARY_PATH="$top/src/bin/Debug/net48"
if ! curl -s -o /dev/null "$SELROREL_ORIGIN/"; then
  nohup mono "$top/stubs/server/bin/Debug/net48/StandIn.exe" "${SELROREL_PORT:-47800}" $SERVER_ARGS >/tmp/selrorel-standin.log 2>&1 &
  sleep 2
fi
export HOME="${SELROREL_HOME:-$HOME}"
# Mono has no start-menu folder (Programs): the shortcuts written there land in the working folder.
mkdir -p "$HOME/.local/share/applications" && cd "$HOME/.local/share/applications"
exec mono "$top/src/bin/Debug/net48/SelroRel-Launcher.exe" "$@"
