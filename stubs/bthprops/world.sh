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

# stubs/world bt radio on|off | bt add NAME ADDRESS PIN [COMn] (another printer in range; with COMn one
# paired before, its serial port service on COMn) | bt reset
world_cmd_bt() {
    mkdir -p "$STATE/bt"
    local address
    case "${1-} $#" in
        "radio 2") [[ $2 == on || $2 == off ]] && echo "$2" > "$STATE/bt/radio" && return ;;
        "add 4"|"add 5")
            address=$(tr -d : <<< "${3^^}")
            printf '%s\t%s\t%s\t%d\n' "$2" "$address" "$4" $(($# == 5)) >> "$STATE/bt/devices.tsv"
            [ $# = 4 ] || printf 'COM%d\tBTHENUM\\{00001101-0000-1000-8000-00805F9B34FB}_LOCALMFG&0002\\7&1A2B&0&%s_C00000000\tStandard Serial over Bluetooth link (COM%d)\n' \
                "${5#COM}" "$address" "${5#COM}" >> "$STATE/bt/comports.tsv"
            return ;;
        "reset 1") bthprops_reset; return ;;
    esac
    echo "usage: stubs/world bt radio on|off | bt add NAME ADDRESS PIN [COMn] | bt reset" >&2
    return 2
}
