#!/usr/bin/env bash
# Builds everything, starts the site and the stand-ins, runs the tests under Mono and stops what it started.
# Prints one line "N passed, N failed"; exits non-zero when the build or a test fails.
ROOT=$(cd "$(dirname "$0")" && pwd)
cd "$ROOT"
dotnet build CardioLog.sln -nologo -v q > "$ROOT/.build.log" 2>&1 || { grep -E "error" "$ROOT/.build.log" | sort -u | head -50; echo "build failed"; exit 1; }
trap "$ROOT/stop.sh" EXIT
"$ROOT/stop.sh"
rm -rf "$ROOT/.run/sqldata"   # a fresh database for each run
"$ROOT/start.sh" || exit 1
export MONO_IOMAP=all
export PATH="$ROOT/stubs:$PATH"   # stubs/sc, for the tests that control the services
# The tests run in the runner's own application domain with the tests' config as the runner's: under Mono,
# System.Web swaps the configuration system of a test application domain and the tests' config is lost.
RUNNER="$ROOT/.run/xunit"
rm -rf "$RUNNER"
cp -r "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48" "$RUNNER"
cp Tests/bin/Tests.dll.config "$RUNNER/xunit.console.exe.config"
mono "$RUNNER/xunit.console.exe" Tests/bin/Tests.dll -parallel none -noshadow -noappdomain "$@" 2>&1 | tee "$ROOT/.run/tests.log"
summary=$(grep -E "Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+" "$ROOT/.run/tests.log" | tail -1)
total=$(echo "$summary" | sed -E 's/.*Total: ([0-9]+).*/\1/')
errors=$(echo "$summary" | sed -E 's/.*Errors: ([0-9]+).*/\1/')
failed=$(echo "$summary" | sed -E 's/.*Failed: ([0-9]+).*/\1/')
skipped=$(echo "$summary" | sed -E 's/.*Skipped: ([0-9]+).*/\1/')
[ -n "$summary" ] || { echo "0 passed, 1 failed"; exit 1; }
failed=$((failed + errors))
echo "$((total - failed - skipped)) passed, $failed failed"
[ "$failed" -eq 0 ]
