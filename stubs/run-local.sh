#!/usr/bin/env bash
# Starts the stand-in servers (STUN, home router, invitation website) and one or two ASE instances,
# all inside a private network namespace that has only loopback, on the current display. Each ASE has
# its own XDG_CONFIG_HOME whose config.json points at the stubs and the stand-in TOS image.
# usage: stubs/run-local.sh [instances: 1, 2, 3...] [router: pcp|pmp|upnp]   (closing the first ASE ends it all)
set -euo pipefail
cd "$(dirname "$0")/.."
instances=${1:-2}
router=${2:-pcp}
tos="$PWD/stubs/tos/tos104-standin.img"

# Built with the network, run without it.
dotnet build stubs/Stubs.csproj
dotnet build src/ASE.csproj

work="$(mktemp -d)"
for i in $(seq 1 "$instances"); do
    mkdir -p "$work/ase$i/ASE"
    cat > "$work/ase$i/ASE/config.json" <<JSON
{
  "TosImage": "$tos",
  "NetplayPlayerName": "Player $i",
  "NetplayPort": 19850,
  "NetplayStunServers": "127.0.0.1:3478, 127.0.0.1:3479",
  "NetplayRouter": "127.0.0.1:5351",
  "NetplayWebUrl": "http://127.0.0.1:8080/"
}
JSON
done
echo "configs under $work"

export WORK="$work" INSTANCES="$instances" ROUTER="$router"
unshare -rn bash -c '
    ip link set lo up
    trap "kill \$(jobs -p) 2>/dev/null" EXIT
    dotnet run --no-build --project stubs -- stun 3478 &
    dotnet run --no-build --project stubs -- stun 3479 &
    dotnet run --no-build --project stubs -- router "$ROUTER" 5351 &
    dotnet run --no-build --project stubs -- web 8080 &
    for i in $(seq 2 "$INSTANCES"); do XDG_CONFIG_HOME="$WORK/ase$i" dotnet run --no-build --project src & done
    XDG_CONFIG_HOME="$WORK/ase1" dotnet run --no-build --project src
'
