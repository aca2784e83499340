#!/usr/bin/env bash
# Sets up a clean Debian machine for the build, the tests and the example host: Mono from Debian's
# packages runs the net48 add-in. Safe to run twice.
set -e
cd "$(dirname "$0")/.."
SUDO=$([ "$(id -u)" = 0 ] || echo sudo)

PACKAGES="mono-devel libmono-system-windows-forms4.0-cil libmono-windowsbase4.0-cil ca-certificates-mono"
if ! dpkg -s $PACKAGES >/dev/null 2>&1; then
    $SUDO apt-get update -qq
    DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y -qq $PACKAGES >/dev/null
fi

# The licence and update server stand-in (stubs/vendor_server.py): vendor.example is this machine,
# its certificate signed by a throw-away CA that this machine, Mono included, trusts.
grep -q " vendor\.example" /etc/hosts || echo "127.0.0.1 vendor.example" | $SUDO tee -a /etc/hosts >/dev/null
CERTS=/var/lib/weldelix-vendor
if [ ! -f $CERTS/vendor.pem ]; then
    $SUDO mkdir -p $CERTS
    $SUDO openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=WeldeLix throw-away CA" \
        -keyout $CERTS/ca.key -out $CERTS/ca.pem 2>/dev/null
    $SUDO openssl req -newkey rsa:2048 -nodes -subj "/CN=vendor.example" \
        -keyout $CERTS/vendor.key -out $CERTS/vendor.csr 2>/dev/null
    printf "subjectAltName=DNS:vendor.example\n" | $SUDO tee $CERTS/san.ext >/dev/null
    $SUDO openssl x509 -req -in $CERTS/vendor.csr -CA $CERTS/ca.pem -CAkey $CERTS/ca.key -CAcreateserial \
        -days 3650 -extfile $CERTS/san.ext -out $CERTS/vendor.pem 2>/dev/null
fi
if ! cmp -s $CERTS/ca.pem /usr/local/share/ca-certificates/weldelix-vendor-ca.crt; then
    $SUDO cp $CERTS/ca.pem /usr/local/share/ca-certificates/weldelix-vendor-ca.crt
    $SUDO update-ca-certificates >/dev/null 2>&1
fi
answers() { curl -sf --max-time 3 --cacert $CERTS/ca.pem "https://vendor.example/arcprotools/version.php?product=arcmap" >/dev/null; }
if ! answers; then
    $SUDO nohup python3 stubs/vendor_server.py $CERTS/vendor.pem $CERTS/vendor.key >/tmp/weldelix-vendor.log 2>&1 &
    for _ in $(seq 50); do answers && break; sleep 0.2; done
    answers || { echo "vendor server stand-in did not start; see /tmp/weldelix-vendor.log" >&2; exit 1; }
fi
