#!/usr/bin/env bash
# Installs what building and running the project need (Debian packages). Safe to run twice, as root.
set -e
export DEBIAN_FRONTEND=noninteractive
PACKAGES="mono-complete mono-fastcgi-server4 nginx-light"
PACKAGES="$PACKAGES python3-aiosmtpd"        # the SMTP stand-in
PACKAGES="$PACKAGES slapd ldap-utils"         # the directory stand-in
missing=""
for p in $PACKAGES; do
	dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q "install ok installed" || missing="$missing $p"
done
if [ -n "$missing" ]; then
	apt-get update -qq
	apt-get install -y -qq $missing
fi
