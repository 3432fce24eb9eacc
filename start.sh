#!/usr/bin/env bash
# Builds and starts Mythril under Mono (inside Xvfb when there is no display). Arguments go to the program.
set -euo pipefail
cd "$(dirname "$0")"
command -v mono >/dev/null || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete xvfb xauth >/dev/null; }
dotnet build src -c Release -v q -nologo >/dev/null
exe=src/bin/Release/net48/MythrilBrowser.exe
if [ -n "${DISPLAY:-}" ]; then
    exec env MONO_IOMAP=all mono "$exe" "$@"
fi
exec xvfb-run -a env MONO_IOMAP=all mono "$exe" "$@"
