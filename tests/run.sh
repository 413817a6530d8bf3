#!/usr/bin/env bash
# Builds the agent, its Windows stand-in and the tests, then runs the tests under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
(cd stubs/relais && npm ci --silent --no-audit --no-fund)
dotnet build tests/Zentatra.Tests -v q -nologo
# The sound device stand-in: the consent window's sound returns at once.
export ALSA_CONFIG_PATH="/usr/share/alsa/alsa.conf:$PWD/stubs/alsa/asound.conf"
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
journal=$(mktemp)
code=0
xvfb-run -a -s "-screen 0 1280x800x24" mono "$runner" tests/Zentatra.Tests/bin/Debug/net48/Zentatra.Tests.dll \
  -parallel none -noappdomain -noshadow 2>&1 | tee "$journal" || code=$?
# The plain closing line: "N passed, N failed".
sed -nE 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3 \4/p' "$journal" |
  awk '{ print $1 - $2 - $3 - $4 " passed, " $2 + $3 " failed" }'
exit $code
