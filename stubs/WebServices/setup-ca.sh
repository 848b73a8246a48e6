#!/bin/sh
# Stands in for the public certificate authorities behind the four web services the add-in calls:
# makes a local CA and a server certificate for their host names (signed by that CA) for the
# WebServices stand-in, and adds the CA to the machine's trust, Mono's store included.
# Usage (as root): setup-ca.sh DIR   e.g. setup-ca.sh /work/main/bin/certs
# Writes DIR/ca.key, DIR/ca.crt, DIR/server.key, DIR/server.crt, DIR/server.pfx (empty password).
# Idempotent: what exists is kept, so running it again changes nothing.
set -eu

dir=${1:?usage: setup-ca.sh DIR}
mkdir -p "$dir"
cd "$dir"

hosts="storage.settingshost.example storage.agenda-cloud.example licensing.example api.elmah.io"

if [ ! -f ca.key ] || [ ! -f ca.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 \
    -keyout ca.key -out ca.crt -subj "/CN=TelmeLix web services stand-in CA" \
    -addext "basicConstraints=critical,CA:TRUE" \
    -addext "keyUsage=critical,keyCertSign,cRLSign"
  # A new CA makes any older server certificate useless.
  rm -f server.key server.crt server.pfx
fi

if [ ! -f server.key ] || [ ! -f server.crt ]; then
  san=""
  for h in $hosts; do san="${san:+$san,}DNS:$h"; done
  cat > server.ext <<EOF
basicConstraints=CA:FALSE
keyUsage=critical,digitalSignature,keyEncipherment
extendedKeyUsage=serverAuth
subjectAltName=$san
EOF
  openssl req -new -newkey rsa:2048 -nodes -sha256 \
    -keyout server.key -out server.csr -subj "/CN=storage.settingshost.example"
  openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial \
    -sha256 -days 825 -extfile server.ext -out server.crt
  rm -f server.csr server.ext server.pfx
fi

if [ ! -f server.pfx ]; then
  # Mono can't read OpenSSL 3's default PKCS#12 (AES, SHA-256 MAC): use the legacy algorithms.
  openssl pkcs12 -export -in server.crt -inkey server.key -certfile ca.crt \
    -name "TelmeLix web services stand-in" -passout pass: \
    -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -out server.pfx
fi

# Machine trust: update-ca-certificates links the CA into /etc/ssl/certs and runs the hooks in
# /etc/ca-certificates/update.d, where ca-certificates-mono's hook runs cert-sync for Mono.
trusted=/usr/local/share/ca-certificates/telmelix-webservices-ca.crt
if ! cmp -s ca.crt "$trusted"; then
  cp ca.crt "$trusted"
  update-ca-certificates
fi

# Mono's store (/usr/share/.mono/new-certs/Trust, files named HASH.N by the subject hash): the
# hook fills it when ca-certificates-mono is installed; when the CA is not there (no hook, or the
# hook failed, which it hides) run cert-sync here.
in_mono_store() {
  fingerprint=$(openssl x509 -in ca.crt -noout -fingerprint -sha256)
  for f in /usr/share/.mono/new-certs/Trust/"$(openssl x509 -in ca.crt -noout -subject_hash)".*; do
    [ -f "$f" ] && [ "$(openssl x509 -in "$f" -noout -fingerprint -sha256)" = "$fingerprint" ] && return 0
  done
  return 1
}
if ! in_mono_store; then
  if ! command -v cert-sync >/dev/null 2>&1; then
    echo "setup-ca.sh: cert-sync not found (install ca-certificates-mono): Mono won't trust the CA" >&2
    exit 1
  fi
  echo "setup-ca.sh: the CA is not in Mono's store yet: running cert-sync"
  cert-sync /etc/ssl/certs/ca-certificates.crt
  in_mono_store || { echo "setup-ca.sh: cert-sync did not add the CA to Mono's store" >&2; exit 1; }
fi
echo "setup-ca.sh: CA and server certificate ready in $(pwd); the CA is trusted (system and Mono)"
