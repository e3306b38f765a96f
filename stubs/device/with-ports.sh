#!/usr/bin/env bash
# Stand-in for the board device: runs CMD [ARGS...] where .NET's SerialPort.GetPortNames() lists the
# /dev/ttyUSB* links made by the device program (Device.csproj), and nothing else. .NET lists ports
# from /sys/class/tty (entries that have device/tty, and whose /dev/<name> exists), so CMD runs in a
# private mount namespace where /sys/class/tty is a tmpfs with one such entry per link.
# Needs root (unshare -m, mount); start the device program first.
[ $# -gt 0 ] || { echo "usage: $0 CMD [ARGS...]" >&2; exit 2; }
exec unshare -m --propagation private bash -c '
    mount -t tmpfs device-ttys /sys/class/tty || exit 1
    # tmpfs lists the newest entry first and .NET does not sort, so they are made in reverse.
    for link in $(ls -d /dev/ttyUSB* 2>/dev/null | sort -rV); do
        [ -L "$link" ] && mkdir -p "/sys/class/tty/${link#/dev/}/device/tty"
    done
    exec "$@"' with-ports "$@"
