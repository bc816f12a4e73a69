#!/usr/bin/env bash
# Starts the POS agent (007) on 127.0.0.1:17321 with the stand-ins it needs from stubs/.
# Extra arguments go to the agent, e.g. --Agent:EnrollmentGrant=ENROLL-1002. BACKOFFICE_SEED=file gives the
# BackOffice stand-in another seed file.
set -euo pipefail
cd "$(dirname "$0")"
STATE="${AGENT_STATE:-$PWD/state}"
BACKOFFICE_PORT="${BACKOFFICE_PORT:-5080}"
PINPAD_PORT="${PINPAD_PORT:-9999}"
mkdir -p "$STATE"

dotnet build Valvatra.slnx -nologo -v q
dotnet stubs/BackOffice/bin/Debug/net10.0/Valvatra.Stubs.BackOffice.dll --urls "http://127.0.0.1:$BACKOFFICE_PORT" \
  ${BACKOFFICE_SEED:+--seed "$BACKOFFICE_SEED"} > "$STATE/backoffice.log" 2>&1 &
PIDS=($!)
trap 'kill "${PIDS[@]}" 2>/dev/null || true' EXIT

BO="http://127.0.0.1:$BACKOFFICE_PORT"

# PinPad stand-in with fresh random security material (no key is kept in the repo); the agent gets the
# same material as PaymentTerminal:PriroNor keys. Xvfb gives the bridge's GardeLix (WinForms) a display.
hex() { od -An -N8 -tx1 /dev/urandom | tr -d ' \n' | tr a-f A-F; }
KEY_LEFT=$(hex); KEY_RIGHT=$(hex)
printf '{ "fixedData": "%s", "rightKey": "%s" }\n' "$KEY_LEFT" "$KEY_RIGHT" > "$STATE/pinpad.json"
dotnet stubs/PinPad/bin/Debug/net10.0/PinPad.dll --port "$PINPAD_PORT" --settings "$STATE/pinpad.json" > "$STATE/pinpad.log" 2>&1 &
PIDS+=($!)
rm -f "$STATE/xvfb.display"
Xvfb -displayfd 3 -nolisten tcp -noreset 3> "$STATE/xvfb.display" > "$STATE/xvfb.log" 2>&1 &
PIDS+=($!)
for _ in $(seq 50); do [ -s "$STATE/xvfb.display" ] && break; sleep 0.1; done
export DISPLAY=":$(cat "$STATE/xvfb.display")" MONO_IOMAP=all
export PaymentTerminal__PriroNor__SecurityKeyLeft="$KEY_LEFT" PaymentTerminal__PriroNor__SecurityKeyRight="$KEY_RIGHT"
dotnet 007_ValvatraPosAgent/src/bin/Debug/net10.0/Valvatra.Pos.Agent.dll \
  --contentRoot "$PWD/007_ValvatraPosAgent/src" \
  --Agent:StateRoot="$STATE" \
  --Agent:EnrollmentGrant=ENROLL-1001 \
  --Endpoints:Base="$BO/" \
  --Agent:Sync:CatalogBaseUrl="$BO/api/catalog/" \
  --Agent:Sync:ManagementBaseUrl="$BO/api/management/" \
  --Agent:Update:Enabled=true \
  --Agent:Update:FeedUrl="$BO/updates/agent/" \
  --PaymentTerminal:PriroNor:Host=127.0.0.1 --PaymentTerminal:PriroNor:Port="$PINPAD_PORT" \
  --PaymentTerminal:Satellite:Launcher=mono \
  --PaymentTerminal:Devices:0:Mid=MID0001 --PaymentTerminal:Devices:0:Tid=TID00001 --PaymentTerminal:Devices:0:Version=1.7.1 \
  --PaymentTerminal:Devices:1:Mid=MID0002 --PaymentTerminal:Devices:1:Tid=TID00002 \
  "$@"
