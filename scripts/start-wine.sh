#!/usr/bin/env bash
# Starts GaldaVio Pro under Wine on Linux: installs what is missing (Wine, Xvfb, xauth, fonts),
# publishes GaldaVio.csproj self-contained for Windows (win-x64; win-arm64 on aarch64), prepares
# the Wine prefix once, and runs GaldaVio.exe with the arguments given. Without a DISPLAY it runs
# under a virtual X server.
#   scripts/start-wine.sh [GaldaVio arguments]
# Environment: WINEPREFIX (default ~/.wine-galdavio), GALDAVIO_PUBLISH_DIR, GALDAVIO_SKIP_PUBLISH=1.
set -euo pipefail

root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
case "$(uname -m)" in
  aarch64|arm64) rid=win-arm64 ;;
  *) rid=win-x64 ;;
esac
publish="${GALDAVIO_PUBLISH_DIR:-$root/out/publish/$rid}"
export WINEPREFIX="${WINEPREFIX:-$HOME/.wine-galdavio}"
export WINEDEBUG="${WINEDEBUG:--all}"

sudo_cmd=()
if [ "$(id -u)" -ne 0 ]; then sudo_cmd=(sudo); fi

# What is missing, by the command or file that shows it is there.
need=()
command -v wine >/dev/null 2>&1 || command -v wine64 >/dev/null 2>&1 || need+=(wine wine64)
command -v xvfb-run >/dev/null 2>&1 || need+=(xvfb)
command -v xauth >/dev/null 2>&1 || need+=(xauth)
[ -d /usr/share/fonts/truetype/liberation ] || [ -d /usr/share/fonts/truetype/liberation2 ] || need+=(fonts-liberation)
[ -d /usr/share/fonts/truetype/dejavu ] || need+=(fonts-dejavu-core)
if [ "${#need[@]}" -gt 0 ]; then
  echo "start-wine: installing ${need[*]}"
  "${sudo_cmd[@]}" apt-get update -qq
  DEBIAN_FRONTEND=noninteractive "${sudo_cmd[@]}" apt-get install -y -qq --no-install-recommends "${need[@]}"
fi
wine_bin="$(command -v wine || command -v wine64)"

if [ "${GALDAVIO_SKIP_PUBLISH:-0}" != 1 ]; then
  echo "start-wine: publishing for $rid into $publish"
  dotnet publish "$root/GaldaVio.csproj" -c Release -r "$rid" --self-contained true -o "$publish" -v q -nologo -clp:ErrorsOnly
fi
[ -f "$publish/GaldaVio.exe" ] || { echo "start-wine: $publish/GaldaVio.exe is missing (does Program.cs build yet?)" >&2; exit 1; }

# Without a display, everything below runs under a virtual X server of its own.
if [ -z "${DISPLAY:-}" ] && [ -z "${GALDAVIO_UNDER_XVFB:-}" ]; then
  export GALDAVIO_UNDER_XVFB=1 GALDAVIO_SKIP_PUBLISH=1 GALDAVIO_PUBLISH_DIR="$publish"
  exec xvfb-run -a -s "-screen 0 1920x1080x24" "$0" "$@"
fi

# The prefix is made once: no Mono or Gecko prompts, then the fonts the program asks for by name.
if [ ! -f "$WINEPREFIX/.galdavio-ready" ]; then
  echo "start-wine: preparing the Wine prefix $WINEPREFIX"
  WINEDLLOVERRIDES="mscoree=d;mshtml=d" "$wine_bin" wineboot -u
  "$wine_bin" reg add 'HKCU\Software\Wine\Fonts\Replacements' /v Arial /t REG_SZ /d 'Liberation Sans' /f >/dev/null
  "$wine_bin" reg add 'HKCU\Software\Wine\Fonts\Replacements' /v Tahoma /t REG_SZ /d 'DejaVu Sans' /f >/dev/null
  touch "$WINEPREFIX/.galdavio-ready"
fi

export WINEDLLOVERRIDES="mshtml=d"
# .NET's write-xor-execute mapping makes the runtime die under Wine ("Internal CLR error 0x80131506").
export DOTNET_EnableWriteXorExecute=0
exec "$wine_bin" "$publish/GaldaVio.exe" "$@"
