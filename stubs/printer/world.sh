# World plugin for the KP307 printer stand-in (stubs/printer/printer.py, run in kp307-lan on its own
# interface), its USB cable ($STATE/usb/KP307-USB001) and the switches `printer on|off`, `usb in|out`.
PRINTER_MAC=DC:0D:30:A1:B2:C3

printer_dev() { # the printer's own interface in kp307-lan (stubs/world makes it), found by its MAC
    in_lan ip -o link | awk -v m="link/ether ${PRINTER_MAC,,}" 'index($0, m) { split($2, a, "@"); sub(":", "", a[1]); print a[1] }' | grep . \
        || { echo "printer: no interface with MAC $PRINTER_MAC in kp307-lan" >&2; return 1; }
}

world_start_printer() {
    local dir="$STATE/printer" dev
    # First start: the cable is in, and the PC has not met the printer yet (no neighbour entry).
    [ -d "$dir" ] || { mkdir -p "$STATE/usb"; touch "$STATE/usb/KP307-USB001"; in_pc ip neigh flush all; }
    mkdir -p "$dir" "$WORLD/logs"
    dev=$(printer_dev) || return
    if [ -e "$dir/off" ]; then in_lan ip link set "$dev" down; return 0; fi
    in_lan ip link set "$dev" up
    [ -f "$dir/pid" ] && kill -0 "$(cat "$dir/pid")" 2>/dev/null && return 0
    # Not through in_lan, so that $! is the printer's own pid.
    ip netns exec kp307-lan setsid env KP307_STATE="$STATE" python3 "$ROOT/stubs/printer/printer.py" "$dev" 192.168.77.20/24 \
        </dev/null >>"$WORLD/logs/printer.log" 2>&1 &
    echo $! > "$dir/pid"
    for _ in $(seq 50); do [ "$dir/state.json" -nt "$dir/pid" ] && break; sleep 0.1; done # it has booted
}

world_stop_printer() {
    local pid
    pid=$(cat "$STATE/printer/pid" 2>/dev/null) || return 0
    kill "$pid" 2>/dev/null || true
    for _ in $(seq 30); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
    rm -f "$STATE/printer/pid"
}

world_cmd_printer() {
    mkdir -p "$STATE/printer"
    case "$1" in
        on) rm -f "$STATE/printer/off"; world_start_printer ;;
        off) touch "$STATE/printer/off"; world_stop_printer; world_start_printer ;;
        *) echo "usage: stubs/world printer on|off" >&2; return 2 ;;
    esac
}

world_cmd_usb() {
    mkdir -p "$STATE/usb"
    case "$1" in
        in) touch "$STATE/usb/KP307-USB001" ;;
        out) rm -f "$STATE/usb/KP307-USB001" ;;
        *) echo "usage: stubs/world usb in|out" >&2; return 2 ;;
    esac
}
