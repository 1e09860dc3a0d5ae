#!/bin/sh
# Login check of the stand-in VPN server: the file openvpn passes ($1) holds the user and the
# password a client sent; they must be the ones the server was started with, or the user with a
# session token that the gateway stand-in issued to a single sign-on login (listed in ./tokens).
# Exit codes: 0 accepted, 1 refused (openvpn reads 2 as a deferred answer).
dir=$(dirname "$0")
[ "$(cat "$1")" = "$(cat "$dir/credentials")" ] && exit 0
[ "$(sed -n 1p "$1")" = "$(sed -n 1p "$dir/credentials")" ] && [ -n "$(sed -n 2p "$1")" ] \
  && grep -qxF "$(sed -n 2p "$1")" "$dir/tokens" 2>/dev/null && exit 0
exit 1
