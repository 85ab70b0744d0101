# Sourced by the stand-in scripts: where things are, and the environment that lets the program run
# on this host (Windows API stand-ins, the certificate Windows would trust, backslash paths, the feed proxy as the system proxy).
STUBS="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
REPO="$(dirname "$STUBS")"
BUILD="${CLICKSHARE_BUILD:-$REPO/build}"
FEED_PORT="${FEED_PORT:-8765}"
FEED_ROOT="${FEED_ROOT:-$BUILD/feed}"
export MONO_IOMAP=all
export LD_PRELOAD="$BUILD/win32/libkernel32.so"
export LD_LIBRARY_PATH="$BUILD/win32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$STUBS/win32:$PATH"
export WINTRUST_CERTIFICATE="$BUILD/certs/sign.crt"

# Windows always has these keys; Mono's registry starts empty, so make them as the host's own state.
windows_keys() {
    mkdir -p "$HOME/Desktop"
    csharp -e 'Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run").Close(); Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run").Close(); Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SYSTEM\ControlSet001\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules").Close();' >/dev/null
}

feed_running() { (exec 3<>"/dev/tcp/127.0.0.1/$FEED_PORT") 2>/dev/null; }

start_feed() {
    feed_running && return
    mkdir -p "$FEED_ROOT"
    nohup python3 "$STUBS/feed/feed.py" "$FEED_ROOT" "$FEED_PORT" "$BUILD/certs" >"$FEED_ROOT/feed.log" 2>&1 &
    echo $! > "$FEED_ROOT/feed.pid"
    for _ in $(seq 50); do feed_running && return; sleep 0.1; done
    echo "feed proxy did not start" >&2; return 1
}
