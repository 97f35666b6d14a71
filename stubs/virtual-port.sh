#!/usr/bin/env bash
# Stand-in for a USB serial adapter with the stepper drive on it. Run as root:
#   bash stubs/virtual-port.sh [--drive] COMMAND...
# runs COMMAND in a private mount namespace where /sys/class/tty lists ttyUSB90 alone, so that
# SerialPort.GetPortNames() finds /dev/ttyUSB90 and nothing else; socat joins it to a second
# pseudo-terminal, $DRIVE_PORT, the drive's end. With --drive the simulated drive
# (stubs/SimulatedDrive) answers there while COMMAND runs.
set -eu
if [ -z "${VIRTUAL_PORT_NS:-}" ]; then
	VIRTUAL_PORT_NS=1 exec unshare -m bash "$0" "$@"
fi
mount -t tmpfs tmpfs /sys/class/tty
mkdir -p /sys/class/tty/ttyUSB90/device/tty
export DRIVE_PORT=/dev/ttyDRIVE90
socat pty,raw,echo=0,link=/dev/ttyUSB90 pty,raw,echo=0,link=$DRIVE_PORT &
pids=$!
trap 'kill $pids; wait; rm -f /dev/ttyUSB90 $DRIVE_PORT' EXIT
until [ -e /dev/ttyUSB90 ] && [ -e $DRIVE_PORT ]; do sleep 0.1; done
if [ "$1" = --drive ]; then
	shift
	exec 3< <(exec dotnet run --project "$(dirname "$0")/SimulatedDrive" -- $DRIVE_PORT)
	pids="$pids $!"
	# The drive prints a line once it listens.
	read -r ready <&3
	echo "$ready"
fi
"$@"
