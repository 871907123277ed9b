#!/usr/bin/env bash
# Builds the program, the Supabase stand-in and the tests, then runs the tests inside a network
# namespace of their own with only loopback up: LanDiscovery broadcasts on every interface it sees.
set -euo pipefail
cd "$(dirname "$0")"
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
dotnet build tests/Zero.Windows.Tests

ns="zero-test-$$"
data=$(mktemp -d)
cleanup() { ip netns del "$ns" 2>/dev/null || true; rm -rf "$data"; }
trap cleanup EXIT
ip netns add "$ns"
ip netns exec "$ns" ip link set lo up
ip netns exec "$ns" env XDG_DATA_HOME="$data" dotnet test tests/Zero.Windows.Tests --no-build "$@"
