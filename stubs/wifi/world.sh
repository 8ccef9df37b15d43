# Plugin of stubs/world for the stand-in of Windows' Wi-Fi (stubs/bin/netsh): its state in $STATE/wifi and the
# switch `stubs/world pc wifi|cable`. The world starts with the PC on the router's Wi-Fi, its profile saved.

world_start_wifi() {
    [ -f "$STATE/wifi/networks.tsv" ] || world_cmd_pc wifi
}

# pc wifi: the router in range, only its profile saved, the PC connected to it (the start state).
# pc cable: the PC's Wi-Fi disconnected, so its cabled adapter is the primary connection.
world_cmd_pc() {
    mkdir -p "$STATE/wifi"
    case "$1" in
    wifi)
        printf 'HomeNet-5G\tWPA2-Personal\trouter-pass-123\n' >"$STATE/wifi/networks.tsv"
        printf '{"HomeNet-5G": {"ssid": "HomeNet-5G", "auth": "WPA2PSK", "key": "router-pass-123"}}\n' >"$STATE/wifi/profiles.json"
        printf 'HomeNet-5G\n' >"$STATE/wifi/connected" ;;
    cable)
        world_start_wifi
        : >"$STATE/wifi/connected" ;;
    *)
        echo "usage: stubs/world pc wifi|cable" >&2
        return 2 ;;
    esac
}

# internet off|on: the host the Internet check pings (KP307_INTERNET_HOST, the router) stops or starts
# answering: the router's address leaves or rejoins its bridge. Bringing the world up (reset, run, start,
# test) puts it back as well.
world_cmd_internet() {
    case "$1" in
    off) in_lan ip addr del 192.168.77.1/24 dev br0 2>/dev/null || true ;;
    on) in_lan ip addr replace 192.168.77.1/24 dev br0 ;;
    *)
        echo "usage: stubs/world internet on|off" >&2
        return 2 ;;
    esac
}
