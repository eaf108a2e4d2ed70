#!/usr/bin/env bash
# PochittoQR on Linux under Mono: installs Mono and libgdiplus where missing, compiles the user32 stand-in,
# then `test` builds and runs the tests, `start` builds and starts the program. Both need an X display.
set -euo pipefail
cd "$(dirname "$0")"
sudo=$([ "$(id -u)" = 0 ] || echo sudo)
dpkg -s mono-devel libgdiplus >/dev/null 2>&1 || { $sudo apt-get update; $sudo apt-get install -y mono-devel libgdiplus; }
mkdir -p stubs/bin
gcc -shared -fPIC -o stubs/bin/libuser32.so stubs/user32.c
export LD_LIBRARY_PATH="$PWD/stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
[ -e /dev/snd ] || export ALSA_CONFIG_PATH="$PWD/stubs/asound.conf"
case "${1:-}" in
    test) dotnet test tests/PochittoQR.Tests ;;
    start) dotnet build -c Release src/PochittoQR && exec mono src/PochittoQR/bin/Release/net48/PochittoQR.exe ;;
    *) echo "usage: $0 test|start" >&2; exit 2 ;;
esac
