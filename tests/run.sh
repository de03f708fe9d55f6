#!/usr/bin/env bash
# Builds GridViewNext.dll, serves the example (example/run.sh), runs the tests against it, then stops the host.
set -eu
cd "$(dirname "$0")/.."
bash example/run.sh & host=$!
trap 'kill $host; wait $host' EXIT
for i in $(seq 120); do curl -sf -o /dev/null http://127.0.0.1:8080/Default.aspx && break; sleep 1; done
dotnet test tests -nologo
