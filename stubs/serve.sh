#!/usr/bin/env bash
# Stand-in update server: serves the stand-in game and its latest.json on 127.0.0.1.
# Use: bash stubs/serve.sh PORT [GAME_VERSION]
set -euo pipefail
here=$(dirname "$0")
site=$(mktemp -d)
dotnet build "$here/Game.csproj" -o "$site/game" -v q -nologo
(cd "$site/game" && python3 -m zipfile -c ../game.zip Game.exe)
sha=$(sha256sum "$site/game.zip" | cut -d' ' -f1)
launcher=$(grep -oP 'int Version = \K[0-9]+' "$here/../src/LauncherInfo.cs")
package='{"url":"game.zip","sha256":"'$sha'","exe":"Game.exe"}'
echo '{"version":"'${2:-0.9.1}'","launcher":'$launcher',"packages":{"windows":'$package',"mac":'$package'}}' > "$site/latest.json"
exec python3 -m http.server "$1" --bind 127.0.0.1 --directory "$site"
