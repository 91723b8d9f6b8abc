#!/usr/bin/env bash
# Lays out a stand-in game folder from the stand-ins' build output: the player and
# DEST/People Playground_Data/Managed/ with the game's assemblies. With --runtime it also
# installs the runtime the way a Doorstop install has it: the runtime folder as WelneRex/ and
# doorstop_config.ini as Installer.DoorstopIni writes it.
set -euo pipefail
top="$(cd "$(dirname "$0")/.." && pwd)"
dest="${1:?usage: stubs/make-game-folder.sh DEST [--runtime]}"
managed="$dest/People Playground_Data/Managed"
mkdir -p "$managed"
cp "$top"/out/Assembly-CSharp/*.dll "$managed/"
cp "$top/out/Player/People Playground.exe" "$dest/"
if [ "${2:-}" = "--runtime" ]; then
  mkdir -p "$dest/WelneRex"
  cp -r "$top"/out/WelneRex.Runtime/. "$dest/WelneRex/"
  printf '%s\r\n' "# Unity Doorstop 4.3.0 configuration, written by WelneRexPatcher." \
    "# Restore with WelneRexPatcher (Restore) to put back what was here before." \
    "[General]" "enabled=true" 'target_assembly=WelneRex\WelneRex.Runtime.dll' "redirect_output_log=false" \
    "boot_config_override=" "ignore_disable_switch=false" "[UnityMono]" "dll_search_path_override=" \
    "debug_enabled=false" "debug_address=127.0.0.1:10000" "debug_suspend=false" "[Il2Cpp]" "coreclr_path=" \
    "corlib_dir=" > "$dest/doorstop_config.ini"
fi
echo "stand-in game folder: $dest"
