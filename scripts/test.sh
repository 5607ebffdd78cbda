#!/usr/bin/env bash
# Builds everything, starts the portal with all it needs (scripts/start-portal.sh) and runs the tests.
set -uo pipefail
ROOT=$(cd "$(dirname "$0")/.." && pwd)
cd "$ROOT"
export MONO_REGISTRY_PATH="$ROOT/run/registry" MONO_IOMAP=all XDG_CONFIG_HOME="$ROOT/run/xdg" O365_TENANT="$ROOT/run/tenant.json"
dotnet build tests/LDAPAuth.Tests -v q -nologo || exit 1
bash scripts/start-portal.sh || exit 1
dotnet test tests/LDAPAuth.Tests --no-build "$@"
