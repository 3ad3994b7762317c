#!/usr/bin/env bash
# Makes the SMTP stand-in's self-signed certificate for localhost (once) in /tmp/einvoice-smtp and
# has the system, and so Mono's SmtpClient, trust it. Needs root.
set -euo pipefail
dir=/tmp/einvoice-smtp
if [ ! -f $dir/cert.pem ]; then
  mkdir -p $dir
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost -addext subjectAltName=DNS:localhost \
    -keyout $dir/key.pem -out $dir/cert.pem 2>/dev/null
fi
if ! cmp -s $dir/cert.pem /usr/local/share/ca-certificates/einvoice-smtp-stand-in.crt; then
  cp $dir/cert.pem /usr/local/share/ca-certificates/einvoice-smtp-stand-in.crt
  update-ca-certificates >/dev/null 2>&1
fi
