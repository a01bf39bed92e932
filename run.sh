#!/usr/bin/env bash
# Builds Daltabex into run/, lays out its stand-ins there and starts it in that folder, with an HTTP server on
# 127.0.0.1:8089 standing in for the DMX box; under Xvfb with two screens where there is no display.
set -e
cd "$(dirname "$0")"
dotnet build src -o run
bash stubs/layout.sh run
cd run
python3 -m http.server 8089 --bind 127.0.0.1 > /dev/null 2>&1 &
trap "kill $!" EXIT
if [ -n "$DISPLAY" ]; then
    mono Daltabex.exe "$@"
else
    xvfb-run -a -s "-screen 0 1280x800x24 -screen 1 1280x800x24 +xinerama" mono Daltabex.exe "$@"
fi
