#!/usr/bin/env bash
# Installs what is missing (Mono, Xvfb, Chromium), builds, and runs the tests under Mono inside Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
missing=()
for pkg in mono-complete xvfb xauth xdotool chromium; do
    dpkg -s "$pkg" >/dev/null 2>&1 || missing+=("$pkg")
done
if ((${#missing[@]})); then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi
dotnet build tests -c Release -v q -nologo
packages=$(dotnet nuget locals global-packages --list | sed 's/^[^:]*: *//')
home=$(mktemp -d)
log="$home/xunit.log"
status=0
(cd tests/bin/Release/net48 && HOME="$home" MONO_IOMAP=all xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    MythrilBrowser.Tests.dll -parallel none "$@") 2>&1 | tee "$log" || status=$?
awk '/Total:/ { gsub(",", ""); for (i = 1; i <= NF; i++) v[$i] = $(i + 1); passed = v["Total:"] - v["Failed:"] - v["Errors:"] - v["Skipped:"]; print passed " passed, " v["Failed:"] + v["Errors:"] " failed, " v["Skipped:"] " skipped" }' "$log"
exit "$status"
