#!/usr/bin/env bash
# Starts the service as Windows' service manager would, in the foreground, against the SQL Server
# stand-in: ./start.sh [answers.json]   (no answers file: an empty database). Stop it with Ctrl-C.
set -euo pipefail
cd "$(dirname "$0")"
bin=src/EInvoice/bin/Debug/net48
run=${RUN_DIR:-/tmp/einvoice-run}
mkdir -p "$run"
dotnet build EInvoice.slnx -v q -nologo >/dev/null
answers=${1:-$run/empty.json}
[ -n "${1:-}" ] || echo '[]' > "$answers"
python3 stubs/tds_server.py 14330 "$answers" "$run/sql.log" & sql=$!
trap 'kill $sql' EXIT
rm -f "$run/service.lock"
echo "service in $bin (ErrLog/ there), SQL stand-in log $run/sql.log"
MONO_IOMAP=all mono-service -l:"$run/service.lock" -d:"$bin" --debug EInvoice.exe
