#!/usr/bin/env bash
# Builds both programs, the stand-ins and the tests; "test" also runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build TalvoNo.slnx -c Release -nologo -v q
if [ "${1:-}" = "test" ]; then
  # The runner sits beside the tests, so the programs under test see the test folder as their own.
  cp ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.* tests/bin/Release/
  if [ -z "${DISPLAY:-}" ]; then
    dfile=$(mktemp)
    Xvfb -displayfd 3 -screen 0 1280x1024x24 3>"$dfile" >/dev/null 2>&1 & xvfb=$!
    trap 'kill $xvfb 2>/dev/null || true; rm -f "$dfile"' EXIT
    for _ in $(seq 50); do [ -s "$dfile" ] && break; sleep 0.1; done
    export DISPLAY=":$(cat "$dfile")"
  fi
  result=tests/bin/Release/TestResults.xml
  rm -f "$result"
  # Tests run in the runner's own domain: Mono may abort while unloading a test domain or exiting
  # (background threads), so the verdict is the result file the runner writes once every test has run.
  mono tests/bin/Release/xunit.console.exe tests/bin/Release/Tests.dll -parallel none -noappdomain -xml "$result" || true
  python3 - "$result" <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find("assembly")
failed = int(a.get("failed")) + int(a.get("errors", "0"))
print("%s passed, %d failed, %s skipped" % (a.get("passed"), failed, a.get("skipped")))
sys.exit(1 if failed or int(a.get("total")) == 0 else 0)
PY
fi
