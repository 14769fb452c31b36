#!/usr/bin/env bash
# Installs (Debian packages) and starts on loopback what the program needs: RabbitMQ and Orthanc.
# Usage: scripts/services.sh start | stop
set -euo pipefail
here=$(cd "$(dirname "$0")/.." && pwd)

install() {
  local missing=()
  command -v rabbitmq-server >/dev/null || missing+=(rabbitmq-server)
  command -v Orthanc >/dev/null || missing+=(orthanc)
  command -v storescu >/dev/null || missing+=(dcmtk)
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
  if ! curl -sf http://127.0.0.1:8042/system >/dev/null; then
    mkdir -p /tmp/melteria-orthanc
    (Orthanc "$here/orthanc/orthanc.json" >/tmp/melteria-orthanc.log 2>&1 &)
    for _ in $(seq 30); do curl -sf http://127.0.0.1:8042/system >/dev/null && break; sleep 1; done
  fi
  curl -sf http://127.0.0.1:8042/system >/dev/null
}

stop() {
  pkill -f "Orthanc $here/orthanc" || true
  rabbitmqctl stop >/dev/null 2>&1 || true
}

"$1"
