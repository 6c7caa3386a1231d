#!/usr/bin/env bash
# The one command: installs what is missing (Debian packages), starts the alarm server stand-in,
# builds both programs, the stand-ins and the tests, and runs every test under a display.
set -eu
cd "$(dirname "$0")/.."
missing=""
for pkg in mono-complete ca-certificates-mono xvfb xauth gcc curl openssl; do
  dpkg -s "$pkg" >/dev/null 2>&1 || missing="$missing $pkg"
done
if [ -n "$missing" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
stubs/alarmserver/setup.sh
mkdir -p ~/.mono/registry/CurrentUser/software/velbenor
export MONO_EVENTLOG_TYPE=local:${TMPDIR:-/tmp}/melmelix-test-eventlog
rm -rf "${MONO_EVENTLOG_TYPE#local:}"
rc=0
xvfb-run -a dotnet test tests/Tests.csproj || rc=$?
kill "$(cat "${ALARMSERVER_DIR:-/tmp/alarmserver}/server.pid")" 2>/dev/null || true
exit $rc
