#!/usr/bin/env bash
# Starts the installer of the build folder this script lies in (out/, or a copy of it) the way a
# user runs it, on this machine's stand-ins: paths with backslashes work (MONO_IOMAP), the
# stand-in Windows tools of its tools/ folder are on PATH, HKLM is kept in the folder
# MONO_REGISTRY_PATH names (default $HOME/.mono/registry, beside HKCU). Arguments are passed on;
# prints the exit code as the installer returned it and as Linux keeps it.
build=$(cd "$(dirname "$0")" && pwd)
export MONO_IOMAP=all
export MONO_REGISTRY_PATH=${MONO_REGISTRY_PATH:-$HOME/.mono/registry}
export PATH="$build/tools:$PATH"
# The keys every Windows machine has that the installer opens without creating them.
mkdir -p "$MONO_REGISTRY_PATH/LocalMachine/software/microsoft/windows/currentversion/uninstall" \
    "$MONO_REGISTRY_PATH/LocalMachine/software/classes/installer/products" "$MONO_REGISTRY_PATH/ClassesRoot/installer/products"
xvfb-run -a mono "$build/Installer.exe" "$@"
code=$?
echo "Installer exit code: $(( code > 127 ? code - 256 : code )) ($code)"
exit $code
