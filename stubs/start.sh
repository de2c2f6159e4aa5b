#!/usr/bin/env bash
# Starts the launcher with its stand-ins: builds the launcher and the stand-ins, starts the stand-in website and
# release host (on 127.0.0.1, port $PORT or 8765) with release 1 made from the stand-in game client under both of
# the launcher's game exe names, writes launcher.cfg beside the launcher's exe pointing at it, and runs the launcher.
set -euo pipefail
cd "$(dirname "$0")/.."
port=${PORT:-8765}
for project in src stubs/site stubs/game; do
    dotnet build "$project" -nologo -v quiet
done
launcher=src/bin/Debug/net48

release=$(mktemp -d)
cp stubs/game/bin/Debug/net48/GameClient.exe "$release/Rallerex_GL.exe"
cp stubs/game/bin/Debug/net48/GameClient.exe "$release/Rallerex_DX.exe"
mono stubs/site/bin/Debug/net48/Site.exe "$port" 1 "$release" stubs/feed.json &
site=$!
trap 'kill $site; rm -rf "$release"' EXIT

cat > "$launcher/launcher.cfg" <<CFG
update_url = http://127.0.0.1:$port/launcher/
website_url = http://127.0.0.1:$port/
feed_url = http://127.0.0.1:$port/api/feed.php
CFG
if [ -n "${DISPLAY:-}" ]; then
    mono "$launcher/Launcher.exe"
else
    xvfb-run -a mono "$launcher/Launcher.exe"
fi
