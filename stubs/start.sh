#!/bin/sh
# Starts WelsaBex under Mono on the current display ($DISPLAY), with this folder's stand-ins for
# what Windows has and this machine lacks. Its arguments go to the program (--quiet, --selftest LOG).
set -e
here=$(cd "$(dirname "$0")" && pwd)
exe="$here/../src/bin/Debug/net48/WelsaBex.exe"
so="$here/bin/libpackagefullname.so"

# Builds first when the program is missing or a source is newer.
if [ ! -f "$exe" ] || [ -n "$(find "$here/../src" "$here" \( -name '*.cs' -o -name '*.csproj' \) -newer "$exe")" ]; then
  dotnet build "$here/../src" -nologo -v q >&2
fi
mkdir -p "$here/bin"
[ "$so" -nt "$here/packagefullname.c" ] || gcc -shared -fPIC -o "$so" "$here/packagefullname.c"

# What every Windows has: the Run key that "Start with Windows" writes to, and the Pictures folder.
mkdir -p "$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run" "$HOME/Pictures"

export PATH="$here/opener:$PATH"
export PELVETO_WIA_MANAGER="${PELVETO_WIA_MANAGER-WIA.DeviceManager, WindowsStubs}"
export STUB_SCANNERS="${STUB_SCANNERS-$HOME/scanners}"
LD_PRELOAD="$so${LD_PRELOAD:+:$LD_PRELOAD}" exec mono "$exe" "$@"
