#!/usr/bin/env bash
# Builds, then runs every test inside a private network namespace that has only loopback, so that
# the mDNS multicast of Discover never leaves this machine.
set -eu
cd "$(dirname "$0")"
dotnet build
ns="solnotec-test-$$"
ip netns add "$ns"
trap 'ip netns del "$ns"' EXIT
ip netns exec "$ns" ip link set lo up
ip netns exec "$ns" ip link set lo multicast on
ip netns exec "$ns" ip route add 224.0.0.0/4 dev lo
ip netns exec "$ns" dotnet test --no-build "$@"
