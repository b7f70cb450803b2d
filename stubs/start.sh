#!/usr/bin/env bash
# Starts the launcher against the stand-ins: the GitHub stand-in on 127.0.0.1:8642 with the beta key "playtest-key",
# the Credential Manager stand-in (libadvapi32.so) and the stand-in game. The launcher's data, the releases and
# config.json live in $ELTERIX_DEMO (default /tmp/elterix-demo), made with a first release when it is missing.
set -euo pipefail
cd "$(dirname "$0")/.."
demo=${ELTERIX_DEMO:-/tmp/elterix-demo} port=${ELTERIX_PORT:-8642}
dotnet build -c Release -v q
gcc -shared -fPIC -o stubs/credentials/libadvapi32.so stubs/credentials/advapi32.c
if [ ! -d "$demo" ]; then
  mkdir -p "$demo/data/ElteRix Launcher"
  printf '{"apiAddress":"http://127.0.0.1:%s/"}\n' "$port" > "$demo/data/ElteRix Launcher/config.json"
  bash stubs/publish.sh "$demo/releases" 0.1.0 1 "### Added\n- First **playtest** build\n- Launcher install and update"
fi
mono stubs/github/bin/Release/net48/GitHubStub.exe "$demo/releases" "$port" playtest-key & stub=$!
trap 'kill $stub 2>/dev/null || true' EXIT
echo "GitHub stand-in: pid $stub"
XDG_DATA_HOME="$demo/data" LD_LIBRARY_PATH="$PWD/stubs/credentials" mono src/launcher/bin/Release/net48/Launcher.exe
