#!/usr/bin/env bash
# The test command: builds a 1.0.1 editor for the update host stand-in to serve, starts it, and runs
# the tests on a virtual display in a private mount namespace whose /etc/hosts sends
# pellatecstudio.com to it. LIST_UPDATE_SITE tells the tests where the served files are.
set -e
cd "$(dirname "$0")/.."
work=$(mktemp -d)
trap 'kill $server 2>/dev/null; rm -rf "$work"' EXIT
sh stubs/update-host/certs.sh "$work/host"
dotnet build ListEditor.csproj -c Release -p:Version=1.0.1 -o "$work/next" -nologo -v q
python3 stubs/update-host/serve.py "$work/next/ListEditor.exe" 1.0.1 --cert "$work/host/server.crt" --key "$work/host/server.key" --root "$work/site" &
server=$!
export LIST_UPDATE_SITE="$work/site"
unshare -m sh -c "mount --bind '$work/host/hosts' /etc/hosts && xvfb-run -a dotnet test tests/ListEditor.Tests --blame-hang-timeout 5m"
