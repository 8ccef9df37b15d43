# Windows' Bluetooth (bthprops.cpl) in the world: builds libbthprops.cpl.so and keeps its state in
# $STATE/bt (see bthprops.c).
# Sourced by stubs/world.

world_build_bthprops() {
    local src=$ROOT/stubs/bthprops/bthprops.c lib=$WORLD/lib/libbthprops.cpl.so
    mkdir -p "$WORLD/lib"
    [ "$lib" -nt "$src" ] || gcc -shared -fPIC -O2 -Wall -o "$lib" "$src"
}

# The world starts with the radio on and one KP307 printer in range, not paired, no COM port.
bthprops_reset() {
    mkdir -p "$STATE/bt"
    echo on > "$STATE/bt/radio"
    printf 'KP307_A1B2C4\tDC0D30A1B2C4\t0000\t0\n' > "$STATE/bt/devices.tsv"
    : > "$STATE/bt/comports.tsv"
}

world_start_bthprops() {
    [ -f "$STATE/bt/devices.tsv" ] || bthprops_reset
}

# stubs/world bt radio on|off | bt add NAME ADDRESS PIN (another printer in range) | bt reset
world_cmd_bt() {
    mkdir -p "$STATE/bt"
    case "${1-} $#" in
        "radio 2") [[ $2 == on || $2 == off ]] && echo "$2" > "$STATE/bt/radio" && return ;;
        "add 4") printf '%s\t%s\t%s\t0\n' "$2" "$(tr -d : <<< "${3^^}")" "$4" >> "$STATE/bt/devices.tsv"; return ;;
        "reset 1") bthprops_reset; return ;;
    esac
    echo "usage: stubs/world bt radio on|off | bt add NAME ADDRESS PIN | bt reset" >&2
    return 2
}
