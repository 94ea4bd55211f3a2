#!/usr/bin/env bash
# Starts the example: the ImageVault server stand-in on the example image bank (127.0.0.1:5081), the
# CMP server stand-in (127.0.0.1:5003) and the example site (http://127.0.0.1:5000/). The two
# servers stop when the site stops (Ctrl+C).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Dorvatix.sln -nologo -v q
dotnet stubs/ImageVaultServer/bin/Debug/net10.0/ImageVaultServer.dll --port 5081 --bank example/ImageBank &
imagevault=$!
dotnet stubs/CmpServer/bin/Debug/net10.0/CmpServer.dll --urls http://127.0.0.1:5003 &
cmp=$!
trap 'kill $imagevault $cmp 2>/dev/null' EXIT
cd example
dotnet bin/Debug/net10.0/Dorvatix.Example.dll
