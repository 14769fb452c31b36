#!/usr/bin/env bash
# Installs (Debian packages) and starts on loopback what the program needs: RabbitMQ, Orthanc (the central one on 8042,
# a branch's on 8043) and the stand-in server of stubs/StandIn (5081).
# Usage: scripts/services.sh start | stop
set -euo pipefail
here=$(cd "$(dirname "$0")/.." && pwd)

install() {
  local missing=()
  command -v rabbitmq-server >/dev/null || missing+=(rabbitmq-server)
  command -v Orthanc >/dev/null || missing+=(orthanc)
  command -v storescu >/dev/null || missing+=(dcmtk)
  command -v soffice >/dev/null || missing+=(libreoffice-writer-nogui)
  if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends "${missing[@]}" >/dev/null
  fi
}

start() {
  install
  if ! rabbitmq-diagnostics -q ping >/dev/null 2>&1; then
    (rabbitmq-server >/tmp/melteria-rabbitmq.log 2>&1 &)
    for _ in $(seq 60); do rabbitmq-diagnostics -q ping >/dev/null 2>&1 && break; sleep 1; done
  fi
  rabbitmq-diagnostics -q ping >/dev/null
  orthanc orthanc.json 8042
  orthanc orthanc-branch.json 8043
  if ! curl -sf http://127.0.0.1:5081/health >/dev/null; then
    dotnet build "$here/stubs/StandIn/StandIn.csproj" -o /tmp/melteria-standin -v q -nologo >/dev/null
    (cd "$here/stubs/StandIn" && dotnet /tmp/melteria-standin/StandIn.dll >/tmp/melteria-standin.log 2>&1 &)
    for _ in $(seq 60); do curl -sf http://127.0.0.1:5081/health >/dev/null && break; sleep 1; done
  fi
  curl -sf http://127.0.0.1:5081/health >/dev/null
}

orthanc() {
  if ! curl -sf "http://127.0.0.1:$2/system" >/dev/null; then
    (Orthanc "$here/orthanc/$1" >"/tmp/melteria-$1.log" 2>&1 &)
    for _ in $(seq 30); do curl -sf "http://127.0.0.1:$2/system" >/dev/null && break; sleep 1; done
  fi
  curl -sf "http://127.0.0.1:$2/system" >/dev/null
}

stop() {
  pkill -f "Orthanc $here/orthanc" || true
  pkill -f "/tmp/melteria-standin/StandIn.dll" || true
  rabbitmqctl stop >/dev/null 2>&1 || true
}

"$1"
