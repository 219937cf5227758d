#!/usr/bin/env bash
# Active Directory stand-in: Debian's Samba AD DC, provisioned as EXAMPLE.LOCAL and serving LDAP
# on loopback only. Users: alice (member of VPNUsers), bob (not a member), and vpn000..vpn519 so
# that a directory query spans more than one 500-entry page.
# Usage: bash stubs/ad/start.sh   (state in /tmp/pivpn-ad)
set -euo pipefail
DIR=/tmp/pivpn-ad
ADMINPASS='Adm1n!Pass2026'
USERPASS='Passw0rd!2026'

if [ -f "$DIR/samba.pid" ] && kill -0 "$(cat "$DIR/samba.pid")" 2>/dev/null; then
    echo "Samba AD stand-in already running"
    exit 0
fi
rm -rf "$DIR"
mkdir -p "$DIR"
samba-tool domain provision --realm=EXAMPLE.LOCAL --domain=EXAMPLE --server-role=dc \
    --dns-backend=NONE --adminpass="$ADMINPASS" --targetdir="$DIR" >"$DIR/provision.log" 2>&1

CONF="$DIR/etc/smb.conf"
sed -i "/^\[global\]/a\\
\tinterfaces = lo\\
\tbind interfaces only = yes\\
\tldap server require strong auth = no\\
\tserver services = ldap\\
\tpid directory = $DIR" "$CONF"

samba-tool user create alice "$USERPASS" --given-name=Alice --surname=Smith -s "$CONF" >/dev/null
samba-tool user create bob "$USERPASS" --given-name=Bob --surname=Jones -s "$CONF" >/dev/null
samba-tool group add VPNUsers -s "$CONF" >/dev/null
samba-tool group addmembers VPNUsers alice -s "$CONF" >/dev/null

/usr/bin/python3 - "$CONF" <<'PY'
import sys
from samba.auth import system_session
from samba.param import LoadParm
from samba.samdb import SamDB
lp = LoadParm()
lp.load(sys.argv[1])
db = SamDB(url=lp.private_path("sam.ldb"), session_info=system_session(), lp=lp)
base = str(db.domain_dn())
for i in range(520):
    name = "vpn%03d" % i
    db.add({"dn": "CN=%s,CN=Users,%s" % (name, base), "objectClass": "user", "sAMAccountName": name})
PY

samba -s "$CONF" -D
for _ in $(seq 1 60); do
    if (exec 3<>/dev/tcp/127.0.0.1/389) 2>/dev/null; then
        echo "Samba AD stand-in listening on ldap://127.0.0.1 (EXAMPLE.LOCAL)"
        exit 0
    fi
    sleep 1
done
echo "Samba AD stand-in did not start" >&2
exit 1
