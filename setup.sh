#!/usr/bin/env bash
# Installs what building and running the project need (Debian packages). Safe to run twice, as root.
set -e
export DEBIAN_FRONTEND=noninteractive
PACKAGES="mono-complete mono-fastcgi-server4 nginx-light python3-aiosmtpd slapd ldap-utils"
missing=""
for p in $PACKAGES; do
	dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q "install ok installed" || missing="$missing $p"
done
if [ -n "$missing" ]; then
	apt-get update -qq
	apt-get install -y -qq $missing
fi
