#!/usr/bin/env bash
# Starts the stand-in servers (stubs/Servers) and the app through its Linux head (stubs/Host),
# with the pairing and Google addresses pointed at the stand-ins. Extra arguments go to the head.
set -euo pipefail
cd "$(dirname "$0")"
STUBS=${STUBS_URL:-http://127.0.0.1:5080}
PREFS=${PREFS:-${XDG_DATA_HOME:-$HOME/.local/share}/ElriRia.SensorTerminal/preferences.json}
args=(--prefs "$PREFS" --pref ETerminal_ServerUrl="$STUBS" --pref Google_ServerUrl="$STUBS")
# The app has no field for the Google OAuth client: on a new terminal, store the stand-in's client
# (stubs/Servers/sample-data.json) in the e-mail settings.
if ! grep -q ElriRia_EmailAlertSettings_v1 "$PREFS" 2>/dev/null; then
  args+=(--pref 'ElriRia_EmailAlertSettings_v1={"GoogleClientId":"standin-terminal.apps.googleusercontent.com","GoogleClientSecret":"standin-secret-not-for-production"}')
fi
dotnet build stubs/Servers -v q -nologo
dotnet build src -v q -nologo
dotnet run --no-build --project stubs/Servers -- --urls "$STUBS" --data stubs/Servers/sample-data.json &
trap 'kill $! 2>/dev/null' EXIT
dotnet run --no-build --project src -- "${args[@]}" "$@"
