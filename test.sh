#!/usr/bin/env bash
# Builds the library, the NSH stand-in, the example and the tests, then runs the tests inside a private
# network namespace (only its own loopback, with multicast on), so nothing they send leaves this machine.
# Extra arguments go to dotnet test, e.g. ./test.sh --filter NshPortTests
set -euo pipefail
cd "$(dirname "$0")"
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1

dotnet build tests/Ixmebex.Communication.Tests
dotnet build examples/NshExample

log=$(mktemp)
set +e
unshare -rn bash -c '
    set -e
    ip link set lo up
    ip link set lo multicast on
    ip route add 224.0.0.0/4 dev lo
    export IXMEBEX_PRIVATE_NETNS=1
    dotnet test tests/Ixmebex.Communication.Tests --no-build "$@"
' bash "$@" 2>&1 | tee "$log"
status=${PIPESTATUS[0]}
set -e

summary=$(grep -Eo 'Failed: +[0-9]+, Passed: +[0-9]+' "$log" | tail -1)
rm -f "$log"
if [ -n "$summary" ]; then
    failed=$(echo "$summary" | grep -Eo 'Failed: +[0-9]+' | grep -Eo '[0-9]+')
    passed=$(echo "$summary" | grep -Eo 'Passed: +[0-9]+' | grep -Eo '[0-9]+')
    echo "tests: $passed passed, $failed failed"
fi
exit "$status"
