#!/usr/bin/env bash
# Starts DravaTo here (Mono on Linux) with the stand-ins it needs in place of what this machine
# lacks: the signing token (stubs/token.sh), the time-stamp and storage servers (stubs/StubServer,
# TsaUrl pointed at it), the stamp font, and an X display with a tray when none is there.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
out="$root/src/bin/Release/net48"

dotnet build -c Release "$root/src/DravaTo.csproj" -nologo -v q
dotnet build -c Release "$root/stubs/StubServer/StubServer.csproj" -nologo -v q
bash "$root/stubs/token.sh"
mkdir -p ~/.fonts
cp -n /usr/share/fonts/truetype/liberation2/LiberationSerif-Regular.ttf ~/.fonts/times.ttf

mono "$root/stubs/StubServer/bin/Release/net48/StubServer.exe" 9791 9792 /tmp/dravato-storage &
sed -i 's#key="TsaUrl" value="[^"]*"#key="TsaUrl" value="http://127.0.0.1:9791/"#' "$out/DravaTo.exe.config"

if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:99
    Xvfb :99 -screen 0 1280x800x24 &
    sleep 1
    trayer --edge bottom --align right --widthtype request --height 32 &
fi
trap 'kill $(jobs -p) 2>/dev/null' EXIT
mono "$out/DravaTo.exe"
