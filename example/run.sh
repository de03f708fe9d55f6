#!/usr/bin/env bash
# Builds GridViewNext.dll into bin/ and serves this site at http://127.0.0.1:8080/ :
# fastcgi-mono-server4 on 127.0.0.1:9000 behind nginx. Ctrl-C (or kill) stops both.
set -eu
cd "$(dirname "$0")"
dotnet build ../src/GridViewNext.csproj -nologo -v q
fastcgi-mono-server4 /applications=/:. /socket=tcp:127.0.0.1:9000 & mono=$!
nginx -p "$PWD/" -c nginx.conf & web=$!
trap 'kill $web $mono' EXIT
trap 'exit 0' INT TERM
wait
