#!/bin/bash
# Starts the installed program with its arguments. When the root (CLICKSHARE_ROOT, default build/ClickShare)
# holds no release yet, publishes release 1.0.0 of the build and installs it first; starts the feed proxy.
set -euo pipefail
source "$(dirname "$0")/env.sh"
ROOT="${CLICKSHARE_ROOT:-$BUILD/ClickShare}"
start_feed
export http_proxy="${http_proxy:-http://127.0.0.1:$FEED_PORT}"
if ! ls -d "$ROOT"/app-* >/dev/null 2>&1; then
    [ -f "$FEED_ROOT/feed.example/clickshare/release/ClickShare-1.0.0-full.nupkg" ] || "$STUBS/publish.sh" 1.0.0
    "$STUBS/install.sh" "$ROOT" 1.0.0
else
    windows_keys
fi
cd "$(ls -d "$ROOT"/app-* | sort -V | tail -1)"
exec mono ClickShare.exe "$@"
