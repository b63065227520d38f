#!/usr/bin/env bash
# Setup step, not a stand-in: on Linux ClrMD does not find the runtime's DAC for a live process by
# itself and may not download it. This links the DAC of the newest installed .NET 10 runtime (the
# one the host editor stand-in runs on) into ClrMD's symbol cache.
set -euo pipefail
runtime_dir=$(dotnet --list-runtimes | awk '$1 == "Microsoft.NETCore.App" && $2 ~ /^10\./ { dir = substr($3, 2, length($3) - 2) "/" $2 } END { print dir }')
test -f "$runtime_dir/libmscordaccore.so" || { echo "no libmscordaccore.so in '$runtime_dir'" >&2; exit 1; }
cache="${XDG_DATA_HOME:-$HOME/.local/share}/Microsoft.ClrMD/symbols"
mkdir -p "$cache"
ln -sf "$runtime_dir/libmscordaccore.so" "$cache/libmscordaccore.so"
echo "linked $runtime_dir/libmscordaccore.so into $cache"
