#!/usr/bin/env bash
# Builds the program and the tests, runs the tests under Xvfb with Mono, and prints
# "N passed, N failed". Exits non-zero when a test failed or none ran.
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
# The program keeps its data under LocalApplicationData; the tests get a folder of their own.
export XDG_DATA_HOME="$(mktemp -d)"
# Mono's file dialog starts in ~/Desktop and stops on a message box when it is missing.
mkdir -p "$HOME/Desktop"
dotnet build tests/LargeFileViewer.Tests/LargeFileViewer.Tests.csproj -c Release -nologo -v q
packages="$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')"
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
out=tests/LargeFileViewer.Tests/bin/Release/net48
result="$(mktemp -d)/result.xml"
set +e
xvfb-run -a -s "-screen 0 1280x900x24" mono "$runner" "$out/LargeFileViewer.Tests.dll" -noshadow -parallel none -verbose -xml "$result" "$@"
set -e
if [ ! -s "$result" ]; then echo "0 passed, 1 failed"; exit 1; fi
total=$(grep -o '<assembly [^>]*' "$result" | grep -o ' total="[0-9]*"' | grep -o '[0-9]*')
failed=$(grep -o '<assembly [^>]*' "$result" | grep -o ' failed="[0-9]*"' | grep -o '[0-9]*')
errors=$(grep -o '<assembly [^>]*' "$result" | grep -o ' errors="[0-9]*"' | grep -o '[0-9]*')
passed=$(grep -o '<assembly [^>]*' "$result" | grep -o ' passed="[0-9]*"' | grep -o '[0-9]*')
failed=$((failed + errors))
echo "$passed passed, $failed failed"
[ "$total" -gt 0 ] && [ "$failed" -eq 0 ]
