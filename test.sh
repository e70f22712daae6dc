#!/usr/bin/env bash
# Builds every project and runs the tests; the tunnel stand-in's localhost certificate is made here.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p run/certs
[ -f run/certs/cert.pem ] || openssl req -x509 -newkey rsa:2048 -nodes -keyout run/certs/key.pem -out run/certs/cert.pem \
  -days 30 -subj /CN=localhost -addext subjectAltName=DNS:localhost 2>/dev/null
export TUNNEL_CERT="$PWD/run/certs/cert.pem" TUNNEL_KEY="$PWD/run/certs/key.pem" SSL_CERT_FILE="$PWD/run/certs/cert.pem"
dotnet build PlatinaMultiplayer.slnx
dotnet test tests/PlatinaMultiplayer.Tests.csproj --no-build
