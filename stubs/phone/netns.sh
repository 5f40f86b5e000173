#!/bin/sh
# Stand-in for a phone on the local network: runs phone.py in a network namespace behind a veth pair.
# Usage (as root): stubs/phone/netns.sh [phone.py options, e.g. --jpeg --code 654321]
# The phone answers on 192.168.77.2:4747 (mDNS included); this machine gets 192.168.77.1 on teltaria0.
# The namespace and the veth pair go away when the phone stops (Ctrl+C); a blackhole route for the
# phone's /24 stays, so later connection attempts never leave this machine. NS, HOST_IF, PHONE_IF,
# HOST_IP and PHONE_IP may be set to run a second phone (the tests do).
set -eu
NS=${NS:-teltaria-phone} HOST_IF=${HOST_IF:-teltaria0} PHONE_IF=${PHONE_IF:-teltaria1}
HOST_IP=${HOST_IP:-192.168.77.1} PHONE_IP=${PHONE_IP:-192.168.77.2}
here=$(dirname "$0")

down() {
    ip link del "$HOST_IF" 2>/dev/null || true
    ip netns del "$NS" 2>/dev/null || true
}
down
trap down EXIT INT TERM
ip route replace blackhole "${PHONE_IP%.*}.0/24" metric 4000
ip netns add "$NS"
ip link add "$HOST_IF" type veth peer name "$PHONE_IF"
ip link set "$PHONE_IF" netns "$NS"
ip addr add "$HOST_IP/24" dev "$HOST_IF"
ip link set "$HOST_IF" up
ip -n "$NS" addr add "$PHONE_IP/24" dev "$PHONE_IF"
ip -n "$NS" link set "$PHONE_IF" up
ip -n "$NS" link set lo up
ip netns exec "$NS" python3 "$here/phone.py" --host "$PHONE_IP" "$@"
