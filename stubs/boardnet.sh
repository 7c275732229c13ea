#!/usr/bin/env bash
# The boards' own network, for the board stand-ins (stubs/BoardStub): network namespaces for the
# tool and for two boards, joined by a bridge in a namespace of its own. This machine's own
# interfaces are not touched, and the addresses below exist only inside those namespaces.
#   boardnet.sh up          create the namespaces and start a stand-in in each board's namespace
#   boardnet.sh down        stop the stand-ins and remove the namespaces (safe to run twice)
#   boardnet.sh env         print the settings that the tests read
#   boardnet.sh run CMD...  up, run CMD inside the tool's namespace with those settings, down
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
state=${FCT_BOARDNET_DIR:-/tmp/fct-boardnet}
stub="$here/BoardStub/bin/Debug/net48/BoardStub.exe"
net=10.250.0
tool=fct-tool
switch=fct-switch
# board number: namespace, address, MAC, type string "SERIAL(HWREV)[SWITCH] text"
board_mac=("" 02:fc:a0:00:00:11 02:fc:a0:00:00:12)
board_type=("" "10011(3)[1] board one" "10012(4)[2] board two")

settings() {
  echo "FCT_TOOL_ADDRESS=$net.1"
  echo "FCT_BROADCAST_ADDRESS=$net.255"
  echo "FCT_ABSENT_ADDRESS=$net.99"
  echo "FCT_ABSENT_MAC=02:fc:a0:00:00:99"
  for n in 1 2; do
    echo "FCT_BOARD${n}_ADDRESS=$net.1$n"
    echo "FCT_BOARD${n}_MAC=${board_mac[$n]}"
    echo "FCT_BOARD${n}_NAME=BOARD-$n"
    echo "FCT_BOARD${n}_DIR=$state/board$n"
    echo "FCT_BOARD${n}_LOG=$state/board$n.log"
  done
}

down() {
  for pid in "$state"/*.pid; do
    [ -e "$pid" ] || continue
    kill "$(cat "$pid")" 2>/dev/null || true
    rm -f "$pid"
  done
  for ns in $tool fct-board1 fct-board2 $switch; do
    ip netns del $ns 2>/dev/null || true
  done
}

# join NAMESPACE INTERFACE ADDRESS: a veth from the namespace to the bridge
join() {
  ip netns add "$1"
  ip -n $switch link add "p-$1" type veth peer name "$2" netns "$1"
  ip -n $switch link set "p-$1" master br0 up
  ip -n "$1" addr add "$3/24" brd + dev "$2"
  ip -n "$1" link set "$2" up
  ip -n "$1" link set lo up
}

up() {
  down
  [ -f "$stub" ] || { echo "build the stand-in first: dotnet build FctTool-Cli.slnx" >&2; exit 1; }
  rm -rf "$state"
  mkdir -p "$state"
  ip netns add $switch
  ip -n $switch link add br0 type bridge
  ip -n $switch link set br0 up
  join $tool fct0 $net.1
  for n in 1 2; do
    join fct-board$n fct0 $net.1$n
    ip netns exec fct-board$n mono "$stub" --name BOARD-$n --mac "${board_mac[$n]}" --type "${board_type[$n]}" \
      --ip $net.1$n --mask 255.255.255.0 --gateway $net.254 --dhcp 0 --mode RUN \
      --dir "$state/board$n" > "$state/board$n.log" 2>&1 &
    echo $! > "$state/board$n.pid"
  done
  for n in 1 2; do
    for _ in $(seq 100); do
      grep -q '^ready' "$state/board$n.log" && break
      sleep 0.1
    done
    grep -q '^ready' "$state/board$n.log" || { cat "$state/board$n.log" >&2; down; exit 1; }
  done
}

case "${1:-}" in
  up) up ;;
  down) down ;;
  env) settings ;;
  run)
    shift
    up
    trap down EXIT
    ip netns exec $tool env $(settings) "$@"
    ;;
  *) echo "use: $0 up|down|env|run COMMAND..." >&2; exit 1 ;;
esac
