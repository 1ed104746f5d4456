#!/usr/bin/env bash
# Lays out a play folder as the package unzips: play/client/local/ with h-tetra.exe, Tet4.exe and bootstrap.txt,
# play/tools/run_local_server.py and play/server/; then starts the launcher there. Arguments go to the launcher.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/tests" -nologo -v q >/dev/null
play=$here/play
client=$play/client/local
mkdir -p "$client" "$play/tools" "$play/server"
cp "$here/src/bin/Debug/net48/h-tetra.exe" "$here/stubs/Tet4/bin/Debug/net48/Tet4.exe" "$client"
[ -e "$client/bootstrap.txt" ] || cp "$here/stubs/bootstrap.txt" "$client"
cp "$here/stubs/tools/run_local_server.py" "$play/tools"
cd "$client"
export HTETRIS_PYTHON=$(python3 -c 'import sys; print(sys.executable)')
if [ -n "${DISPLAY:-}" ]; then mono h-tetra.exe "$@"; else xvfb-run -a mono h-tetra.exe "$@"; fi
