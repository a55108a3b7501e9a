#!/bin/bash
# Starts Bratalix against the scanning-service stand-in (stubs/ScanService) instead of the real
# service: builds both, starts the stand-in on 127.0.0.1:PORT accepting API key KEY, copies the
# built program to src/bin/ScanServiceRun with its Bratalix.exe.config pointed at the stand-in
# (API_URL, API_URL_LARGEFILE, browserURL, and a short uploadTimeOut), and runs that copy with the
# remaining arguments. Add KEY in Settings > configure API > right-click > Add API key from clipboard.
# usage: stubs/run-with-scan-service.sh [PORT [KEY [program arguments ...]]]
set -e
cd "$(dirname "$0")/.."
PORT=${1:-8642}
KEY=${2:-0123456789abcdef}
shift $(( $# < 2 ? $# : 2 ))

dotnet build src -nologo -v q
dotnet build stubs/ScanService -nologo -v q
OUT=src/bin/ScanServiceRun
rm -rf "$OUT"
cp -r src/bin/Debug/net48 "$OUT"
setting() { perl -0pi -e "s#(name=\"$1\" serializeAs=\"String\">\\s*<value>)[^<]*#\${1}$2#" "$OUT/Bratalix.exe.config"; }
setting API_URL "http://127.0.0.1:$PORT/api/v3/files"
setting API_URL_LARGEFILE "http://127.0.0.1:$PORT/api/v3/files/upload_url"
setting browserURL "http://127.0.0.1:$PORT/gui/file"
setting uploadTimeOut 5

mono stubs/ScanService/bin/Debug/net48/ScanService.exe "$PORT" "$KEY" &
SERVER=$!
trap 'kill $SERVER' EXIT
MONO_IOMAP=all PATH="$PWD/stubs:$PATH" mono "$OUT/Bratalix.exe" "$@"
