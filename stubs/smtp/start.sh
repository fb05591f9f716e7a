#!/usr/bin/env bash
# Starts the mail server stand-in on port 80 (SysVar.SendMailForAliy's port) with a self-signed
# certificate for localhost that Mono is made to trust.
set -e
cd "$(dirname "$0")"
if [ ! -f cert.pem ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost" -keyout key.pem -out cert.pem
fi
cert-sync --user cert.pem
[ -d node_modules ] || npm install --no-audit --no-fund
exec node server.js "${1:-80}"
