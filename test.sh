#!/bin/bash
# Builds DorroDor and the user32.dll stand-in, then runs the tests under Mono, inside Xvfb when
# no display is set. Install and the registry (Mono keeps it under $HOME/.mono) go to a temporary
# folder, not the real profile.
set -e
cd "$(dirname "$0")"
dotnet build -nologo -v q tests/DorroDor.Tests.csproj
gcc -shared -fPIC -o stubs/libuser32.so stubs/user32.c
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
export LD_LIBRARY_PATH="$PWD/stubs${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export DOTNET_CLI_HOME="${DOTNET_CLI_HOME:-$HOME}" HOME="$tmp/home" XDG_DATA_HOME="$tmp/data"
run=(dotnet test -nologo --no-build tests/DorroDor.Tests.csproj)
if [ -z "$DISPLAY" ]; then xvfb-run -a "${run[@]}"; else "${run[@]}"; fi
