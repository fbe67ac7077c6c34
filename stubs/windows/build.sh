#!/bin/sh
# Builds the Windows stand-ins as libdwmapi.so, libuxtheme.so, libuser32.so and libshell32.so
# into the folder given (default: this one), where Mono finds them through LD_LIBRARY_PATH.
here=$(cd "$(dirname "$0")" && pwd)
out=${1:-$here}
mkdir -p "$out"
for name in dwmapi uxtheme user32 shell32; do
  gcc -shared -fPIC -o "$out/lib$name.so" "$here/windows.c" || exit 1
done
