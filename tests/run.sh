#!/usr/bin/env bash
# Builds every project and runs the tests under mono (in Xvfb when there is no display).
set -eu
cd "$(dirname "$0")/.."
dotnet build Galvitec.DeviceManager.slnx -nologo -v q
# The runner runs from the test folder, which is the host program's folder for the stand-in.
cp -f "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe* tests/bin/Debug/net48/
cp -f "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.runner.*.dll tests/bin/Debug/net48/
run=(mono tests/bin/Debug/net48/xunit.console.exe tests/bin/Debug/net48/Galvitec.DeviceManager.Tests.dll -noappdomain -parallel none "$@")
[ -n "${DISPLAY:-}" ] || run=(xvfb-run -a "${run[@]}")
set +e
"${run[@]}" | tee /tmp/xunit-output.txt
status=${PIPESTATUS[0]}
total=$(sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' /tmp/xunit-output.txt | tail -1)
read -r t e f s <<<"${total:-0 1 0 0}"
echo "$((t - e - f - s)) passed, $((e + f)) failed"
exit "$status"
