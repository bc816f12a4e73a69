#!/usr/bin/env bash
# Starts the POS agent (007) on 127.0.0.1:17321 with the stand-ins it needs from stubs/.
# Extra arguments go to the agent, e.g. --Agent:EnrollmentGrant=ENROLL-1002.
set -euo pipefail
cd "$(dirname "$0")"
STATE="${AGENT_STATE:-$PWD/state}"
BACKOFFICE_PORT="${BACKOFFICE_PORT:-5080}"
mkdir -p "$STATE"

dotnet build Valvatra.slnx -nologo -v q
dotnet stubs/BackOffice/bin/Debug/net10.0/Valvatra.Stubs.BackOffice.dll --urls "http://127.0.0.1:$BACKOFFICE_PORT" > "$STATE/backoffice.log" 2>&1 &
PIDS=($!)
trap 'kill "${PIDS[@]}" 2>/dev/null || true' EXIT

BO="http://127.0.0.1:$BACKOFFICE_PORT"
dotnet 007_ValvatraPosAgent/src/bin/Debug/net10.0/Valvatra.Pos.Agent.dll \
  --contentRoot "$PWD/007_ValvatraPosAgent/src" \
  --Agent:StateRoot="$STATE" \
  --Agent:EnrollmentGrant=ENROLL-1001 \
  --Endpoints:Base="$BO/" \
  --Agent:Sync:CatalogBaseUrl="$BO/api/catalog/" \
  "$@"
