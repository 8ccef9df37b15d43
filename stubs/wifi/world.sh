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
