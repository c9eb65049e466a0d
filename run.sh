#!/bin/sh
# Builds, then runs the program inside a loopback-only network namespace, with stubs/PinService
# in the background and PIN_SERVICE_URL pointing at it. Commands go to the program's standard input.
set -e
cd "$(dirname "$0")"
dotnet build ELDERONetworkServer.slnx
unshare -n sh -c 'ip link set lo up
dotnet stubs/PinService/bin/Debug/net10.0/PinService.dll 8089 &
sleep 1
PIN_SERVICE_URL=http://127.0.0.1:8089 dotnet ELDERONetworkServer/bin/Debug/net10.0/ELDERONetworkServer.dll
kill $!'
