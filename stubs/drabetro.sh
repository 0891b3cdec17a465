#!/usr/bin/env bash
# Linux wiring of DRABETRO's stand-ins (stubs/), not the product's code:
#   bash stubs/drabetro.sh test    builds everything and runs all tests
#   bash stubs/drabetro.sh start   builds DRABETRO.exe and starts it
# It builds the Windows shell stand-in (stubs/shell) into stubs/out as libshlwapi.so, libshell32.so
# and libkernel32.so, which Mono finds on LD_LIBRARY_PATH; a Mono config made from the system one
# sends kernel32's GetCurrentPackageFullName there, since the system config keeps kernel32 for Mono.
# The opener scripts (stubs/openers) and the Default apps link come first on PATH. Without a
# DISPLAY it runs under xvfb-run.
set -euo pipefail
here=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
root=$(dirname "$here")
out=$here/out
mkdir -p "$out"
gcc -shared -fPIC -O2 -o "$out/libshlwapi.so" "$here/shell/shell.c"
cp "$out/libshlwapi.so" "$out/libshell32.so"
cp "$out/libshlwapi.so" "$out/libkernel32.so"
{
    sed '/<\/configuration>/d' /etc/mono/config
    printf '\t<dllmap dll="i:kernel32.dll">\n\t\t<dllentry dll="libkernel32.so" name="GetCurrentPackageFullName" target="GetCurrentPackageFullName"/>\n\t</dllmap>\n</configuration>\n'
} > "$out/mono-config"
export MONO_CONFIG=$out/mono-config
export LD_LIBRARY_PATH=$out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
# Mono's shell execute runs only an executable of the target's exact name, never xdg-open, so the
# Default apps page gets an opener link of its own (made here: Windows names can't hold : and ?).
mkdir -p "$out/shell-links"
ln -sf "$here/openers/xdg-open" "$out/shell-links/ms-settings:defaultapps?registeredAppUser=DRABETRO%20%28Windows%29"
export PATH=$here/openers:$out/shell-links:$PATH
export DRABETRO_OPENER_LOG=${DRABETRO_OPENER_LOG:-$out/opened.log}
dotnet build "$root/DRABETRO.slnx" -nologo -v quiet
# Mono has no System.Speech: the recognizer stand-in (stubs/speech) goes beside DRABETRO.exe and the tests.
if [ ! -d /usr/lib/mono/gac/System.Speech ]; then
    dotnet build "$here/speech/System.Speech.csproj" -nologo -v quiet -o "$out/speech"
    cp "$out/speech/System.Speech.dll" "$root/bin/Debug/net48/"
    cp "$out/speech/System.Speech.dll" "$root/tests/bin/Debug/net48/"
fi

display() { if [ -n "${DISPLAY:-}" ]; then "$@"; else xvfb-run -a "$@"; fi; }
case "${1:-}" in
    test)
        # The tests get a home of their own, so the registry and data folders they write are theirs.
        home=$(mktemp -d)
        trap 'rm -rf "$home"' EXIT
        export DOTNET_CLI_HOME=${DOTNET_CLI_HOME:-$HOME} NUGET_PACKAGES=${NUGET_PACKAGES:-$HOME/.nuget/packages}
        display env -u XDG_DATA_HOME -u XDG_CONFIG_HOME HOME="$home" \
            dotnet test "$root/tests/DRABETRO.Tests.csproj" --no-build -nologo ;;
    start)
        display mono "$root/bin/Debug/net48/DRABETRO.exe" ;;
    *)
        echo "usage: bash stubs/drabetro.sh test|start" >&2
        exit 2 ;;
esac
