#!/usr/bin/env bash
# Builds the solution, starts the moderation stand-in (stubs/checker, port 5080 as App.config
# names it) and the mail stand-in (stubs/smtp, port 80), then runs the program. Without a display
# the program runs under Xvfb. The stand-ins stop when the program exits.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build QuadeLia.sln -v q -nologo
mono stubs/checker/bin/Debug/net48/Checker.exe 5080 > checker.log 2>&1 &
pids=$!
if command -v node > /dev/null; then
  stubs/smtp/start.sh > smtp.log 2>&1 &
  pids="$pids $!"
fi
trap 'kill $pids 2> /dev/null || true' EXIT
app=001_QuadeLia/src/bin/Debug/net48/QuadeLia.exe
if [ -n "${DISPLAY:-}" ]; then mono "$app"; else xvfb-run -a mono "$app"; fi
