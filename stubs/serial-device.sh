#!/bin/bash
# Stand-in for the RS485 serial device: socat makes a pseudo-terminal pair linked as COM3 (the
# program's end, opened by SerialAdapter) and COM3.device (the device's end) in the working
# folder, and modemlines.so, built here and preloaded, lets Mono's SerialPort open the pty.
# Bytes written to COM3.device reach the program; what it sends comes out of COM3.device.
#   bash stubs/serial-device.sh COMMAND...   runs COMMAND with the pair, then removes it
#   bash stubs/serial-device.sh              keeps the pair until interrupted
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
gcc -shared -fPIC -o "$stubs/modemlines.so" "$stubs/modemlines.c" -ldl
socat pty,raw,echo=0,link=COM3 pty,raw,echo=0,link=COM3.device &
socat_pid=$!
trap 'kill $socat_pid 2>/dev/null || true' EXIT
export SERIAL_DEVICE_DIR=$PWD SERIAL_DEVICE_PID=$socat_pid
while [ ! -e COM3 ] || [ ! -e COM3.device ]; do sleep 0.1; done
if [ $# -eq 0 ]; then
    wait $socat_pid
else
    LD_PRELOAD="$stubs/modemlines.so" "$@"
fi
