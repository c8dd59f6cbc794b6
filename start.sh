#!/usr/bin/env bash
# Starts the app on this machine: builds it, starts the server stand-in on a free local port,
# points the app at it with HTTP_PROXY, runs the head on the commands from standard input and
# stops the server when the app ends.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build com.LanlaTor.PokerSquares.Droid -nologo -v q >&2
dotnet build stubs/PokerSquaresServer -nologo -v q >&2
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
dotnet stubs/PokerSquaresServer/bin/Debug/net10.0/PokerSquaresServer.dll --urls "http://127.0.0.1:$port" >&2 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for _ in $(seq 100); do (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done
mkdir -p "${XDG_DATA_HOME:-$HOME/.local/share}"   # the phone's app storage (Settings.dat)
HTTP_PROXY="http://127.0.0.1:$port" dotnet com.LanlaTor.PokerSquares.Droid/bin/Debug/net10.0/com.LanlaTor.PokerSquares.Droid.dll
