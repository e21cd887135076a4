#!/usr/bin/env bash
# Builds the solution against the real Oracle client package, then runs the tests with the Oracle
# stand-in (SQLite) and a real SFTP server on 127.0.0.1:22 (tests/sftp-server.sh). Run as root.
set -euo pipefail
cd "$(dirname "$0")/.."

bash tests/sftp-server.sh start
trap 'bash tests/sftp-server.sh stop' EXIT

dotnet build BackEnd.sln
dotnet test BackEnd.sln -p:OracleStandIn=true
