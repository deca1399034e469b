#!/bin/bash
# Builds everything and runs all the tests under Mono (WinForms needs a display: Xvfb).
# Ends with the line "N passed, N failed" and exits non-zero on any failure.
set -o pipefail
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -nologo -v q || exit 1
packages="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"
runner="${packages}xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
export MONO_IOMAP=all
# The command table: VSCT reports its errors, then stops here at the native VSCTCompress.dll (the VSIX is built on Windows).
vssdk="${packages}microsoft.vssdk.buildtools/17.3.2093/tools"
vsct=$(mono "$vssdk/vssdk/bin/VSCT.exe" 002_AIEngineVSHost/src/VisualGDBPackageCommon.vsct "-I$vssdk/VSSDK/inc" 2>&1)
echo "$vsct"
tableFailed=0
if grep -q "error VSCT" <<<"$vsct" || ! grep -q "VSCTCompress.dll" <<<"$vsct"; then tableFailed=1; fi
out=$(mktemp)
xvfb-run -a mono "$runner" tests/bin/Tests.dll -noshadow 2>&1 | tee "$out"
status=$?
summary=$(grep -E "Total: [0-9]+" "$out" | tail -1)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
if [ -z "$summary" ]; then total=0; failed=0; errors=1; skipped=0; fi
echo "$((total - failed - skipped)) passed, $((failed + errors + tableFailed)) failed"
[ "$status" -eq 0 ] && [ "$((failed + errors + tableFailed))" -eq 0 ]
