#!/bin/bash
# Builds everything and runs all tests under Xvfb, with the environment the programs need.
# -noreset: the server would reset when its last client (a child process) leaves, and a window opened then fails.
set -e
cd "$(dirname "$0")/.."
dotnet build tests/Tests.csproj -v q -nologo
RUNNER="$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3" -name xunit.console.exe -path '*/net48/*')"
export TMPDIR="$PWD/tests/bin/tmp" HOME="$PWD/tests/bin/home" USERPROFILE="$PWD/tests/bin/home/systemprofile"
export PATH="$PWD/stubs/msiexec/bin/Debug/net48:$PATH"
rm -rf "$TMPDIR" "$HOME" && mkdir -p "$TMPDIR" "$USERPROFILE"
xvfb-run -a -s "-screen 0 1280x1024x24 -noreset" mono "$RUNNER" tests/bin/Debug/net48/Tests.dll "$@"
