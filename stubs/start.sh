#!/bin/sh
# Lays out a game folder in run/game with the launcher and the stand-ins, starts the stand-in site on
# 127.0.0.1 (serving the files put in run/update), and runs the launcher with stubs/ on PATH.
set -e
cd "$(dirname "$0")/.."
PORT=${PORT:-8080}
dotnet build src -o run/game
mkdir -p run/game/Magpie run/update
mcs -out:run/game/GunBound.exe stubs/GunBound.cs
mcs -out:run/game/Magpie/Magpie.exe stubs/Magpie.cs
mcs -r:System.Web -out:run/Site.exe stubs/Site.cs
touch run/game/launcher.ini
sed -i '/^SiteUrl=/d' run/game/launcher.ini
echo "SiteUrl=http://127.0.0.1:$PORT" >> run/game/launcher.ini
mono run/Site.exe "$PORT" run/update stubs/contas.txt &
trap "kill $! 2> /dev/null" EXIT
PATH="$PWD/stubs:$PATH" mono run/game/TalneDex.exe
# a launcher that updated itself runs on as a new process
while pgrep -f run/game/TalneDex.exe > /dev/null; do sleep 1; done
