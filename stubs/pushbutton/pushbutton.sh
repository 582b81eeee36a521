#!/bin/bash
# Stand-in for the serial push-button device, for machines without one. Starts a socat
# pseudo-terminal pair: FOLDER/NAME is the port the collector opens (Mono opens a port name
# that is not a /dev path relative to its working folder), FOLDER/NAME.button takes the lines
# the button would send (READY, TRIGGER). Builds modemlines.so (see modemlines.c) when it is
# missing or older than modemlines.c. Runs until Ctrl-C or killed, then removes both links.
# Usage: pushbutton.sh [NAME] [FOLDER]   (defaults: COM7, the current folder)
set -eu

here=$(cd "$(dirname "$0")" && pwd)
name=${1:-COM7}
folder=$(cd "${2:-.}" && pwd)
so=$here/modemlines.so
port=$folder/$name
button=$port.button

command -v socat >/dev/null || { echo "socat is missing: apt-get install -y socat" >&2; exit 1; }
if [ ! -e "$so" ] || [ "$here/modemlines.c" -nt "$so" ]; then
    gcc -shared -fPIC -O2 -o "$so" "$here/modemlines.c" -ldl
fi
for link in "$port" "$button"; do
    if [ -e "$link" ] && [ ! -L "$link" ]; then echo "$link exists and is not a link" >&2; exit 1; fi
done
rm -f "$port" "$button"

socat pty,raw,echo=0,link="$port" pty,raw,echo=0,link="$button" &
pid=$!
trap 'kill "$pid" 2>/dev/null; wait "$pid" 2>/dev/null; rm -f "$port" "$button"' EXIT
trap 'exit 0' INT TERM

for _ in $(seq 50); do
    [ -L "$port" ] && [ -L "$button" ] && break
    kill -0 "$pid" 2>/dev/null || { echo "socat failed" >&2; exit 1; }
    sleep 0.1
done

echo "Push-button stand-in running (Ctrl-C to stop)."
echo "  port:        $port -> $(readlink "$port")"
echo "  button end:  $button -> $(readlink "$button")"
echo "Write a line into the button end:"
echo "  printf 'TRIGGER\\n' > $(printf %q "$button")"
echo "Start the collector from $folder with:"
echo "  cd $(printf %q "$folder") && LD_PRELOAD=$(printf %q "$so") mono <program>.exe"
wait "$pid"
