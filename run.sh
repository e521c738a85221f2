#!/usr/bin/env bash
# Builds Skype2Expressivo and starts it with the speech-server stand-in (stubs/) beside it.
# A line "sender|body" typed here reaches the Skype stand-in as a received message.
set -e
cd "$(dirname "$0")"
dotnet build src -nologo -v q
cd src/bin/Debug/net48
port=$(sed -n 's:.*<port>\(.*\)</port>.*:\1:p' config.xml)
python3 ../../../../stubs/expressivo_server.py "$port" &
trap 'kill $!' EXIT
# The Run key that Windows always has; checkBox4 writes into it.
mkdir -p ~/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run
sleep 1
mono Skype2Expressivo.exe
