#!/usr/bin/env bash
# Builds every project and runs the tests; the tunnel stand-in's localhost certificate is made here.
set -euo pipefail
cd "$(dirname "$0")"
source certs.sh
dotnet build PlatinaMultiplayer.slnx
dotnet test tests/PlatinaMultiplayer.Tests.csproj --no-build
