#!/usr/bin/env bash
# Starts the alarm server stand-in in the background on a copy of data.xml in $ALARMSERVER_DIR
# (default /tmp/alarmserver): maps both host names to 127.0.0.1, makes a self-signed certificate
# for them and trusts it for Mono. Stop it with: kill $(cat $ALARMSERVER_DIR/server.pid)
set -eu
here=$(cd "$(dirname "$0")" && pwd)
run=${ALARMSERVER_DIR:-/tmp/alarmserver}
mkdir -p "$run"
for host in alarmserver.example patrol.example; do
  grep -q "[[:space:]]$host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done
if [ ! -f "$run/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=alarmserver.example" \
    -addext "subjectAltName=DNS:alarmserver.example,DNS:patrol.example" \
    -addext "basicConstraints=critical,CA:TRUE" \
    -keyout "$run/key.pem" -out "$run/cert.pem" 2>/dev/null
fi
cert-sync --quiet --user "$run/cert.pem"
cp "$here/data.xml" "$run/data.xml"
cp -r "$here/media" "$run/"
[ -f "$run/server.pid" ] && kill "$(cat "$run/server.pid")" 2>/dev/null && sleep 1 || true
dotnet build "$here/alarmserver.csproj" -o "$run/bin" >/dev/null
nohup dotnet "$run/bin/alarmserver.dll" "$run/data.xml" "$run/cert.pem" "$run/key.pem" > "$run/server.log" 2>&1 &
echo $! > "$run/server.pid"
for i in $(seq 1 50); do
  curl -sfk -o /dev/null -d version=0 https://127.0.0.1:27218/service/patrol_check_update && exit 0
  sleep 0.2
done
echo "alarm server stand-in did not start; see $run/server.log" >&2; exit 1
