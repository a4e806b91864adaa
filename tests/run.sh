#!/bin/bash
# The test command: builds the patcher, runs it in a terminal (tmux) against the stand-in
# patch server over an old WARP/ folder, and checks one test a job: download, replace, start,
# and that a failed download stops the patcher before it touches the old client.
root=$(cd "$(dirname "$0")/.." && pwd)
tmp=$(mktemp -d)
port=${PORT:-18080}
sock=warp-test-$$
trap 'kill $server 2>/dev/null; tmux -L $sock kill-server 2>/dev/null; rm -rf "$tmp"' EXIT

dotnet build "$root/src" -c Release -o "$tmp/build" -nologo -v q || exit 1
mkdir -p "$tmp/inst/WARP" && touch "$tmp/inst/WARP/stale.txt"
cp -r "$tmp/build/." "$tmp/inst/"
TMPDIR="$tmp" "$root/stubs/patch-server" $port >"$tmp/server.log" 2>&1 &
server=$!
for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done

passed=0 failed=0
check() {
    if eval "$2"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi
}
patch() {  # runs the patcher on data/$1 in a new terminal and waits until it exits
    tmux -L $sock new-session -d -s ${1%.zip} -x 120 -y 40 \
        "cd '$tmp/inst' && WARP_PATCH_URL=http://127.0.0.1:$port/data/$1 ./warp-patcher; echo patcher exited \$?; sleep 600"
    for i in $(seq 120); do tmux -L $sock capture-pane -p -t ${1%.zip} | grep -q '^patcher exited' && break; sleep 0.5; done
    screen=$(tmux -L $sock capture-pane -p -t ${1%.zip})
}
patch missing.zip
check "download: a failed download stops the patcher and keeps the old client" \
    'grep -q "^Download failed" <<<"$screen" && grep -q "^patcher exited 1" <<<"$screen" && [ -e "$tmp/inst/WARP/stale.txt" ]'
patch WARP.zip
for i in $(seq 10); do [ -f "$tmp/inst/WARP/started.log" ] && break; sleep 0.5; done
check "download: the screen shows the progress line at 100/100 and the end" \
    'grep -q "Download Process: 100/100 - DONE!" <<<"$screen" && grep -q "Finished! Happy roleplaying!" <<<"$screen"'
check "replace: old WARP/ deleted, new client unpacked, WARP.zip deleted" \
    '[ ! -e "$tmp/inst/WARP/stale.txt" ] && [ -x "$tmp/inst/WARP/warp.exe" ] && [ ! -e "$tmp/inst/WARP.zip" ]'
check "start: WARP/warp.exe was started (WARP/started.log)" '[ -f "$tmp/inst/WARP/started.log" ]'
[ $failed -eq 0 ] || echo "$screen"
echo "$passed passed, $failed failed"
[ $failed -eq 0 ]
