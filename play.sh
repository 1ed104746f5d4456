#!/usr/bin/env bash
# Lays out a play folder as the package unzips: play/client/MODE/ with h-tetra.exe, Tet4.exe and bootstrap.txt,
# play/tools/run_local_server.py and play/server/; then starts the launcher there. MODE is local (the default),
# remote, which starts the remote server stand-in for that folder and plays on the account that it issues, or login,
# which starts it with its login site and the account tester / tetris1234; the stand-in is stopped when the launcher
# ends. Other arguments go to the launcher.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
mode=local
case "${1:-}" in remote|login) mode=$1; shift;; esac
dotnet build "$here/tests" -nologo -v q >/dev/null
play=$here/play
client=$play/client/$mode
mkdir -p "$client" "$play/tools" "$play/server"
cp "$here/src/bin/Debug/net48/h-tetra.exe" "$here/stubs/Tet4/bin/Debug/net48/Tet4.exe" "$client"
[ -e "$client/bootstrap.txt" ] || cp "$here/stubs/bootstrap.txt" "$client"
cp "$here/stubs/tools/run_local_server.py" "$play/tools"
cd "$client"
export HTETRIS_PYTHON=$(python3 -c 'import sys; print(sys.executable)')
if [ $mode != local ]; then
	rm -f client-connection.json launcher-login.json
	python3 "$here/stubs/remote_server.py" "$client" $([ $mode = login ] && echo tester:tetris1234) &
	server=$!
	trap 'kill $server' EXIT
	while [ ! -e client-connection.json ]; do kill -0 $server; sleep 0.2; done
fi
if [ $mode = remote ]; then set -- --profile account.bootstrap "$@"; fi
if [ -n "${DISPLAY:-}" ]; then mono h-tetra.exe "$@"; else xvfb-run -a mono h-tetra.exe "$@"; fi
