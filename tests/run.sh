#!/bin/bash
# The test command: builds and runs the tests under Xvfb, as root, with stubs/hosts mounted over
# /etc/hosts in a private mount namespace, the server setting on this machine and a registry of
# their own.
set -e
cd "$(dirname "$0")/.."
dotnet build tests -c Release -v q -nologo
export DORNEZA_API=http://127.0.0.1 MONO_REGISTRY_PATH=$(mktemp -d)
runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
unshare -m sh -c "mount --bind stubs/hosts /etc/hosts && exec timeout 1200 xvfb-run -a mono $runner tests/bin/Release/net48/DORNEZAStart.Tests.dll -parallel none -noshadow"
