#!/usr/bin/env bash
# Makes a local CA and a certificate for localhost in folder $1 (localhost.pfx, password "local"),
# and makes Mono trust the CA for this user (cert-sync --user). For the DoH stand-in only.
set -euo pipefail
mkdir -p "$1" && cd "$1"
openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days 30 -subj /CN=Mythril-local-CA 2>/dev/null
openssl req -newkey rsa:2048 -nodes -keyout localhost.key -out localhost.csr -subj /CN=localhost 2>/dev/null
echo subjectAltName=DNS:localhost > san.ext
openssl x509 -req -in localhost.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 30 -extfile san.ext -out localhost.pem 2>/dev/null
openssl pkcs12 -export -inkey localhost.key -in localhost.pem -out localhost.pfx -passout pass:local \
    -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
cert-sync --user ca.pem >/dev/null
