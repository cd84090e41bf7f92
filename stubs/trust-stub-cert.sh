#!/usr/bin/env bash
# Prepares this machine for the stand-in server (stubs/UpdateServer): a self-signed certificate for
# updates.example, news.example and downloads.example, trusted by the machine, and those three names
# mapped to 127.0.0.1 in /etc/hosts. Run as root; safe to run twice.
#   writes stubs/cert/stub.crt and stubs/cert/stub.key (not tracked by git)
set -euo pipefail
cd "$(dirname "$0")"
command -v openssl >/dev/null && command -v update-ca-certificates >/dev/null ||
  { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq openssl ca-certificates >/dev/null; }
names=(updates.example news.example downloads.example)
mkdir -p cert
if [ ! -s cert/stub.crt ] || [ ! -s cert/stub.key ]; then
  san=$(printf 'DNS:%s,' "${names[@]}")
  openssl req -x509 -newkey rsa:2048 -sha256 -nodes -days 3650 -subj "/CN=LannoNo stand-in server" \
    -addext "subjectAltName=${san%,}" -addext "basicConstraints=critical,CA:TRUE" \
    -keyout cert/stub.key -out cert/stub.crt 2>/dev/null
fi
cp cert/stub.crt /usr/local/share/ca-certificates/lannono-stub.crt
update-ca-certificates >/dev/null 2>&1
for n in "${names[@]}"; do
  grep -qE "^127\.0\.0\.1[[:space:]]+$n\$" /etc/hosts || echo "127.0.0.1 $n" >> /etc/hosts
done
