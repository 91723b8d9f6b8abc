#!/usr/bin/env bash
# Lays out a stand-in game folder from the stand-ins' build output:
# DEST/People Playground_Data/Managed/ with the game's assemblies.
set -euo pipefail
top="$(cd "$(dirname "$0")/.." && pwd)"
dest="${1:?usage: stubs/make-game-folder.sh DEST}"
managed="$dest/People Playground_Data/Managed"
mkdir -p "$managed"
cp "$top"/out/Assembly-CSharp/*.dll "$managed/"
echo "stand-in game folder: $dest"
