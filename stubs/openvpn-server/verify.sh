#!/bin/sh
# Login check of the stand-in VPN server: the file openvpn passes ($1) holds the user and the
# password a client sent; they must be the ones the server was started with.
[ "$(cat "$1")" = "$(cat "$(dirname "$0")/credentials")" ]
