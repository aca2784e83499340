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
