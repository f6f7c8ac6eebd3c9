#!/usr/bin/env bash
# Builds the solution and runs every test, with the stand-in for the launcher's web servers
# (stubs/Sites) serving a folder on 127.0.0.1 and real SFTP and FTP servers (tests/servers.sh).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build MidgardPlusLauncher.sln

work=$(mktemp -d)
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true; rm -rf "$work" "${MIDGARDPLUS_TEST_HOME:-/nonexistent}"/server-*' EXIT

free_port() { python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'; }
wait_port() { for _ in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0; sleep 0.1; done; echo "nothing answers on port $1" >&2; return 1; }

# The stand-in for thunderstore.io and the launcher's site.
export MIDGARDPLUS_SITES_FOLDER="$work/sites"
mkdir -p "$MIDGARDPLUS_SITES_FOLDER"
port=$(free_port)
dotnet stubs/Sites/bin/Debug/net10.0/Sites.dll "$MIDGARDPLUS_SITES_FOLDER" "$port" & pids+=($!)
wait_port "$port"
export MIDGARDPLUS_THUNDERSTORE="http://127.0.0.1:$port"

# Real SFTP and FTP servers for the rented-server tests.
source tests/servers.sh

dotnet test MidgardPlusLauncher.sln --no-build
