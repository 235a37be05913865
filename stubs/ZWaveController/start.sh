#!/usr/bin/env bash
# Starts the Z-Wave controller stand-in on a socat pseudo-terminal pair: the stand-in holds
# /tmp/zwave-device, a program opens /tmp/zwave-host.
#   bash stubs/ZWaveController/start.sh [stand-in options]            the stand-in alone, until Ctrl-C
#   bash stubs/ZWaveController/start.sh --example [stand-in options]  the stand-in, then the example
set -e
cd "$(dirname "$0")/../.."
example=no
if [ "$1" = "--example" ]; then example=yes; shift; fi
if ! command -v socat >/dev/null 2>&1; then
    apt-get update && apt-get install -y socat
fi
dotnet build -v q stubs/ZWaveController >/dev/null
[ "$example" = no ] || dotnet build -v q example >/dev/null

socat pty,raw,echo=0,link=/tmp/zwave-host pty,raw,echo=0,link=/tmp/zwave-device &
socat_pid=$!
trap 'kill $standin_pid $socat_pid 2>/dev/null || true' EXIT
for _ in $(seq 50); do [ -e /tmp/zwave-device ] && [ -e /tmp/zwave-host ] && break; sleep 0.1; done

if [ "$example" = no ]; then
    dotnet stubs/ZWaveController/bin/Debug/net10.0/ZWaveController.dll --port /tmp/zwave-device "$@"
else
    dotnet stubs/ZWaveController/bin/Debug/net10.0/ZWaveController.dll --port /tmp/zwave-device "$@" &
    standin_pid=$!
    sleep 1
    dotnet example/bin/Debug/net10.0/Example.dll /tmp/zwave-host
fi
