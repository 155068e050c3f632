#!/usr/bin/env bash
# Stand-in for the Windows that Setup and the installed programs check for, under Mono:
#   - a standard user: as root (whom Mono counts as an administrator) the program runs as "nobody";
#   - MONO_IOMAP=all, so the backslash paths of the payload become folders;
#   - a Mono registry with HKLM\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full Release=528040;
#   - a working folder with placeholder mfplat.dll, mfreadwrite.dll and tar.exe (Mono's
#     Environment.SystemDirectory is empty, so they are looked up in the working folder).
# All of it lives outside the checkout, in $ES2R_WINDOWS (default /tmp/es2r-windows).
# Usage: stubs/windows.sh [--program EXE] [ARGUMENTS...]   (the default program is the built Setup.exe)
set -euo pipefail
program=$(cd "$(dirname "$0")/.." && pwd)/002_part/Setup/bin/Debug/net48/Setup.exe
if [ "${1:-}" = --program ]; then program=$(readlink -f "$2"); shift 2; fi
state=${ES2R_WINDOWS:-/tmp/es2r-windows}
ndp="$state/registry/LocalMachine/software/microsoft/net framework setup/ndp/v4/full"
mkdir -p "$ndp" "$state/system" "$state/home"
printf '<values><value name="Release" type="int">528040</value></values>\n' > "$ndp/values.xml"
touch "$state/system/mfplat.dll" "$state/system/mfreadwrite.dll" "$state/system/tar.exe"
run=(env HOME="$state/home" MONO_IOMAP=all MONO_REGISTRY_PATH="$state/registry")
if [ "$(id -u)" = 0 ]; then
  # The standard user needs the registry, its home and the X display's cookie.
  if [ -n "${XAUTHORITY:-}" ] && [ -f "$XAUTHORITY" ]; then cp "$XAUTHORITY" "$state/home/.Xauthority"; run+=(XAUTHORITY="$state/home/.Xauthority"); fi
  chown -R nobody "$state"
  # A build the standard user cannot reach (a checkout under a private folder) runs from a copy.
  if ! runuser -u nobody -- test -r "$program"; then
    rm -rf "$state/program"; cp -r "$(dirname "$program")" "$state/program"; chown -R nobody "$state/program"
    program="$state/program/$(basename "$program")"
  fi
  run=(runuser -u nobody -- "${run[@]}")
fi
cd "$state/system"
exec "${run[@]}" mono "$program" "$@"
