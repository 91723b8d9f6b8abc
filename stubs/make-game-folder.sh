#!/usr/bin/env bash
# Lays out a stand-in game folder from the stand-ins' build output: the player and
# DEST/People Playground_Data/Managed/ with the game's assemblies. It also installs the runtime
# folder as WelneRex/ and writes doorstop_config.ini as Installer.DoorstopIni does:
#   --runtime  Doorstop starts the runtime
#   --bepinex  Doorstop starts the BepInEx stand-in (BepInEx/core/), which runs the preloader
#              (BepInEx/patchers/WelneRex/)
set -euo pipefail
top="$(cd "$(dirname "$0")/.." && pwd)"
dest="${1:?usage: stubs/make-game-folder.sh DEST [--runtime|--bepinex]}"
managed="$dest/People Playground_Data/Managed"
mkdir -p "$managed"
cp "$top"/out/Assembly-CSharp/*.dll "$managed/"
cp "$top/out/Player/People Playground.exe" "$dest/"
case "${2:-}" in
  --runtime) target='WelneRex\WelneRex.Runtime.dll' ;;
  --bepinex) target='BepInEx\core\BepInEx.Preloader.dll'
    mkdir -p "$dest/BepInEx/core" "$dest/BepInEx/patchers/WelneRex"
    cp "$top"/out/BepInEx.Preloader/*.dll "$dest/BepInEx/core/"
    cp "$top/out/WelneRex.Preloader/WelneRex.Preloader.dll" "$dest/BepInEx/patchers/WelneRex/" ;;
  *) echo "stand-in game folder: $dest"; exit 0 ;;
esac
mkdir -p "$dest/WelneRex"
cp -r "$top"/out/WelneRex.Runtime/. "$dest/WelneRex/"
printf '%s\r\n' "# Unity Doorstop 4.3.0 configuration, written by WelneRexPatcher." \
  "# Restore with WelneRexPatcher (Restore) to put back what was here before." \
  "[General]" "enabled=true" "target_assembly=$target" "redirect_output_log=false" \
  "boot_config_override=" "ignore_disable_switch=false" "[UnityMono]" "dll_search_path_override=" \
  "debug_enabled=false" "debug_address=127.0.0.1:10000" "debug_suspend=false" "[Il2Cpp]" "coreclr_path=" \
  "corlib_dir=" > "$dest/doorstop_config.ini"
echo "stand-in game folder: $dest"
