#!/usr/bin/env bash
# Stand-in (emulated boards): builds stubs/board if needed and starts the boards asked for, e.g.
#   stubs/board/start.sh uno esp32 isp bossa [--dir DIR]
# Each board is recorded as COMn in the registry stubs/env.sh points Mono at, with a COMn link in
# DIR (default: the current folder) - run ObdaVik.exe from there. Ctrl+C (or SIGTERM) stops them.
set -e
BOARD_DIR="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
. "$BOARD_DIR/../env.sh"
EXE="$BOARD_DIR/bin/SelletecBoards.exe"
if [ ! -f "$EXE" ] || [ -n "$(find "$BOARD_DIR" -maxdepth 1 \( -name '*.cs' -o -name '*.csproj' \) -newer "$EXE")" ]; then
  dotnet build "$BOARD_DIR/SelletecBoards.csproj" -nologo -v q >&2
fi
exec mono "$EXE" "$@"
