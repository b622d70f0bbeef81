#!/usr/bin/env bash
# Runs a command beside the stand-in server for Microsoft Graph, the sign-in token endpoint and
# the connectivity probe (stubs/GraphStandIn): builds the solution, starts the server, points
# HTTPS_PROXY and SSL_CERT_FILE at it, runs the command, stops the server, and exits with the
# command's status.  Usage: stubs/standins.sh COMMAND [ARGS...]
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/MOCommunicator.slnx" -nologo -v q || exit 1

dir=$(mktemp -d)
dotnet "$root/stubs/GraphStandIn/bin/Debug/net10.0/GraphStandIn.dll" "$dir" &
pid=$!
for _ in $(seq 1 600); do
  [ -f "$dir/proxy.port" ] && break
  kill -0 "$pid" 2>/dev/null || break
  sleep 0.1
done
if [ ! -f "$dir/proxy.port" ]; then
  echo "standins.sh: the stand-in server did not start" >&2
  kill "$pid" 2>/dev/null
  exit 1
fi

export HTTPS_PROXY="http://127.0.0.1:$(cat "$dir/proxy.port")"
export SSL_CERT_FILE="$dir/ca.pem"
"$@"
status=$?

kill "$pid" 2>/dev/null
wait "$pid" 2>/dev/null
rm -rf "$dir"
exit "$status"
