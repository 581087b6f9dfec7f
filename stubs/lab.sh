#!/usr/bin/env bash
# The network lab: runs COMMAND inside the project's own network namespace, never on this
# machine's network. The namespace holds a veth pair (lab0, lab1) with this PC's address
# 192.168.50.1/24 and the device stand-ins' 192.168.50.2/24 and 192.168.50.3/24 on lab0, and a
# default route through lab0, so that broadcasts and multicasts stay inside. lab1 holds
# 10.9.0.1/24 and the physical address 02:00:00:00:00:00, so that this PC has a second working
# adapter, and the first physical address, which seeds added addresses, ends in 00. It also
# builds the Windows DLL stand-in (stubs/winapi) and points LD_LIBRARY_PATH at it.
# Usage: stubs/lab.sh COMMAND [ARGS...]
set -e
here=$(cd "$(dirname "$0")" && pwd)
ns=dortetia-lab
lib="$here/winapi/build/libwinapi.so"

if ! ip netns list | grep -qw "$ns"; then
	ip netns add "$ns"
	ip -n "$ns" link set lo up
	ip -n "$ns" link add lab0 type veth peer name lab1
	ip -n "$ns" link set lab0 up
	ip -n "$ns" link set lab1 address 02:00:00:00:00:00 up
	ip -n "$ns" addr add 10.9.0.1/24 dev lab1
	for host in 1 2 3; do
		ip -n "$ns" addr add "192.168.50.$host/24" dev lab0
	done
	ip -n "$ns" route add default dev lab0
fi

if [ ! -f "$lib" ] || [ "$here/winapi/winapi.c" -nt "$lib" ]; then
	mkdir -p "$(dirname "$lib")"
	gcc -shared -fPIC -O2 -o "$lib" "$here/winapi/winapi.c"
fi

exec ip netns exec "$ns" env LD_LIBRARY_PATH="$(dirname "$lib")${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" "$@"
