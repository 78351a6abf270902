#!/bin/bash
# Stand-in for the domain controllers of Active Directory: starts Debian's OpenLDAP slapd on loopback, serving
# every *.ldif domain beside this script (one database per domain) with the AD attributes of ad.schema.
# Usage: start-directory.sh [PORT] [DIR]   (defaults 13389 and /tmp/dalritro-directory; DIR is recreated)
# Stop:  kill $(cat DIR/slapd.pid)
# Anyone may read the directory (standing in for the server's computer account); binding needs a password.
# Changes (tests): bind as cn=admin,<domain's DN> with password "admin".
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
port="${1:-13389}"
dir="${2:-/tmp/dalritro-directory}"

command -v slapd >/dev/null 2>&1 || { echo "slapd is missing: apt-get install -y slapd ldap-utils" >&2; exit 1; }
if [ -f "$dir/slapd.pid" ]; then kill "$(cat "$dir/slapd.pid")" 2>/dev/null || true; sleep 1; fi
rm -rf "$dir"
mkdir -p "$dir"

{
    echo "include /etc/ldap/schema/core.schema"
    echo "include /etc/ldap/schema/cosine.schema"
    echo "include /etc/ldap/schema/inetorgperson.schema"
    echo "include $here/ad.schema"
    echo "pidfile $dir/slapd.pid"
    echo "modulepath /usr/lib/ldap"
    echo "moduleload back_mdb"
    for ldif in "$here"/*.ldif; do
        suffix="$(sed -n 's/^dn: //p' "$ldif" | head -1)"
        name="$(basename "$ldif" .ldif)"
        mkdir -p "$dir/$name"
        echo "database mdb"
        echo "suffix \"$suffix\""
        echo "directory $dir/$name"
        echo "maxsize 10485760"
        echo "rootdn \"cn=admin,$suffix\""
        echo "rootpw admin"
        echo "access to attrs=userPassword by anonymous auth by * none"
        echo "access to * by * read"
    done
} > "$dir/slapd.conf"

for ldif in "$here"/*.ldif; do
    slapadd -q -f "$dir/slapd.conf" -b "$(sed -n 's/^dn: //p' "$ldif" | head -1)" -l "$ldif"
done
slapd -f "$dir/slapd.conf" -h "ldap://127.0.0.1:$port/"
for i in $(seq 50); do
    ldapsearch -x -H "ldap://127.0.0.1:$port/" -b "" -s base >/dev/null 2>&1 && exit 0
    sleep 0.1
done
echo "slapd did not answer on port $port" >&2
exit 1
