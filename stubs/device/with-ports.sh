#!/usr/bin/env bash
# Stand-in for the board device: runs CMD [ARGS...] where .NET's SerialPort.GetPortNames() lists the
# /dev/ttyUSB0../dev/ttyUSB15 links made by the device program (Device.csproj), and nothing else.
# .NET lists ports from /sys/class/tty (entries that have device/tty, and whose /dev/<name> exists),
# so CMD runs in a private mount namespace where /sys/class/tty is a tmpfs with such an entry for
# each of those names; a link made later, while CMD runs, is listed too. Needs root (unshare -m, mount).
[ $# -gt 0 ] || { echo "usage: $0 CMD [ARGS...]" >&2; exit 2; }
exec unshare -m --propagation private bash -c '
    mount -t tmpfs device-ttys /sys/class/tty || exit 1
    # tmpfs lists the newest entry first and .NET does not sort, so they are made in reverse.
    for n in $(seq 15 -1 0); do mkdir -p "/sys/class/tty/ttyUSB$n/device/tty"; done
    exec "$@"' with-ports "$@"
