#!/usr/bin/env bash
# Builds and runs the tests with RabbitMQ and Orthanc started (and stopped after, when this script started them).
set -euo pipefail
cd "$(dirname "$0")/.."
export Abp__Telemetry__IsEnabled=false DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
started=no
if ! rabbitmq-diagnostics -q ping >/dev/null 2>&1 || ! curl -sf http://127.0.0.1:8042/system >/dev/null 2>&1 \
   || ! curl -sf http://127.0.0.1:8043/system >/dev/null 2>&1 || ! curl -sf http://127.0.0.1:5081/health >/dev/null 2>&1; then
  scripts/services.sh start
  started=yes
fi
set +e
dotnet test Melteria.Pacs.sln 2>&1 | tee /tmp/melteria-test.log
status=${PIPESTATUS[0]}
set -e
[ "$started" = yes ] && scripts/services.sh stop
summary=$(grep -Eo 'Failed: +[0-9]+, Passed: +[0-9]+' /tmp/melteria-test.log | tail -1)
failed=$(echo "$summary" | grep -Eo 'Failed: +[0-9]+' | grep -Eo '[0-9]+' || echo 0)
passed=$(echo "$summary" | grep -Eo 'Passed: +[0-9]+' | grep -Eo '[0-9]+' || echo 0)
echo "${passed:-0} passed, ${failed:-0} failed"
exit "$status"
