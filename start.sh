#!/usr/bin/env bash
# Starts the updater as its users do, in the folder given (run/ by default), with the stand-ins of stubs/:
# builds it, copies it into that folder beside the main program's stand-in, starts the SQL Server stand-in
# (with src/sys_upd.sql) on <folder>/database.sqlite at the port that backup.sys names, and runs the updater
# with MONO_IOMAP=all, under Xvfb where there is no display. Put the update packages in <folder>/Update first.
set -euo pipefail
cd "$(dirname "$0")"
dir=$(realpath -m "${1:-run}")
dotnet build src >/dev/null
dotnet build stubs/SqlServer >/dev/null
mkdir -p "$dir"
cp -r src/bin/Debug/net48/. "$dir"
cp stubs/main-program.sh "$dir/newsiktsoftware.exe"
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 14330 "$dir/database.sqlite" src/sys_upd.sql &
trap "kill $!" EXIT
until (: </dev/tcp/127.0.0.1/14330) 2>/dev/null; do sleep 0.2; done
cd "$dir"
xvfb=(); [ -n "${DISPLAY:-}" ] || xvfb=(xvfb-run -a)
MONO_IOMAP=all "${xvfb[@]}" mono newsiktsoftwareUpdater.exe
