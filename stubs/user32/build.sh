#!/bin/sh
# Builds the user32 stand-in (see user32.c) as libuser32.so into the folder given (default: here).
# Needs Debian's libx11-dev, libxres-dev and libxss-dev to build; libx11-6, libxres1, libxss1 to run.
set -e
out="${1:-$(dirname "$0")}"
cc -shared -fPIC -O2 -Wall -o "$out/libuser32.so" "$(dirname "$0")/user32.c" -lX11 -lXRes -lXss -lpthread
