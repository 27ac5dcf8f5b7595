#!/usr/bin/env bash
# Ends what start.sh started, by the pids it noted in .run/.
ROOT=$(cd "$(dirname "$0")" && pwd)
RUN="$ROOT/.run"
for f in "$RUN"/*.pid; do
	[ -f "$f" ] || continue
	pid=$(cat "$f")
	kill "$pid" 2>/dev/null
	for i in $(seq 1 20); do kill -0 "$pid" 2>/dev/null || break; sleep 0.25; done
	kill -9 "$pid" 2>/dev/null
	rm -f "$f"
done
exit 0
