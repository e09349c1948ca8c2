#!/usr/bin/env bash
# Starts the Payflow gateway stand-in on 127.0.0.1:8443 in the background and the service in the
# foreground under mono-service, logging to the console; Ctrl+C (or SIGTERM) stops both.
cd "$(dirname "$0")"
mono stubs/PayflowGateway/bin/Release/net48/PayflowGateway.exe 8443 &
gateway=$!
lock=$(mktemp -u /tmp/TcpIpManager.XXXXXX.lock)
trap 'kill $service $gateway 2>/dev/null; wait $service; rm -f "$lock"' INT TERM EXIT
mono-service --no-daemon -l:"$lock" src/bin/Release/net48/TcpIpManager.exe &
service=$!
wait $service
