#!/usr/bin/env bash
# PiVPN server stand-in: Debian's sshd on 127.0.0.1 with its own config and ed25519 host key, a
# user "pi" (password and an authorized RSA key), client .ovpn files in ~pi/ovpns (carol revoked)
# and the stand-in command pivpn-certs on its PATH. Writes DIR/known_hosts for strict checking.
# Usage: bash stubs/pivpn/start.sh   (state in /tmp/pivpn-ssh; port 2222)
set -euo pipefail
HERE=$(cd "$(dirname "$0")" && pwd)
DIR=/tmp/pivpn-ssh
PORT=2222
USER_NAME=pi
PASSWORD='Raspb3rry!2026'

if [ -f "$DIR/sshd.pid" ] && kill -0 "$(cat "$DIR/sshd.pid")" 2>/dev/null; then
    echo "PiVPN stand-in already running"
    exit 0
fi
rm -rf "$DIR"
mkdir -p "$DIR" /run/sshd

id "$USER_NAME" >/dev/null 2>&1 || useradd -m -s /bin/bash "$USER_NAME"
echo "$USER_NAME:$PASSWORD" | chpasswd
HOME_DIR=$(getent passwd "$USER_NAME" | cut -d: -f6)
install -m 755 "$HERE/pivpn-certs" /usr/local/bin/pivpn-certs

ssh-keygen -q -t ed25519 -N '' -f "$DIR/ssh_host_ed25519_key"
ssh-keygen -q -t rsa -b 3072 -m PEM -N '' -f "$DIR/client_rsa"
install -d -m 700 -o "$USER_NAME" "$HOME_DIR/.ssh"
install -m 600 -o "$USER_NAME" "$DIR/client_rsa.pub" "$HOME_DIR/.ssh/authorized_keys"

# Client profiles, each with its own certificate and end date.
ovpns="$HOME_DIR/ovpns"
rm -rf "$ovpns"
mkdir -p "$ovpns"
for entry in alice:365 bob:30 carol:90; do
    name=${entry%%:*}
    openssl req -x509 -newkey rsa:2048 -nodes -subj "/CN=$name" -days "${entry##*:}" \
        -keyout "$DIR/$name.key" -out "$DIR/$name.crt" 2>/dev/null
    {
        printf 'client\ndev tun\nproto udp\nremote vpn.example.local 1194\n<cert>\n'
        cat "$DIR/$name.crt"
        printf '</cert>\n<key>\n'
        cat "$DIR/$name.key"
        printf '</key>\n'
    } >"$ovpns/$name.ovpn"
done
echo carol >"$ovpns/revoked.txt"
chown -R "$USER_NAME:" "$ovpns"

cat >"$DIR/sshd_config" <<CONF
Port $PORT
ListenAddress 127.0.0.1
HostKey $DIR/ssh_host_ed25519_key
PidFile $DIR/sshd.pid
UsePAM no
PasswordAuthentication yes
PubkeyAuthentication yes
KbdInteractiveAuthentication no
AuthorizedKeysFile .ssh/authorized_keys
Subsystem sftp internal-sftp
CONF
/usr/sbin/sshd -f "$DIR/sshd_config"

for _ in $(seq 1 30); do
    if ssh-keyscan -p "$PORT" 127.0.0.1 >"$DIR/known_hosts" 2>/dev/null && [ -s "$DIR/known_hosts" ]; then
        echo "PiVPN stand-in listening on 127.0.0.1:$PORT (user $USER_NAME, key $DIR/client_rsa, known_hosts $DIR/known_hosts)"
        exit 0
    fi
    sleep 1
done
echo "PiVPN stand-in did not start" >&2
exit 1
