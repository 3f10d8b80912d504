#!/usr/bin/env bash
# Builds the Windows stand-in (libwinstub.so) and registers it in the user's Mono config, so that
# every mono process maps user32, opengl32, d3d11 and the called gdi32/kernel32 entry points to it.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$here/bin"
gcc -shared -fPIC -O2 -Wall -o "$here/bin/libwinstub.so" "$here"/*.c -lX11 -lGL
lib="$here/bin/libwinstub.so"
mkdir -p "$HOME/.mono"
{
  echo "<configuration>"
  for d in user32 opengl32 d3d11; do echo "  <dllmap dll=\"i:$d.dll\" target=\"$lib\" os=\"!windows\"/>"; done
  echo "  <dllmap dll=\"i:gdi32.dll\">"
  for f in ChoosePixelFormat SetPixelFormat SwapBuffers; do echo "    <dllentry dll=\"$lib\" name=\"$f\" target=\"$f\"/>"; done
  echo "  </dllmap>"
  echo "  <dllmap dll=\"i:kernel32.dll\">"
  echo "    <dllentry dll=\"$lib\" name=\"MoveFileEx\" target=\"MoveFileEx\"/>"
  echo "  </dllmap>"
  echo "</configuration>"
} > "$HOME/.mono/config"
