#!/usr/bin/env bash
# The start command: runs the launcher in trial/ against the update server's stand-in, a feed
# folder with latest.txt and builds/VERSION.zip served by python's http.server on 127.0.0.1.
# Usage: bash stubs/trial.sh [VERSION], VERSION being the build the feed offers (default 2).
set -euo pipefail
cd "$(dirname "$0")/.."
version=${1:-2}
dotnet build -nologo -v q src/Launcher.csproj
dotnet build -nologo -v q stubs/VeldeTro/VeldeTro.csproj
game=stubs/VeldeTro/bin/Debug/net48/VeldeTro.exe

# A build of the game: the placeholders, the game's stand-in and version.ver.
lay() {
    cp -r stubs/build/. "$1"
    cp "$game" "$1/VeldeTro.exe"
    mkdir -p "$1/VeldeTro_Data/StreamingAssets"
    printf '%s' "$2" > "$1/VeldeTro_Data/StreamingAssets/version.ver"
}

if [ ! -d trial ]; then
    mkdir -p trial/Temp
    lay trial 1
    cp src/bin/Debug/net48/Launcher.exe trial/
    printf '1\nVeldeTro.exe\nUnityPlayer.dll\nGameAssembly.dll\nVeldeTro_Data\n' > trial/Temp/installed.txt
fi

feed=$(mktemp -d)
trap 'kill "${server:-}" 2>/dev/null; rm -rf "$feed"' EXIT
mkdir "$feed/build" "$feed/builds"
lay "$feed/build" "$version"
# File entries only: the launcher refuses directory entries.
python3 - "$feed/build" "$feed/builds/$version.zip" <<'PY'
import os, sys, zipfile
with zipfile.ZipFile(sys.argv[2], "w", zipfile.ZIP_DEFLATED) as archive:
    for folder, _, files in os.walk(sys.argv[1]):
        for name in files:
            path = os.path.join(folder, name)
            archive.write(path, os.path.relpath(path, sys.argv[1]))
PY
zip="$feed/builds/$version.zip"
printf '%s\n%s\n%s\n' "$version" "$(stat -c %s "$zip")" "$(sha256sum "$zip" | cut -d' ' -f1)" > "$feed/latest.txt"

port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 -m http.server --bind 127.0.0.1 --directory "$feed" "$port" >/dev/null 2>&1 &
server=$!
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.1; done

export VELDETRO_FEED="http://127.0.0.1:$port/"
run=(mono trial/Launcher.exe)
[ -n "${DISPLAY:-}" ] || run=(xvfb-run -a "${run[@]}")
"${run[@]}"
