#!/bin/bash
# The start command: builds, puts copies of the stand-in (stubs/) where the launcher's programs go,
# starts the server stand-in and runs the launcher against it. Run as root, on a display.
set -e
cd "$(dirname "$0")"
dotnet build src -c Release -v q -nologo
dotnet build stubs -c Release -v q -nologo
app=src/bin/Release/net48
stub=stubs/bin/Release/net48/LauncherStub.exe
mkdir -p stubs/programs/SHARETOOL_PROGRAM_ID/files stubs/programs/UPDATER_PROGRAM_ID/files
cp $stub stubs/programs/SHARETOOL_PROGRAM_ID/files/ShareTool.exe
cp $stub stubs/programs/UPDATER_PROGRAM_ID/files/6154AUpd.exe
cp $stub $app/DORNEZA_Patch.exe
mono $stub stubs/programs &
trap "kill $!" EXIT
unshare -m sh -c "mount --bind stubs/hosts /etc/hosts && DORNEZA_API=http://127.0.0.1 exec mono $app/DORNEZAStart.exe"
