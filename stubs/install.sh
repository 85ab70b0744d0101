#!/bin/bash
# Stand-in for Squirrel's Setup.exe: lays release VERSION out in ROOT (Update.exe, packages/, app-VERSION/)
# and runs the install and first-run hooks from the app folder.
# Usage: install.sh ROOT VERSION [CHANNEL (default feed.example/clickshare/release)]
set -uo pipefail
source "$(dirname "$0")/env.sh"
ROOT="$1"; VERSION="$2"; CHANNEL="${3:-feed.example/clickshare/release}"
PKG="ClickShare-$VERSION-full.nupkg"; APP="$ROOT/app-$VERSION"
mkdir -p "$ROOT/packages" "$APP"
touch "$ROOT/Update.exe"
cp "$FEED_ROOT/$CHANNEL/$PKG" "$ROOT/packages/"
grep " $PKG " "$FEED_ROOT/$CHANNEL/RELEASES" > "$ROOT/packages/RELEASES"
TMP="$(mktemp -d)"; 7z x -bd -o"$TMP" "$ROOT/packages/$PKG" lib >/dev/null
cp -r "$TMP"/lib/net45/. "$APP/"; rm -rf "$TMP"
windows_keys
cd "$APP"
mono ClickShare.exe --squirrel-install "$VERSION" >>"$ROOT/install.log" 2>&1
mono ClickShare.exe --squirrel-firstrun >>"$ROOT/install.log" 2>&1
echo "installed $VERSION in $ROOT"
