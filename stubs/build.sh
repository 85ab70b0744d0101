#!/bin/bash
# Builds everything: the solution, the Windows API stand-ins, the native app stand-in (release and
# nightly), WebComponent.7z, the feed's local CA (trusted by Mono through cert-sync) and a code signing certificate.
set -euo pipefail
source "$(dirname "$0")/env.sh"
mkdir -p "$BUILD/win32" "$BUILD/certs" "$BUILD/native/release" "$BUILD/native/nightly" "$BUILD/webcomponent"
for lib in kernel32 wintrust ole32; do
    gcc -shared -fPIC -O2 -o "$BUILD/win32/lib$lib.so" "$STUBS/win32/$lib.c"
done
dotnet build "$REPO/ClickShare.slnx" -nologo -v q
dotnet build "$STUBS/clickshare_native/clickshare_native.csproj" -nologo -v q -o "$BUILD/native/release"
dotnet build "$STUBS/clickshare_native/clickshare_native.csproj" -nologo -v q -p:NativeVersion=99.99.99 -o "$BUILD/native/nightly" -p:IntermediateOutputPath=obj/nightly/
cp "$BUILD/native/release/clickshare_native.exe" "$BUILD/webcomponent/ClickShare Web Component.exe"
rm -f "$BUILD/WebComponent.7z"
(cd "$BUILD/webcomponent" && 7z a -bd "$BUILD/WebComponent.7z" "ClickShare Web Component.exe" >/dev/null)
cd "$BUILD/certs"
if [ ! -f ca.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 3650 -subj "/CN=ClickShare feed stand-in CA $(date +%s%N)" \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
    openssl req -x509 -newkey rsa:2048 -nodes -keyout sign.key -out sign.crt -days 3650 -subj "/CN=ClickShare code signing stand-in" 2>/dev/null
fi
cert-sync --quiet ca.crt >/dev/null
