#!/usr/bin/env bash
# Builds the User32.dll stand-in (user32.c) into the client's output folder given as $1, as libUser32.so
# (found by Mono for DllImport("User32.dll")) and libuser32.so (for "user32.dll").
# (Or build into any folder and put it on LD_LIBRARY_PATH.) Needs gcc and libx11-dev (Debian); at run time libx11-6.
set -euo pipefail
out="${1:?usage: build.sh OUTPUT_FOLDER}"
mkdir -p "$out"
gcc -shared -fPIC -O2 -Wall -o "$out/libUser32.so" "$(dirname "$0")/user32.c" -lX11 -lpthread
cp -f "$out/libUser32.so" "$out/libuser32.so"
