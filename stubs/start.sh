#!/usr/bin/env bash
# Starts the built installer (out/Installer.exe) the way a user runs it, on this machine's
# stand-ins: paths with backslashes work (MONO_IOMAP), the stand-in Windows tools of out/tools are
# on PATH, HKLM is kept in the folder MONO_REGISTRY_PATH names (default out/registry). Arguments
# are passed on; prints the exit code as the installer returned it and as Linux keeps it.
root=$(cd "$(dirname "$0")/.." && pwd)
export MONO_IOMAP=all
export MONO_REGISTRY_PATH=${MONO_REGISTRY_PATH:-$root/out/registry}
export PATH="$root/out/tools:$PATH"
# The keys every Windows machine has that the installer opens without creating them.
mkdir -p "$MONO_REGISTRY_PATH/LocalMachine/software/microsoft/windows/currentversion/uninstall" \
    "$MONO_REGISTRY_PATH/LocalMachine/software/classes/installer/products" "$MONO_REGISTRY_PATH/ClassesRoot/installer/products"
xvfb-run -a mono "$root/out/Installer.exe" "$@"
code=$?
echo "Installer exit code: $(( code > 127 ? code - 256 : code )) ($code)"
exit $code
