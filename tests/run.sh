#!/bin/bash
# Builds everything and runs all tests, installing first what a new machine lacks.
set -e
cd "$(dirname "$0")/.."
PKGS="mono-devel libmono-system-windows-forms4.0-cil ca-certificates-mono xvfb"
dpkg -s $PKGS >/dev/null 2>&1 || { apt-get update; DEBIAN_FRONTEND=noninteractive apt-get install -y $PKGS; }
dotnet build Backend.slnx
xvfb-run -a dotnet test Backend.slnx --no-build
