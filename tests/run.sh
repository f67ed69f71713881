#!/usr/bin/env bash
# Builds everything and runs all tests under Mono; ends with the line "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all

dotnet build Alronia.slnx -nologo -v q || exit 1

runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
out=tests/Alronia.Tests/bin/Debug/net48
mono "$runner" "$out/Alronia.Tests.dll" -xml tests/results.xml -noshadow
rc=$?

python3 - <<'PY'
import xml.etree.ElementTree as ET
r = ET.parse("tests/results.xml").getroot()
total = sum(int(a.get("total", 0)) for a in r.iter("assembly"))
failed = sum(int(a.get("failed", 0)) + int(a.get("errors", 0)) for a in r.iter("assembly"))
skipped = sum(int(a.get("skipped", 0)) for a in r.iter("assembly"))
print(f"{total - failed - skipped} passed, {failed} failed" + (f", {skipped} skipped" if skipped else ""))
PY
exit $rc
