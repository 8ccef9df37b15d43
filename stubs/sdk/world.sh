# World plugin: builds the printer vendor's SDK stand-in (stubs/sdk/printersdk.c) into .world/lib.
world_build_sdk() {
    local so="$WORLD/lib/libprintersdk.so"
    mkdir -p "$WORLD/lib"
    [ "$so" -nt "$ROOT/stubs/sdk/printersdk.c" ] || gcc -shared -fPIC -O2 -o "$so" "$ROOT/stubs/sdk/printersdk.c"
}
