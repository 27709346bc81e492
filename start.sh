#!/usr/bin/env bash
# Builds everything, starts the stand-in server (stubs/server) on loopback and the program
# pointed at it through ALLETO_SERVICE; stopping the program stops the server.
set -euo pipefail
cd "$(dirname "$0")"
port="${PORT:-8090}"
dotnet build ALLETO.slnx -v quiet -nologo
dotnet stubs/server/bin/Debug/net10.0/server.dll --urls "http://127.0.0.1:$port" &
server=$!
trap 'kill $server' EXIT
ALLETO_SERVICE="http://127.0.0.1:$port" dotnet src/bin/Debug/net10.0/ALLETO.dll
