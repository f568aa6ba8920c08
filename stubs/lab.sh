#!/bin/bash
# Test lab for NetBench (stand-in for "this PC" on a small LAN with a managed gateway,
# a DNS server, TLS servers and the product web site), built from network namespaces.
#
# Usage (as root): stubs/lab.sh [-x] CMD ARGS...
#   Builds the lab, runs CMD inside namespace netbench-lab, always takes the lab down
#   afterwards and exits with CMD's exit code. -x also starts Xvfb :77 (DISPLAY=:77).
#
#   netbench-lab  10.77.0.10/24 on eth0, default via 10.77.0.1, DNS 127.0.0.1 (dnsmasq),
#                 TLS on 127.0.0.1:8443 (valid), :8444 (expired) and :8445 (demands a client
#                 certificate), site.py on :3000
#   netbench-gw   10.77.0.1/24 on eth0 (MAC f4:bd:9e:77:00:01), snmpd on udp 161,
#                 Wake-on-LAN listener on udp 9 writing to $LAB_WOL_LOG
set -u

HERE=$(cd "$(dirname "$0")" && pwd)
LAB=netbench-lab
GW=netbench-gw

die() { echo "lab.sh: $*" >&2; exit 1; }

XVFB=0
if [ "${1-}" = "-x" ]; then XVFB=1; shift; fi
[ $# -ge 1 ] || die "usage: lab.sh [-x] CMD ARGS..."
[ "$(id -u)" = 0 ] || die "must be run as root"

# Kill every process in our namespaces, then delete them and the lab's files.
teardown() {
    local ns pids i
    for ns in $LAB $GW; do
        ip netns pids $ns >/dev/null 2>&1 || continue
        pids=$(ip netns pids $ns)
        [ -n "$pids" ] && kill -TERM $pids 2>/dev/null
    done
    for i in $(seq 20); do
        pids=$( (ip netns pids $LAB; ip netns pids $GW) 2>/dev/null)
        [ -z "$pids" ] && break
        sleep 0.1
    done
    [ -n "$pids" ] && kill -KILL $pids 2>/dev/null
    ip netns del $LAB 2>/dev/null
    ip netns del $GW 2>/dev/null
    rm -rf /etc/netns/$LAB
    rm -rf /tmp/netbench-lab.*
}

on_exit() {
    local rc=$?
    trap '' INT TERM
    teardown
    exit $rc
}

# Leftovers of an earlier interrupted run.
teardown

LAB_DIR=$(mktemp -d /tmp/netbench-lab.XXXXXX) || die "mktemp failed"
trap on_exit EXIT
trap 'exit 130' INT
trap 'exit 143' TERM

# Runs a setup command quietly; on failure shows its output and stops.
run() {
    "$@" >"$LAB_DIR/setup.log" 2>&1 || { cat "$LAB_DIR/setup.log" >&2; die "failed: $*"; }
}

# ---- network ----
mkdir -p /etc/netns/$LAB
printf 'nameserver 127.0.0.1\noptions timeout:1 attempts:1\n' >/etc/netns/$LAB/resolv.conf
run ip netns add $LAB
run ip netns add $GW
run ip link add eth0 netns $LAB type veth peer name eth0 netns $GW
run ip -n $LAB link set lo up
run ip -n $LAB addr add 10.77.0.10/24 dev eth0
run ip -n $LAB link set eth0 up
run ip -n $LAB route add default via 10.77.0.1
run ip -n $GW link set lo up
run ip -n $GW link set eth0 address f4:bd:9e:77:00:01
run ip -n $GW addr add 10.77.0.1/24 dev eth0
run ip -n $GW link set eth0 up
# The agent reads the link state when it starts, so wait until the link is up.
for i in $(seq 50); do
    [ "$(ip netns exec $GW cat /sys/class/net/eth0/operstate)" = up ] && break
    sleep 0.1
done

# ---- certificates ----
run openssl req -x509 -newkey rsa:2048 -nodes -days 90 \
    -keyout "$LAB_DIR/tls.key" -out "$LAB_DIR/tls.crt" -subj "/CN=tls.netbench.test" \
    -addext "subjectAltName=DNS:tls.netbench.test,DNS:netbench.test,IP:127.0.0.1,IP:10.77.0.10"
# Expired: OpenSSL 3.0 can only set explicit dates through "openssl ca".
mkdir -p "$LAB_DIR/ca"
: >"$LAB_DIR/ca/index.txt"
cat >"$LAB_DIR/ca/ca.cnf" <<EOF
[ca]
default_ca = lab
[lab]
database = $LAB_DIR/ca/index.txt
new_certs_dir = $LAB_DIR/ca
serial = $LAB_DIR/ca/serial
default_md = sha256
policy = any
[any]
commonName = supplied
EOF
echo 01 >"$LAB_DIR/ca/serial"
run openssl req -new -newkey rsa:2048 -nodes -keyout "$LAB_DIR/expired.key" \
    -out "$LAB_DIR/ca/expired.csr" -subj "/CN=expired.netbench.test"
run openssl ca -batch -notext -config "$LAB_DIR/ca/ca.cnf" -selfsign \
    -keyfile "$LAB_DIR/expired.key" -in "$LAB_DIR/ca/expired.csr" -out "$LAB_DIR/expired.crt" \
    -startdate "$(date -u -d '60 days ago' +%y%m%d%H%M%SZ)" \
    -enddate "$(date -u -d '30 days ago' +%y%m%d%H%M%SZ)"

# ---- servers ----
export LAB_DIR
export LAB_VERSION_FILE=$LAB_DIR/version.json
export LAB_TLS_PORT=8443
export LAB_TLS_EXPIRED_PORT=8444
export LAB_TLS_CLIENT_AUTH_PORT=8445
export LAB_WOL_LOG=$LAB_DIR/wol.log

# start NAME NS CMD...: starts CMD in namespace NS in the background, output to $LAB_DIR/NAME.log
start() {
    local name=$1 ns=$2; shift 2
    ip netns exec "$ns" "$@" </dev/null >"$LAB_DIR/$name.log" 2>&1 &
    echo $! >"$LAB_DIR/$name.pid"
}

# listening NS tcp|udp ADDR:PORT
listening() {
    local out
    out=$(ss -N "$1" -Hln --"$2" 2>/dev/null)
    [[ "$out" == *" $3 "* ]]
}

# ready NAME CHECK...: waits until CHECK succeeds (10 s at most) while NAME's process lives
ready() {
    local name=$1 i; shift
    for i in $(seq 100); do
        kill -0 "$(cat "$LAB_DIR/$name.pid")" 2>/dev/null || break
        "$@" && return 0
        sleep 0.1
    done
    echo "lab.sh: $name did not start; its log:" >&2
    cat "$LAB_DIR/$name.log" >&2
    exit 1
}

# -C: no config but ours; -m "": load no MIB files (Debian has few; it would only log noise)
SNMP_PERSISTENT_DIR=$LAB_DIR/snmp start snmpd $GW \
    snmpd -f -C -c "$HERE/lab/snmpd.conf" -Lo -m ""
start wol-listener $GW python3 -c '
import socket, sys
s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
s.bind(("0.0.0.0", 9))
while True:
    data, addr = s.recvfrom(65535)
    with open(sys.argv[1], "a") as f:
        f.write("%s:%d %s\n" % (addr[0], addr[1], data.hex()))
' "$LAB_WOL_LOG"
start dnsmasq $LAB dnsmasq --keep-in-foreground --bind-interfaces --listen-address=127.0.0.1 \
    --port=53 --no-resolv --no-hosts --conf-file="$HERE/lab/dnsmasq.conf" \
    --pid-file="$LAB_DIR/dnsmasq.run.pid" --log-facility="$LAB_DIR/dnsmasq.log" --log-queries
start tls $LAB openssl s_server -www -accept 127.0.0.1:$LAB_TLS_PORT \
    -cert "$LAB_DIR/tls.crt" -key "$LAB_DIR/tls.key"
start tls-expired $LAB openssl s_server -www -accept 127.0.0.1:$LAB_TLS_EXPIRED_PORT \
    -cert "$LAB_DIR/expired.crt" -key "$LAB_DIR/expired.key"
start tls-client-auth $LAB openssl s_server -www -Verify 1 -accept 127.0.0.1:$LAB_TLS_CLIENT_AUTH_PORT \
    -cert "$LAB_DIR/tls.crt" -key "$LAB_DIR/tls.key"
start site $LAB python3 "$HERE/site.py" --port 3000 --version-file "$LAB_VERSION_FILE"
if [ $XVFB = 1 ]; then
    # -nolock: a lock left by a killed run must not stop it; -noreset: the readiness check below
    # is a client, and its leaving must not reset the server.
    start xvfb $LAB Xvfb :77 -screen 0 1280x800x24 -nolisten tcp -nolock -noreset
    export DISPLAY=:77
fi

# x_accepts: display :77 answers an X11 connection setup with Success, through the abstract
# socket or the socket file, as a client tries them; what it answered otherwise goes to the log.
x_accepts() {
    ip netns exec $LAB python3 -c '
import socket, sys
for path in ("\0/tmp/.X11-unix/X77", "/tmp/.X11-unix/X77"):
    try:
        s = socket.socket(socket.AF_UNIX)
        s.settimeout(2)
        s.connect(path)
        s.sendall(b"l\0\x0b\0\0\0\0\0\0\0\0\0")
        reply = s.recv(256)
    except OSError as e:
        reply = repr(e)
    if reply[:1] == b"\1":
        sys.exit(0)
    print(repr(path), reply, file=sys.stderr)
sys.exit(1)' 2>>"$LAB_DIR/xvfb.log"
}

ready snmpd listening $GW udp 10.77.0.1:161
ready wol-listener listening $GW udp 0.0.0.0:9
ready dnsmasq listening $LAB udp 127.0.0.1:53
ready tls listening $LAB tcp 127.0.0.1:$LAB_TLS_PORT
ready tls-expired listening $LAB tcp 127.0.0.1:$LAB_TLS_EXPIRED_PORT
ready tls-client-auth listening $LAB tcp 127.0.0.1:$LAB_TLS_CLIENT_AUTH_PORT
ready site listening $LAB tcp 127.0.0.1:3000
[ $XVFB = 1 ] && ready xvfb x_accepts

# ---- CMD ----
# Run in the background and wait, so that INT/TERM are handled at once.
ip netns exec $LAB "$@" <&0 &
wait $!
