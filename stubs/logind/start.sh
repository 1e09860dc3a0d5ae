#!/usr/bin/env bash
# Stand-in for systemd-logind, a host program that does not run here: a private dbus-daemon
# (Debian package dbus) on which logind.py owns org.freedesktop.login1, with seat0 and the given
# sessions (id=user). The service's Linux session monitor reaches it through
# DBUS_SYSTEM_BUS_ADDRESS, written to <folder>/address.
#
#   stubs/logind/start.sh <folder> c1=root c2=nobody ...
#
# The first session is active. Switch the active session (seat0 raises PropertiesChanged):
#   dbus-send --bus="$(cat <folder>/address)" --dest=org.freedesktop.login1 --type=method_call \
#       /org/freedesktop/login1 org.freedesktop.login1.Manager.ActivateSession string:c2
# Stop it with: kill $(cat <folder>/pids)
set -euo pipefail
dir=$(mkdir -p "$1" && cd "$1" && pwd); shift
here=$(cd "$(dirname "$0")" && pwd)
cat > "$dir/bus.conf" <<CONF
<!DOCTYPE busconfig PUBLIC "-//freedesktop//DTD D-Bus Bus Configuration 1.0//EN"
 "http://www.freedesktop.org/standards/dbus/1.0/busconfig.dtd">
<busconfig>
  <type>system</type>
  <listen>unix:path=$dir/bus.socket</listen>
  <auth>EXTERNAL</auth>
  <policy context="default">
    <allow user="*"/>
    <allow own="*"/>
    <allow send_destination="*"/>
    <allow receive_sender="*"/>
  </policy>
</busconfig>
CONF
address="unix:path=$dir/bus.socket"
dbus-daemon --config-file="$dir/bus.conf" --fork --print-pid > "$dir/pids"
for _ in $(seq 50); do [ -S "$dir/bus.socket" ] && break; sleep 0.1; done
DBUS_SYSTEM_BUS_ADDRESS=$address /usr/bin/python3 "$here/logind.py" "$@" > "$dir/logind.log" 2>&1 &
echo $! >> "$dir/pids"
for _ in $(seq 50); do
  dbus-send --bus="$address" --print-reply --dest=org.freedesktop.login1 /org/freedesktop/login1/seat/seat0 \
    org.freedesktop.DBus.Properties.Get string:org.freedesktop.login1.Seat string:ActiveSession >/dev/null 2>&1 \
    && { echo "$address" > "$dir/address"; exit 0; }
  sleep 0.1
done
echo "the logind stand-in did not start:" >&2; cat "$dir/logind.log" >&2; exit 1
