#!/usr/bin/env bash
# Starts SelveFen's WinForms shell under Mono on Linux: the stand-ins for the Windows programs
# (stubs/bin) come first on PATH, and %SystemRoot% and %ProgramFiles% point at folders in the
# stand-ins' state folder, where a hosts file is seeded. Under Xvfb when there is no DISPLAY.
# Build first: dotnet build SelveFen.slnx
set -eu
here=$(cd "$(dirname "$0")" && pwd)
exe="$(dirname "$here")/SelveFen.App/WinForms/bin/Debug/net48/SelveFen.App.WinForms.exe"

export SELVEFEN_STUBS_STATE="${SELVEFEN_STUBS_STATE:-$HOME/.selvefen-stubs}"
export SystemRoot="$SELVEFEN_STUBS_STATE/Windows"
export ProgramFiles="$SELVEFEN_STUBS_STATE/Program Files"
export PATH="$here/bin:$PATH"

hosts="$SystemRoot/System32/drivers/etc/hosts"
mkdir -p "$(dirname "$hosts")" "$ProgramFiles"
[ -f "$hosts" ] || printf '127.0.0.1 localhost\n::1 localhost\n' > "$hosts"

if [ -z "${DISPLAY:-}" ]; then
    exec xvfb-run -a -s "-screen 0 1280x800x24" mono "$exe" "$@"
fi
exec mono "$exe" "$@"
