#!/usr/bin/env bash
# Starts RabbitMQ and Orthanc, then the program on http://127.0.0.1:5080.
set -euo pipefail
cd "$(dirname "$0")/.."
scripts/services.sh start
export Abp__Telemetry__IsEnabled=false DOTNET_CLI_TELEMETRY_OPTOUT=1
cd host && exec dotnet run
