#!/usr/bin/env bash
# Starts the launcher on this machine (Linux, Mono) with the stand-ins of stubs/: builds the
# launcher, the Windows-host stand-in and the stand-in game, lays out a run folder (./run, outside
# git) and starts the stand-in servers, then the launcher under Xvfb (or on $DISPLAY when set).
# MULTI=1 adds a multi-client server to live.ini, BLOCK=name a process the anti-cheat blocks,
# STRIKES_TO_BAN=n the violations before the ban. Extra arguments go to the launcher.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
run=${RUN_DIR:-$top/run}
cd "$top"
dotnet build stubs/WindowsHost/WindowsHost.csproj -nologo -v q >/dev/null
dotnet build stubs/game/Game.csproj -nologo -v q >/dev/null

mkdir -p "$run/Data/launcher/cache" "$run/Data/Bin/Win64" "$run/Data/Config" "$run/serve/client/Data" "$run/serve/skin/bg" "$run/stand-in"
cp stubs/WindowsHost/bin/Debug/net48/WindowsHost.exe stubs/WindowsHost/bin/Debug/net48/Launcher.exe "$run/"
cp stubs/game/bin/Debug/net48/GalviVan.exe "$run/Data/Bin/Win64/"
[ -f "$run/Data/launcher/launcher.key" ] || head -c 32 /dev/urandom | base64 > "$run/Data/launcher/launcher.key"
printf '[Connect]\nConnectServerHost=127.0.0.1\nConnectServerPort=44405\n' > "$run/GalviVan.ini"
cat > "$run/Data/launcher/live.ini" <<INI
[AntiCheat]
ReportUrl=https://galvivan.example/api/report
AliveUrl=https://galvivan.example/api/alive
BlockProcesses=${BLOCK:-}
StrikesToBan=${STRIKES_TO_BAN:-3}
[Discord]
AppId=100000000000000001
Invite=https://galvivan.example/discord
WidgetUrl=https://galvivan.example/discord/widget.json
[Game]
ConfigFile=Data/Config/Game.ini
ConfigSection=Game
[GameRegistry]
Path=Software\\GalviVan\\Launch
Id=UserId
Resolution=Resolution
ColorDepth=ColorDepth
WindowMode=WindowMode
Sound=SoundOnOff
Music=MusicOnOff
Volume=VolumeLevel
Lang=LangSelection
Graphics=GraphicsQuality
[Radio]
Stations=rock,chill,club
[Servers]
original=Original|127.0.0.1:44405
INI
[ "${MULTI:-}" = 1 ] && echo "multi=Multi|127.0.0.1:44405||multi" >> "$run/Data/launcher/live.ini"

# What the stand-in servers serve: a small client, a skin and a station list.
[ -f "$run/serve/client/Data/Main.dat" ] || head -c 20000 /dev/urandom > "$run/serve/client/Data/Main.dat"
echo "client text $(date +%s)" > "$run/serve/client/Data/Notes.txt"
[ -f "$run/serve/skin/bg/bg.jpg" ] || convert -size 900x560 gradient:'#47306b-#0f1320' "$run/serve/skin/bg/bg.jpg" 2>/dev/null \
  || cp src/embedded/mode-multi.jpg "$run/serve/skin/bg/bg.jpg"     # without ImageMagick
echo '[{"id":1,"prefix":"rock","title":"Rock"},{"id":2,"prefix":"club","title":"Club"},{"id":3,"prefix":"chill","title":"Chill"},{"id":4,"prefix":"jazz","title":"Jazz"}]' > "$run/serve/stations.json"

pkill -f "stubs/servers/servers.py" 2>/dev/null || true
[ "$(id -u)" = 0 ] && bash stubs/setup.sh
key="$run/Data/launcher/launcher.key"
python3 stubs/servers/servers.py --root "$run/stand-in" --client "$run/serve/client" --skin "$run/serve/skin" \
  --stations "$run/serve/stations.json" --discord-count 42 --key "$key" \
  --http-port 8080 --https-port 443 --discord-socket /tmp/CoreFxPipe_discord-ipc-0 \
  --base https://www.patch.galvivan.example/ --block "${BLOCK:-}" --delete "Data/Old.dat" > "$run/stand-in/servers.out" 2>&1 &
# the ConnectServer on its own, so that it can be stopped alone: pkill -f "cs-port 44405"
python3 stubs/servers/servers.py --root "$run/stand-in" --key "$key" --http-port 0 --cs-port 44405 \
  > "$run/stand-in/connectserver.out" 2>&1 &
sleep 2
cd "$run"
export MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then exec mono WindowsHost.exe --no-elevate "$@"
else exec xvfb-run -a -s "-screen 0 1280x800x24" mono WindowsHost.exe --no-elevate "$@"; fi
