#!/bin/bash
# Stand-in for publishing a release: makes release VERSION of the built ClickShare (its exe and dlls,
# clickshare_native.exe and WebComponent.7z), signs the exe and dll files, packs it as a .nupkg and adds
# it to a feed channel folder with its RELEASES line.
# Usage: publish.sh VERSION [CHANNEL (default feed.example/clickshare/release)] [--unsigned FILE]
set -euo pipefail
source "$(dirname "$0")/env.sh"
VERSION="$1"; shift
CHANNEL="feed.example/clickshare/release"; UNSIGNED=""
while [ $# -gt 0 ]; do
    case "$1" in
        --unsigned) UNSIGNED="$2"; shift ;;
        *) CHANNEL="$1" ;;
    esac
    shift
done
STAGE="$(mktemp -d)"; trap 'rm -rf "$STAGE"' EXIT
LIB="$STAGE/lib/net45"; mkdir -p "$LIB"
cp "$REPO"/src/ClickShare/bin/Debug/*.{exe,dll,config} "$BUILD/native/release/clickshare_native.exe" "$BUILD/WebComponent.7z" "$LIB/"
for f in "$LIB"/*.exe "$LIB"/*.dll; do
    osslsigncode sign -certs "$BUILD/certs/sign.crt" -key "$BUILD/certs/sign.key" -in "$f" -out "$f.signed" >/dev/null
    mv "$f.signed" "$f"
done
[ -z "$UNSIGNED" ] || cp "$UNSIGNED" "$LIB/"
cat > "$STAGE/ClickShare.nuspec" <<NUSPEC
<?xml version="1.0" encoding="utf-8"?>
<package xmlns="http://schemas.microsoft.com/packaging/2010/07/nuspec.xsd">
  <metadata><id>ClickShare</id><version>$VERSION</version><authors>Melvorix</authors><description>ClickShare</description></metadata>
</package>
NUSPEC
cat > "$STAGE/[Content_Types].xml" <<TYPES
<?xml version="1.0" encoding="utf-8"?>
<Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="nuspec" ContentType="application/octet" /><Default Extension="exe" ContentType="application/octet" /><Default Extension="dll" ContentType="application/octet" /><Default Extension="config" ContentType="application/octet" /><Default Extension="7z" ContentType="application/octet" /><Default Extension="xml" ContentType="application/octet" /><Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml" /></Types>
TYPES
mkdir -p "$STAGE/_rels"
cat > "$STAGE/_rels/.rels" <<RELS
<?xml version="1.0" encoding="utf-8"?>
<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Type="http://schemas.microsoft.com/packaging/2010/07/manifest" Target="/ClickShare.nuspec" Id="R0" /></Relationships>
RELS
OUT="$FEED_ROOT/$CHANNEL"; mkdir -p "$OUT"
PKG="ClickShare-$VERSION-full.nupkg"
rm -f "$OUT/$PKG"
(cd "$STAGE" && 7z a -tzip -bd "$OUT/$PKG" ClickShare.nuspec "[Content_Types].xml" _rels lib >/dev/null)
touch "$OUT/RELEASES"
sed -i "/ $PKG /d" "$OUT/RELEASES"
echo "$(sha1sum "$OUT/$PKG" | cut -d' ' -f1 | tr a-f A-F) $PKG $(stat -c %s "$OUT/$PKG")" >> "$OUT/RELEASES"
echo "published $PKG to $OUT"
