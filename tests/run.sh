#!/bin/bash
# Builds everything and runs all tests against the stand-ins, installing first what a new machine lacks.
set -e
cd "$(dirname "$0")/.."
PKGS="mono-devel libmono-system-windows-forms4.0-cil ca-certificates-mono xvfb"
dpkg -s $PKGS >/dev/null 2>&1 || { apt-get update; DEBIAN_FRONTEND=noninteractive apt-get install -y $PKGS; }
dotnet build Backend.slnx
data=$(mktemp -d)
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 1433 "$data" &
trap 'kill %1; rm -rf "$data"; bash stubs/azurite/start.sh stop' EXIT
bash stubs/azurite/start.sh
for i in {1..100}; do (echo > /dev/tcp/127.0.0.1/1433) 2>/dev/null && break; sleep 0.2; done
xvfb-run -a dotnet test Backend.slnx --no-build
