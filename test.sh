#!/usr/bin/env bash
# Builds the service, its stand-ins and its tests, and runs the tests under Mono (installed when missing).
set -e
cd "$(dirname "$0")"
command -v mono >/dev/null || { apt-get update && apt-get install -y mono-complete; }
dotnet test tests
