#!/usr/bin/env bash
# Starts the Selletec server stand-in (stubs/server, see README.md): installs the Debian packages it
# works through when they are missing, builds it (bin/), and runs it under Mono on 127.0.0.1.
#   stubs/server/start.sh [--port N] [--settings FILE] [--data DIR]
#   stubs/server/start.sh --point [--port N]   points the desktop app at it: ServerUrl in desktop.json
set -e
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
port=""; settings=""; data="$here/data"; point=0
while [ $# -gt 0 ]; do
  case "$1" in
    --port) port="$2"; shift 2 ;;
    --settings) settings="$(realpath "$2")"; shift 2 ;;
    --data) data="$2"; shift 2 ;;
    --point) point=1; shift ;;
    *) echo "usage: $0 [--port N] [--settings FILE] [--data DIR] | --point [--port N]" >&2; exit 2 ;;
  esac
done

exe="$here/bin/Debug/net48/SelletecServer.exe"
if [ ! -f "$exe" ] || [ -n "$(find "$here" -maxdepth 1 \( -name '*.cs' -o -name '*.csproj' \) -newer "$exe")" ]; then
  dotnet build "$here/SelletecServer.csproj" -nologo -v q >&2
fi

if [ "$point" = 1 ]; then
  exec mono "$exe" --point "http://127.0.0.1:${port:-8787}/"
fi

missing=""
for p in arduino-builder arduino-core-avr gcc-avr avr-libc simavr; do
  dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"
done
if [ -n "$missing" ]; then
  sudo=""; [ "$(id -u)" = 0 ] || sudo="sudo"
  echo "Installing$missing ..." >&2
  $sudo apt-get update -q >&2
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -q --no-install-recommends $missing >&2
fi

exec mono "$exe" ${port:+--port "$port"} ${settings:+--settings "$settings"} --data "$data"
