#!/usr/bin/env bash
# Start: builds, starts the server stand-in on 127.0.0.1, then the phone stand-in pointed at it on
# a data folder; stops the server when the app run ends.  Usage: bash stubs/start.sh [data folder] [port]
set -euo pipefail
cd "$(dirname "$0")/.."
DULIEU="${1:-/tmp/tqr-dulieu}"
CONG="${2:-5080}"
dotnet build TaoQRChuyenTien.slnx -v q -nologo >/dev/null
dotnet stubs/Server/bin/Debug/net10.0/MayChuGia.dll "$CONG" &
MAYCHU=$!
trap 'kill $MAYCHU 2>/dev/null || true' EXIT
for _ in $(seq 1 100); do
  (echo >"/dev/tcp/127.0.0.1/$CONG") 2>/dev/null && break
  sleep 0.2
done
dotnet stubs/Device/bin/Debug/net10.0/DienThoaiGia.dll "$DULIEU" "http://127.0.0.1:$CONG"
