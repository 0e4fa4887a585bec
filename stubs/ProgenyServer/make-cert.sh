#!/usr/bin/env bash
# Makes the HTTPS certificate of the ProgenyServer stand-in (a small CA and a 127.0.0.1 server
# certificate signed by it, in cert/ beside this script) and adds the CA to the trusted roots
# that Mono's TLS reads for the user running it. Run before building; it keeps what it made.
# Each CA gets its own name, so the CAs of several checkouts are trusted side by side.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p cert
cd cert
if [ ! -f server.pfx ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=ProgenyServer test CA $(openssl rand -hex 4)" \
    -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign \
    -keyout ca.key -out ca.crt 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=127.0.0.1" -keyout server.key -out server.csr 2>/dev/null
  printf 'subjectAltName=IP:127.0.0.1,DNS:127.0.0.1,DNS:localhost\nbasicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' > server.ext
  openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 \
    -extfile server.ext -out server.crt 2>/dev/null
  openssl pkcs12 -export -out server.pfx -inkey server.key -in server.crt -passout pass:progeny \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
fi
store=${XDG_CONFIG_HOME:-~/.config}/.mono/new-certs/Trust
mkdir -p "$store"
cp ca.crt "$store/$(openssl x509 -in ca.crt -noout -subject_hash).0"
