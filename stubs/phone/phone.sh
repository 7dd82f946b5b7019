#!/usr/bin/env bash
# Stand-in for the Selletec phone app: builds the command-line phone (bin/) when its sources are
# newer, then runs it under Mono with the arguments given, e.g.
#   stubs/phone/phone.sh --state /tmp/a.json pair 'selletec://desktop?h=...'
#   stubs/phone/phone.sh help
set -e
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
exe="$here/bin/SelletecPhone.exe"
if [ ! -f "$exe" ] || [ -n "$(find "$here" -maxdepth 1 \( -name '*.cs' -o -name '*.csproj' \) -newer "$exe")" ]; then
  dotnet build "$here/SelletecPhone.csproj" -nologo -v q >&2
fi
exec mono "$exe" "$@"
