#!/usr/bin/env bash
# Starts the service as Windows' service manager would, in the foreground, against the stand-ins
# (SQL Server, e-invoice providers, SMTP): ./start.sh [answers.json]   (no answers file: an empty
# database). Stop it with Ctrl-C.
set -euo pipefail
cd "$(dirname "$0")"
bin=src/EInvoice/bin/Debug/net48
run=${RUN_DIR:-/tmp/einvoice-run}
mkdir -p "$run"
dotnet build EInvoice.slnx -v q -nologo >/dev/null
answers=${1:-$run/empty.json}
[ -n "${1:-}" ] || echo '[]' > "$answers"
python3 stubs/tds_server.py 14330 "$answers" "$run/sql.log" & sql=$!
python3 stubs/provider_server.py 18080 "$run/provider-state.json" "$run/provider.log" & api=$!
stubs/smtp_cert.sh
/usr/bin/python3 stubs/smtp_server.py 587 /tmp/einvoice-smtp/cert.pem /tmp/einvoice-smtp/key.pem "$run/mail" \
  "${SMTP_USER:-acme}" "${SMTP_PASSWORD:-secret}" & smtp=$!
trap 'kill $sql $api $smtp' EXIT
url=http://127.0.0.1:18080
cat > "$bin/EInvoice.exe.config" <<EOT
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <appSettings>
    <add key="mUrl_EINVOICE" value="$url/v2/eInvoice/generate" />
    <add key="mUrl_EINVOICESuperTax" value="$url/api/integration/einvoices/v1.01/sales/save" />
    <add key="mUrl_EINVOICEGSTCAFFE" value="$url/einvoice/api/v1/generateirn" />
  </appSettings>
</configuration>
EOT
rm -f "$run/service.lock"
echo "service in $bin (ErrLog/ there); stand-ins: $run/sql.log, $run/provider.log, $run/mail/"
MONO_IOMAP=all mono-service -l:"$run/service.lock" -d:"$bin" --debug EInvoice.exe
