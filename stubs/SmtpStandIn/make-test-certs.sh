#!/usr/bin/env bash
# Test setup for the stand-in SMTP server (stubs/SmtpStandIn): makes a throwaway test CA and a
# trust bundle (system CAs + that CA) in DIR, and prints the environment the mail tests need:
#   SSL_CERT_FILE              the bundle; .NET on Linux reads its root store from it (this process only)
#   BRAVIVO_MAIL_TEST_CA       the CA certificate and key (PEM) the stand-in issues its server certificate
#                              and CRL with
# Usage: eval "$(bash stubs/SmtpStandIn/make-test-certs.sh DIR)"
set -euo pipefail
dir=${1:?usage: make-test-certs.sh DIR}
mkdir -p "$dir"
dir=$(cd "$dir" && pwd)
# A fresh name each run, so a CRL that .NET cached for an earlier CA is never matched to this one.
openssl req -x509 -newkey ec -pkeyopt ec_paramgen_curve:P-256 -nodes -days 2 -sha256 \
  -subj "/CN=BraviVo stand-in test CA $(date +%s%N)" \
  -addext "basicConstraints=critical,CA:true" -addext "keyUsage=critical,keyCertSign,cRLSign" \
  -addext "subjectKeyIdentifier=hash" -keyout "$dir/ca.key" -out "$dir/ca.crt" 2>/dev/null
cat "$dir/ca.crt" "$dir/ca.key" > "$dir/ca.pem"
cat "${SSL_CERT_FILE:-/etc/ssl/certs/ca-certificates.crt}" "$dir/ca.crt" > "$dir/bundle.pem"
echo "export SSL_CERT_FILE='$dir/bundle.pem' BRAVIVO_MAIL_TEST_CA='$dir/ca.pem'"
