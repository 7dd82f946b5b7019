#!/usr/bin/env bash
# Stand-in for a home network: runs a command (the desktop app, the other stand-ins, the phone)
# in a network and mount namespace of its own (unshare --net --mount, as root). Inside it:
#   - loopback up, and a veth pair veth0 10.77.0.1/24 <-> veth1 10.77.0.2/24 with a default route
#     over veth0, so broadcasts have somewhere to go; nothing leaves the namespace;
#   - /etc/hosts replaced (bind mount) so this machine's host name resolves to 10.77.0.1, the
#     private IPv4 address PhoneHub.LanAddresses looks for;
#   - an Xvfb of its own on $LAN_DISPLAY (default :77, -nolisten tcp), exported as DISPLAY.
#
#   stubs/lan.sh bash                   a shell on that network (the namespace lasts while it runs)
#   stubs/lan.sh --join <command...>    run a command in the namespace a running lan.sh made
#                                       (nsenter -t $(cat /tmp/selletec-lan.pid) -n -m), e.g.
#                                       from another terminal: stubs/lan.sh --join bash
# Nothing inside can reach a package registry: build the stand-ins and the app before (phone.sh,
# stubs/server/start.sh and stubs/board/start.sh build only when their sources changed).
set -e
pidfile=/tmp/selletec-lan.pid
display="${LAN_DISPLAY:-:77}"
[ "$(id -u)" = 0 ] || { echo "lan.sh needs root (unshare/nsenter)" >&2; exit 2; }
[ $# -gt 0 ] || { echo "usage: $0 <command...> | --join <command...>" >&2; exit 2; }

if [ "$1" = "--join" ]; then
  shift
  exec nsenter -t "$(cat "$pidfile")" -n -m --wd="$PWD" env DISPLAY="$display" "$@"
fi

if [ "$1" != "--inside" ]; then
  exec unshare --net --mount --propagation private "$0" --inside "$@"
fi
shift
ip link set lo up
ip link add veth0 type veth peer name veth1
ip addr add 10.77.0.1/24 dev veth0
ip addr add 10.77.0.2/24 dev veth1
ip link set veth0 up
ip link set veth1 up
ip route add default dev veth0
hosts="$(mktemp /tmp/selletec-lan-hosts.XXXXXX)"
printf '127.0.0.1 localhost\n10.77.0.1 %s\n' "$(hostname)" > "$hosts"
chmod 644 "$hosts"
mount --bind "$hosts" /etc/hosts
echo $$ > "$pidfile"
Xvfb "$display" -nolisten tcp -screen 0 1280x800x24 >/dev/null 2>&1 &
xvfb=$!
trap 'kill $xvfb 2>/dev/null; rm -f "$pidfile" "$hosts"' EXIT
for _ in $(seq 50); do [ -e "/tmp/.X11-unix/X${display#:}" ] && break; sleep 0.1; done
export DISPLAY="$display"
"$@"
