#!/usr/bin/env bash
# Prepares this machine for the key vault stand-in (server.py): a self-signed certificate for
# kv.localhost (kept out of git), trusted by Mono through the system's certificate store, and
# kv.localhost resolving to 127.0.0.1. Run as root.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
cert="$here/cert/kv.localhost.pem"
key="$here/cert/kv.localhost.key"

if [ ! -f "$cert" ] || [ ! -f "$key" ]; then
  mkdir -p "$here/cert"
  # A subject of its own each time: Mono's store files certificates by subject hash, so a new
  # certificate under an old subject would be dropped with the old one.
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/O=key vault stand-in $(date +%s)/CN=kv.localhost" \
    -keyout "$key" -out "$cert" \
    -addext "subjectAltName=DNS:kv.localhost,DNS:localhost,IP:127.0.0.1"
fi

# Debian's ca-certificates-mono hook syncs the system store into Mono's.
if ! cmp -s "$cert" /usr/local/share/ca-certificates/kv.localhost.crt; then
  cp "$cert" /usr/local/share/ca-certificates/kv.localhost.crt
  update-ca-certificates
fi

grep -qE '^127\.0\.0\.1[[:space:]]+kv\.localhost([[:space:]]|$)' /etc/hosts || echo "127.0.0.1 kv.localhost" >> /etc/hosts
