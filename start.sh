#!/usr/bin/env bash
# Builds the web part and the stand-ins into example/bin, then serves the example site on 127.0.0.1.
# Usage: ./start.sh [port]   (default 8080)
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/SeltaNia.csproj
dotnet build stubs/WebHost/WebHost.csproj
exec mono example/bin/WebHost.exe example "${1:-8080}"
