# Stand-in environment for running the Windows build under Mono: source it (". stubs/env.sh")
# before running ObdaVik.exe or the tests. It builds the small native stand-ins in stubs/host and
# points Mono at them:
#  - kernel32.c answers AttachConsole/AllocConsole (Cli.EnsureConsole) through a MONO_CONFIG made
#    from /etc/mono/config with dllentry lines for exactly those two calls;
#  - modemlines.c, preloaded, lets a pseudo-terminal accept the DTR/RTS calls SerialPort makes;
#  - MONO_REGISTRY_PATH is the registry the board stand-in records its COM ports in;
#  - MONO_IOMAP lets the program's backslash paths stay as they are.
SELLETEC_STUBS="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
SELLETEC_HOST="${SELLETEC_HOST:-$SELLETEC_STUBS/host/out}"
mkdir -p "$SELLETEC_HOST"
for n in kernel32 modemlines; do
  if [ ! -f "$SELLETEC_HOST/lib$n.so" ] || [ "$SELLETEC_STUBS/host/$n.c" -nt "$SELLETEC_HOST/lib$n.so" ]; then
    gcc -shared -fPIC -O2 -o "$SELLETEC_HOST/lib$n.so" "$SELLETEC_STUBS/host/$n.c" -ldl
  fi
done
sed "s#</configuration>#<dllmap dll=\"kernel32.dll\"><dllentry dll=\"$SELLETEC_HOST/libkernel32.so\" name=\"AttachConsole\" target=\"AttachConsole\"/><dllentry dll=\"$SELLETEC_HOST/libkernel32.so\" name=\"AllocConsole\" target=\"AllocConsole\"/></dllmap>\n</configuration>#" \
  /etc/mono/config > "$SELLETEC_HOST/mono-config"
export MONO_CONFIG="$SELLETEC_HOST/mono-config"
export LD_PRELOAD="$SELLETEC_HOST/libmodemlines.so${LD_PRELOAD:+:$LD_PRELOAD}"
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$SELLETEC_STUBS/host/out/registry}"
export MONO_IOMAP=all
mkdir -p "$MONO_REGISTRY_PATH"
# The window tests make a MainForm, which needs an X display: without one, a private Xvfb is
# started on a free display number and ends when the shell that sourced this does.
if [ -z "${DISPLAY:-}" ] && command -v Xvfb >/dev/null 2>&1; then
  SELLETEC_XFD="$(mktemp)"
  SELLETEC_SHELL=$BASHPID
  ( ( Xvfb -displayfd 9 -screen 0 1280x1024x24 -nolisten tcp 9>"$SELLETEC_XFD" & x=$!
      while kill -0 "$SELLETEC_SHELL" && kill -0 $x; do sleep 1; done; kill $x ) >/dev/null 2>&1 & )
  for SELLETEC_I in $(seq 100); do [ -s "$SELLETEC_XFD" ] && break; sleep 0.1; done
  if [ -s "$SELLETEC_XFD" ]; then export DISPLAY=":$(cat "$SELLETEC_XFD")"; fi
  rm -f "$SELLETEC_XFD"
fi
