#!/bin/sh
# Builds the wintrust stand-in (see wintrust.c) as libwintrust.so into the folder given (default: here).
# Needs a C compiler to build; Debian's osslsigncode to run.
set -e
out="${1:-$(dirname "$0")}"
cc -shared -fPIC -O2 -Wall -o "$out/libwintrust.so" "$(dirname "$0")/wintrust.c"
