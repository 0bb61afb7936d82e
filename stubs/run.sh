#!/usr/bin/env bash
# Builds the program, starts the stand-in server (stubs/server.py) and runs the program with the
# settings pointing at it. Usage: bash stubs/run.sh [--oss] [file]   (--oss: the OSS edition)
set -euo pipefail
cd "$(dirname "$0")/.."
port=${KONWERTER_STUB_PORT:-8765}
edition=""; exe=src/bin/Debug/net48/KonwerterEppCsv.exe
if [ "${1:-}" = "--oss" ]; then edition="-p:Edition=Oss"; exe=src/bin/Oss/Debug/net48/KonwerterEppCsv.exe; shift; fi
dotnet build src $edition -v quiet -nologo >/dev/null
python3 stubs/server.py --port "$port" & server=$!
trap 'kill $server 2>/dev/null' EXIT
sleep 1
export KONWERTER_WFIRMA_URL="http://127.0.0.1:$port/wfirma/"
export KONWERTER_FAKTUROWNIA_URL="http://127.0.0.1:$port/fakturownia/{0}/"
export KONWERTER_NBP_URL="http://127.0.0.1:$port/nbp/"
export KONWERTER_UPDATE_URL="http://127.0.0.1:$port/updates/manifest.json"
mono "$exe" "$@"
