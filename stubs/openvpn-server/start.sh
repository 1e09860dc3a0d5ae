#!/usr/bin/env bash
# Stand-in for a remote VPN server: Debian's openvpn, started as a server on 127.0.0.1 with a
# throwaway CA and certificates made here with openssl. It accepts the one user and password it
# is started with (checked by verify.sh on each login) and writes client.ovpn, a client profile
# that points at it (CA inline, login by user and password). The gateway stand-in adds the
# session tokens it issues to <folder>/tokens, which the server accepts as passwords.
#
#   stubs/openvpn-server/start.sh <folder> <port> <user> <password>
#
# The folder receives the keys, the server's configuration, its log, its pid and client.ovpn.
# Stop it with: kill $(cat <folder>/server.pid)
set -euo pipefail
dir=$(mkdir -p "$1" && cd "$1" && pwd); port=$2; user=$3; password=$4
here=$(cd "$(dirname "$0")" && pwd)
cd "$dir"

openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=Stand-in VPN CA" \
  -keyout ca.key -out ca.crt 2>/dev/null
for name in server client; do
  openssl req -newkey rsa:2048 -nodes -subj "/CN=$name" -keyout $name.key -out $name.csr 2>/dev/null
  printf 'keyUsage=digitalSignature,keyEncipherment\nextendedKeyUsage=%s\n' "$([ $name = server ] && echo serverAuth || echo clientAuth)" > $name.ext
  openssl x509 -req -in $name.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 2 -extfile $name.ext -out $name.crt 2>/dev/null
done
printf '%s\n%s\n' "$user" "$password" > credentials
chmod 600 credentials ca.key server.key client.key
cp "$here/verify.sh" verify.sh

cat > server.conf <<CONF
dev tun
proto udp
local 127.0.0.1
port $port
server 10.213.0.0 255.255.255.0
topology subnet
ca ca.crt
cert server.crt
key server.key
dh none
verify-client-cert none
username-as-common-name
script-security 2
auth-user-pass-verify "$dir/verify.sh" via-file
keepalive 5 30
writepid $dir/server.pid
log $dir/server.log
verb 3
CONF

cat > client.ovpn <<CONF
client
dev tun
proto udp
remote 127.0.0.1 $port
nobind
remote-cert-tls server
auth-user-pass
<ca>
$(cat ca.crt)
</ca>
CONF

rm -f server.pid
openvpn --config server.conf --daemon
for _ in $(seq 50); do
  grep -q "Initialization Sequence Completed" server.log 2>/dev/null && exit 0
  sleep 0.1
done
echo "the stand-in openvpn server did not start:" >&2; cat server.log >&2; exit 1
