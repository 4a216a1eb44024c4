#!/bin/bash
# Builds DorroDor and the user32.dll stand-in, then runs the tests under Mono, inside Xvfb when
# no display is set. Install and the registry go to a temporary folder, not the real profile.
set -e
cd "$(dirname "$0")"
dotnet build -nologo -v q src/DorroDor.csproj
gcc -shared -fPIC -o stubs/libuser32.so stubs/user32.c
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
export LD_LIBRARY_PATH="$PWD/stubs${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export XDG_DATA_HOME="$tmp/data" MONO_REGISTRY_PATH="$tmp/registry"
run=(dotnet test -nologo tests/DorroDor.Tests.csproj)
if [ -z "$DISPLAY" ]; then xvfb-run -a "${run[@]}"; else "${run[@]}"; fi
