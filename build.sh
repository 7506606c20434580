#!/usr/bin/env bash
# Builds both programs, the stand-ins and the tests; "test" also runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build TalvoNo.slnx -c Release -nologo -v q
if [ "${1:-}" = "test" ]; then
  runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
  if [ -z "${DISPLAY:-}" ]; then
    Xvfb :97 -screen 0 1280x1024x24 >/dev/null 2>&1 & xvfb=$!
    trap 'kill $xvfb 2>/dev/null || true' EXIT
    export DISPLAY=:97
  fi
  mono "$runner" tests/bin/Release/Tests.dll -parallel none -noshadow
fi
