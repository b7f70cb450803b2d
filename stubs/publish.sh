#!/usr/bin/env bash
# Stand-in for the release pipeline: publishes a release of the stand-in game into the GitHub stand-in's folder.
# Usage: bash stubs/publish.sh <releases folder> <version> <build number> ["notes, \n between lines"]
set -euo pipefail
folder=$1 version=$2 build=$3 notes=${4:-"### Changed\n- Playtest build $2"}
game="$(cd "$(dirname "$0")" && pwd)/game/bin/Release/net48/Elterix.exe"
[ -f "$game" ] || dotnet build "$(dirname "$game")/../../../Game.csproj" -c Release -v q
release="$folder/$version" work=$(mktemp -d)
mkdir -p "$release"
commit=$(printf '%s' "$version" | sha1sum | cut -c1-40)
cp "$game" "$work/Elterix.exe"
printf 'ElteRix %s game data\n' "$version" > "$work/Elterix.pck"
printf '{"version":"%s","commit":"%s"}\n' "$version" "$commit" > "$work/game-version.json"
(cd "$work" && zip -q -X Elterix-Windows.zip Elterix.exe Elterix.pck game-version.json)
mv "$work/Elterix-Windows.zip" "$release/" && rm -rf "$work"
size=$(stat -c %s "$release/Elterix-Windows.zip") sha=$(sha256sum "$release/Elterix-Windows.zip" | cut -c1-64)
printf '{"schema":1,"channel":"playtest","version":"%s","buildNumber":%s,"commit":"%s","assetName":"Elterix-Windows.zip","byteSize":%s,"sha256":"%s","executable":"Elterix.exe"}\n' \
  "$version" "$build" "$commit" "$size" "$sha" > "$release/release-manifest.json"
printf '{"name":"ElteRix %s","tag_name":"v%s","body":"%s","published_at":"%s","draft":false}\n' \
  "$version" "$version" "${notes//\"/\\\"}" "$(date -u +%Y-%m-%dT%H:%M:%SZ)" > "$release/release.json"
echo "published $version (build $build) in $release"
