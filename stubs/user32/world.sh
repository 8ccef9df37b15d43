# Windows' windows between processes (user32.dll, see user32.c) for the program only: builds
# .world/lib/user32/libuser32.so, out of LD_LIBRARY_PATH so no other assembly's user32 finds it, and maps
# the program's user32.dll to it by a per-assembly dllmap in the world's Mono config (MONO_CFG_DIR).
# Sourced by stubs/world.

world_build_user32() {
    local src=$ROOT/stubs/user32/user32.c lib=$WORLD/lib/user32/libuser32.so
    mkdir -p "$WORLD/lib/user32"
    [ "$lib" -nt "$src" ] || gcc -shared -fPIC -O2 -Wall -o "$lib" "$src"
}

world_start_user32() {
    local dir=$WORLD/etc/mono/assemblies/KP307EasySetup
    mkdir -p "$dir"
    echo "<configuration><dllmap dll=\"user32.dll\" target=\"$WORLD/lib/user32/libuser32.so\"/></configuration>" \
        >"$dir/KP307EasySetup.config"
}
