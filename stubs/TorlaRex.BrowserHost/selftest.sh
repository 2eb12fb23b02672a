#!/usr/bin/env bash
# Runs the Viewer's own self-test here: the browser host (stand-in for the WPF window) serves a Markdown
# document long enough to scroll to Debian's headless Chromium; prints the Viewer's result line and exits
# with the host's code (0 on OK, else 1).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
work="$(mktemp -d)"
host=""
browser=""
# Chromium's helper processes may still write into its profile for a moment after it is stopped.
trap '[ -z "$browser" ] || kill "$browser" 2>/dev/null || true; [ -z "$host" ] || kill "$host" 2>/dev/null || true
      for _ in 1 2 3 4 5; do rm -rf "$work" 2>/dev/null && break; sleep 1; done' EXIT

{
    echo "# Zelftest van de reader"
    echo
    for chapter in 1 2 3 4 5 6; do
        echo "## Hoofdstuk $chapter"
        echo
        for paragraph in 1 2; do
            echo "### Paragraaf $chapter.$paragraph"
            echo
            for line in 1 2 3 4; do
                echo "Regel $line van paragraaf $chapter.$paragraph: een zin met genoeg woorden om over meerdere regels te lopen in een klein venster."
                echo
            done
        done
    done
    echo "| Sneltoets | Werking |"
    echo "|---|---|"
    echo "| Page Down | Een scherm omlaag |"
} > "$work/zelftest.md"

port="$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')"
url="http://127.0.0.1:$port/"
dotnet build "$here" --nologo -v quiet > "$work/build.log" || { cat "$work/build.log"; exit 1; }
dotnet run --project "$here" --no-build -- "--urls=$url" "$work/zelftest.md" --selftest > "$work/host.log" 2>&1 &
host=$!

for _ in $(seq 1 60); do
    curl -fs -o /dev/null "$url" && break
    sleep 1
done

chromium --headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking \
    --disable-component-update --disable-sync --user-data-dir="$work/chromium" --window-size=800,600 "$url" \
    > "$work/chromium.log" 2>&1 &
browser=$!

code=0
wait "$host" || code=$?
host=""
kill "$browser" 2>/dev/null || true
wait "$browser" 2>/dev/null || true
browser=""

grep -E '^(OK|FAIL|TIMEOUT|SKIPPED)' "$work/host.log" || tail -n 30 "$work/host.log"
exit "$code"
