#!/bin/bash
# Starts DorroDor under Mono with the stand-ins of stubs/: the rewards server (started in the
# background when nothing answers on its port yet), user32.dll and cmd.exe. Arguments go on to
# DorroDor.exe, so "./start.sh /uninstall" uninstalls it.
set -e
cd "$(dirname "$0")"
dotnet build -nologo -v q src/DorroDor.csproj > /dev/null
dotnet build -nologo -v q stubs/RewardsServer.csproj > /dev/null
[ stubs/libuser32.so -nt stubs/user32.c ] || gcc -shared -fPIC -o stubs/libuser32.so stubs/user32.c
port=$(sed -n 's/^port=//p' stubs/rewards.ini)
if ! (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
    (cd stubs && nohup mono bin/Debug/net48/RewardsServer.exe rewards.ini > /tmp/rewards-stand-in.log 2>&1 &)
    sleep 2
fi
echo "Rewards stand-in: owner page http://127.0.0.1:$port/owner - counter code $(sed -n 's/^code=//p' stubs/rewards.ini)"
export LD_LIBRARY_PATH="$PWD/stubs${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" PATH="$PWD/stubs:$PATH"
exec mono src/bin/Debug/net48/DorroDor.exe "$@"
