#!/usr/bin/env bash
# The test network, the only network any run or test of RMBrowseTool uses: the network namespace
# rmdev holds the device stand-in (stubs/Devices), joined to this machine by the veth pair
# rmpc0 (here, 10.77.0.1/24) and rmdev0 (in rmdev, one address per listed device, 10.77.0.11 up).
# As root, after the build. "up [device list]" builds it if missing and (re)starts the stand-in
# (log: $RMDEV_LOG, default /tmp/rmdev.log); "down" stops the stand-in and removes the network.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
list="$(realpath "${2:-$here/Devices/devices.csv}")"
log="${RMDEV_LOG:-/tmp/rmdev.log}"
pidfile=/tmp/rmdev.pid

stop() {
    if [ -f "$pidfile" ]; then
        kill "$(cat "$pidfile")" 2>/dev/null || true
        rm -f "$pidfile"
    fi
}

case "${1:-up}" in
up)
    ip netns add rmdev 2>/dev/null || true
    ip link show rmpc0 > /dev/null 2>&1 || ip link add rmpc0 type veth peer name rmdev0 netns rmdev
    ip addr replace 10.77.0.1/24 dev rmpc0
    ip link set rmpc0 up
    ip netns exec rmdev ip link set lo up
    ip netns exec rmdev ip link set rmdev0 up
    ip netns exec rmdev ip addr flush dev rmdev0
    addresses=$(grep -v '^#' "$list" | cut -d, -f1 | grep . | sort -u)
    for address in $addresses; do
        ip netns exec rmdev ip addr add "$address/24" dev rmdev0
    done
    stop
    setsid ip netns exec rmdev mono "$here/Devices/bin/Debug/net48/Devices.exe" "$list" > "$log" 2>&1 < /dev/null &
    echo $! > "$pidfile"
    # Ready when every listed device is up, within 15 s.
    count=$(grep -v '^#' "$list" | grep -c .)
    for i in $(seq 150); do
        [ "$(grep -c ' up: ' "$log" || true)" -ge "$count" ] && exit 0
        sleep 0.1
    done
    echo "device stand-in did not start, see $log" >&2
    exit 1
    ;;
down)
    stop
    ip link del rmpc0 2>/dev/null || true
    ip netns del rmdev 2>/dev/null || true
    ;;
esac
