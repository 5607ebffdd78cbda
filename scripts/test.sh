#!/usr/bin/env bash
# Builds everything, runs the setup (MariaDB, schema, configuration) and the tests.
set -uo pipefail
ROOT=$(cd "$(dirname "$0")/.." && pwd)
cd "$ROOT"
export MONO_REGISTRY_PATH="$ROOT/run/registry" MONO_IOMAP=all XDG_CONFIG_HOME="$ROOT/run/xdg" O365_TENANT="$ROOT/run/tenant.json"
dotnet build tests/LDAPAuth.Tests -v q -nologo || exit 1
bash scripts/setup.sh || exit 1
dotnet test tests/LDAPAuth.Tests --no-build "$@"
